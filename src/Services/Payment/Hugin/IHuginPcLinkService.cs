/*
 * Contract for a fiscal cash register link. Every call takes the register configuration and an
 * optional cancellation token, and all calls except the status query answer with one complete
 * result type. Besides the connection test and pairing, it covers a sale, resuming or cancelling a
 * document, account charge slips and a custom slip; the two retry calls take the id of a document
 * that is still open.
 */
using IxveRo.Models;

namespace IxveRo.Services.Payment.Hugin
{
    public interface IHuginPcLinkService
    {
        Task<HuginCompleteResult> TestConnectionAsync(CashRegisterConfig config, CancellationToken ct = default);
        Task<HuginCompleteResult> PairDeviceAsync(CashRegisterConfig config, CancellationToken ct = default);
        Task<HuginDeviceStatus> GetDeviceStatusAsync(CashRegisterConfig config, CancellationToken ct = default);
        Task<HuginCompleteResult> ExecuteSaleAsync(CashRegisterConfig config, HuginReceiptRequest receipt, CancellationToken ct = default);
        Task<HuginCompleteResult> RetryCardPaymentOnOpenDocumentAsync(CashRegisterConfig config, string documentId, HuginReceiptRequest receipt, CancellationToken ct = default);
        Task<HuginCompleteResult> ResumeDocumentAsync(CashRegisterConfig config, string documentId, CancellationToken ct = default);
        Task<HuginCompleteResult> CancelDocumentAsync(CashRegisterConfig config, CancellationToken ct = default);
        Task<HuginCompleteResult> PrintChargeAccountAsync(CashRegisterConfig config, HuginChargeAccountRequest request, CancellationToken ct = default);
        Task<HuginCompleteResult> RetryChargeAccountCardPaymentAsync(CashRegisterConfig config, string documentId, HuginChargeAccountRequest request, CancellationToken ct = default);
        Task<HuginCompleteResult> PrintCustomSlipAsync(CashRegisterConfig config, CancellationToken ct = default);
    }
}
