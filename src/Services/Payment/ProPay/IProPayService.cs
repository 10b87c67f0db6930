/*
 * Declares a connection test and a fiscal sale for the terminal; both take its configuration and
 * can be cancelled.
 */
using IxveRo.Models;

namespace IxveRo.Services.Payment.ProPay;

public interface IProPayService
{
    Task<ProPayCallResult> TestConnectionAsync(CashRegisterConfig config, CancellationToken ct = default);
    Task<ProPayCallResult> ProcessSaleAsync(CashRegisterConfig config, ProPayReceiptRequest request, CancellationToken ct = default);
}
