/*
 * Contract for a REST fiscal terminal keyed by the register configuration. Two synchronous reads
 * give the last known sequence and the last transaction date, and every other call is asynchronous
 * and cancellable. A sale can be processed, an open document cancelled by sale number or order
 * number, a completed sale cancelled by invoice number, and results looked up by order number, by
 * a known sale or as the last processed sale.
 */
using IxveRo.Models;

namespace IxveRo.Services.Payment.Pavo;

public interface IPavoRestService
{
    int GetLastKnownSequence(CashRegisterConfig config);
    string GetLastTransactionDate(CashRegisterConfig config);
    Task<PavoOperationResult> TestConnectionAsync(CashRegisterConfig config, CancellationToken ct = default);
    Task<PavoOperationResult> PairDeviceAsync(CashRegisterConfig config, CancellationToken ct = default);
    Task<PavoOperationResult> ProcessFiscalSaleAsync(CashRegisterConfig config, PavoReceiptRequest saleRequest, CancellationToken ct = default);
    Task<PavoOperationResult> CancelOpenDocumentAsync(CashRegisterConfig config, string? saleNumber = null, string? orderNo = null, CancellationToken ct = default);
    Task<PavoOperationResult> CancelCompletedSaleByInvoiceNoAsync(CashRegisterConfig config, string invoiceNo, CancellationToken ct = default);
    Task<PavoOperationResult> QuerySaleResultAsync(CashRegisterConfig config, string orderNo, string? saleNumber = null, CancellationToken ct = default);
    Task<PavoOperationResult> RefreshKnownSaleAsync(CashRegisterConfig config, string? saleNumber, string? orderNo, CancellationToken ct = default);
    Task<PavoOperationResult> QueryLastProcessedSaleAsync(CashRegisterConfig config, CancellationToken ct = default);
    Task<PavoOperationResult> GetPaymentMediatorsAsync(CashRegisterConfig config, CancellationToken ct = default);
    Task<PavoOperationResult> ReverseLastPaymentAsync(CashRegisterConfig config, CancellationToken ct = default);
}
