/*
 * Drives a fiscal cash-register device over a local JSON-over-HTTP API. Every public operation
 * takes one process-wide semaphore and builds a body whose TransactionHandle carries a persisted,
 * incrementing sequence. It posts that body through PostJsonAsync and turns the reply into a
 * PavoOperationResult through ParseHttpResult, ApplySaleFields and MarkDefinitiveFromSale. Each
 * reply's handle is fed back by ApplyHandleToConfig into the config's serial, hardware id and
 * stored sequence. A sale moves a saved transaction record from Started to Sent and then to
 * Success, Failed or Ambiguous, which EvaluateBeforeSendAsync consults before any new sale, and an
 * unclear outcome triggers device lookups instead of a resend.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using IxveRo.Models;
using IxveRo.Services.Payment;
using IxveRo.Services.Payment.Hugin;

namespace IxveRo.Services.Payment.Pavo;

/// <summary>
/// Besides the logger and _lastMediators, state lives in the passed config, Preferences,
/// PavoRestTransactionStore and the static gate, so separate instances share the sequence counters,
/// the saved sale record and the lock.
/// </summary>
public class PavoRestService : IPavoRestService
{
    private readonly Microsoft.Extensions.Logging.ILogger<PavoRestService> _logger;

    /// <summary>
    /// Static with one slot, so only one public operation talks to the device at a time across
    /// every instance. SemaphoreSlim is not re-entrant, so gated methods call only the private
    /// helpers; calling another public method from inside would wait forever on the gate it already
    /// holds. The Preferences sequence counter is read and advanced with no other locking.
    /// </summary>
    private static readonly SemaphoreSlim PavoGate = new(1, 1);
    /// <summary>
    /// Most recent mediator list parsed by GetPaymentMediatorsAsync or TryLoadMealMediatorAsync;
    /// replaced as a whole each time, and empty until one of them runs.
    /// </summary>
    private List<PavoMediatorItem> _lastMediators = new();

    public PavoRestService(Microsoft.Extensions.Logging.ILogger<PavoRestService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns the sequence the device last reported, as stored by SyncSequence, or 0 when no reply
    /// has carried one; this is separate from the next-to-send counter under SeqKey.
    /// </summary>
    public int GetLastKnownSequence(CashRegisterConfig config)
        => Microsoft.Maui.Storage.Preferences.Default.Get(LastSeqKey(config), 0);

    public string GetLastTransactionDate(CashRegisterConfig config)
    {
        // The value kept in the config extras wins, and the Preferences copy written by
        // StampLastTransaction is the fallback; an empty string means nothing has been stamped for
        // this device key.
        var fromConfig = PavoConfigExtras.GetLastTransactionDate(config);
        if (!string.IsNullOrWhiteSpace(fromConfig)) return fromConfig;
        return Microsoft.Maui.Storage.Preferences.Default.Get(LastTxnKey(config), string.Empty);
    }

    public async Task<PavoOperationResult> TestConnectionAsync(CashRegisterConfig config, CancellationToken ct = default)
    {
        // Fails before taking the gate, so a missing IP never holds up other callers; the result
        // has error kind client and status 0.
        if (string.IsNullOrWhiteSpace(config.IpAddress))
            return PavoOperationResult.Fail("PAVO cihaz IP adresi belirtilmemiş.", "client", 0);

        // Captured before the call because the branches below may change config.IsPaired, and the
        // busy and transport branches report the pairing as it stood before the ping.
        var wasPaired = config.IsPaired;

        // The wait sits before the try so that a cancelled wait never reaches the finally and
        // releases a slot this call did not take.
        await PavoGate.WaitAsync(ct);
        try
        {
            // Ping sends only a TransactionHandle with a sequence from GetNextSequence;
            // ApplyHandleToConfig then resyncs the counter if the reply carries a handle.
            var result = await PostHandleAsync(config, "Ping", ct).ConfigureAwait(false);
            ApplyHandleToConfig(config, result);

            // Busy: transportu değiştirdirmez, eşleşme durumu bilinmiyor
            if (string.Equals(result.ErrorKind, "busy", StringComparison.OrdinalIgnoreCase))
            {
                // Reported as live even though no pairing proof came back, and config.IsPaired is
                // left as it was.
                result.PairingState = wasPaired ? PavoPairingState.Paired : PavoPairingState.Unknown;
                result.IsLiveConnected = true;
                result.Message = result.Message + " Eşleştirme durumu değiştirilmedi; ping satış/yazdırma sırasında atlandı.";
                return result;
            }

            // Only a 2xx JSON reply without HasError gets here; it is taken as proof of pairing
            // and persisted in config.IsPaired.
            if (result.Success && !result.HasError)
            {
                config.IsPaired = true;
                result.PairingState = PavoPairingState.Paired;
                result.IsLiveConnected = true;
                // Records the reply's TransactionDate, or the local time when it has none, as the
                // last transaction date.
                StampLastTransaction(config, result);
                if (string.IsNullOrWhiteSpace(result.Message))
                    result.Message = "Cihaz bağlı ve eşleştirme aktif.";
                return result;
            }

            // A 401 or 403 status, or the word Unpaired in the message or body, means the device
            // answered but refuses this client, so pairing is cleared instead of kept.
            if (IsUnpairedEvidence(result))
            {
                config.IsPaired = false;
                result.PairingState = PavoPairingState.NotPaired;
                result.IsLiveConnected = false;
                if (string.IsNullOrWhiteSpace(result.Message))
                    result.Message = "Cihaz ile iletişim var ancak PAVO eşleştirmesi yapılmamış.";
                return result;
            }

            // Taşıma/IP hatasında mevcut eşleşme durumunu koru
            result.PairingState = wasPaired ? PavoPairingState.Paired : PavoPairingState.Unknown;
            // What remains are other device errors (non-2xx, HasError, empty or non-JSON body) and
            // transport failures; IsLiveConnected tells them apart.
            result.IsLiveConnected = IsLiveConnected(result);
            // Covers unreachable or zero-status results and the transport kinds timeout,
            // connection, connection_refused, tls and network; the message written here replaces
            // the earlier one and ends with the status, for example HTTP 0.
            if (!result.Reachable || result.HttpStatus <= 0 || IsTransportError(result.ErrorKind))
            {
                result.Message = "PAVO cihazına ulaşılamadı. Eşleştirme durumu değiştirilmedi. HTTP "
                    + result.HttpStatus.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            return result;
        }
        finally
        {
            PavoGate.Release();
        }
    }

    /// <summary>
    /// PAVO Local REST eşleştirme endpointi. Request body: { "TransactionHandle": { ... } }.
    /// </summary>
    public async Task<PavoOperationResult> PairDeviceAsync(CashRegisterConfig config, CancellationToken ct = default)
    {
        // Same early IP check as TestConnectionAsync, done outside the gate.
        if (string.IsNullOrWhiteSpace(config.IpAddress))
            return PavoOperationResult.Fail("PAVO cihaz IP adresi belirtilmemiş.", "client", 0);

        // Captured before the request so a failure can still report the earlier pairing;
        // SoftwareId is set just below, before BuildHandle copies it into the handle's Fingerprint
        // field.
        var wasPaired = config.IsPaired;
        // SoftwareId sabit "dev" — cihaz zaten "dev" ile eşleşmiş, her seferinde aynı olmalı
        config.SoftwareId = "dev";

        await PavoGate.WaitAsync(ct);
        try
        {
            // Pairing always sends sequence 1 through sequenceOverride, which skips
            // GetNextSequence, so pairing itself does not advance the stored counter; the reply's
            // handle can still resync it through ApplyHandleToConfig.
            var result = await PostHandleAsync(
                config,
                "Pairing",
                ct,
                sequenceOverride: 1).ConfigureAwait(false);

            ApplyHandleToConfig(config, result);

            if (result.Success && !result.HasError)
            {
                config.IsPaired = true;
                // Stored in UTC and set only when pairing succeeds.
                config.LastPairedAt = DateTime.UtcNow;
                config.SoftwareId = "dev";
                result.PairingState = PavoPairingState.Paired;
                result.IsLiveConnected = true;
                StampLastTransaction(config, result);
                if (string.IsNullOrWhiteSpace(result.Message))
                    result.Message = "PAVO cihazı başarıyla eşleştirildi.";
                return result;
            }

            if (IsUnpairedEvidence(result))
            {
                config.IsPaired = false;
                result.PairingState = PavoPairingState.NotPaired;
                result.IsLiveConnected = false;
                return result;
            }

            // For a failure that is neither success nor unpaired evidence, a config that was
            // paired stays Paired; otherwise the state from the result is kept, which
            // PostJsonAsync sets to Waiting on a timeout.
            result.PairingState = wasPaired ? PavoPairingState.Paired : result.PairingState;
            result.IsLiveConnected = IsLiveConnected(result);

            // Unlike TestConnectionAsync, the HTTP status is not checked here, so a non-2xx device
            // reply with a real status keeps its own message.
            if (!result.Reachable || IsTransportError(result.ErrorKind))
            {
                if (string.Equals(result.ErrorKind, "timeout", StringComparison.OrdinalIgnoreCase))
                {
                    // A timeout is reported as Waiting, with a message pointing the user to the
                    // confirmation on the device screen.
                    result.PairingState = PavoPairingState.Waiting;
                    result.Message = "PAVO eşleştirme zaman aşımına uğradı. Cihaz ekranındaki onayı kontrol edin.";
                }
                else if (string.IsNullOrWhiteSpace(result.Message))
                {
                    result.Message = "PAVO Local REST bağlantısı kurulamadı. Eşleştirme durumu değiştirilmedi.";
                }
            }

            return result;
        }
        finally
        {
            PavoGate.Release();
        }
    }

    public async Task<PavoOperationResult> ProcessFiscalSaleAsync(
        CashRegisterConfig config,
        PavoReceiptRequest saleRequest,
        CancellationToken ct = default)
    {
        // Checked before the gate, so an empty basket fails at once with error kind client and no
        // transaction record is written.
        if (saleRequest.Items == null || saleRequest.Items.Count == 0)
            return PavoOperationResult.Fail("PAVO mali fiş için en az bir ürün kalemi gereklidir.", "client", 0);

        await PavoGate.WaitAsync(ct);
        try
        {
            // For a meal-card sale with no meal amount the whole total is used; for example method
            // Yemek Kartı, MealAmount 0 and TotalAmount 120 give MealAmount 120. This runs before
            // NeedsMealMediatorLookup and FingerprintFromRequest, which therefore see the
            // defaulted amount.
            if (IsMealKind(saleRequest.PaymentMethod) && saleRequest.MealAmount <= 0 && saleRequest.TotalAmount > 0)
                saleRequest.MealAmount = saleRequest.TotalAmount;

            // Fetches PaymentMediators only when the sale involves a meal card and no meal
            // mediator is stored yet; a failed lookup is only logged, and BuildPaymentInfos then
            // reports the missing mediator.
            if (NeedsMealMediatorLookup(config, saleRequest))
                await TryLoadMealMediatorAsync(config, ct).ConfigureAwait(false);

            var fingerprint = PavoSaleGuard.FingerprintFromRequest(saleRequest);
            // The order number is the first non-blank of OrderNo, FiscalRequestId or a new
            // 32-character hex GUID, trimmed and cut to 32 characters; a 40-character
            // FiscalRequestId gives a 32-character OrderNo while FiscalRequestId itself stays
            // whole. It is written back so the catch blocks, and later calls with the same request
            // object, use the same number.
            var orderNo = ClampOrderNo(FirstNonEmpty(saleRequest.OrderNo, saleRequest.FiscalRequestId, Guid.NewGuid().ToString("N")));
            saleRequest.OrderNo = orderNo;
            if (string.IsNullOrWhiteSpace(saleRequest.FiscalRequestId))
                saleRequest.FiscalRequestId = orderNo;

            // Consults the saved transaction record before anything is sent; a non-null result is
            // returned as is, either a replay of an already finished same sale or a refusal
            // because an earlier sale is open or unresolved.
            var guard = await EvaluateBeforeSendAsync(config, saleRequest.FiscalRequestId, orderNo, fingerprint, ct).ConfigureAwait(false);
            if (guard != null)
                return guard;

            // Builds the PaymentInformations and AllowedPaymentMediators lists; a non-empty Error,
            // such as an unmapped mediator, stops the sale before any record is saved.
            var pay = BuildPaymentInfos(config, saleRequest);
            if (!string.IsNullOrEmpty(pay.Error))
                return PavoOperationResult.Fail(pay.Error, "client", 0);

            // Saved as Started before the items are built, and rewritten at each phase change
            // below, so EvaluateBeforeSendAsync and the recovery paths can see how far this sale
            // got.
            var txn = new PavoTransactionRecord
            {
                OrderNo = orderNo,
                FiscalRequestId = saleRequest.FiscalRequestId,
                PaymentMethod = saleRequest.PaymentMethod,
                TotalAmount = saleRequest.TotalAmount,
                CashAmount = saleRequest.CashAmount,
                CardAmount = saleRequest.CardAmount,
                MealAmount = saleRequest.MealAmount,
                SaleFingerprint = fingerprint,
                Phase = "Started"
            };
            PavoRestTransactionStore.Save(txn);

            var addedSales = new List<Dictionary<string, object?>>();
            foreach (var item in saleRequest.Items)
            {
                // Missing names and unit codes get fixed defaults, and GrossPriceAmount falls back
                // to TotalPrice when GrossPrice is 0 or negative; for example GrossPrice 0 and
                // TotalPrice 45.5 send 45.5 for both.
                var dictionary = new Dictionary<string, object?>
                {
                    ["Name"] = string.IsNullOrWhiteSpace(item.Name) ? "Ürün" : item.Name,
                    ["IsGeneric"] = false,
                    ["UnitCode"] = string.IsNullOrWhiteSpace(item.UnitCode) ? "KGM" : item.UnitCode,
                    ["ItemQuantity"] = item.Quantity,
                    ["UnitPriceAmount"] = item.UnitPrice,
                    ["GrossPriceAmount"] = item.GrossPrice > 0 ? item.GrossPrice : item.TotalPrice,
                    ["TotalPriceAmount"] = item.TotalPrice
                };
                // An explicit tax group code wins; otherwise the VAT rate is sent as
                // invariant-culture text, so a rate of 10 becomes the text 10 whatever the device
                // culture.
                if (!string.IsNullOrWhiteSpace(item.TaxGroupCode))
                    dictionary["TaxGroupCode"] = item.TaxGroupCode;
                else
                    dictionary["TaxGroupCode"] = item.VatRate.ToString(System.Globalization.CultureInfo.InvariantCulture);

                if (!string.IsNullOrWhiteSpace(item.Barcode))
                    dictionary["Barcode"] = item.Barcode;
                addedSales.Add(dictionary);
            }

            // The merchant copy is printed when any card or meal amount is positive or the method
            // text is exactly one of the two card strings; a cash-only sale prints only the
            // customer receipt.
            bool printMerchant = saleRequest.CardAmount > 0 || saleRequest.MealAmount > 0 || saleRequest.PaymentMethod is "Kredi Kartı" or "Yemek Kartı";

            // Gross and total price both take TotalAmount. OrderNo is included so
            // GetSaleResultInternalAsync and RecoverInternalAsync can later look the sale up by
            // the same number.
            var complete = new Dictionary<string, object?>
            {
                ["RefererApp"] = "IxveRo",
                ["RefererAppVersion"] = "1.0.0",
                ["MainDocumentType"] = 1,
                ["GrossPrice"] = saleRequest.TotalAmount,
                ["TotalPrice"] = saleRequest.TotalAmount,
                ["CurrencyCode"] = "TRY",
                ["ExchangeRate"] = 1,
                ["AddedSaleItems"] = addedSales,
                ["PaymentInformations"] = pay.Items,
                ["AllowedPaymentMediators"] = pay.Allowed,
                ["SendResponseBeforePrint"] = true,
                ["TryAgainOnPaymentFailure"] = false,
                ["AllowDismissCardRead"] = true,
                ["CardReadTimeout"] = 60,
                ["CancelPaymentLater"] = false,
                ["SkipAmountCash"] = true,
                ["ShowCreditCardMenu"] = false,
                ["SelectedSlots"] = new object[] { "rf", "icc", "magneticStripe", "qr", "manual" },
                ["ReceiptInformation"] = new Dictionary<string, object?>
                {
                    ["ReceiptImageEnabled"] = false,
                    ["ReceiptWidth"] = "58mm",
                    ["PrintCustomerReceipt"] = true,
                    ["PrintCustomerReceiptCopy"] = false,
                    ["PrintMerchantReceipt"] = printMerchant,
                    ["EnableExchangeRateField"] = false
                },
                ["OrderNo"] = orderNo
            };

            if (saleRequest.CustomerParty != null)
                complete["CustomerParty"] = saleRequest.CustomerParty.ToRequestObject();

            // Saved as Sent immediately before the POST, so if the process stops mid-request the
            // saved phase is Sent, one of the phases EvaluateBeforeSendAsync reports as an unknown
            // outcome.
            txn.Phase = "Sent";
            PavoRestTransactionStore.Save(txn);

            // CompleteSale goes out with a fresh sequence from GetNextSequence; ApplySaleFields
            // can then turn an HTTP success into a failure, for example when there is no receipt
            // number and the sale is not suspended.
            var result = await PostSaleAsync(config, "CompleteSale", complete, ct).ConfigureAwait(false);
            ApplySaleFields(result);
            ApplyHandleToConfig(config, result);

            // If the device answered but the reply has neither a receipt nor an invoice number,
            // GetSaleResult is asked once more, by sale number or by order number when none came
            // back; its values replace this result only when it has one of those numbers.
            if (result.Reachable && !IsTransportError(result.ErrorKind)
                && string.IsNullOrWhiteSpace(result.ReceiptNo) && string.IsNullOrWhiteSpace(result.InvoiceNo))
            {
                var followUp = await GetSaleResultInternalAsync(config, orderNo, result.SaleNumber, ct).ConfigureAwait(false);
                if (followUp != null && followUp.Reachable)
                {
                    if (!string.IsNullOrWhiteSpace(followUp.ReceiptNo) || !string.IsNullOrWhiteSpace(followUp.InvoiceNo))
                    {
                        result.ReceiptNo = FirstNonEmpty(followUp.ReceiptNo, followUp.InvoiceNo);
                        result.Success = followUp.Success;
                        result.InvoiceNo = followUp.InvoiceNo;
                        if (!string.IsNullOrWhiteSpace(followUp.SaleNumber))
                            result.SaleNumber = followUp.SaleNumber;
                        result.PaidAmount = followUp.PaidAmount ?? result.PaidAmount;
                        result.RemainingAmount = followUp.RemainingAmount;
                        result.IsSuspendedSale = followUp.IsSuspendedSale;
                        result.HasError = followUp.HasError;
                        result.RawBody = followUp.RawBody;
                    }
                }
            }

            // Classifies the merged result: unreachable is non-definitive, an error or a missing
            // receipt is a definitive failure, suspended or unpaid is phase PAYMENT, and a receipt
            // or invoice number is success.
            MarkDefinitiveFromSale(result);

            // When the caller asks for card approval checks, any declined entry in AddedPayments
            // of the final raw body turns a success into a failure, even if a receipt number came
            // back.
            if (saleRequest.CheckCardApproval && result.Success && !result.HasError && HasDeclinedCard(result))
            {
                result.Success = false;
                result.HasError = true;
                result.Phase = "Failed";
                if (string.IsNullOrWhiteSpace(result.Message))
                    result.Message = "Kart ödemesi onaylanmadı.";
            }

            txn.SaleNumber = result.SaleNumber;
            // The receipt number falls back to the invoice number, so a sale with only an invoice
            // number still counts as having a receipt below.
            txn.ReceiptNo = FirstNonEmpty(result.ReceiptNo, result.InvoiceNo);
            txn.InvoiceNo = result.InvoiceNo;

            // Success needs both the Success flag and a receipt or invoice number; the record then
            // becomes Success with a UTC completion time and a line in the recovery log.
            if (result.Success && !string.IsNullOrWhiteSpace(txn.ReceiptNo))
            {
                txn.Phase = "Success";
                txn.CompletedAtUtc = DateTime.UtcNow;
                PavoRestTransactionStore.Save(txn);
                PavoRestTransactionStore.AppendRecoveryLog($"PAVO CompleteSale BAŞARILI: Sipariş {orderNo}, SatışNo: {txn.SaleNumber}, FişNo: {txn.ReceiptNo}, Tutar: {saleRequest.TotalAmount} TL");
                StampLastTransaction(config, result);
                result.OrderNo = orderNo;
                result.IsLiveConnected = true;
                return result;
            }

            // Transport failures and non-definitive results, which include every unreachable
            // reply, are not reported as failures: the device may have printed, so
            // RecoverInternalAsync looks the sale up first.
            if (IsTransportError(result.ErrorKind) || !result.Definitive)
            {
                var recovered = await RecoverInternalAsync(config, orderNo, result.SaleNumber, ct).ConfigureAwait(false);
                if (recovered != null && recovered.Success && !string.IsNullOrWhiteSpace(FirstNonEmpty(recovered.ReceiptNo, recovered.InvoiceNo)))
                {
                    txn.SaleNumber = recovered.SaleNumber;
                    txn.ReceiptNo = FirstNonEmpty(recovered.ReceiptNo, recovered.InvoiceNo);
                    txn.InvoiceNo = recovered.InvoiceNo;
                    txn.Phase = "Success";
                    txn.CompletedAtUtc = DateTime.UtcNow;
                    PavoRestTransactionStore.Save(txn);
                    StampLastTransaction(config, recovered);
                    recovered.OrderNo = orderNo;
                    recovered.IsLiveConnected = true;
                    return recovered;
                }

                // Without a recovered receipt the record is left Ambiguous with the device message
                // as LastError, and the result is marked non-definitive with RecoveryRequired so
                // the caller does not treat it as a plain failure; no payment is resent.
                txn.Phase = "Ambiguous";
                txn.LastError = result.Message;
                PavoRestTransactionStore.Save(txn);
                PavoRestTransactionStore.AppendRecoveryLog($"PAVO CompleteSale BELİRSİZ: Sipariş {orderNo}, Hata: {result.Message}");

                result.Success = false;
                result.Definitive = false;
                result.RecoveryRequired = true;
                result.Phase = "Ambiguous";
                result.OrderNo = orderNo;
                if (string.IsNullOrWhiteSpace(result.Message))
                {
                    result.Message = "PAVO işlem sonucu belirsiz. Cihazda mali fiş kesilmiş olabilir; tekrar ödeme gönderilmedi.";
                }

                return result;
            }

            // A reachable, definitive failure, where the device refused or returned no receipt;
            // the record becomes Failed, a phase EvaluateBeforeSendAsync lets a new sale pass.
            txn.Phase = "Failed";
            txn.LastError = result.Message;
            PavoRestTransactionStore.Save(txn);
            PavoRestTransactionStore.AppendRecoveryLog($"PAVO CompleteSale BAŞARISIZ: Sipariş {orderNo}, Hata: {result.Message}");
            result.OrderNo = orderNo;
            // Here the live flag is simply whether the device replied at all.
            result.IsLiveConnected = result.Reachable;
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation and unexpected exceptions are not reported as plain failures:
            // AmbiguousResultAsync marks the record Ambiguous, tries recovery with the same token,
            // and returns the recovered sale or an ambiguous result. saleRequest.OrderNo already
            // holds the clamped number once it has been chosen above.
            return await AmbiguousResultAsync(config, saleRequest.OrderNo, "timeout", "PAVO işlem zaman aşımına uğradı! Cihazda mali fiş kesilmiş olabilir; tekrar ödeme gönderilmedi.", ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Logged with the exception before recovery starts; the returned message carries the
            // exception text and error kind network.
            _logger.LogError(ex, "PAVO CompleteSale hatası");
            return await AmbiguousResultAsync(config, saleRequest.OrderNo, "network", $"PAVO iletişim hatası: {ex.Message}. Sonuç belirsiz, kontrol ediniz.", ct).ConfigureAwait(false);
        }
        finally
        {
            // Released on every path, including the early returns from the guard and the payment
            // build.
            PavoGate.Release();
        }
    }

    /// <summary>
    /// PAVO Local REST nihai endpointi: CancelSale.
    /// Comprehensive REST belgesi: CancelSale endpointi açık fişleri (SaleNumber veya OrderNo) iptal eder veya terslersiniz.
    /// </summary>
    public async Task<PavoOperationResult> CancelOpenDocumentAsync(
        CashRegisterConfig config,
        string? saleNumber = null,
        string? orderNo = null,
        CancellationToken ct = default)
    {
        // Shares the gate with sales, so a cancel never overlaps a CompleteSale on the device.
        await PavoGate.WaitAsync(ct);
        try
        {
            // May be null, in which case only the explicit arguments can name the target.
            var savedTxn = PavoRestTransactionStore.Load();
            // Explicit arguments win, then the saved record, whose sale number is used only when no
            // order number or its own is given. SaleNumber is sent in preference to OrderNo. If
            // neither is known, the request carries no target.
            var savedMatches = savedTxn != null && (string.IsNullOrWhiteSpace(orderNo) ||
                string.Equals(ClampOrderNo(orderNo), ClampOrderNo(savedTxn.OrderNo), StringComparison.OrdinalIgnoreCase));
            // Example: no arguments and a saved record with SaleNumber S1 and OrderNo O1 send
            // SaleNumber S1; orderNo O2 against the saved O1 leaves the sale number empty and
            // sends OrderNo O2.
            var targetSaleNumber = saleNumber ?? (savedMatches ? savedTxn?.SaleNumber : null) ?? string.Empty;
            var targetOrderNo = orderNo ?? savedTxn?.OrderNo ?? string.Empty;

            // The cancel body always sets IsVoid with a fixed reason; the target key is added
            // below.
            var sale = new Dictionary<string, object?>
            {
                ["RefererApp"] = "IxveRo",
                ["RefererAppVersion"] = "1.0.0",
                ["CancelReason"] = "Satıştan Vazgeçildi.",
                ["IsVoid"] = true,
                ["SendResponseBeforePrint"] = true
            };

            if (!string.IsNullOrWhiteSpace(targetSaleNumber))
            {
                // A sale number is trimmed but not clamped, while an order number is clamped to 32
                // characters, as ProcessFiscalSaleAsync did when it sent it.
                sale["SaleNumber"] = targetSaleNumber.Trim();
            }
            else if (!string.IsNullOrWhiteSpace(targetOrderNo))
            {
                sale["OrderNo"] = ClampOrderNo(targetOrderNo);
            }

            // The reply goes through ApplySaleFields like a sale, so a body with the voided-sale
            // receipt text, or a status it treats as failed, ends with Success false even on HTTP
            // 200.
            var result = await PostSaleAsync(config, "CancelSale", sale, ct).ConfigureAwait(false);
            ApplySaleFields(result);
            ApplyHandleToConfig(config, result);
            result.IsLiveConnected = IsLiveConnected(result);
            // On success the saved record, if any, is marked Cancelled, and the result reports the
            // targets that were sent in place of whatever the reply parsed.
            if (result.Success && !result.HasError)
            {
                if (savedTxn != null)
                {
                    savedTxn.Phase = "Cancelled";
                    PavoRestTransactionStore.Save(savedTxn);
                }

                PavoRestTransactionStore.AppendRecoveryLog($"PAVO Fiş İptal Başarılı: SatışNo: {targetSaleNumber}");
                if (string.IsNullOrWhiteSpace(result.Message)) result.Message = "PAVO işlemi başarıyla iptal edildi.";
                result.SaleNumber = targetSaleNumber;
                result.OrderNo = targetOrderNo;
                StampLastTransaction(config, result);
            }
            else if (string.IsNullOrWhiteSpace(result.Message))
            {
                result.Message = "PAVO İptal Hatası.";
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PAVO CancelSale hatası");
            // Exceptions map to a failure with kind network and status 0; the saved record is not
            // changed.
            return PavoOperationResult.Fail($"PAVO iptal işlemi hatası: {ex.Message}", "network", 0);
        }
        finally
        {
            PavoGate.Release();
        }
    }

    /// <summary>
    /// PAVO Local REST nihai endpointi: CancelSale.
    /// Tamamlanmış (InvoiceNo üreten) mali belgelerin iptali için InvoiceNo gönderir.
    /// Comprehensive REST belgesi Kısım 18.4: CancelSale, InvoiceNo ile tamamlanmış satışı iptal edebilir.
    /// </summary>
    public async Task<PavoOperationResult> CancelCompletedSaleByInvoiceNoAsync(
        CashRegisterConfig config,
        string invoiceNo,
        CancellationToken ct = default)
    {
        // A blank invoice number fails before the gate and nothing is sent.
        if (string.IsNullOrWhiteSpace(invoiceNo))
            return PavoOperationResult.Fail("Fatura Numarası (InvoiceNo) girilmedi. CancelSale gönderilmedi.", "client", 0);

        await PavoGate.WaitAsync(ct);
        try
        {
            // Unlike CancelOpenDocumentAsync, this body targets the sale by InvoiceNo, sets
            // SendResponseBeforePrint false and EnableRefundMediatorsOnVoidFailure true.
            var sale = new Dictionary<string, object?>
            {
                ["IntegrationSaleType"] = 0,
                ["RefererApp"] = "IxveRo",
                ["RefererAppVersion"] = "1.0.0",
                ["InvoiceNo"] = invoiceNo.Trim(),
                ["CancelReason"] = "Satıştan Vazgeçildi.",
                ["IsVoid"] = true,
                ["SkipPaymentSummary"] = false,
                ["EnableRefundMediatorsOnVoidFailure"] = true,
                ["SendResponseBeforePrint"] = false
            };

            // No ApplySaleFields here: success is just a 2xx JSON reply without HasError, as
            // ParseHttpResult decides.
            var result = await PostSaleAsync(config, "CancelSale", sale, ct).ConfigureAwait(false);
            ApplyHandleToConfig(config, result);
            result.IsLiveConnected = IsLiveConnected(result);
            
            if (result.Success && !result.HasError)
            {
                result.Phase = "Cancelled";
                // Marks the saved record as cancelled only when its invoice or receipt number
                // matches the cancelled invoice number.
                var savedTxn = PavoRestTransactionStore.Load();
                // FirstNonEmpty turns a null stored number into an empty string before the
                // case-insensitive comparison with the trimmed argument.
                if (savedTxn != null &&
                    (string.Equals(FirstNonEmpty(savedTxn.InvoiceNo), invoiceNo.Trim(), StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(FirstNonEmpty(savedTxn.ReceiptNo), invoiceNo.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    savedTxn.Phase = "Cancelled";
                    PavoRestTransactionStore.Save(savedTxn);
                }
                StampLastTransaction(config, result);
                if (string.IsNullOrWhiteSpace(result.Message))
                    result.Message = $"Tamamlanmış satış iptal edildi. InvoiceNo: {invoiceNo.Trim()}";
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PAVO CancelSale InvoiceNo hatası");
            return PavoOperationResult.Fail($"PAVO iptal işlemi hatası: {ex.Message}", "network", 0);
        }
        finally
        {
            PavoGate.Release();
        }
    }

    /// <summary>
    /// PAVO Local REST nihai endpointi: GetSaleResult.
    /// </summary>
    public async Task<PavoOperationResult> QuerySaleResultAsync(
        CashRegisterConfig config,
        string orderNo,
        string? saleNumber = null,
        CancellationToken ct = default)
    {
        // Gated wrapper around GetSaleResultInternalAsync; other gated methods call the internal
        // version, since calling this one there would wait on the gate they hold.
        await PavoGate.WaitAsync(ct);
        try
        {
            // The sale number wins over the order number inside GetSaleResultInternalAsync; unlike
            // RefreshKnownSaleAsync, the saved transaction record is not touched.
            var result = await GetSaleResultInternalAsync(config, orderNo, saleNumber, ct).ConfigureAwait(false);
            ApplyHandleToConfig(config, result);
            result.IsLiveConnected = IsLiveConnected(result);
            StampLastTransaction(config, result);
            return result;
        }
        finally
        {
            PavoGate.Release();
        }
    }

    /// <summary>
    /// Re-reads one sale from the device and copies a Success or PAYMENT phase into the saved
    /// transaction record; any other phase leaves the record as it is.
    /// </summary>
    public async Task<PavoOperationResult> RefreshKnownSaleAsync(
        CashRegisterConfig config,
        string? saleNumber,
        string? orderNo,
        CancellationToken ct = default)
    {
        await PavoGate.WaitAsync(ct);
        try
        {
            var sn = (saleNumber ?? "").Trim();
            var on = (orderNo ?? "").Trim();
            // Queries by sale number alone when one is given and by order number alone otherwise;
            // with both blank no target key is sent.
            var result = string.IsNullOrEmpty(sn)
                ? await GetSaleResultInternalAsync(config, on, null, ct).ConfigureAwait(false)
                : await GetSaleResultInternalAsync(config, null, sn, ct).ConfigureAwait(false);
            ApplyHandleToConfig(config, result);
            result.IsLiveConnected = IsLiveConnected(result);
            StampLastTransaction(config, result);

            // On Success the record gets the sale, receipt and invoice numbers, the sale number
            // falling back to the requested one; on PAYMENT only the sale number is copied.
            var txn = PavoRestTransactionStore.Load();
            if (txn != null)
            {
                if (string.Equals(result.Phase, "Success", StringComparison.OrdinalIgnoreCase))
                {
                    txn.Phase = "Success";
                    txn.SaleNumber = FirstNonEmpty(result.SaleNumber, sn);
                    txn.ReceiptNo = FirstNonEmpty(result.ReceiptNo, result.InvoiceNo);
                    txn.InvoiceNo = result.InvoiceNo;
                    PavoRestTransactionStore.Save(txn);
                }
                else if (string.Equals(result.Phase, "PAYMENT", StringComparison.OrdinalIgnoreCase))
                {
                    txn.Phase = "PAYMENT";
                    txn.SaleNumber = FirstNonEmpty(result.SaleNumber, sn);
                    PavoRestTransactionStore.Save(txn);
                }
            }

            return result;
        }
        finally
        {
            PavoGate.Release();
        }
    }

    public async Task<PavoOperationResult> QueryLastProcessedSaleAsync(CashRegisterConfig config, CancellationToken ct = default)
    {
        await PavoGate.WaitAsync(ct);
        try
        {
            var result = await PostHandleAsync(config, "LastProcessedSale", ct).ConfigureAwait(false);
            // ApplySaleFields runs before MarkDefinitiveFromSale because the second reads the
            // receipt numbers and failure flags the first sets.
            ApplySaleFields(result);
            MarkDefinitiveFromSale(result);
            ApplyHandleToConfig(config, result);
            result.IsLiveConnected = IsLiveConnected(result);
            StampLastTransaction(config, result);
            return result;
        }
        finally
        {
            PavoGate.Release();
        }
    }

    public async Task<PavoOperationResult> GetPaymentMediatorsAsync(CashRegisterConfig config, CancellationToken ct = default)
    {
        await PavoGate.WaitAsync(ct);
        try
        {
            // The list is parsed even when the request failed; an empty or non-JSON body yields an
            // empty list.
            var result = await PostHandleAsync(config, "PaymentMediators", ct).ConfigureAwait(false);
            result.Mediators = ParseMediators(result.RawBody);
            _lastMediators = result.Mediators;
            ApplyHandleToConfig(config, result);
            result.IsLiveConnected = IsLiveConnected(result);
            // Only a successful reply gets the count message; a failed one keeps the message from
            // ParseHttpResult.
            if (result.Success)
                result.Message = result.Mediators.Count > 0
                    ? $"Ödeme araçları alındı ({result.Mediators.Count})"
                    : "PaymentMediators yanıtı alındı; listelenebilir öğe parse edilemedi.";
            return result;
        }
        finally
        {
            PavoGate.Release();
        }
    }

    /// <summary>
    /// PAVO Local REST nihai endpointi: ReverseLastPayment
    /// </summary>
    public async Task<PavoOperationResult> ReverseLastPaymentAsync(CashRegisterConfig config, CancellationToken ct = default)
    {
        await PavoGate.WaitAsync(ct);
        try
        {
            // The reversal always targets the sale number of the saved transaction record; without
            // one nothing is sent.
            var txn = PavoRestTransactionStore.Load();
            if (txn == null || string.IsNullOrWhiteSpace(txn.SaleNumber))
                return PavoOperationResult.Fail("Terslenecek son PAVO satış numarası bulunamadı.", "client", 0);

            var reversalData = new Dictionary<string, object?>
            {
                ["RefererApp"] = "IxveRo",
                ["RefererAppVersion"] = "1.0.0",
                ["SaleNumber"] = txn.SaleNumber,
                ["AllowDismissCardRead"] = true,
                ["CardReadTimeout"] = 60,
                ["SendResponseBeforePrint"] = true
            };

            // The payload sits under ReversalData next to the handle, not under Sale, so
            // PostJsonAsync is called directly instead of PostSaleAsync.
            var body = new Dictionary<string, object?>
            {
                ["TransactionHandle"] = BuildHandle(config),
                ["ReversalData"] = reversalData
            };

            var result = await PostJsonAsync(config, "ReverseLastPayment", body, ct).ConfigureAwait(false);
            // The reply is not run through ApplySaleFields, so Success is only the HTTP and
            // HasError verdict, and the saved record is left unchanged.
            ApplyHandleToConfig(config, result);
            result.SaleNumber = txn.SaleNumber;
            result.IsLiveConnected = IsLiveConnected(result);

            if (string.IsNullOrWhiteSpace(result.Message))
                result.Message = result.Success ? "Tersleme tamamlandı." : "Tersleme başarısız.";

            return result;
        }
        catch (Exception ex)
        {
            return PavoOperationResult.Fail($"PAVO tersleme hatası: {ex.Message}", "network", 0);
        }
        finally
        {
            PavoGate.Release();
        }
    }

    #region HTTP

    /// <summary>
    /// A new client and handler for each request, disposed by the using in PostJsonAsync; requests
    /// go out without a proxy and with Connection: close.
    /// </summary>
    private static HttpClient CreateClient(CashRegisterConfig config)
    {
        // Scheme and port come from the config extras, and a null IP falls back to 127.0.0.1.
        var scheme = PavoConfigExtras.UseHttps(config) ? "https" : "http";
        var port = PavoConfigExtras.ResolvePort(config);
        var host = (config.IpAddress ?? "127.0.0.1").Trim();
        var baseUri = new Uri($"{scheme}://{host}:{port}/");

        // Server certificates are judged by HuginPcLinkCertificateValidator.Validate with the
        // configured IP; a rejected handshake reaches PostJsonAsync as an HttpRequestException
        // wrapping an AuthenticationException and is reported as kind tls.
        var handler = new HttpClientHandler
        {
            UseProxy = false,
            ServerCertificateCustomValidationCallback = (request, cert, chain, errors) =>
                HuginPcLinkCertificateValidator.Validate(config.IpAddress, null, request, cert, chain, errors)
        };

        // The timeout is at least 30 seconds: TimeoutSeconds 10 gives 30, 0 or negative gives 60,
        // 90 gives 90. When it expires HttpClient throws a cancellation, which PostJsonAsync
        // reports as a timeout.
        return new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = baseUri,
            Timeout = TimeSpan.FromSeconds(Math.Max(30, config.TimeoutSeconds > 0 ? config.TimeoutSeconds : 60)),
            DefaultRequestHeaders = { ConnectionClose = true }
        };
    }

    /// <summary>
    /// Preferences keys are per device, keyed by serial number, then IP, then a shared default.
    /// Because ApplyHandleToConfig copies the serial from replies, a device first reached by IP can
    /// move to its serial key, whose counters start from their defaults.
    /// </summary>
    private static string SeqKey(CashRegisterConfig config)
        => "melvotro.pavo.seq." + (config.SerialNo ?? config.IpAddress ?? "default");

    private static string LastSeqKey(CashRegisterConfig config)
        => "melvotro.pavo.lastseq." + (config.SerialNo ?? config.IpAddress ?? "default");

    private static string LastTxnKey(CashRegisterConfig config)
        => "melvotro.pavo.lasttxn." + (config.SerialNo ?? config.IpAddress ?? "default");

    /// <summary>
    /// Returns the stored value and saves the one after it, so the key always holds the next
    /// sequence to send; an absent key starts at 1.
    /// </summary>
    private static int GetNextSequence(CashRegisterConfig config)
    {
        var key = SeqKey(config);
        var current = Microsoft.Maui.Storage.Preferences.Default.Get(key, 1);
        // Sıra 1 → 2 → ... → 2147482647 → 1 (PAVO max değeri aşınca 1'e dön)
        var next = current >= 2147482647 ? 1 : current + 1;
        // Example: stored 5 returns 5 and stores 6; stored 2147482647 returns 2147482647 and
        // stores 1.
        Microsoft.Maui.Storage.Preferences.Default.Set(key, next);
        return current;
    }

    /// <summary>
    /// Ignores zero or negative values. A device-reported 41 sets the next sequence to 42 and the
    /// last known one to 41, so local numbering follows the device.
    /// </summary>
    private static void SyncSequence(CashRegisterConfig config, int deviceSeq)
    {
        if (deviceSeq <= 0) return;
        Microsoft.Maui.Storage.Preferences.Default.Set(SeqKey(config), deviceSeq + 1);
        Microsoft.Maui.Storage.Preferences.Default.Set(LastSeqKey(config), deviceSeq);
    }

    /// <summary>
    /// Each handle carries the serial number (empty until learned), local time without a zone and a
    /// Fingerprint that is SoftwareId or dev when blank. Without an override a sequence number is
    /// consumed even if the request later fails.
    /// </summary>
    private static Dictionary<string, object?> BuildHandle(CashRegisterConfig config, int? sequenceOverride = null)
    {
        var seq = sequenceOverride ?? GetNextSequence(config);
        var fingerprint = string.IsNullOrWhiteSpace(config.SoftwareId) ? "dev" : config.SoftwareId;
        return new Dictionary<string, object?>
        {
            ["SerialNumber"] = config.SerialNo ?? string.Empty,
            ["TransactionDate"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
            ["TransactionSequence"] = seq,
            ["Fingerprint"] = fingerprint
        };
    }

    /// <summary>
    /// Posts a body holding only a TransactionHandle, as used for Ping, Pairing, LastProcessedSale
    /// and PaymentMediators.
    /// </summary>
    private async Task<PavoOperationResult> PostHandleAsync(
        CashRegisterConfig config,
        string path,
        CancellationToken ct,
        int? sequenceOverride = null)
    {
        var body = new Dictionary<string, object?>
        {
            ["TransactionHandle"] = BuildHandle(config, sequenceOverride)
        };

        return await PostJsonAsync(config, path, body, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps a sale-shaped payload under Sale next to a fresh handle, so every call advances the
    /// sequence.
    /// </summary>
    private async Task<PavoOperationResult> PostSaleAsync(
        CashRegisterConfig config,
        string path,
        Dictionary<string, object?> sale,
        CancellationToken ct)
    {
        var body = new Dictionary<string, object?>
        {
            ["TransactionHandle"] = BuildHandle(config),
            ["Sale"] = sale
        };

        return await PostJsonAsync(config, path, body, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Never throws: non-2xx replies go to ParseHttpResult with their status, and exceptions become
    /// failed results, so callers branch on ErrorKind, Reachable and Definitive.
    /// </summary>
    private async Task<PavoOperationResult> PostJsonAsync(
        CashRegisterConfig config,
        string path,
        Dictionary<string, object?> body,
        CancellationToken ct)
    {
        try
        {
            using var client = CreateClient(config);
            // Default JsonSerializer options, so dictionary keys go out exactly as written and
            // decimal amounts as JSON numbers.
            var json = JsonSerializer.Serialize(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await client.PostAsync(path, content, ct).ConfigureAwait(false);
            var respText = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return ParseHttpResult(path, (int)response.StatusCode, respText);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including HttpClient's own timeout, is an unknown outcome:
            // non-definitive with RecoveryRequired, pairing state Waiting and kind timeout.
            return new PavoOperationResult
            {
                Success = false,
                Definitive = false,
                RecoveryRequired = true,
                PairingState = PavoPairingState.Waiting,
                Message = path == "Pairing"
                    ? "PAVO eşleştirme zaman aşımına uğradı. Cihaz ekranındaki onayı kontrol edin."
                    : "PAVO işlem zaman aşımına uğradı.",
                ErrorKind = "timeout"
            };
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "PAVO {Path} ağ hatası", path);
            // A TLS handshake failure appears as an AuthenticationException inside the
            // HttpRequestException and is reported as kind tls; other request failures as
            // connection.
            var kind = ex.InnerException is AuthenticationException ? "tls" : "connection";
            return PavoOperationResult.Fail($"PAVO erişim hatası: {ex.Message}", kind, 0);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PAVO {Path} hatası", path);
            return PavoOperationResult.Fail($"PAVO erişim hatası: {ex.Message}", "network", 0);
        }
    }

    /// <summary>
    /// Reachable follows from a positive status, Definitive is set only once the body parses as
    /// JSON, and Success needs a 2xx status with HasError absent or false.
    /// </summary>
    private static PavoOperationResult ParseHttpResult(string operation, int httpStatus, string? respText)
    {
        var result = new PavoOperationResult
        {
            HttpStatus = httpStatus,
            RawBody = respText ?? string.Empty,
            Reachable = httpStatus > 0
        };

        // A blank body is a failure of kind empty, which is not a transport kind; Definitive is
        // not set on this path.
        if (string.IsNullOrWhiteSpace(respText))
        {
            result.Success = false;
            result.Message = $"{operation} boş yanıt.";
            result.ErrorKind = "empty";
            return result;
        }

        try
        {
            using var doc = JsonDocument.Parse(respText);
            var root = doc.RootElement;
            // HasError may be a JSON boolean or the text true or false; the message comes from
            // Message, else ErrorMessage.
            var hasError = TryGetBool(root, "HasError") ?? false;
            var msg = FirstNonEmpty(TryGetString(root, "Message"), TryGetString(root, "ErrorMessage"));
            var code = TryGetInt(root, "ErrorCode");

            result.HasError = hasError;
            result.ErrorCode = code;
            result.Message = msg ?? string.Empty;

            // A 401 or 403 is flagged as an error even when the body says HasError false;
            // IsUnpairedEvidence keys on the same statuses.
            if (httpStatus is 401 or 403)
                result.HasError = true;

            // Example: status 500 with HasError false, or status 200 with HasError true, both end
            // here as definitive failures, with the device message or a generic one naming the
            // operation and status.
            if (hasError || httpStatus < 200 || httpStatus >= 300)
            {
                result.Success = false;
                result.Definitive = true; // Explicit cihaz hatası, tekrar kontrol edince de aynı
                if (string.IsNullOrWhiteSpace(result.Message))
                    result.Message = $"{operation} hatası (HTTP {httpStatus}).";
                return result;
            }

            // A 2xx reply with no error flag is a success at HTTP level only; sale callers refine
            // it afterwards with ApplySaleFields and MarkDefinitiveFromSale.
            result.Success = true;
            result.Definitive = true;
            if (string.IsNullOrWhiteSpace(result.Message))
                result.Message = operation + " başarılı";
            return result;
        }
        catch (JsonException)
        {
            // A non-JSON body gets kind parse, which is not a transport error.
            result.Success = false;
            result.Message = $"{operation} yanıtı JSON değil.";
            result.ErrorKind = "parse";
            return result;
        }
    }

    /// <summary>
    /// Copies what the device says about itself from the reply's TransactionHandle: serial into
    /// SerialNo, Fingerprint into HardwareId, and a positive sequence into the stored counters.
    /// Replies without a handle, or that are not JSON, change nothing.
    /// </summary>
    private static void ApplyHandleToConfig(CashRegisterConfig config, PavoOperationResult result)
    {
        if (result == null || string.IsNullOrWhiteSpace(result.RawBody)) return;

        try
        {
            using var doc = JsonDocument.Parse(result.RawBody);
            if (!TryGetProperty(doc.RootElement, "TransactionHandle", out var handle)) return;

            var serial = TryGetString(handle, "SerialNumber") ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(serial))
            {
                config.SerialNo = serial;
                result.SerialNumber = serial;
            }

            var fp = TryGetString(handle, "Fingerprint") ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(fp))
            {
                config.HardwareId = fp;
                result.DeviceFingerprint = fp;
            }

            // Only a positive sequence is synced; a handle with TransactionSequence 41 makes the
            // next request use 42.
            var seq = TryGetInt(handle, "TransactionSequence");
            if (seq.HasValue && seq.Value > 0)
            {
                SyncSequence(config, seq.Value);
                result.ResponseSequence = seq;
                result.LastKnownSequence = seq;
            }

            var txnDate = TryGetString(handle, "TransactionDate") ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(txnDate))
                result.LastTransactionDate = txnDate;
        }
        catch
        {
            // TransactionHandle zorunlu değil
        }
    }

    /// <summary>
    /// Uses the reply's TransactionDate or else the current local time, and writes it to both
    /// Preferences and the config extras, which GetLastTransactionDate reads config first.
    /// </summary>
    private static void StampLastTransaction(CashRegisterConfig config, PavoOperationResult result)
    {
        var lastDate = FirstNonEmpty(result.LastTransactionDate, DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
        Microsoft.Maui.Storage.Preferences.Default.Set(LastTxnKey(config), lastDate);
        PavoConfigExtras.SetLastTransactionDate(config, lastDate);
        result.LastTransactionDate = lastDate;

        // Fills the sequence only when the reply gave none, using the last device-reported value
        // or 0.
        if (result.LastKnownSequence is null)
            result.LastKnownSequence = Microsoft.Maui.Storage.Preferences.Default.Get(LastSeqKey(config), 0);
    }

    #endregion

    #region Parsing

    /// <summary>
    /// CompleteSale / GetSaleResult response: { Data: { SaleNumber, Sale: { ... }, AddedPayments, ... }, HasError }
    /// </summary>
    private static void ApplySaleFields(PavoOperationResult result)
    {
        // Sale fields are read from Data, falling back to the root, and from Data.Sale, falling
        // back to Data; each number overwrites the earlier value, and an absent one becomes an
        // empty string.
        if (result == null || string.IsNullOrWhiteSpace(result.RawBody)) return;

        try
        {
            using var doc = JsonDocument.Parse(result.RawBody);
            var root = doc.RootElement;

            var data = TryGetProperty(root, "Data", out var d) ? d : root;
            var sale = TryGetProperty(data, "Sale", out var s) ? s : data;

            result.SaleNumber = FirstNonEmpty(
                TryGetString(data, nameof(result.SaleNumber)),
                TryGetString(root, nameof(result.SaleNumber)),
                TryGetString(sale, nameof(result.SaleNumber)));

            result.OrderNo = FirstNonEmpty(
                TryGetString(data, nameof(result.OrderNo)),
                TryGetString(root, nameof(result.OrderNo)),
                TryGetString(sale, nameof(result.OrderNo)));

            result.InvoiceNo = FirstNonEmpty(
                TryGetString(data, nameof(result.InvoiceNo)),
                TryGetString(sale, nameof(result.InvoiceNo)),
                ReadFirstFinancialInvoiceNo(data));

            // ReceiptNo falls back to the invoice number and then the first FinancialDocuments
            // entry, so a reply with any invoice number counts as having a receipt.
            result.ReceiptNo = FirstNonEmpty(
                TryGetString(data, "ReceiptNo"),
                TryGetString(data, "ReceiptNumber"),
                TryGetString(sale, "ReceiptNo"),
                TryGetString(sale, "ReceiptNumber"),
                result.InvoiceNo,
                ReadFirstFinancialInvoiceNo(data));

            result.RemainingAmount = TryGetDecimal(data, "RemainingPaymentAmount") ?? TryGetDecimal(sale, "RemainingPaymentAmount");
            result.IsSuspendedSale = TryGetBool(data, "IsSuspendedSale") ?? TryGetBool(sale, "IsSuspendedSale");
            // PaidAmount sums AddedPayments without declined entries, from Data first and Sale
            // second; null when neither has any amounts.
            result.PaidAmount = SumAddedPayments(data) ?? SumAddedPayments(sale);

            var statusId = TryGetInt(data, "StatusId") ?? TryGetInt(sale, "StatusId");

            // FirstNonEmpty returns an empty string rather than null, so Contains just yields
            // false when neither receipt JSON is present; a match on the fixed voided-sale text
            // marks the sale voided.
            var isVoidCompleted = FirstNonEmpty(
                TryGetString(data, "CustomerReceiptJson"),
                TryGetString(sale, "CustomerReceiptJson")).Contains("SATIŞTAN VAZGEÇİLDİ", StringComparison.OrdinalIgnoreCase);

            var isCardDeclined = HasDeclinedCard(data) || HasDeclinedCard(sale);
            // A sale counts as suspended when IsSuspendedSale is true or StatusId is 23.
            var isSuspended = result.IsSuspendedSale == true || statusId == 23;
            var hasReceipt = !string.IsNullOrWhiteSpace(result.ReceiptNo);

            var forceFailure = false;
            var declineReason = ReadDeclineReason(data) ?? ReadDeclineReason(sale);
            
            // Forced failure covers a voided receipt or StatusId 7 or 3 whatever else is present,
            // and, without a receipt, a declined card or any StatusId other than 4 on a
            // non-suspended sale. Example: no receipt, StatusId 4, not suspended is not forced but
            // falls into the next branch and still fails.
            if (isVoidCompleted || statusId == 7 || statusId == 3)
            {
                forceFailure = true;
            }
            else if (!hasReceipt)
            {
                forceFailure = isCardDeclined || (!isSuspended && statusId.HasValue && statusId.Value != 4);
            }

            if (forceFailure)
            {
                result.Success = false;
                result.HasError = true;
                result.ReceiptNo = string.Empty;
                result.Phase = "Failed";
                // The reason is the device's decline description or a fixed text, trimmed and
                // given a period unless it ends with . or !; for example limit exceeded becomes
                // limit exceeded. followed by the retry text.
                var reason = !string.IsNullOrWhiteSpace(declineReason) ? declineReason : "Kartın işlem izni yok / ödeme onaylanmadı";
                reason = reason.Trim();
                if (!reason.EndsWith('.') && !reason.EndsWith('!')) reason += ".";
                result.Message = $"{reason} Yeniden deneyiniz.";
            }
            else if (!isSuspended && !hasReceipt)
            {
                // No receipt and not suspended is a failure, and a blank or success-worded message
                // is replaced so a sale without a receipt never shows a success text.
                result.Success = false;
                result.HasError = true;
                result.ReceiptNo = string.Empty;
                result.Phase = "Failed";
                if (string.IsNullOrWhiteSpace(result.Message) || result.Message.Contains("başarılı", StringComparison.OrdinalIgnoreCase))
                {
                    result.Message = "Mali fiş üretilmedi veya ödeme onaylanmadı. Yeniden deneyiniz.";
                }
            }
        }
        catch
        {
            /* üst seviye mesaj kalabilir */
        }
    }

    /// <summary>
    /// HasError true → hata; ReceiptNo/InvoiceNo varsa başarı; fiş yokken RemainingAmount>0 → askıda — yeni fiş yok.
    /// </summary>
    private static void MarkDefinitiveFromSale(PavoOperationResult result)
    {
        // Order matters: reachability first, then explicit errors, then suspended or unpaid, then
        // receipt. An unreachable reply stays non-definitive, so the sale paths try recovery
        // instead of reporting failure.
        if (!result.Reachable)
        {
            result.Definitive = false;
            return;
        }

        if (result.HasError || !result.Success)
        {
            result.Definitive = true;
            result.Success = false;
            result.Phase = "Failed";
            return;
        }

        var hasReceipt = !string.IsNullOrWhiteSpace(result.ReceiptNo) || !string.IsNullOrWhiteSpace(result.InvoiceNo);
        // An unpaid remainder counts only without a receipt and above half a cent: RemainingAmount
        // 0.004 is ignored, while 0.01 puts the sale in phase PAYMENT.
        var hasRemaining = !hasReceipt && result.RemainingAmount.HasValue && result.RemainingAmount.Value > 0.005m;

        if (result.IsSuspendedSale == true || hasRemaining)
        {
            result.Definitive = true;
            result.Success = false;
            result.Phase = "PAYMENT";
            // The message is replaced; with sale number S1 it names S1 and states that no new
            // receipt was sent.
            result.Message = "Askıda satış bulundu."
                + (string.IsNullOrWhiteSpace(result.SaleNumber) ? "" : $" Satış no: {result.SaleNumber}.")
                + " Yeni fiş gönderilmedi.";
            return;
        }

        if (hasReceipt)
        {
            // A receipt means nothing is outstanding, so RemainingAmount is forced to 0 and a
            // blank ReceiptNo takes the invoice number.
            result.RemainingAmount = 0;
            result.Definitive = true;
            result.Success = true;
            result.Phase = "Success";
            if (string.IsNullOrWhiteSpace(result.ReceiptNo))
                result.ReceiptNo = result.InvoiceNo;
            return;
        }

        // HTTP 200 ama fiş yok — başarı sayma
        result.Definitive = true;
        result.Success = false;
        result.Phase = "Failed";
        if (string.IsNullOrWhiteSpace(result.Message) || result.Message.Contains("başarılı", StringComparison.OrdinalIgnoreCase))
            result.Message = "Mali fiş üretilmedi veya ödeme onaylanmadı. Yeniden deneyiniz.";
    }

    #endregion

    #region Sale guard & recovery

    /// <summary>
    /// Returns null when the new sale may be sent, or a result to hand back instead. The branch
    /// depends on the saved record's Phase and on PavoSaleGuard.IsSameSale.
    /// </summary>
    private async Task<PavoOperationResult?> EvaluateBeforeSendAsync(
        CashRegisterConfig config,
        string fiscalRequestId,
        string orderNo,
        string fingerprint,
        CancellationToken ct)
    {
        var txn = PavoRestTransactionStore.Load();
        if (txn == null || string.IsNullOrWhiteSpace(txn.Phase)) return null;

        var sameSale = PavoSaleGuard.IsSameSale(txn, fiscalRequestId, orderNo, fingerprint);

        // A finished sale blocks only a resend of itself, and only while LocalSaveConsumed is
        // false; the stored numbers are then returned as a success without contacting the device.
        // Any other new sale goes ahead.
        if (string.Equals(txn.Phase, "Success", StringComparison.OrdinalIgnoreCase))
        {
            if (sameSale && !txn.LocalSaveConsumed)
            {
                return new PavoOperationResult
                {
                    Success = true,
                    Definitive = true,
                    SaleNumber = txn.SaleNumber,
                    ReceiptNo = txn.ReceiptNo,
                    InvoiceNo = txn.InvoiceNo,
                    OrderNo = txn.OrderNo,
                    Phase = "Success",
                    Message = "Bu satış için mali belge zaten kesildi. Aynı işlem tekrar gönderilmedi."
                };
            }

            return null;
        }

        // Failed and Cancelled records never block a new sale.
        if (string.Equals(txn.Phase, "Failed", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(txn.Phase, "Cancelled", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Phases that PavoSaleGuard.IsInFlightPhase does not count as in flight also let the sale
        // through.
        if (!PavoSaleGuard.IsInFlightPhase(txn.Phase))
            return null;

        PavoOperationResult? queried = null;
        try
        {
            // The earlier sale is looked up by its saved order number, or the new one when the
            // record has none; exceptions are only logged and treated as no answer.
            queried = await GetSaleResultInternalAsync(config, FirstNonEmpty(txn.OrderNo, orderNo), txn.SaleNumber, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PAVO satış koruması GetSaleResult hatası");
        }

        // An earlier sale found completed upgrades the record to Success. A resend of that same
        // sale gets the device's result; a different sale is refused with kind client and the same
        // already-issued message.
        if (queried != null && queried.Reachable && PavoSaleGuard.IsCompletedSale(queried))
        {
            txn.Phase = "Success";
            txn.SaleNumber = queried.SaleNumber;
            txn.ReceiptNo = FirstNonEmpty(queried.ReceiptNo, queried.InvoiceNo);
            txn.InvoiceNo = queried.InvoiceNo;
            PavoRestTransactionStore.Save(txn);

            if (sameSale && !txn.LocalSaveConsumed)
            {
                queried.Message = "Bu satış için mali belge zaten kesildi. Aynı işlem tekrar gönderilmedi.";
                return queried;
            }

            return PavoOperationResult.Fail(
                "Bu satış için mali belge zaten kesildi. Aynı işlem tekrar gönderilmedi.",
                "client",
                0);
        }

        // An open sale on the device yields kind busy, which IsLiveConnected counts as connected.
        if (queried != null && queried.Reachable && PavoSaleGuard.IsOpenSale(queried))
        {
            return PavoOperationResult.Fail("Mali işlem devam ediyor. Yeni fiş gönderilmedi.", "busy", 0);
        }

        // No answer, a transport error, or a saved phase of Ambiguous or Sent means the outcome is
        // unknown, so the result asks for recovery and carries the earlier sale and order numbers.
        if (queried == null || !queried.Reachable || IsTransportError(queried.ErrorKind) ||
            string.Equals(txn.Phase, "Ambiguous", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(txn.Phase, "Sent", StringComparison.OrdinalIgnoreCase))
        {
            return new PavoOperationResult
            {
                Success = false,
                Definitive = false,
                RecoveryRequired = true,
                ErrorKind = "unknown",
                SaleNumber = txn.SaleNumber,
                OrderNo = txn.OrderNo,
                Message = "Önceki mali işlemin sonucu belirsiz. Cihaz doğrulanmadan yeni fiş gönderilmedi."
            };
        }

        // Any other in-flight phase with a reachable answer that is neither completed nor open is
        // reported busy.
        return PavoOperationResult.Fail("Mali işlem devam ediyor. Yeni fiş gönderilmedi.", "busy", 0);
    }

    /// <summary>
    /// Shared by the guard, the follow-up after CompleteSale, recovery and the query methods; it
    /// does not take the gate, so it must run with the gate already held.
    /// </summary>
    private async Task<PavoOperationResult?> GetSaleResultInternalAsync(
        CashRegisterConfig config,
        string? orderNo,
        string? saleNumber,
        CancellationToken ct)
    {
        // Receipt JSON is requested, and ApplySaleFields reads CustomerReceiptJson from the reply
        // to spot a voided sale.
        var sale = new Dictionary<string, object?>
        {
            ["ReceiptImageEnabled"] = false,
            ["ReceiptJsonEnabled"] = true,
            ["ReceiptTextEnabled"] = false,
            ["ReceiptInformation"] = new Dictionary<string, object?>
            {
                ["ReceiptImageEnabled"] = false,
                ["ReceiptWidth"] = "58mm",
                ["PrintCustomerReceipt"] = true,
                ["PrintCustomerReceiptCopy"] = false,
                ["PrintMerchantReceipt"] = true,
                ["EnableExchangeRateField"] = false,
                ["ReceiptJsonEnabled"] = true,
                ["ReceiptTextEnabled"] = false
            }
        };

        // A sale number is preferred; an order number is clamped to 32 characters as when it was
        // sent; with neither, no target key is sent.
        var sn = (saleNumber ?? "").Trim();
        if (!string.IsNullOrWhiteSpace(sn))
            sale["SaleNumber"] = sn;
        else if (!string.IsNullOrWhiteSpace(orderNo))
            sale["OrderNo"] = ClampOrderNo(orderNo);

        var result = await PostSaleAsync(config, "GetSaleResult", sale, ct).ConfigureAwait(false);
        ApplySaleFields(result);
        MarkDefinitiveFromSale(result);
        return result;
    }

    /// <summary>
    /// Two lookups, each accepted only with Success, no error flag and a receipt or invoice number:
    /// GetSaleResult by sale or order number, then LastProcessedSale. Returns null when neither
    /// qualifies or an exception is thrown.
    /// </summary>
    private async Task<PavoOperationResult?> RecoverInternalAsync(
        CashRegisterConfig config,
        string orderNo,
        string? saleNumber,
        CancellationToken ct)
    {
        try
        {
            var byOrder = await GetSaleResultInternalAsync(config, orderNo, saleNumber, ct).ConfigureAwait(false);
            if (byOrder != null && byOrder.Success && !byOrder.HasError &&
                !string.IsNullOrWhiteSpace(FirstNonEmpty(byOrder.ReceiptNo, byOrder.InvoiceNo)))
                return byOrder;

            var last = await PostHandleAsync(config, "LastProcessedSale", ct).ConfigureAwait(false);
            ApplySaleFields(last);
            MarkDefinitiveFromSale(last);
            if (last.Success && !last.HasError &&
                !string.IsNullOrWhiteSpace(FirstNonEmpty(last.ReceiptNo, last.InvoiceNo)))
            {
                // The last processed sale is accepted only if its order number matches,
                // case-insensitively, or no order number was given; otherwise it may belong to
                // another sale.
                if (string.Equals(last.OrderNo, orderNo, StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(orderNo))
                    return last;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PAVO satış kurtarma hatası");
        }

        return null;
    }

    /// <summary>
    /// Marks the saved record, or a new one holding only the order number, Ambiguous and logs it
    /// before any recovery call, so the record already reads Ambiguous if recovery is cut short.
    /// </summary>
    private async Task<PavoOperationResult> AmbiguousResultAsync(
        CashRegisterConfig config,
        string? orderNo,
        string errorKind,
        string message,
        CancellationToken ct)
    {
        var txn = PavoRestTransactionStore.Load() ?? new PavoTransactionRecord { OrderNo = orderNo };
        txn.Phase = "Ambiguous";
        txn.LastError = message;
        PavoRestTransactionStore.Save(txn);
        PavoRestTransactionStore.AppendRecoveryLog($"PAVO CompleteSale BELİRSİZ ({errorKind}): Sipariş {orderNo}");

        // A recovered receipt turns the record into Success; otherwise the caller gets a
        // non-definitive result with RecoveryRequired and the given kind and message.
        var recovered = await RecoverInternalAsync(config, orderNo, txn.SaleNumber, ct).ConfigureAwait(false);
        if (recovered != null && recovered.Success && !string.IsNullOrWhiteSpace(FirstNonEmpty(recovered.ReceiptNo, recovered.InvoiceNo)))
        {
            txn.Phase = "Success";
            txn.SaleNumber = recovered.SaleNumber;
            txn.ReceiptNo = FirstNonEmpty(recovered.ReceiptNo, recovered.InvoiceNo);
            txn.InvoiceNo = recovered.InvoiceNo;
            txn.CompletedAtUtc = DateTime.UtcNow;
            PavoRestTransactionStore.Save(txn);
            return recovered;
        }

        return new PavoOperationResult
        {
            Success = false,
            Definitive = false,
            RecoveryRequired = true,
            OrderNo = orderNo,
            Message = message,
            ErrorKind = errorKind,
            Phase = "Ambiguous"
        };
    }

    #endregion

    #region Payment handling

    /// <summary>
    /// Stores as the YEMEK_KARTI mediator the first listed entry that
    /// PavoManualTestHelper.IsMealMediatorName accepts or whose PaymentTypeId is 3. Entries without
    /// an Id are skipped, and failures are only logged.
    /// </summary>
    private async Task TryLoadMealMediatorAsync(CashRegisterConfig config, CancellationToken ct)
    {
        try
        {
            var med = await PostHandleAsync(config, "PaymentMediators", ct).ConfigureAwait(false);
            med.Mediators = ParseMediators(med.RawBody);
            _lastMediators = med.Mediators;
            foreach (var m in med.Mediators)
            {
                if (m == null || string.IsNullOrWhiteSpace(m.Id)) continue;
                if (PavoManualTestHelper.IsMealMediatorName(m.Name) || m.PaymentTypeId == "3")
                {
                    PavoConfigExtras.SetMediator(config, "YEMEK_KARTI", m.Id.Trim());
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PAVO PaymentMediators okunamadı");
        }
    }

    /// <summary>
    /// True only when the sale involves a meal card, by method or by a positive meal amount, and no
    /// meal mediator is stored in the config.
    /// </summary>
    private static bool NeedsMealMediatorLookup(CashRegisterConfig config, PavoReceiptRequest request)
    {
        if (!IsMealKind(request.PaymentMethod) && request.MealAmount <= 0) return false;
        var stored = PavoConfigExtras.GetStoredMediator(config, "YEMEK_KARTI");
        return string.IsNullOrWhiteSpace(stored);
    }

    /// <summary>
    /// Works on local copies of the amounts, so the request is not changed. Single-method sales get
    /// one payment line; split sales get up to three, in the order card, meal, cash.
    /// </summary>
    private PaymentBuild BuildPaymentInfos(CashRegisterConfig config, PavoReceiptRequest request)
    {
        var result = new PaymentBuild();
        var method = NormalizeOdeme(request.PaymentMethod);
        var cash = request.CashAmount;
        var card = request.CardAmount;
        var meal = request.MealAmount;
        var total = request.TotalAmount;

        // An unset amount for the chosen method takes the whole total; for example Kredi Kartı
        // with CardAmount 0 and TotalAmount 250 pays 250 by card.
        if (method == "KREDI_KARTI" && card <= 0) card = total;
        if (method == "NAKIT" && cash <= 0) cash = total;
        if (method == "YEMEK_KARTI" && meal <= 0) meal = total;

        // Split when the method is PARCALI or more than one amount is positive. Example: cash 40
        // and card 60 add a card line of 60, then a cash line of 40. A missing card or meal
        // mediator stops at once with Error set; a split with all amounts zero returns no items
        // and no error.
        if (method == "PARCALI" ||
            ((cash > 0 ? 1 : 0) + (card > 0 ? 1 : 0) + (meal > 0 ? 1 : 0) > 1))
        {
            if (card > 0 && !TryAddPayment(result, config, "KREDI_KARTI", card)) return result;
            if (meal > 0 && !TryAddPayment(result, config, "YEMEK_KARTI", meal)) return result;
            if (cash > 0) TryAddPayment(result, config, "NAKIT", cash);
            return result;
        }

        var paymentKind = method == "KREDI_KARTI" ? "KREDI_KARTI" : method == "YEMEK_KARTI" ? "YEMEK_KARTI" : "NAKIT";
        decimal amount = method == "KREDI_KARTI" ? card : method == "YEMEK_KARTI" ? meal : cash;
        // A single-method sale with no positive amount is rejected before any mediator lookup.
        if (amount <= 0)
        {
            result.Error = "Satış tutarı geçersiz.";
            return result;
        }

        TryAddPayment(result, config, paymentKind, amount);
        return result;
    }

    /// <summary>
    /// Adds matching entries to Items and Allowed so the two lists stay in step; sets Error and
    /// returns false when the config has no mediator for the kind.
    /// </summary>
    private static bool TryAddPayment(PaymentBuild result, CashRegisterConfig config, string kind, decimal amount)
    {
        var mediator = PavoConfigExtras.GetMediator(config, kind);
        if (string.IsNullOrWhiteSpace(mediator))
        {
            result.Error = kind == "YEMEK_KARTI"
                ? "PAVO yemek kartı ödeme aracı tanımlı değil. Cihazdan PaymentMediators alınamadı, satış gönderilmedi."
                : "PAVO ödeme aracı eşlenmemiş: " + kind + ".";
            return false;
        }

        // A numeric mediator id is sent as a JSON number and anything else as a string; for
        // example 12 goes out as 12, not as the text 12.
        object mediatorObj = int.TryParse(mediator, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var mediatorId) ? mediatorId : mediator;
        result.Items.Add(new Dictionary<string, object?>
        {
            ["Mediator"] = mediatorObj,
            ["Amount"] = amount,
            ["CurrencyCode"] = "TRY",
            ["ExchangeRate"] = 1
        });
        result.Allowed.Add(new Dictionary<string, object?>
        {
            ["Mediator"] = mediatorObj
        });
        return true;
    }

    /// <summary>
    /// Maps free payment text to one of four kinds. The test order matters: KART alone means credit
    /// card unless YEMEK is also present, so a meal-card text reaches the second test. Blank or
    /// unknown text is NAKIT.
    /// </summary>
    private static string NormalizeOdeme(string? raw)
    {
        var x = (raw ?? "").Trim().ToUpperInvariant();
        if (x.Contains("KREDI") || (x.Contains("KART") && !x.Contains("YEMEK"))) return "KREDI_KARTI";
        if (x.Contains("YEMEK") || x.Contains("MEAL")) return "YEMEK_KARTI";
        if (x.Contains("PARCA") || x.Contains("PARÇA")) return "PARCALI";
        return "NAKIT";
    }

    private static bool IsMealKind(string? method) => NormalizeOdeme(method) == "YEMEK_KARTI";

    #endregion

    #region State helpers

    /// <summary>
    /// Busy wins over everything because a busy device is answering; transport errors, a missing
    /// status and unpaired evidence each mean not connected.
    /// </summary>
    private static bool IsLiveConnected(PavoOperationResult result)
    {
        if (string.Equals(result.ErrorKind, "busy", StringComparison.OrdinalIgnoreCase))
            return true;
        if (IsTransportError(result.ErrorKind)) return false;
        if (!result.Reachable || result.HttpStatus <= 0) return false;
        if (IsUnpairedEvidence(result)) return false;
        return true;
    }

    /// <summary>
    /// The text match is case-insensitive and runs over both the message and the raw body.
    /// </summary>
    private static bool IsUnpairedEvidence(PavoOperationResult result)
    {
        if (result.HttpStatus is 401 or 403) return true;
        var combined = (result.Message + " " + result.RawBody).Trim();
        return combined.Contains("Unpaired", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Kinds set by PostJsonAsync and the catch blocks; empty, parse, client, busy and unknown are
    /// not transport errors.
    /// </summary>
    private static bool IsTransportError(string? errorKind) =>
        string.Equals(errorKind, "timeout", StringComparison.OrdinalIgnoreCase)
        || string.Equals(errorKind, "connection", StringComparison.OrdinalIgnoreCase)
        || string.Equals(errorKind, "connection_refused", StringComparison.OrdinalIgnoreCase)
        || string.Equals(errorKind, "tls", StringComparison.OrdinalIgnoreCase)
        || string.Equals(errorKind, "network", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parses RawBody and checks Data, or the root when Data is absent, but unlike ApplySaleFields
    /// not Data.Sale; an unparseable body counts as not declined.
    /// </summary>
    private static bool HasDeclinedCard(PavoOperationResult result)
    {
        if (string.IsNullOrWhiteSpace(result.RawBody)) return false;
        try
        {
            using var doc = JsonDocument.Parse(result.RawBody);
            var root = doc.RootElement;
            var data = TryGetProperty(root, "Data", out var d) ? d : root;
            return HasDeclinedCard(data);
        }
        catch { return false; }
    }

    /// <summary>
    /// A payment counts as declined when its StatusId is 3 or its OnlinePayment ResponseCode is
    /// present and neither 00 nor 0; one such entry is enough.
    /// </summary>
    private static bool HasDeclinedCard(JsonElement data)
    {
        // Perakende ödemeleri kontrol et: AddedPayments -> [{ StatusId: 3, OnlinePayment: { ResponseCode: "05" } }]
        if (!TryGetProperty(data, "AddedPayments", out var payments) || payments.ValueKind != JsonValueKind.Array)
            return false;

        foreach (var p in payments.EnumerateArray())
        {
            var statusId = TryGetInt(p, "StatusId");
            string? respCode = null;
            if (TryGetProperty(p, "OnlinePayment", out var op))
                respCode = TryGetString(op, "ResponseCode");

            if (statusId == 3 || (!string.IsNullOrEmpty(respCode) && respCode != "00" && respCode != "0"))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Takes the first payment whose OnlinePayment has a ResponseDescription and returns its last
    /// non-empty line trimmed; for example A, a line break, then B gives B.
    /// </summary>
    private static string? ReadDeclineReason(JsonElement data)
    {
        if (!TryGetProperty(data, "AddedPayments", out var payments) || payments.ValueKind != JsonValueKind.Array)
            return null;

        foreach (var p in payments.EnumerateArray())
        {
            if (TryGetProperty(p, "OnlinePayment", out var op))
            {
                var desc = TryGetString(op, "ResponseDescription");
                if (!string.IsNullOrWhiteSpace(desc))
                {
                    var lines = desc.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    return lines.Length > 0 ? lines[^1].Trim() : desc.Trim();
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Entries with StatusId 3 are skipped and amounts come from PaymentAmount, else Amount; 50, a
    /// skipped 50 and an Amount of 20 sum to 70. Null when the array is missing or no entry had an
    /// amount.
    /// </summary>
    private static decimal? SumAddedPayments(JsonElement data)
    {
        if (!TryGetProperty(data, "AddedPayments", out var p) || p.ValueKind != JsonValueKind.Array)
            return null;

        decimal sum = 0;
        var any = false;
        foreach (var entry in p.EnumerateArray())
        {
            if (TryGetInt(entry, "StatusId") == 3) continue; // Reddedilen ödemeler sayılmaz

            var amt = TryGetDecimal(entry, "PaymentAmount") ?? TryGetDecimal(entry, "Amount");
            if (amt.HasValue)
            {
                sum += amt.Value;
                any = true;
            }
        }
        return any ? sum : null;
    }

    /// <summary>
    /// First non-blank InvoiceNo or DocumentNo among FinancialDocuments, else an empty string.
    /// </summary>
    private static string ReadFirstFinancialInvoiceNo(JsonElement data)
    {
        if (!TryGetProperty(data, "FinancialDocuments", out var docs) || docs.ValueKind != JsonValueKind.Array)
            return string.Empty;

        foreach (var doc in docs.EnumerateArray())
        {
            var no = FirstNonEmpty(TryGetString(doc, "InvoiceNo"), TryGetString(doc, "DocumentNo"));
            if (!string.IsNullOrWhiteSpace(no)) return no;
        }

        return string.Empty;
    }

    /// <summary>
    /// Any parse failure yields an empty list.
    /// </summary>
    private static List<PavoMediatorItem> ParseMediators(string? rawBody)
    {
        var list = new List<PavoMediatorItem>();
        if (string.IsNullOrWhiteSpace(rawBody)) return list;

        try
        {
            using var doc = JsonDocument.Parse(rawBody);
            CollectMediatorArrays(doc.RootElement, list, 0);
        }
        catch { }

        return list;
    }

    /// <summary>
    /// Walks the JSON down to depth 8 and harvests every array holding at least one object with an
    /// id-like field, then keeps descending into it. Duplicate ids are dropped only within one
    /// array, so the same id in two arrays is listed twice.
    /// </summary>
    private static void CollectMediatorArrays(JsonElement node, List<PavoMediatorItem> items, int depth)
    {
        if (depth > 8) return;

        if (node.ValueKind == JsonValueKind.Array)
        {
            var mediatorCount = 0;
            foreach (var el in node.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                if (!string.IsNullOrWhiteSpace(Pick(el, "Id", "ID", "MediatorId", "PaymentMediatorId", "Mediator", "Code")))
                    mediatorCount++;
            }

            if (mediatorCount > 0)
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var el in node.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.Object) continue;
                    var item = new PavoMediatorItem
                    {
                        Id = Pick(el, "Id", "ID", "MediatorId", "PaymentMediatorId", "Mediator", "Code"),
                        Name = Pick(el, "Name", "Title", "Description", "MediatorName", "Text", "Caption"),
                        Type = Pick(el, "Type", "MediatorType", "PaymentType", "Kind"),
                        Status = Pick(el, "Status", "State"),
                        PaymentTypeId = Pick(el, "PaymentTypeId", "PaymentTypeID")
                    };
                    if (!string.IsNullOrWhiteSpace(item.Id) && seen.Add(item.Id))
                        items.Add(item);
                }
            }

            foreach (var el in node.EnumerateArray())
                CollectMediatorArrays(el, items, depth + 1);
            return;
        }

        if (node.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in node.EnumerateObject())
                CollectMediatorArrays(prop.Value, items, depth + 1);
        }
    }

    /// <summary>
    /// Returns the first key, in the order given, whose value is a non-blank string, number or
    /// boolean; empty when none matches.
    /// </summary>
    private static string Pick(JsonElement obj, params string[] keys)
    {
        foreach (var k in keys)
        {
            var v = TryGetString(obj, k);
            if (!string.IsNullOrWhiteSpace(v)) return v;
        }
        return string.Empty;
    }

    #endregion

    #region JSON helpers

    /// <summary>
    /// Returns false instead of throwing when the element is not an object; the name match is
    /// case-sensitive, so HasError and hasError differ.
    /// </summary>
    private static bool TryGetProperty(JsonElement el, string name, out JsonElement value)
    {
        if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out value))
            return true;
        value = default;
        return false;
    }

    private static string? TryGetString(JsonElement el, string name)
    {
        if (!TryGetProperty(el, name, out var v)) return null;
        // Numbers come back as their raw JSON text and booleans as lowercase true or false, so ids
        // and codes sent as numbers still compare as strings.
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null
        };
    }

    private static bool? TryGetBool(JsonElement el, string name)
    {
        if (!TryGetProperty(el, name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.True) return true;
        if (v.ValueKind == JsonValueKind.False) return false;
        if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b)) return b;
        return null;
    }

    /// <summary>
    /// A number must be an Int32 written without a fraction: 4 parses, while 4.0 and 3000000000
    /// give null; numeric strings are parsed with the invariant culture.
    /// </summary>
    private static int? TryGetInt(JsonElement el, string name)
    {
        if (!TryGetProperty(el, name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)) return i;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var i2)) return i2;
        return null;
    }

    /// <summary>
    /// Accepts JSON numbers or invariant-culture strings such as 12.50; in 12,50 the comma is read
    /// as a thousands separator, giving 1250.
    /// </summary>
    private static decimal? TryGetDecimal(JsonElement el, string name)
    {
        if (!TryGetProperty(el, name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d;
        if (v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(),
            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d2))
            return d2;
        return null;
    }

    /// <summary>
    /// Trims, then keeps at most 32 characters; null gives an empty string.
    /// </summary>
    private static string ClampOrderNo(string? value)
    {
        var s = (value ?? "").Trim();
        return s.Length <= 32 ? s : s[..32];
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string, never null, which lets
    /// callers chain string calls on the result.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        return string.Empty;
    }

    #endregion

    /// <summary>
    /// Result of BuildPaymentInfos: TryAddPayment fills Items and Allowed in parallel, and a
    /// non-empty Error means the sale is not sent.
    /// </summary>
    private sealed class PaymentBuild
    {
        public List<Dictionary<string, object?>> Items { get; } = new();
        public List<Dictionary<string, object?>> Allowed { get; } = new();
        public string Error { get; set; } = string.Empty;
    }
}
