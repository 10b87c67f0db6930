/*
 * Drives a fiscal cash register over HTTPS and JSON for sales, card retries, resumes after paper
 * problems, cancels, customer-statement slips and free-form slips. Each public operation validates
 * the CashRegisterConfig, builds its own HttpClient and sends requests through SendHttpAsync.
 * SendHttpAsync queues every call behind one static semaphore and turns timeouts and transport
 * errors into flags instead of exceptions. The progress of the current document (its id, phase,
 * card-capture and uncertainty flags) is kept in HuginPcLinkTransactionStore: it is loaded at the
 * start of an operation, saved as steps move the device forward, and cleared once a document is
 * confirmed completed or cancelled, so later calls can resume, retry or refuse. Wherever a card
 * charge may have happened but could not be confirmed, the code reports the outcome as uncertain
 * and sends no new charge or cancel. Private helpers read response bodies with System.Text.Json
 * and return null on missing fields or malformed JSON.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using IxveRo.Models;
using Microsoft.Extensions.Logging;

namespace IxveRo.Services.Payment.Hugin
{
    /// <summary>
    /// Apart from the logger, instances keep no state between calls. Every operation creates and
    /// disposes its own HttpClient. State shared between operations lives in two places: the static
    /// DeviceGate semaphore and the record persisted by HuginPcLinkTransactionStore, which ties
    /// separate calls such as a sale, a later resume and a cancel to the same document.
    /// </summary>
    public class HuginPcLinkService : IHuginPcLinkService, IDisposable
    {
        private readonly ILogger<HuginPcLinkService> _logger;
        private bool _disposed;

        public HuginPcLinkService(ILogger<HuginPcLinkService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Tests connectivity with a single GET of /v1/status. requireSerial is false, so a device
        /// that has not been paired yet can still be tested. Success only needs a 2xx HTTP code,
        /// not a SUCCESS status in the body. ErrorMessage carries a status text even on success.
        /// </summary>
        public async Task<HuginCompleteResult> TestConnectionAsync(CashRegisterConfig config, CancellationToken ct = default)
        {
            var result = new HuginCompleteResult();
            var validationError = ValidateConfig(config, requireSerial: false);
            if (!string.IsNullOrEmpty(validationError))
            {
                result.Success = false;
                result.ErrorMessage = validationError;
                result.ErrorCode = "CONFIG_INVALID";
                return result;
            }

            try
            {
                using var client = CreateHttpClient(config);
                // includeSerial is true, but SendHttpAsync adds the serial header only when
                // config.SerialNo is non-blank, so unpaired devices are queried without it.
                var http = await SendHttpAsync(client, config, HttpMethod.Get, "/v1/status", null, includeSerial: true, ct).ConfigureAwait(false);

                result.HttpStatus = http.HttpStatus;
                result.TimedOut = http.TimedOut;
                result.Unreachable = http.ConnectionFailed;
                result.RedactedRaw = http.Body;

                // Transport failures are checked before the HTTP code because HttpStatus stays 0
                // when no response arrived at all. The fallback message names the configured
                // address and port.
                if (http.TimedOut || http.ConnectionFailed)
                {
                    result.Success = false;
                    result.ErrorMessage = http.Error ?? "Hugin cihaza ulaşılamadı (" + config.IpAddress + ":" + config.Port + ")";
                    result.ErrorCode = http.TimedOut ? "TIMEOUT" : "UNREACHABLE";
                    return result;
                }

                if (!http.IsSuccessStatusCode)
                {
                    result.Success = false;
                    // ErrorCode becomes the numeric HTTP status as text, for example "500". The
                    // device's own error description is preferred for the message when the body
                    // has one.
                    result.ErrorMessage = ExtractErrorMessage(http.Body) ?? ("Hugin HTTP " + http.HttpStatus);
                    result.ErrorCode = http.HttpStatus.ToString();
                    return result;
                }

                // ParseDeviceStatus tolerates an empty or non-JSON body and returns a status with
                // null fields. A 2xx reply with no usable body therefore still reports success,
                // with state IDLE.
                var status = ParseDeviceStatus(http.Body);
                result.Success = true;
                result.HuginStatus = status.State ?? "IDLE";
                result.DocumentId = status.ActiveDocumentId;
                result.ReceiptNo = status.ReceiptNo;
                
                // Success is set either way here; an open document only changes the message text
                // and does not make the test fail.
                if (status.IsDoc)
                {
                    result.ErrorMessage = "Hugin bağlı. Açık belge var (DOC).";
                }
                else
                {
                    result.ErrorMessage = "Hugin bağlı. Durum: " + (status.State ?? "IDLE");
                }
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Hugin bağlantı testi sırasında istisna oluştu.");
                result.Success = false;
                result.ErrorMessage = "Hugin bağlantı hatası: " + ex.Message;
                result.ErrorCode = "EXCEPTION";
                return result;
            }
        }

        /// <summary>
        /// Pairs by reading /v1/settings and taking serialNo from the response. The serial is
        /// written into the passed config object, which the sale, retry, resume and slip operations
        /// need because they validate with requireSerial true. This method changes only the
        /// in-memory object.
        /// </summary>
        public async Task<HuginCompleteResult> PairDeviceAsync(CashRegisterConfig config, CancellationToken ct = default)
        {
            var result = new HuginCompleteResult();
            var validationError = ValidateConfig(config, requireSerial: false);
            if (!string.IsNullOrEmpty(validationError))
            {
                result.Success = false;
                result.ErrorMessage = validationError;
                result.ErrorCode = "CONFIG_INVALID";
                return result;
            }

            try
            {
                using var client = CreateHttpClient(config);
                // The serial header is left out on purpose, since pairing is the step that obtains
                // the serial.
                var http = await SendHttpAsync(client, config, HttpMethod.Get, "/v1/settings", null, includeSerial: false, ct).ConfigureAwait(false);

                result.HttpStatus = http.HttpStatus;
                result.TimedOut = http.TimedOut;
                result.Unreachable = http.ConnectionFailed;
                result.RedactedRaw = http.Body;

                if (http.TimedOut || http.ConnectionFailed)
                {
                    result.Success = false;
                    result.ErrorMessage = http.Error ?? "Hugin cihaza ulaşılamadı (" + config.IpAddress + ":" + config.Port + ")";
                    result.ErrorCode = http.TimedOut ? "TIMEOUT" : "UNREACHABLE";
                    return result;
                }

                // IsHuginSuccess is stricter than the plain HTTP check used by the connection
                // test: it needs a 2xx code other than 206 and a body status of SUCCESS.
                if (!http.IsHuginSuccess)
                {
                    result.Success = false;
                    result.HuginStatus = http.HuginStatus;
                    result.ErrorMessage = ExtractErrorMessage(http.Body) ?? ("Hugin eşleştirme başarısız: HTTP " + http.HttpStatus);
                    result.ErrorCode = http.HttpStatus.ToString();
                    return result;
                }

                // ExtractSerialNo prefers data.serialNo and falls back to a root serialNo. A
                // missing or blank serial fails pairing with NO_SERIAL even when the device
                // answered SUCCESS.
                var newSerial = ExtractSerialNo(http.Body);
                if (!string.IsNullOrWhiteSpace(newSerial))
                {
                    result.Success = true;
                    // ReceiptNo is reused to carry the new serial number back to the caller; Phase
                    // PAIRED marks this result as a pairing result.
                    result.ReceiptNo = newSerial;
                    result.HuginStatus = http.HuginStatus;
                    result.Phase = "PAIRED";
                    result.ErrorMessage = "Eşleştirme başarılı. Cihaz Seri No: " + newSerial;
                    config.SerialNo = newSerial;
                    return result;
                }

                result.Success = false;
                result.ErrorMessage = "Hugin eşleştirme tamamlanamadı. Cihaz Seri Numarası dönmedi.";
                result.ErrorCode = "NO_SERIAL";
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Hugin eşleştirme sırasında istisna oluştu.");
                result.Success = false;
                result.ErrorMessage = "Eşleştirme hatası: " + ex.Message;
                result.ErrorCode = "EXCEPTION";
                return result;
            }
        }

        /// <summary>
        /// Never throws and never reports an error code. A config problem yields State
        /// CONFIG_ERROR. A transport failure, a non-2xx reply, an empty body or an exception
        /// returns the freshly created status with IsReachable left unset.
        /// </summary>
        public async Task<HuginDeviceStatus> GetDeviceStatusAsync(CashRegisterConfig config, CancellationToken ct = default)
        {
            var status = new HuginDeviceStatus();
            var cfgError = ValidateConfig(config, requireSerial: false);
            if (!string.IsNullOrEmpty(cfgError))
            {
                status.State = "CONFIG_ERROR";
                return status;
            }

            try
            {
                using var client = CreateHttpClient(config);
                var http = await SendHttpAsync(client, config, HttpMethod.Get, "/v1/status", null, includeSerial: true, ct).ConfigureAwait(false);
                if (http.IsHttpSuccess && !string.IsNullOrWhiteSpace(http.Body))
                {
                    status = ParseDeviceStatus(http.Body);
                    status.IsReachable = true;
                    return status;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Hugin durum kontrolü yapılamadı.");
            }
            return status;
        }

        /// <summary>
        /// Runs one fiscal sale. It validates the input and totals, then checks the persisted
        /// record and the live device status so that an earlier document is neither duplicated nor
        /// silently discarded. It then opens a SALE document, completes it with items and payments,
        /// and confirms the document closed. Phase changes go through HuginPcLinkTransactionStore
        /// so a later call can resume, retry or refuse. Failures before the first request leave the
        /// store untouched.
        /// </summary>
        public async Task<HuginCompleteResult> ExecuteSaleAsync(CashRegisterConfig config, HuginReceiptRequest receipt, CancellationToken ct = default)
        {
            var result = new HuginCompleteResult();
            var cfgError = ValidateConfig(config, requireSerial: true);
            if (!string.IsNullOrEmpty(cfgError))
            {
                result.Success = false;
                result.ErrorMessage = cfgError;
                result.ErrorCode = "CONFIG_INVALID";
                return result;
            }

            // A null receipt, a null line list and an empty line list are all rejected before any
            // device call.
            if (receipt == null || receipt.Lines == null || receipt.Lines.Count == 0)
            {
                result.Success = false;
                result.ErrorMessage = "Satış için ürün listesi boş.";
                result.ErrorCode = "EMPTY_ITEMS";
                return result;
            }

            var serverTotal = receipt.Lines.Sum(l => l.LineTotal);
            if (receipt.ToplamTutar <= 0m)
            {
                receipt.ToplamTutar = serverTotal;
            }
            if (Math.Abs(serverTotal - receipt.ToplamTutar) > 0.005m)
            {
                result.Success = false;
                result.ErrorMessage = $"Satır toplamı (₺{serverTotal:N2}) ile satış toplamı (₺{receipt.ToplamTutar:N2}) uyuşmuyor.";
                result.ErrorCode = "TOTAL_MISMATCH";
                return result;
            }

            // NormalizeOdeme collapses the free-text payment type into one of five labels. Every
            // branch below compares against those labels, never against the raw text.
            var odemeTuru = NormalizeOdeme(receipt.OdemeTipi);
            if (odemeTuru == "OPEN_ACCOUNT")
            {
                var sumForOpenAccount = receipt.Lines.Sum(l => l.LineTotal);
                if (Math.Abs(sumForOpenAccount - receipt.ToplamTutar) > 0.005m)
                {
                    result.Success = false;
                    result.ErrorMessage = $"Açık hesap ödeme tutarı (₺{receipt.ToplamTutar:N2}) ürün toplamı ile eşit değil.";
                    result.ErrorCode = "OPEN_ACCOUNT_MISMATCH";
                    return result;
                }
            }
            // Meal-card payments are refused before any request is sent. The message points to the
            // CHARGE_ACCOUNT document that PrintChargeAccountAsync opens.
            if (odemeTuru == "YEMEK_KARTI")
            {
                result.Success = false;
                result.ErrorMessage = "Yemek kartı SALE belgesi ile gönderilmez. Cari tahsilat / yemek kartı bilgi fişi (CHARGE_ACCOUNT) kullanın.";
                result.ErrorCode = "USE_CHARGE_ACCOUNT";
                return result;
            }
            // The cash and card parts must add up to the total within half a cent. Example: 60.00
            // cash plus 40.00 card for 100.00 passes. 60.00 plus 39.99 leaves 0.01 and stops with
            // SPLIT_MISMATCH.
            if (odemeTuru == "PARCALI")
            {
                var splitSum = receipt.NakitToplam + receipt.KartToplam;
                if (Math.Abs(splitSum - receipt.ToplamTutar) > 0.005m)
                {
                    result.Success = false;
                    result.ErrorMessage = $"Parçalı ödeme tutarları (Nakit: ₺{receipt.NakitToplam:N2} + Kart: ₺{receipt.KartToplam:N2}) toplamla eşleşmiyor.";
                    result.ErrorCode = "SPLIT_MISMATCH";
                    return result;
                }
            }

            // The request id falls back to the order id and then to a new GUID, so the record
            // always gets an id. txn is the record left by the previous operation; it is changed
            // in memory here and only written when a later step saves it.
            var fiscalId = receipt.FiscalRequestId ?? receipt.SiparisId ?? Guid.NewGuid().ToString("N");
            var txn = HuginPcLinkTransactionStore.Load();
            txn.FiscalRequestId = fiscalId;
            txn.SiparisId = receipt.SiparisId;

            using var client = CreateHttpClient(config);

            // The device is read before anything is opened so that leftover state can be handled
            // first. If it cannot be reached, FailUnreachable stores the record with phase UNKNOWN
            // and the sale stops.
            var statusHttp = await SendHttpAsync(client, config, HttpMethod.Get, "/v1/status", null, includeSerial: true, ct).ConfigureAwait(false);
            if (statusHttp.TimedOut || statusHttp.ConnectionFailed)
            {
                return FailUnreachable(statusHttp, txn);
            }

            var status = ParseDeviceStatus(statusHttp.Body);
            // If the previous attempt stopped on paper or recovery and left a document id, this
            // sale is not sent. If that document is still open, the caller must resume it. If it
            // has closed and lastDocuments shows it completed or gives a receipt number, the store
            // is cleared and that earlier document's result is returned as a success.
            if (IsPaperResumePhase(txn.Phase) && !string.IsNullOrWhiteSpace(txn.DocumentId))
            {
                // NormalizeDocumentId returns null for placeholder or path-like ids; the raw
                // stored id is then used for the comparison and the lookup.
                var txnDocId = NormalizeDocumentId(txn.DocumentId) ?? txn.DocumentId;
                if (status.HasOpenDocument &&
                    string.Equals((status.ActiveDocumentId ?? "").Trim(), txnDocId, StringComparison.OrdinalIgnoreCase))
                {
                    return new HuginCompleteResult
                    {
                        Success = false,
                        DocumentId = txnDocId,
                        NeedsResume = true,
                        StillOpen = true,
                        RecoveryRequired = true,
                        ErrorCode = "PAPER_OUT",
                        ErrorMessage = "Önceki Hugin belgesi kâğıt nedeniyle açık kaldı. Yeni satış gönderilmedi."
                    };
                }
                // If a different document is open, neither branch returns and control moves on to
                // the open-document handling below. If nothing is open and the earlier document
                // cannot be confirmed as completed, the sale stops with PAPER_OUT and the store is
                // kept for ResumeDocumentAsync.
                if (!status.HasOpenDocument)
                {
                    var last = FindLastDocument(statusHttp.Body, txnDocId);
                    // ONAYLANDI stands in for the receipt number when lastDocuments reports a
                    // completed status without one.
                    if (IsFiscalCompletedStatus(last.DocumentStatus) || !string.IsNullOrWhiteSpace(last.ReceiptNo))
                    {
                        HuginPcLinkTransactionStore.Clear();
                        return new HuginCompleteResult
                        {
                            Success = true,
                            DocumentId = txnDocId,
                            ReceiptNo = last.ReceiptNo ?? "ONAYLANDI",
                            Phase = "COMPLETED",
                            ErrorMessage = "Önceki Hugin belgesi tamamlandı. Fiş No: " + (last.ReceiptNo ?? "ONAYLANDI")
                        };
                    }
                    return new HuginCompleteResult
                    {
                        Success = false,
                        DocumentId = txnDocId,
                        NeedsResume = true,
                        RecoveryRequired = true,
                        ErrorCode = "PAPER_OUT",
                        ErrorMessage = "Önceki Hugin belgesi kâğıt nedeniyle açık kaldı. Yeni satış gönderilmedi."
                    };
                }
            }
            // A document left open by an earlier attempt blocks opening a new SALE. It is
            // cancelled automatically only when this store shows no card capture, settlement or
            // uncertain card outcome and the device reports no card payment on it.
            // Otherwise the sale stops with CARD_CAPTURED_OPEN_DOC, so a charged customer's
            // document is never discarded.
            if (status.IsDoc)
            {
                var oldDocId = status.ActiveDocumentId;
                // The record is saved with phase RECOVERY_REQUIRED, which IsPaperResumePhase
                // treats like PAPER_OUT. Every later sale therefore goes through the resume check
                // above before it can reach this point again.
                if (txn.HasCapturedCardPayment || txn.HasSettledCardPayment || txn.PaymentUncertain || status.ActiveDocumentHasEft)
                {
                    txn.DocumentId = oldDocId;
                    txn.Phase = "RECOVERY_REQUIRED";
                    HuginPcLinkTransactionStore.Save(txn);
                    HuginPcLinkTransactionStore.AppendRecoveryLog("DOC durumunda kart çekilmiş açık fiş tespit edildi. DocumentId: " + oldDocId);
                    return new HuginCompleteResult
                    {
                        Success = false,
                        DocumentId = oldDocId,
                        ErrorCode = "CARD_CAPTURED_OPEN_DOC",
                        ErrorMessage = "Hugin'de kart tahsilatı alınmış açık fiş var. Lütfen cihaz üzerinden fişi sonlandırın.",
                        RecoveryRequired = true
                    };
                }
                // The cancel response is not inspected. The open request that follows shows
                // whether the device accepted a new document. When the device reports DOC without
                // an id, nothing is cancelled.
                if (!string.IsNullOrWhiteSpace(oldDocId))
                {
                    _logger.LogInformation("Önceki açık belge iptal ediliyor: {DocId}", oldDocId);
                    await SendHttpAsync(client, config, HttpMethod.Post, "/v1/documents/" + oldDocId + "/cancel", null, includeSerial: true, ct).ConfigureAwait(false);
                }
            }

            // Only OPEN_ACCOUNT sales write request and response traces to the recovery log.
            // TruncateForLog caps each logged body at 800 characters.
            var openBody = "{\"docCategory\":\"SALE\"}";
            if (odemeTuru == "OPEN_ACCOUNT")
            {
                HuginPcLinkTransactionStore.AppendRecoveryLog("OPEN_ACCOUNT adım 1: POST /v1/documents body=" + openBody);
            }
            var openHttp = await SendHttpAsync(client, config, HttpMethod.Post, "/v1/documents", openBody, includeSerial: true, ct).ConfigureAwait(false);
            if (odemeTuru == "OPEN_ACCOUNT")
            {
                HuginPcLinkTransactionStore.AppendRecoveryLog($"OPEN_ACCOUNT POST /v1/documents HTTP {openHttp.HttpStatus} status={openHttp.HuginStatus ?? "-"} timeout={openHttp.TimedOut} fail={openHttp.ConnectionFailed} body={TruncateForLog(openHttp.Body)}");
            }
            if (openHttp.TimedOut || openHttp.ConnectionFailed)
            {
                return FailUnreachable(openHttp, txn);
            }
            // A 206 reply to the open request counts as incomplete. No document id is taken from
            // it and txn is not saved, so the store keeps whatever the previous operation left.
            if (openHttp.IsHttp206)
            {
                result.Success = false;
                result.PartialContent = true;
                result.RecoveryRequired = true;
                result.HttpStatus = 206;
                result.ErrorCode = "INCOMPLETE";
                result.ErrorMessage = ExtractErrorMessage(openHttp.Body) ?? "Hugin belge başlatma yanıtı eksik (HTTP 206).";
                return result;
            }
            // Other refusals report the HTTP code as the error code and the device's status word
            // in HuginStatus.
            if (!openHttp.IsHuginSuccess)
            {
                result.Success = false;
                result.HuginStatus = openHttp.HuginStatus;
                result.ErrorMessage = ExtractErrorMessage(openHttp.Body) ?? ("Hugin satış belgesi açılamadı (HTTP " + openHttp.HttpStatus + ")");
                result.ErrorCode = openHttp.HttpStatus.ToString();
                return result;
            }

            // A missing document id, or one rejected by NormalizeDocumentId such as the literal
            // placeholder, stops the sale with NO_DOC_ID before anything is persisted.
            var documentId = NormalizeDocumentId(ExtractDocumentId(openHttp.Body));
            if (string.IsNullOrWhiteSpace(documentId))
            {
                result.Success = false;
                result.ErrorMessage = "Hugin DocumentId yanıtı alınamadı.";
                result.ErrorCode = "NO_DOC_ID";
                return result;
            }

            // The new id and phase DOC_OPEN are saved before the completion request. A timeout or
            // crash after this point still leaves the id where CancelDocumentAsync,
            // ResumeDocumentAsync and the retry methods look for it.
            txn.DocumentId = documentId;
            txn.Phase = "DOC_OPEN";
            HuginPcLinkTransactionStore.Save(txn);

            // BuildCompleteBody picks the payload shape from the normalized payment type;
            // OPEN_ACCOUNT gets its own format.
            var completeBody = BuildCompleteBody(receipt, odemeTuru);
            if (odemeTuru == "OPEN_ACCOUNT")
            {
                HuginPcLinkTransactionStore.AppendRecoveryLog("OPEN_ACCOUNT adım 2: PUT /v1/documents/" + documentId + " body=" + completeBody);
            }
            var completeHttp = await SendHttpAsync(client, config, HttpMethod.Put, "/v1/documents/" + documentId, completeBody, includeSerial: true, ct).ConfigureAwait(false);
            if (odemeTuru == "OPEN_ACCOUNT")
            {
                HuginPcLinkTransactionStore.AppendRecoveryLog($"OPEN_ACCOUNT PUT /v1/documents/{documentId} HTTP {completeHttp.HttpStatus} status={completeHttp.HuginStatus ?? "-"} timeout={completeHttp.TimedOut} fail={completeHttp.ConnectionFailed} body={TruncateForLog(completeHttp.Body)}");
            }

            if (completeHttp.TimedOut || completeHttp.ConnectionFailed)
            {
                // A card sale, or a split sale with a card part, is marked as having an uncertain
                // payment. Cash and open-account timeouts only move the phase to UNKNOWN.
                txn.PaymentUncertain = odemeTuru == "KREDI_KARTI" || (odemeTuru == "PARCALI" && receipt.KartToplam > 0m);
                txn.Phase = "UNKNOWN";
                HuginPcLinkTransactionStore.Save(txn);
                // FailUnreachable saves again with phase UNKNOWN, and because txn now holds the
                // document id it reports StillOpen as true.
                return FailUnreachable(completeHttp, txn);
            }

            // These values come from data.* whenever the device answered, whatever the outcome
            // below. Each is null when absent or not a JSON string.
            result.HttpStatus = completeHttp.HttpStatus;
            result.HuginStatus = completeHttp.HuginStatus;
            result.DocumentId = documentId;
            result.DocumentTotal = ExtractJsonString(completeHttp.Body, "data", "documentTotal");
            result.VatTotal = ExtractJsonString(completeHttp.Body, "data", "vatTotal");
            result.CashReturn = ExtractJsonString(completeHttp.Body, "data", "cashReturn");
            result.EftTransactionId = ExtractJsonString(completeHttp.Body, "data", "transactionId");
            result.EftAmount = ExtractJsonString(completeHttp.Body, "data", "eftAmount");

            // The paper check runs before the success check because IsResumeEligible matches any
            // 206 and any body text mentioning paper, roll or cover. The document stays open, and
            // phase PAPER_OUT sends the next ExecuteSaleAsync into the resume check instead of
            // opening another sale.
            if (IsResumeEligible(completeHttp))
            {
                txn.Phase = "PAPER_OUT";
                HuginPcLinkTransactionStore.Save(txn);
                result.Success = false;
                result.PartialContent = completeHttp.IsHttp206;
                result.NeedsResume = true;
                result.RecoveryRequired = true;
                result.ErrorCode = "PAPER_OUT";
                result.ErrorMessage = "Hugin yazarkasada kâğıt bitti veya rulo kapağı açık. Yeni satış gönderilmedi.";
                return result;
            }

            // A sale counts as fiscally accepted only with both a SUCCESS status and a non-blank
            // receipt number. SUCCESS without a receipt number falls through to the failure path.
            var receiptNo = ExtractReceiptNo(completeHttp.Body);
            var fiscalAccepted = completeHttp.IsHuginSuccess && !string.IsNullOrWhiteSpace(receiptNo);
            if (fiscalAccepted)
            {
                // ConfirmDocumentClosedAsync polls status for up to about 2.4 seconds. Its outcome
                // changes only the wording of the success message; the store is cleared either
                // way.
                var closed = await ConfirmDocumentClosedAsync(client, config, documentId, ct).ConfigureAwait(false);
                txn.Phase = "COMPLETED";
                txn.ReceiptNo = receiptNo;
                HuginPcLinkTransactionStore.Clear();

                result.Success = true;
                result.ReceiptNo = receiptNo;
                result.Phase = "COMPLETED";
                result.ErrorMessage = closed
                    ? "Hugin satışı başarıyla tamamlandı. Fiş No: " + receiptNo
                    : "Hugin satışı cihazda tamamlandı. Fiş No: " + receiptNo;
                return result;
            }

            // A refused card completion is not reported as a decline straight away.
            // ClassifyFailedCardCompleteAsync first re-reads the device and then decides between
            // completed, captured, declined and unverified.
            if (odemeTuru == "KREDI_KARTI")
            {
                return await ClassifyFailedCardCompleteAsync(
                    client, config, documentId, completeHttp, txn, result, ct).ConfigureAwait(false);
            }

            // A refused OPEN_ACCOUNT completion leaves a SALE document open, so it is cancelled
            // here. The cancel response is not checked. SendHttpAsync already turns transport
            // errors into flags, so this catch only covers other failures.
            if (odemeTuru == "OPEN_ACCOUNT" && !completeHttp.IsHuginSuccess && !completeHttp.TimedOut && !completeHttp.ConnectionFailed)
            {
                try
                {
                    await SendHttpAsync(client, config, HttpMethod.Post, "/v1/documents/" + documentId + "/cancel", null, includeSerial: true, ct).ConfigureAwait(false);
                    HuginPcLinkTransactionStore.AppendRecoveryLog("OPEN_ACCOUNT reddedildi; açık SALE belgesi iptal edildi. DocumentId=" + documentId);
                }
                catch (Exception cex)
                {
                    HuginPcLinkTransactionStore.AppendRecoveryLog("OPEN_ACCOUNT iptal denemesi başarısız: " + cex.Message);
                }
            }

            // A split sale with a card part is marked uncertain because the card part may have
            // been charged even though no receipt came back. Cash and open-account sales only get
            // phase UNKNOWN.
            if (odemeTuru == "PARCALI" && receipt.KartToplam > 0m) txn.PaymentUncertain = true;
            txn.Phase = "UNKNOWN";
            HuginPcLinkTransactionStore.Save(txn);

            result.Success = false;
            result.ReceiptNo = receiptNo;
            result.ErrorMessage = ExtractErrorMessage(completeHttp.Body)
                ?? (completeHttp.IsHuginSuccess
                    ? "Hugin belge sonlandırdı ancak fiş numarası dönmedi."
                    : "Hugin mali belge sonlandırılamadı (HTTP " + completeHttp.HttpStatus + ")");
            // NO_RECEIPT_NO is used whenever no receipt number came back, even for a non-SUCCESS
            // status. The HTTP code is used only when a receipt number exists but SUCCESS did not.
            result.ErrorCode = string.IsNullOrWhiteSpace(receiptNo) ? "NO_RECEIPT_NO" : completeHttp.HttpStatus.ToString();
            return result;
        }

        /// <summary>
        /// Retries a card charge on a SALE document that is still open, without opening a new
        /// document. It takes the document id from the argument or the stored record and confirms
        /// through /v1/status that this exact document is still open. It refuses while an earlier
        /// card outcome is uncertain, skips the charge when one is already known, and otherwise
        /// posts an EFT_POS payment before completing through FinalizeOpenCardDocumentAsync.
        /// </summary>
        public async Task<HuginCompleteResult> RetryCardPaymentOnOpenDocumentAsync(
            CashRegisterConfig config,
            string documentId,
            HuginReceiptRequest receipt,
            CancellationToken ct = default)
        {
            var result = new HuginCompleteResult { Phase = "CARD_RETRY" };
            var cfgError = ValidateConfig(config, requireSerial: true);
            if (!string.IsNullOrEmpty(cfgError))
            {
                result.Success = false;
                result.Uncertain = true;
                result.ErrorCode = "CONFIG_INVALID";
                result.ErrorMessage = cfgError;
                return result;
            }

            var txn = HuginPcLinkTransactionStore.Load();
            // The argument wins over the stored id. Both are normalized, so a placeholder argument
            // falls back to the record.
            var docId = NormalizeDocumentId(documentId) ?? NormalizeDocumentId(txn.DocumentId);
            result.DocumentId = docId;
            if (string.IsNullOrWhiteSpace(docId))
            {
                result.Success = false;
                result.ErrorCode = "NO_DOC_ID";
                result.ErrorMessage = "Yeniden ödeme için açık Hugin belgesi bulunamadı. Yeni satış gönderilmedi.";
                return result;
            }

            // The card part is charged when it is positive, otherwise the whole total. A null
            // receipt gives 0 and stops with AMOUNT_INVALID. Example: KartToplam 0 and ToplamTutar
            // 120.50 charge 120.50.
            var cardAmt = receipt?.KartToplam > 0 ? receipt.KartToplam : (receipt?.ToplamTutar ?? 0);
            if (cardAmt <= 0)
            {
                result.Success = false;
                result.ErrorCode = "AMOUNT_INVALID";
                result.ErrorMessage = "Yeniden kart tahsilatı için tutar geçersiz. Yeni satış gönderilmedi.";
                return result;
            }

            // The resolved id is saved before contacting the device, so the record points at this
            // document even if the next call fails.
            txn.DocumentId = docId;
            HuginPcLinkTransactionStore.Save(txn);

            using var client = CreateHttpClient(config);
            var statusHttp = await SendHttpAsync(client, config, HttpMethod.Get, "/v1/status", null, includeSerial: true, ct).ConfigureAwait(false);
            if (statusHttp.TimedOut || statusHttp.ConnectionFailed)
            {
                // PaymentUncertain is set in memory and then saved by FailUnreachable with phase
                // UNKNOWN. Later retries stop at the UNVERIFIED check below until a capture is
                // known or the device shows an EFT payment.
                txn.PaymentUncertain = true;
                return FailUnreachable(statusHttp, txn);
            }

            var deviceStatus = ParseDeviceStatus(statusHttp.Body);
            var last = FindLastDocument(statusHttp.Body, docId);
            // With nothing open, a completed entry for this id in lastDocuments counts as success.
            // Otherwise the result is NO_OPEN_DOC and the store is left as it is.
            if (!deviceStatus.HasOpenDocument)
            {
                if (IsFiscalCompletedStatus(last.DocumentStatus) || !string.IsNullOrWhiteSpace(last.ReceiptNo))
                {
                    HuginPcLinkTransactionStore.Clear();
                    result.Success = true;
                    result.ReceiptNo = last.ReceiptNo ?? "ONAYLANDI";
                    result.Phase = "COMPLETED";
                    result.ErrorMessage = "Önceki Hugin belgesi tamamlandı. Fiş No: " + result.ReceiptNo;
                    return result;
                }
                result.Success = false;
                result.ErrorCode = "NO_OPEN_DOC";
                result.ErrorMessage = "Yeniden ödeme için açık mali belge kalmadı. Yeni satış gönderilmedi.";
                return result;
            }

            // A device that reports an open document without an id is taken to be holding this
            // document.
            var activeDocId = NormalizeDocumentId(deviceStatus.ActiveDocumentId) ?? docId;
            if (!string.Equals(activeDocId, docId, StringComparison.OrdinalIgnoreCase))
            {
                result.Success = false;
                result.StillOpen = true;
                result.DocumentId = activeDocId;
                result.ErrorCode = "WRONG_DOC";
                result.ErrorMessage = "Cihazdaki açık belge bu satışa ait değil. Yeni tahsilat gönderilmedi.";
                return result;
            }
            result.DocumentId = docId;
            result.StillOpen = true;

            // An uncertain earlier outcome blocks a new charge unless a capture is known from the
            // record or visible on the device. In those cases the next check completes the
            // document without charging again.
            if (txn.PaymentUncertain && !txn.HasCapturedCardPayment && !deviceStatus.ActiveDocumentHasEft)
            {
                result.Uncertain = true;
                result.ErrorCode = "UNVERIFIED";
                result.ErrorMessage = "Önceki kart sonucu belirsiz. Yeni tahsilat gönderilmedi. Cihaz durumunu kontrol edin.";
                return result;
            }

            if (txn.HasCapturedCardPayment || txn.HasSettledCardPayment || deviceStatus.ActiveDocumentHasEft)
            {
                return await FinalizeOpenCardDocumentAsync(client, config, docId, receipt, txn, result, ct).ConfigureAwait(false);
            }

            // When HuginPcLinkTransactionStore.AlreadyCaptured returns true for EFT_POS and this
            // amount, no payment is posted and the document goes straight to completion.
            if (HuginPcLinkTransactionStore.AlreadyCaptured(txn, "EFT_POS", cardAmt))
            {
                return await FinalizeOpenCardDocumentAsync(client, config, docId, receipt, txn, result, ct).ConfigureAwait(false);
            }

            // The amount is sent as an invariant-culture string with two decimals; for example
            // 120.5 becomes "120.50".
            var eftBody = $"{{\"amount\":\"{cardAmt.ToString("F2", CultureInfo.InvariantCulture)}\"}}"; 
            var eftHttp = await SendHttpAsync(client, config, HttpMethod.Post, $"/v1/documents/{docId}/payments/EFT_POS", eftBody, includeSerial: true, ct).ConfigureAwait(false);
            // A timeout after the charge request may mean the card was charged, so the payment is
            // marked uncertain before FailUnreachable saves the record.
            if (eftHttp.TimedOut || eftHttp.ConnectionFailed)
            {
                txn.PaymentUncertain = true;
                txn.Phase = "UNKNOWN";
                HuginPcLinkTransactionStore.Save(txn);
                return FailUnreachable(eftHttp, txn);
            }

            result.HttpStatus = eftHttp.HttpStatus;
            result.HuginStatus = eftHttp.HuginStatus;
            result.EftTransactionId = ExtractJsonString(eftHttp.Body, "data", "transactionId");
            // EftAmount falls back to the amount that was sent when the reply carries no
            // data.amount string.
            result.EftAmount = ExtractJsonString(eftHttp.Body, "data", "amount") ?? cardAmt.ToString("F2", CultureInfo.InvariantCulture);
            var auth = ExtractJsonString(eftHttp.Body, "data", "authorizationCode");

            // A 206 to a payment is treated as unknown. Neither a new charge nor a cancel is sent,
            // and the saved uncertainty blocks the next retry.
            if (eftHttp.IsHttp206)
            {
                txn.PaymentUncertain = true;
                txn.Phase = "UNKNOWN";
                HuginPcLinkTransactionStore.Save(txn);
                result.Success = false;
                result.Uncertain = true;
                result.PartialContent = true;
                result.ErrorCode = "INCOMPLETE";
                result.ErrorMessage = "Kart yanıtı eksik (HTTP 206). Yeni tahsilat veya iptal gönderilmedi.";
                return result;
            }

            if (!eftHttp.IsHuginSuccess)
            {
                return await ClassifyFailedCardCompleteAsync(client, config, docId, eftHttp, txn, result, ct).ConfigureAwait(false);
            }

            // The capture is recorded through RememberCaptured and saved with phase CARD_CAPTURED
            // before the completion request, so the record reflects the charge even if completion
            // fails.
            HuginPcLinkTransactionStore.RememberCaptured(txn, "EFT_POS", cardAmt, result.EftTransactionId, auth);
            txn.PaymentUncertain = false;
            txn.Phase = "CARD_CAPTURED";
            HuginPcLinkTransactionStore.Save(txn);

            return await FinalizeOpenCardDocumentAsync(client, config, docId, receipt, txn, result, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Asks the device to continue a document interrupted by a paper or cover problem, then
        /// reads status to classify the outcome. The document may still be open (PAPER_OUT is saved
        /// again), another document may be open (UNVERIFIED), or it may be cancelled, completed or
        /// unverified. It never opens a document or sends a payment.
        /// </summary>
        public async Task<HuginCompleteResult> ResumeDocumentAsync(CashRegisterConfig config, string documentId, CancellationToken ct = default)
        {
            var result = new HuginCompleteResult { Phase = "RESUME", DocumentId = documentId };
            var cfgError = ValidateConfig(config, requireSerial: true);
            if (!string.IsNullOrEmpty(cfgError))
            {
                result.Success = false;
                result.Uncertain = true;
                result.ErrorMessage = cfgError;
                result.ErrorCode = "CONFIG_INVALID";
                return result;
            }

            // A blank or placeholder argument falls back to the id in the stored record.
            var id = NormalizeDocumentId(documentId);
            if (string.IsNullOrWhiteSpace(id))
            {
                var txn = HuginPcLinkTransactionStore.Load();
                id = NormalizeDocumentId(txn.DocumentId);
            }
            result.DocumentId = id;
            if (string.IsNullOrWhiteSpace(id))
            {
                result.Success = false;
                result.ErrorCode = "NO_DOC_ID";
                result.ErrorMessage = "Resume için belge kimliği yok. Yeni satış gönderilmedi.";
                return result;
            }

            using var client = CreateHttpClient(config);
            var resumeHttp = await SendHttpAsync(
                client, config, HttpMethod.Post,
                $"/v1/documents/{id}/resume",
                null, includeSerial: true, ct).ConfigureAwait(false);

            result.HttpStatus = resumeHttp.HttpStatus;
            result.HuginStatus = resumeHttp.HuginStatus;
            result.RedactedRaw = resumeHttp.Body;
            // Totals are read from data.documentTotal or else data.totals.documentTotal. After a
            // timeout the body is null, so these stay null.
            result.DocumentTotal = ExtractJsonString(resumeHttp.Body, "data", "documentTotal")
                                   ?? ExtractNestedString(resumeHttp.Body, "data", "totals", "documentTotal");
            result.VatTotal = ExtractJsonString(resumeHttp.Body, "data", "vatTotal")
                              ?? ExtractNestedString(resumeHttp.Body, "data", "totals", "vatTotal");

            // This transport failure does not go through FailUnreachable, so the stored phase is
            // left unchanged and a later resume can try again.
            if (resumeHttp.TimedOut || resumeHttp.ConnectionFailed)
            {
                result.Uncertain = true;
                result.RecoveryRequired = true;
                result.ErrorCode = resumeHttp.TimedOut ? "TIMEOUT" : "UNREACHABLE";
                result.ErrorMessage = string.IsNullOrWhiteSpace(resumeHttp.Error)
                    ? "Hugin resume yanıtı belirsiz. Yeni satış ve ödeme gönderilmedi."
                    : resumeHttp.Error;
                return result;
            }

            // A refusal that still mentions paper or cover, or is a 206, keeps NeedsResume true
            // with code PAPER_OUT. Other refusals report the HTTP code.
            if (!resumeHttp.IsHuginSuccess)
            {
                result.Success = false;
                result.NeedsResume = IsResumeEligible(resumeHttp);
                result.ErrorCode = result.NeedsResume ? "PAPER_OUT" : resumeHttp.HttpStatus.ToString();
                result.ErrorMessage = ExtractErrorMessage(resumeHttp.Body)
                                      ?? "Hugin resume başarısız. Yeni satış gönderilmedi.";
                return result;
            }

            var statusHttp = await SendHttpAsync(
                client, config, HttpMethod.Get, "/v1/status", null, includeSerial: true, ct).ConfigureAwait(false);

            // The follow-up status read decides the outcome. When it fails, the document may
            // already have printed, so the result is UNVERIFIED rather than failed and the caller
            // is asked not to resend.
            if (statusHttp.TimedOut || statusHttp.ConnectionFailed || !statusHttp.IsHttpSuccess)
            {
                result.Uncertain = true;
                result.RecoveryRequired = true;
                result.ErrorCode = "UNVERIFIED";
                result.ErrorMessage = "Yazarkasa fişi yazdırdı ancak işlem sonucu uygulama tarafından henüz doğrulanamadı. Lütfen aynı satışı yeniden göndermeyin.";
                return result;
            }

            var deviceStatus = ParseDeviceStatus(statusHttp.Body);
            var last = FindLastDocument(statusHttp.Body, id);
            // The receipt number comes from the lastDocuments entry with this id. If that entry
            // has none, ExtractReceiptNo searches the root, data, activeDocument and lastDocuments
            // in that order.
            var receiptNo = !string.IsNullOrWhiteSpace(last.ReceiptNo)
                ? last.ReceiptNo
                : ExtractReceiptNo(statusHttp.Body);
            result.ReceiptNo = receiptNo;

            // id is already normalized; the device's id is trimmed and compared ignoring case.
            var stillOpen = deviceStatus.HasOpenDocument &&
                            string.Equals(
                                (deviceStatus.ActiveDocumentId ?? "").Trim(),
                                id,
                                StringComparison.OrdinalIgnoreCase);

            if (stillOpen)
            {
                result.StillOpen = true;
                result.NeedsResume = true;
                result.ErrorCode = "STILL_OPEN";
                result.ErrorMessage = "Resume uygulandı ancak belge hâlâ açık. Yeni satış gönderilmedi.";
                var txn = HuginPcLinkTransactionStore.Load();
                txn.DocumentId = id;
                txn.Phase = "PAPER_OUT";
                HuginPcLinkTransactionStore.Save(txn);
                return result;
            }

            // A different document is open, so this one's result cannot be read from
            // activeDocument and is reported as unverified.
            if (deviceStatus.HasOpenDocument && !stillOpen)
            {
                result.Uncertain = true;
                result.ErrorCode = "UNVERIFIED";
                result.ErrorMessage = "Yazarkasa fişi yazdırdı ancak işlem sonucu uygulama tarafından henüz doğrulanamadı. Lütfen aynı satışı yeniden göndermeyin.";
                return result;
            }

            // A cancelled document ends the recovery: the store is cleared and the result is a
            // failure, not a retry.
            if (IsFiscalCancelledStatus(last.DocumentStatus))
            {
                result.Success = false;
                result.ErrorCode = "CANCELLED";
                result.ErrorMessage = "Hugin belgesi iptal durumunda. Yeni satış gönderilmedi.";
                HuginPcLinkTransactionStore.Clear();
                return result;
            }

            // A completed status or any receipt number counts as success. ONAYLANDI stands in when
            // only the status is known.
            if (IsFiscalCompletedStatus(last.DocumentStatus) || !string.IsNullOrWhiteSpace(receiptNo))
            {
                HuginPcLinkTransactionStore.Clear();
                result.Success = true;
                result.Phase = "COMPLETED";
                result.ReceiptNo = receiptNo ?? "ONAYLANDI";
                result.ErrorMessage = "Hugin belgesi devam ettirildi. Fiş No: " + result.ReceiptNo;
                return result;
            }

            result.Uncertain = true;
            result.ErrorCode = "UNVERIFIED";
            result.ErrorMessage = "Yazarkasa fişi yazdırdı ancak işlem sonucu uygulama tarafından henüz doğrulanamadı. Lütfen aynı satışı yeniden göndermeyin.";
            return result;
        }

        /// <summary>
        /// Cancels the document that is open on the device, or the one in the stored record when
        /// status gives no id. It refuses whenever a card payment is recorded, visible on the
        /// device, or uncertain. Success needs a SUCCESS reply to the cancel and a fresh status
        /// showing no open document; only then, or when nothing was open, is the store cleared.
        /// </summary>
        public async Task<HuginCompleteResult> CancelDocumentAsync(CashRegisterConfig config, CancellationToken ct = default)
        {
            var result = new HuginCompleteResult();
            var cfgError = ValidateConfig(config, requireSerial: false);
            if (!string.IsNullOrEmpty(cfgError))
            {
                result.Success = false;
                result.ErrorMessage = cfgError;
                result.ErrorCode = "CONFIG_INVALID";
                return result;
            }

            try
            {
                using var client = CreateHttpClient(config);
                var statusHttp = await SendHttpAsync(client, config, HttpMethod.Get, "/v1/status", null, includeSerial: true, ct).ConfigureAwait(false);
                if (statusHttp.TimedOut || statusHttp.ConnectionFailed)
                {
                    return FailUnreachable(statusHttp, HuginPcLinkTransactionStore.Load());
                }

                var status = ParseDeviceStatus(statusHttp.Body);
                // The device's active id wins; the stored id is used only when status reports
                // none.
                var documentId = status.ActiveDocumentId;
                
                var txn = HuginPcLinkTransactionStore.Load();
                if (string.IsNullOrWhiteSpace(documentId))
                {
                    documentId = txn.DocumentId;
                }

                // When there is no id from either source and the device is not in DOC state, there
                // is nothing to cancel. This counts as success and clears the store.
                if (string.IsNullOrWhiteSpace(documentId) && !status.IsDoc)
                {
                    result.Success = true;
                    result.ErrorMessage = "İptal edilecek açık mali belge bulunamadı (Cihaz hazır).";
                    HuginPcLinkTransactionStore.Clear();
                    return result;
                }

                // The record's card flags apply when the record has no id or names the same
                // document, ignoring case. A record about another document is ignored unless the
                // device itself shows an EFT payment.
                var txnMatchesOpenDoc = string.IsNullOrWhiteSpace(txn.DocumentId) 
                                        || string.Equals(txn.DocumentId, documentId, StringComparison.OrdinalIgnoreCase);

                // Hugin onayı ve kart çekildikten sonra mali fişi ASLA iptal etme
                if (txnMatchesOpenDoc || status.ActiveDocumentHasEft)
                {
                    if (txn.HasSettledCardPayment || txn.HasCapturedCardPayment || status.ActiveDocumentHasEft)
                    {
                        result.Success = false;
                        result.ErrorCode = "CARD_CAPTURED";
                        result.ErrorMessage = "Kart tahsilatı cihazda alınmış veya belirsiz; mali belge körlemesine iptal edilmedi.";
                        return result;
                    }
                }

                // Sonucu belirsizse veya pinpad/hugin durumu bilinmiyorsa otomatik iptal yapma
                if (txnMatchesOpenDoc && txn.PaymentUncertain)
                {
                    result.Success = false;
                    result.Uncertain = true;
                    result.ErrorCode = "UNVERIFIED";
                    result.ErrorMessage = "Önceki kart sonucu belirsiz. Fiş körlemesine iptal edilmedi.";
                    return result;
                }

                // Normalization happens only after the card checks. A placeholder or path-like id
                // then stops with NO_DOC_ID instead of building a broken cancel path.
                documentId = NormalizeDocumentId(documentId);
                if (string.IsNullOrWhiteSpace(documentId))
                {
                    result.Success = false;
                    result.ErrorCode = "NO_DOC_ID";
                    result.ErrorMessage = "İptal için geçerli Hugin documentId bulunamadı.";
                    return result;
                }

                var cancelHttp = await SendHttpAsync(client, config, HttpMethod.Post, "/v1/documents/" + documentId + "/cancel", null, includeSerial: true, ct).ConfigureAwait(false);
                result.HttpStatus = cancelHttp.HttpStatus;
                result.HuginStatus = cancelHttp.HuginStatus;

                // A lost cancel reply leaves the record in place with phase UNKNOWN, because the
                // device may or may not have cancelled.
                if (cancelHttp.TimedOut || cancelHttp.ConnectionFailed)
                {
                    return FailUnreachable(cancelHttp, txn);
                }

                if (!cancelHttp.IsHuginSuccess)
                {
                    result.Success = false;
                    result.ErrorCode = "CANCEL_FAILED";
                    result.ErrorMessage = ExtractErrorMessage(cancelHttp.Body) ?? "Açık belge iptal edilemedi. Yeni satış gönderilmedi.";
                    return result;
                }

                // The cancel is trusted only after a fresh status shows no open document.
                // Otherwise the result is STILL_OPEN and the store is kept.
                var verifyHttp = await SendHttpAsync(client, config, HttpMethod.Get, "/v1/status", null, includeSerial: true, ct).ConfigureAwait(false);
                var verified = ParseDeviceStatus(verifyHttp.Body);
                if (verified.HasOpenDocument)
                {
                    result.Success = false;
                    result.ErrorCode = "STILL_OPEN";
                    result.ErrorMessage = "İptal yanıtı alındı ancak cihazda açık belge duruyor. Yeni satış gönderilmedi.";
                    return result;
                }

                HuginPcLinkTransactionStore.Clear();
                result.Success = true;
                result.DocumentId = documentId;
                result.Phase = "CANCELLED";
                result.ErrorMessage = "Hugin açık fiş başarıyla iptal edildi.";
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Hugin fiş iptal işlemi sırasında hata.");
                result.Success = false;
                result.ErrorMessage = "Fiş iptal hatası: " + ex.Message;
                result.ErrorCode = "EXCEPTION";
                return result;
            }
        }

        /// <summary>
        /// Polls status up to 6 times, waiting 400 ms before each poll, so it gives up after at
        /// least 2.4 seconds. It returns true as soon as a 2xx status shows no open document or a
        /// different active id, compared exactly. A cancelled ct makes Task.Delay throw, and this
        /// method does not catch it.
        /// </summary>
        private async Task<bool> ConfirmDocumentClosedAsync(HttpClient client, CashRegisterConfig config, string documentId, CancellationToken ct)
        {
            for (var attempt = 0; attempt < 6; attempt++)
            {
                await Task.Delay(400, ct).ConfigureAwait(false);
                var statusHttp = await SendHttpAsync(client, config, HttpMethod.Get, "/v1/status", null, includeSerial: true, ct).ConfigureAwait(false);
                if (statusHttp.IsSuccessStatusCode)
                {
                    var status = ParseDeviceStatus(statusHttp.Body);
                    if (!status.HasOpenDocument || status.ActiveDocumentId != documentId)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Writes the completion JSON by hand: an items array of name, amount (the line total as a
        /// two-decimal invariant string) and vatRate, then a payments array chosen by payment type.
        /// Example: one line "Çay" at 15.5 with VAT 10, paid in cash, gives
        /// {"items":[{"name":"Çay","amount":"15.50","vatRate":10}],"payments":[{"type":"CASH","amount":"15.50"}]}.
        /// </summary>
        private static string BuildCompleteBody(HuginReceiptRequest receipt, string odemeTuru)
        {
            if (odemeTuru == "OPEN_ACCOUNT")
            {
                return BuildOpenAccountCompleteBody(receipt);
            }

            var sb = new StringBuilder();
            sb.Append("{\"items\":[");

            for (int i = 0; i < receipt.Lines.Count; i++)
            {
                if (i > 0) sb.Append(',');
                var line = receipt.Lines[i];
                // Names are trimmed and escaped through JsonEscape. Blank names become "Ürün" so
                // the device always receives a name.
                var nameEsc = JsonEscape(string.IsNullOrWhiteSpace(line.Name) ? "Ürün" : line.Name.Trim());
                var amountStr = line.LineTotal.ToString("F2", CultureInfo.InvariantCulture);
                // A VAT rate of zero or below is replaced by 20 before it is written as a bare
                // JSON number.
                var vatRateStr = (line.VatRate > 0 ? line.VatRate : 20).ToString(CultureInfo.InvariantCulture);

                sb.Append("{\"name\":\"").Append(nameEsc).Append("\",");
                sb.Append("\"amount\":\"").Append(amountStr).Append("\",");
                sb.Append("\"vatRate\":").Append(vatRateStr).Append('}');
            }

            sb.Append("],\"payments\":[");
            // Only positive parts are written, and the EFT_POS entry asks for a detailed response.
            // Example: 60 cash and 40 card give a CASH entry of "60.00" followed by an EFT_POS
            // entry of "40.00".
            if (odemeTuru == "PARCALI")
            {
                var first = true;
                if (receipt.NakitToplam > 0m)
                {
                    sb.Append("{\"type\":\"CASH\",\"amount\":\"").Append(receipt.NakitToplam.ToString("F2", CultureInfo.InvariantCulture)).Append("\"}");
                    first = false;
                }
                if (receipt.KartToplam > 0m)
                {
                    if (!first) sb.Append(',');
                    sb.Append("{\"type\":\"EFT_POS\",\"amount\":\"").Append(receipt.KartToplam.ToString("F2", CultureInfo.InvariantCulture)).Append("\",\"detailedResponse\":true}");
                }
            }
            else if (odemeTuru == "KREDI_KARTI")
            {
                // The card amount falls back to the whole total when no card part is given; this
                // is the shape FinalizeOpenCardDocumentAsync also uses.
                var amt = (receipt.KartToplam > 0m ? receipt.KartToplam : receipt.ToplamTutar);
                sb.Append("{\"type\":\"EFT_POS\",\"amount\":\"").Append(amt.ToString("F2", CultureInfo.InvariantCulture)).Append("\",\"detailedResponse\":true}");
            }
            else
            {
                // Cash is the remaining case, because meal-card sales are rejected and
                // open-account sales branch off before this builder runs.
                var cashAmt = (receipt.NakitToplam > 0m ? receipt.NakitToplam : receipt.ToplamTutar);
                sb.Append("{\"type\":\"CASH\",\"amount\":\"").Append(cashAmt.ToString("F2", CultureInfo.InvariantCulture)).Append("\"}");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Hugin OPEN_ACCOUNT: items[].quantity/unit/unitPrice + payments[] + totals.documentTotal
        /// </summary>
        private static string BuildOpenAccountCompleteBody(HuginReceiptRequest receipt)
        {
            // The document total falls back to the sum of the line totals when ToplamTutar is not
            // positive. The same string is used both as the single OPEN_ACCOUNT payment and as
            // totals.documentTotal, so the two always match. Example: 15.5 becomes "15.50".
            var documentTotal = receipt.ToplamTutar > 0m
                ? receipt.ToplamTutar
                : receipt.Lines.Sum(l => l.LineTotal);
            var documentTotalStr = documentTotal.ToString("0.00", CultureInfo.InvariantCulture);

            var sb = new StringBuilder();
            sb.Append("{\"saleType\":\"RECEIPT\",\"items\":[");

            for (var i = 0; i < receipt.Lines.Count; i++)
            {
                if (i > 0) sb.Append(',');
                var line = receipt.Lines[i];
                var nameEsc = JsonEscape(string.IsNullOrWhiteSpace(line.Name) ? "Ürün" : line.Name.Trim());
                // Zero or negative quantities become 1. Quantity is written without fixed
                // decimals, so a decimal's scale is kept; for example 2.500m is written as
                // "2.500".
                var qty = line.Quantity > 0m ? line.Quantity : 1m;
                var unit = MapHuginUnit(line.Unit);
                var vatRate = line.VatRate > 0 ? line.VatRate : 20;

                sb.Append("{\"name\":\"").Append(nameEsc).Append("\",");
                sb.Append("\"quantity\":\"").Append(qty.ToString(CultureInfo.InvariantCulture)).Append("\",");
                sb.Append("\"unit\":\"").Append(JsonEscape(unit)).Append("\",");
                // unitPrice is taken from the line as is and is not derived from amount divided by
                // quantity.
                sb.Append("\"unitPrice\":\"").Append(line.UnitPrice.ToString("0.00", CultureInfo.InvariantCulture)).Append("\",");
                sb.Append("\"amount\":\"").Append(line.LineTotal.ToString("0.00", CultureInfo.InvariantCulture)).Append("\",");
                sb.Append("\"vatRate\":").Append(vatRate.ToString(CultureInfo.InvariantCulture)).Append('}');
            }

            sb.Append("],\"payments\":[");
            sb.Append("{\"type\":\"").Append("OPEN_ACCOUNT");
            sb.Append("\",\"amount\":\"").Append(documentTotalStr).Append("\"}");
            sb.Append("],");
            sb.Append("\"totals\":{\"documentTotal\":\"").Append(documentTotalStr).Append("\"}}");
            return sb.ToString();
        }

        /// <summary>
        /// A blank unit or any spelling of Adet or AD, ignoring case, becomes "AD". Any other unit
        /// is passed on trimmed but otherwise unchanged.
        /// </summary>
        private static string MapHuginUnit(string? unit)
        {
            var u = (unit ?? "").Trim();
            if (string.IsNullOrEmpty(u) ||
                u.Equals("Adet", StringComparison.OrdinalIgnoreCase) ||
                u.Equals("ADET", StringComparison.OrdinalIgnoreCase) ||
                u.Equals("AD", StringComparison.OrdinalIgnoreCase))
            {
                return "AD";
            }
            return u;
        }
        /// <summary>
        /// Backslashes are doubled first so that the backslashes added when escaping quotes are not
        /// doubled again. CR is dropped and LF becomes a space. Example: a name holding a double
        /// quote and a newline comes out with the quote as \" and the newline as a space.
        /// </summary>
        private static string JsonEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", " ");
        }

        /// <summary>
        /// Prints a CHARGE_ACCOUNT document for a customer statement. It needs a customer code,
        /// name, statement code, a positive amount and a set date, and refuses when any document is
        /// open. It opens the document, stores its id with phase DOC_OPEN, and leaves payment and
        /// completion to FinalizeChargeAccountDocumentAsync.
        /// </summary>
        public async Task<HuginCompleteResult> PrintChargeAccountAsync(
            CashRegisterConfig config, HuginChargeAccountRequest request, CancellationToken ct = default)
        {
            var result = new HuginCompleteResult { Phase = "CHARGE_ACCOUNT" };
            var cfgError = ValidateConfig(config, requireSerial: true);
            if (!string.IsNullOrEmpty(cfgError))
            {
                result.Success = false;
                result.ErrorMessage = cfgError;
                result.ErrorCode = "CONFIG_INVALID";
                return result;
            }
            // Any missing field stops the request before any device call with SOURCE_INVALID, so
            // no slip is printed for incomplete customer data.
            if (request == null || string.IsNullOrWhiteSpace(request.CustomerCode) ||
                string.IsNullOrWhiteSpace(request.CustomerName) ||
                string.IsNullOrWhiteSpace(request.StatementCode) ||
                request.Amount <= 0m ||
                request.StatementDate == default)
            {
                result.Success = false;
                result.ErrorCode = "SOURCE_INVALID";
                result.ErrorMessage = "CHARGE_ACCOUNT için gerçek cari, müşteri ve ekstre yok. Sahte kayıt üretilmedi.";
                return result;
            }

            using var client = CreateHttpClient(config);
            var statusHttp = await SendHttpAsync(client, config, HttpMethod.Get, "/v1/status", null, includeSerial: true, ct).ConfigureAwait(false);
            if (statusHttp.TimedOut || statusHttp.ConnectionFailed)
            {
                return FailUnreachable(statusHttp, HuginPcLinkTransactionStore.Load());
            }
            var chargeStatus = ParseDeviceStatus(statusHttp.Body);
            // An open document is reported with a 409 and ERROR status built locally. The open
            // document is neither closed nor cancelled here.
            if (chargeStatus.HasOpenDocument)
            {
                result.Success = false;
                result.HttpStatus = 409;
                result.HuginStatus = "ERROR";
                result.ErrorCode = "ERR_OPEN_DOCUMENT";
                result.DocumentId = chargeStatus.ActiveDocumentId;
                result.ErrorMessage = "Cihazda açık belge var. CHARGE_ACCOUNT başlatılmadı.";
                return result;
            }

            var openHttp = await SendHttpAsync(client, config, HttpMethod.Post, "/v1/documents",
                "{\"docCategory\":\"CHARGE_ACCOUNT\"}", includeSerial: true, ct).ConfigureAwait(false);
            result.HttpStatus = openHttp.HttpStatus;
            result.HuginStatus = openHttp.HuginStatus;
            result.RedactedRaw = openHttp.Body;
            if (openHttp.TimedOut || openHttp.ConnectionFailed)
            {
                return FailUnreachable(openHttp, HuginPcLinkTransactionStore.Load());
            }
            var docId = NormalizeDocumentId(ExtractDocumentId(openHttp.Body));
            result.DocumentId = docId;
            // Both a SUCCESS reply and a usable document id are required. The HTTP code becomes
            // the error code otherwise.
            if (!openHttp.IsHuginSuccess || string.IsNullOrWhiteSpace(docId))
            {
                result.Success = false;
                result.ErrorMessage = ExtractErrorMessage(openHttp.Body) ?? "CHARGE_ACCOUNT başlatılamadı.";
                result.ErrorCode = openHttp.HttpStatus.ToString();
                return result;
            }

            // PaymentUncertain is reset to false because this is a new document with no card
            // attempt yet. The id is saved before the completion request so a failure can be
            // retried on it.
            var txn = HuginPcLinkTransactionStore.Load();
            txn.DocumentId = docId;
            txn.PaymentUncertain = false;
            txn.Phase = "DOC_OPEN";
            HuginPcLinkTransactionStore.Save(txn);

            return await FinalizeChargeAccountDocumentAsync(client, config, docId, request, txn, result, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Retries the card part of a CHARGE_ACCOUNT document that is still open. It follows the
        /// same steps as RetryCardPaymentOnOpenDocumentAsync: id resolution, status check,
        /// uncertainty check, skip when already captured, then an EFT_POS post. Completion resends
        /// the full statement body through FinalizeChargeAccountDocumentAsync. Unlike the first
        /// print, a positive Amount is not required.
        /// </summary>
        public async Task<HuginCompleteResult> RetryChargeAccountCardPaymentAsync(
            CashRegisterConfig config, string documentId, HuginChargeAccountRequest request, CancellationToken ct = default)
        {
            var result = new HuginCompleteResult { Phase = "CHARGE_ACCOUNT_RETRY" };
            var cfgError = ValidateConfig(config, requireSerial: true);
            if (!string.IsNullOrEmpty(cfgError))
            {
                result.Success = false;
                result.Uncertain = true;
                result.ErrorCode = "CONFIG_INVALID";
                result.ErrorMessage = cfgError;
                return result;
            }
            if (request == null || string.IsNullOrWhiteSpace(request.CustomerCode) ||
                string.IsNullOrWhiteSpace(request.CustomerName) ||
                string.IsNullOrWhiteSpace(request.StatementCode) ||
                request.StatementDate == default)
            {
                result.Success = false;
                result.ErrorCode = "SOURCE_INVALID";
                result.ErrorMessage = "CHARGE_ACCOUNT için gerçek cari, müşteri ve ekstre yok. Sahte kayıt üretilmedi.";
                return result;
            }

            var txn = HuginPcLinkTransactionStore.Load();
            var docId = NormalizeDocumentId(documentId) ?? NormalizeDocumentId(txn.DocumentId);
            result.DocumentId = docId;
            if (string.IsNullOrWhiteSpace(docId))
            {
                result.Success = false;
                result.ErrorCode = "NO_DOC_ID";
                result.ErrorMessage = "Yeniden tahsilat için açık CHARGE_ACCOUNT belgesi bulunamadı.";
                return result;
            }

            // Only the card part counts here. When CashAmount and CardAmount are both zero,
            // ResolveChargePayments moves Amount into cash, so cardAmt stays 0 and the retry stops
            // with AMOUNT_INVALID.
            ResolveChargePayments(request, out _, out var cardAmt);
            if (cardAmt <= 0m)
            {
                result.Success = false;
                result.ErrorCode = "AMOUNT_INVALID";
                result.ErrorMessage = "Yeniden kart tahsilatı için tutar geçersiz.";
                return result;
            }

            txn.DocumentId = docId;
            HuginPcLinkTransactionStore.Save(txn);

            using var client = CreateHttpClient(config);
            var statusHttp = await SendHttpAsync(client, config, HttpMethod.Get, "/v1/status", null, includeSerial: true, ct).ConfigureAwait(false);
            if (statusHttp.TimedOut || statusHttp.ConnectionFailed)
            {
                txn.PaymentUncertain = true;
                return FailUnreachable(statusHttp, txn);
            }

            var deviceStatus = ParseDeviceStatus(statusHttp.Body);
            var lastDoc = FindLastDocument(statusHttp.Body, docId);
            if (!deviceStatus.HasOpenDocument)
            {
                if (IsFiscalCompletedStatus(lastDoc.DocumentStatus) || !string.IsNullOrWhiteSpace(lastDoc.ReceiptNo))
                {
                    HuginPcLinkTransactionStore.Clear();
                    result.Success = true;
                    result.ReceiptNo = lastDoc.ReceiptNo ?? "ONAYLANDI";
                    result.Phase = "COMPLETED";
                    result.ErrorMessage = "Cari tahsilat belgesi tamamlandı. Fiş No: " + result.ReceiptNo;
                    return result;
                }
                result.Success = false;
                result.ErrorCode = "NO_OPEN_DOC";
                result.ErrorMessage = "Yeniden ödeme için açık cari tahsilat belgesi kalmadı.";
                return result;
            }

            var activeDocId = NormalizeDocumentId(deviceStatus.ActiveDocumentId) ?? docId;
            if (!string.Equals(activeDocId, docId, StringComparison.OrdinalIgnoreCase))
            {
                result.Success = false;
                result.StillOpen = true;
                result.DocumentId = activeDocId;
                result.ErrorCode = "WRONG_DOC";
                result.ErrorMessage = "Cihazdaki açık belge bu tahsilata ait değil. Yeni çekim gönderilmedi.";
                return result;
            }
            result.StillOpen = true;

            if (txn.PaymentUncertain && !txn.HasCapturedCardPayment && !deviceStatus.ActiveDocumentHasEft)
            {
                result.Uncertain = true;
                result.ErrorCode = "UNVERIFIED";
                result.ErrorMessage = "Önceki kart sonucu belirsiz. Yeni tahsilat gönderilmedi.";
                return result;
            }

            // A known or visible capture, or one AlreadyCaptured reports for this amount, skips
            // the charge and goes straight to completion.
            if (txn.HasCapturedCardPayment || txn.HasSettledCardPayment || deviceStatus.ActiveDocumentHasEft ||
                HuginPcLinkTransactionStore.AlreadyCaptured(txn, "EFT_POS", cardAmt))
            {
                return await FinalizeChargeAccountDocumentAsync(client, config, docId, request, txn, result, ct).ConfigureAwait(false);
            }

            var eftBody = "{\"amount\":\"" + cardAmt.ToString("F2", CultureInfo.InvariantCulture) + "\"}";
            var eftHttp = await SendHttpAsync(client, config, HttpMethod.Post,
                "/v1/documents/" + docId + "/payments/EFT_POS", eftBody, includeSerial: true, ct).ConfigureAwait(false);
            if (eftHttp.TimedOut || eftHttp.ConnectionFailed)
            {
                txn.PaymentUncertain = true;
                txn.Phase = "UNKNOWN";
                HuginPcLinkTransactionStore.Save(txn);
                return FailUnreachable(eftHttp, txn);
            }

            result.HttpStatus = eftHttp.HttpStatus;
            result.HuginStatus = eftHttp.HuginStatus;
            result.EftTransactionId = ExtractJsonString(eftHttp.Body, "data", "transactionId");
            var chargeAuth = ExtractJsonString(eftHttp.Body, "data", "authorizationCode");

            // A 206 to the charge is saved as uncertain with phase UNKNOWN, and neither a new
            // charge nor a cancel is sent.
            if (eftHttp.IsHttp206)
            {
                txn.PaymentUncertain = true;
                txn.Phase = "UNKNOWN";
                HuginPcLinkTransactionStore.Save(txn);
                result.Success = false;
                result.Uncertain = true;
                result.PartialContent = true;
                result.ErrorCode = "INCOMPLETE";
                result.ErrorMessage = "Kart yanıtı eksik (HTTP 206). Yeni tahsilat veya iptal gönderilmedi.";
                return result;
            }

            if (!eftHttp.IsHuginSuccess)
            {
                return await ClassifyFailedCardCompleteAsync(client, config, docId, eftHttp, txn, result, ct).ConfigureAwait(false);
            }

            // The capture is recorded and saved before completion so the record shows the charge
            // even if the completion request fails.
            HuginPcLinkTransactionStore.RememberCaptured(txn, "EFT_POS", cardAmt, result.EftTransactionId, chargeAuth);
            txn.PaymentUncertain = false;
            txn.Phase = "CARD_CAPTURED";
            HuginPcLinkTransactionStore.Save(txn);

            return await FinalizeChargeAccountDocumentAsync(client, config, docId, request, txn, result, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends a free-form CUSTOM slip by opening a CUSTOM document; no completion request
        /// follows. Success means only that the device answered SUCCESS; the physical printout is
        /// not confirmed. A rejection is remembered through MarkCustomSlipRejected, and every step
        /// writes a trace to the recovery log.
        /// </summary>
        public async Task<HuginCompleteResult> PrintCustomSlipAsync(CashRegisterConfig config, CancellationToken ct = default)
        {
            var result = new HuginCompleteResult { Phase = "CUSTOM" };
            // The remembered rejection is checked even before the config, so once set it stops
            // every later call without any request.
            if (HuginPcLinkTransactionStore.IsCustomSlipRejected())
            {
                result.Success = false;
                result.ErrorCode = "CUSTOM_UNSUPPORTED";
                result.ErrorMessage = "Hugin CUSTOM bilgi fişi bu cihazda reddedildi. Aynı istek yeniden gönderilmedi.";
                HuginPcLinkTransactionStore.AppendRecoveryLog("CUSTOM atlandı: cihaz daha önce belgeyi reddetti.");
                return result;
            }
            var cfgError = ValidateConfig(config, requireSerial: true);
            if (!string.IsNullOrEmpty(cfgError))
            {
                result.Success = false;
                result.ErrorMessage = cfgError;
                result.ErrorCode = "CONFIG_INVALID";
                return result;
            }

            using var client = CreateHttpClient(config);
            HuginPcLinkTransactionStore.AppendRecoveryLog("CUSTOM adım 1: GET /v1/status");
            var statusHttp = await SendHttpAsync(client, config, HttpMethod.Get, "/v1/status", null, includeSerial: true, ct).ConfigureAwait(false);
            HuginPcLinkTransactionStore.AppendRecoveryLog($"CUSTOM GET /v1/status HTTP {statusHttp.HttpStatus} status={statusHttp.HuginStatus ?? "-"} timeout={statusHttp.TimedOut} fail={statusHttp.ConnectionFailed} body={TruncateForLog(statusHttp.Body)}");
            if (statusHttp.TimedOut || statusHttp.ConnectionFailed)
            {
                return FailUnreachable(statusHttp, HuginPcLinkTransactionStore.Load());
            }

            var customStatus = ParseDeviceStatus(statusHttp.Body);
            // An open document blocks the slip. It is neither closed nor cancelled, and the logged
            // trace notes the document id.
            if (customStatus.HasOpenDocument)
            {
                result.Success = false;
                result.HttpStatus = 409;
                result.HuginStatus = "ERROR";
                result.ErrorCode = "ERR_OPEN_DOCUMENT";
                result.DocumentId = customStatus.ActiveDocumentId;
                result.ReceiptNo = customStatus.ReceiptNo;
                result.ErrorMessage = "Cihazda açık belge var. CUSTOM gönderilmedi; belgelenmemiş kapatma/iptal yok.";
                HuginPcLinkTransactionStore.AppendRecoveryLog("CUSTOM gönderilmedi: açık belge " + customStatus.ActiveDocumentId);
                return result;
            }

            HuginPcLinkTransactionStore.AppendRecoveryLog("CUSTOM adım 2: POST /v1/documents body={\"docCategory\":\"CUSTOM\"}");
            var openHttp = await SendHttpAsync(client, config, HttpMethod.Post, "/v1/documents",
                "{\"docCategory\":\"CUSTOM\"}", includeSerial: true, ct).ConfigureAwait(false);
            result.HttpStatus = openHttp.HttpStatus;
            result.HuginStatus = openHttp.HuginStatus;
            result.RedactedRaw = openHttp.Body;
            // The document id, receipt number and error details are taken before the transport
            // check. After a timeout they are simply null.
            result.DocumentId = NormalizeDocumentId(ExtractDocumentId(openHttp.Body));
            result.ReceiptNo = ExtractReceiptNo(openHttp.Body);
            var errorMessage = ExtractErrorMessage(openHttp.Body);
            var errorCode = ExtractErrorCode(openHttp.Body);
            HuginPcLinkTransactionStore.AppendRecoveryLog($"CUSTOM POST /v1/documents HTTP {openHttp.HttpStatus} status={openHttp.HuginStatus ?? "-"} code={errorCode ?? "-"} msg={errorMessage ?? openHttp.Error ?? "-"} body={TruncateForLog(openHttp.Body)}");
            if (openHttp.TimedOut || openHttp.ConnectionFailed)
            {
                return FailUnreachable(openHttp, HuginPcLinkTransactionStore.Load());
            }

            result.Success = openHttp.IsHuginSuccess;
            if (result.Success)
            {
                result.ErrorMessage = string.IsNullOrWhiteSpace(result.DocumentId)
                    ? "Serbest bilgi fişi isteği SUCCESS döndü. Fiziksel baskı doğrulanmadı."
                    : "Serbest bilgi fişi gönderildi. Belge: " + result.DocumentId;
                return result;
            }

            result.ErrorMessage = errorMessage ?? ("Serbest bilgi fişi başarısız (HTTP " + openHttp.HttpStatus + ").");
            result.ErrorCode = errorCode ?? openHttp.HttpStatus.ToString();
            // IsCustomRejectedByDevice decides whether the refusal is permanent. If it is, the
            // rejection is stored for later calls and the error code is overwritten with
            // CUSTOM_UNSUPPORTED.
            if (IsCustomRejectedByDevice(openHttp, errorCode, errorMessage))
            {
                HuginPcLinkTransactionStore.MarkCustomSlipRejected($"HTTP {openHttp.HttpStatus} {errorCode} {errorMessage}");
                result.ErrorCode = "CUSTOM_UNSUPPORTED";
            }
            return result;
        }

        /// <summary>
        /// Completes an open CHARGE_ACCOUNT document with one PUT carrying the customer, statement
        /// and payments. Checks run in this order: transport failure, paper or cover, SUCCESS, then
        /// a card classification when a card part exists, else a plain failure. Unlike sales,
        /// SUCCESS alone is enough here; a missing receipt number only changes the message.
        /// </summary>
        private async Task<HuginCompleteResult> FinalizeChargeAccountDocumentAsync(
            HttpClient client, CashRegisterConfig config, string documentId,
            HuginChargeAccountRequest request, HuginTransactionRecord txn,
            HuginCompleteResult result, CancellationToken ct)
        {
            result.DocumentId = documentId;
            ResolveChargePayments(request, out _, out var cardAmt);
            var completeBody = BuildChargeAccountBody(request);
            var completeHttp = await SendHttpAsync(client, config, HttpMethod.Put,
                "/v1/documents/" + documentId, completeBody, includeSerial: true, ct).ConfigureAwait(false);
            result.HttpStatus = completeHttp.HttpStatus;
            result.HuginStatus = completeHttp.HuginStatus;
            result.RedactedRaw = completeHttp.Body;
            result.ReceiptNo = ExtractReceiptNo(completeHttp.Body);

            if (completeHttp.TimedOut || completeHttp.ConnectionFailed)
            {
                // A lost reply makes the payment uncertain only when the request included a card
                // part. Cash-only slips just move to UNKNOWN.
                txn.PaymentUncertain = cardAmt > 0m;
                txn.Phase = "UNKNOWN";
                HuginPcLinkTransactionStore.Save(txn);
                return FailUnreachable(completeHttp, txn);
            }
            if (IsResumeEligible(completeHttp))
            {
                txn.Phase = "PAPER_OUT";
                HuginPcLinkTransactionStore.Save(txn);
                result.Success = false;
                result.NeedsResume = true;
                result.RecoveryRequired = true;
                result.StillOpen = true;
                result.PartialContent = completeHttp.IsHttp206;
                result.ErrorCode = "PAPER_OUT";
                result.ErrorMessage = "Hugin yazarkasada kâğıt bitti veya rulo kapağı açık. Yeni tahsilat gönderilmedi.";
                return result;
            }
            if (completeHttp.IsHuginSuccess)
            {
                HuginPcLinkTransactionStore.Clear();
                result.Success = true;
                result.Phase = "COMPLETED";
                result.ErrorMessage = string.IsNullOrWhiteSpace(result.ReceiptNo)
                    ? "Cari tahsilat bilgi fişi gönderildi."
                    : "Cari tahsilat bilgi fişi yazdırıldı. Fiş No: " + result.ReceiptNo;
                return result;
            }
            // With a card part, a refusal is checked against live device status before being
            // reported, the same way as for sales.
            if (cardAmt > 0m)
            {
                return await ClassifyFailedCardCompleteAsync(client, config, documentId, completeHttp, txn, result, ct).ConfigureAwait(false);
            }
            result.Success = false;
            result.PartialContent = completeHttp.IsHttp206;
            result.ErrorMessage = ExtractErrorMessage(completeHttp.Body) ?? "CHARGE_ACCOUNT sonlandırılamadı.";
            result.ErrorCode = completeHttp.IsHttp206 ? "INCOMPLETE" : completeHttp.HttpStatus.ToString();
            return result;
        }

        /// <summary>
        /// Rounds both parts to two decimals, with halves rounded away from zero. Only when neither
        /// part is positive is the whole Amount put into cash. Example: CashAmount 10.005 becomes
        /// 10.01. With CashAmount 0, CardAmount 0 and Amount 50, the result is 50 cash and 0 card.
        /// </summary>
        private static void ResolveChargePayments(HuginChargeAccountRequest request,
            out decimal cashAmt, out decimal cardAmt)
        {
            cashAmt = decimal.Round(request.CashAmount, 2, MidpointRounding.AwayFromZero);
            cardAmt = decimal.Round(request.CardAmount, 2, MidpointRounding.AwayFromZero);
            if (cashAmt <= 0m && cardAmt <= 0m)
            {
                cashAmt = decimal.Round(request.Amount, 2, MidpointRounding.AwayFromZero);
            }
        }

        private static string BuildChargeAccountBody(HuginChargeAccountRequest request)
        {
            ResolveChargePayments(request, out var cashAmt, out var cardAmt);
            // The statement date is written as yyyy-MM-dd with the invariant culture, for example
            // 2024-03-05 style digits whatever the machine's culture.
            var dateStr = request.StatementDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A blank footer note is replaced by the default text CARİ TAHSİLAT; a given note is
            // trimmed and escaped.
            var footer = string.IsNullOrWhiteSpace(request.FooterNote) ? "CARİ TAHSİLAT" : request.FooterNote.Trim();
            var sb = new StringBuilder();
            sb.Append("{\"customer\":{\"id\":\"").Append(JsonEscape(request.CustomerCode.Trim()));
            sb.Append("\",\"name\":\"").Append(JsonEscape(request.CustomerName.Trim()));
            sb.Append("\"},\"accountStatementCode\":\"").Append(JsonEscape(request.StatementCode.Trim()));
            sb.Append("\",\"accountStatementDate\":\"").Append(dateStr);
            sb.Append("\",\"payments\":[");
            var first = true;
            // Only positive parts are written, so a card-only request produces a payments array
            // with just the EFT_POS entry.
            if (cashAmt > 0m)
            {
                sb.Append("{\"type\":\"CASH\",\"amount\":\"").Append(cashAmt.ToString("0.00", CultureInfo.InvariantCulture)).Append("\"}");
                first = false;
            }
            if (cardAmt > 0m)
            {
                if (!first) sb.Append(',');
                sb.Append("{\"type\":\"EFT_POS\",\"amount\":\"").Append(cardAmt.ToString("0.00", CultureInfo.InvariantCulture)).Append("\",\"detailedResponse\":true}");
            }
            sb.Append("],\"footerNotes\":[\"").Append(JsonEscape(footer)).Append("\"]}");
            return sb.ToString();
        }

        /// <summary>
        /// Maps free-text payment types by substring tests on the trimmed upper-case text, in this
        /// order: meal card, open account, split, card, else cash. The order matters: "YEMEK KARTI"
        /// contains both YEMEK and KART and becomes YEMEK_KARTI, and "PARCALI_KART" becomes
        /// PARCALI. Null or unknown text becomes NAKIT.
        /// </summary>
        private static string NormalizeOdeme(string raw)
        {
            var u = (raw ?? "").Trim().ToUpperInvariant();
            if (u.Contains("YEMEK") || u.Contains("VOUCHER") || u == "YEMEK_KARTI") return "YEMEK_KARTI";
            if (u.Contains("OPEN_ACCOUNT") || u.Contains("VERESIYE") || u.Contains("ACIK_HESAP")) return "OPEN_ACCOUNT";
            if (u.Contains("PARCA") || u.Contains("PARÇA") || u == "PARCALI") return "PARCALI";
            if (u.Contains("KART") || u.Contains("CREDIT") || u == "KREDI_KARTI") return "KREDI_KARTI";
            return "NAKIT";
        }

        /// <summary>
        /// Decides what a failed card-bearing reply means by re-reading device status instead of
        /// trusting the reply. Completed on the device gives success and clears the store. If the
        /// same document is still open, a known capture gives CARD_CAPTURED_OPEN_DOC and a definite
        /// decline gives CARD_DECLINED with retry allowed. Anything else gives UNVERIFIED with
        /// PaymentUncertain saved.
        /// </summary>
        private async Task<HuginCompleteResult> ClassifyFailedCardCompleteAsync(
            HttpClient client,
            CashRegisterConfig config,
            string documentId,
            HttpCallResult http,
            HuginTransactionRecord txn,
            HuginCompleteResult result,
            CancellationToken ct)
        {
            result.Success = false;
            result.DocumentId = documentId;
            result.HttpStatus = http.HttpStatus;
            result.HuginStatus = http.HuginStatus;
            // The device's error description comes first, then the transport error, then a generic
            // card message.
            result.ErrorMessage = ExtractErrorMessage(http.Body) ?? http.Error ?? "Kredi kartı ödemesi alınamadı.";

            var verifyHttp = await SendHttpAsync(client, config, HttpMethod.Get, "/v1/status", null, includeSerial: true, ct).ConfigureAwait(false);
            if (verifyHttp.TimedOut || verifyHttp.ConnectionFailed)
            {
                txn.PaymentUncertain = true;
                txn.Phase = "UNKNOWN";
                HuginPcLinkTransactionStore.Save(txn);
                return FailUnreachable(verifyHttp, txn);
            }

            var verified = ParseDeviceStatus(verifyHttp.Body);
            var lastDoc = FindLastDocument(verifyHttp.Body, documentId);
            // If no document is open but lastDocuments does not show this one as completed,
            // control falls through with stillOpenDoc false and ends as UNVERIFIED.
            if (!verified.HasOpenDocument)
            {
                if (IsFiscalCompletedStatus(lastDoc.DocumentStatus) || !string.IsNullOrWhiteSpace(lastDoc.ReceiptNo))
                {
                    HuginPcLinkTransactionStore.Clear();
                    result.Success = true;
                    result.StillOpen = false;
                    result.ReceiptNo = lastDoc.ReceiptNo ?? "ONAYLANDI";
                    result.Phase = "COMPLETED";
                    result.ErrorMessage = "Hugin satışı cihazda tamamlandı. Fiş No: " + result.ReceiptNo;
                    return result;
                }
            }

            // An open document reported without an id is assumed to be this one.
            var stillOpenDoc = verified.HasOpenDocument &&
                (string.IsNullOrWhiteSpace(verified.ActiveDocumentId) ||
                 string.Equals(NormalizeDocumentId(verified.ActiveDocumentId), documentId, StringComparison.OrdinalIgnoreCase));

            // A known capture takes priority over a decline: even a reply that reads like a
            // decline is not trusted once a charge is recorded or visible on the device.
            if (stillOpenDoc && (txn.HasCapturedCardPayment || txn.HasSettledCardPayment || verified.ActiveDocumentHasEft))
            {
                txn.PaymentUncertain = true;
                txn.Phase = "RECOVERY_REQUIRED";
                HuginPcLinkTransactionStore.Save(txn);
                result.Uncertain = true;
                result.StillOpen = true;
                result.RecoveryRequired = true;
                result.CardDeclined = false;
                result.CanRetryCardOnSameDocument = false;
                result.ErrorCode = "CARD_CAPTURED_OPEN_DOC";
                result.ErrorMessage = "Kart tahsilatı cihazda alınmış olabilir. Yeni çekim veya iptal gönderilmedi.";
                return result;
            }

            // Only a still-open document with a decline that IsDefiniteCardDecline accepts clears
            // PaymentUncertain. That is what lets the next RetryCardPaymentOnOpenDocumentAsync
            // pass its uncertainty check and charge again.
            if (stillOpenDoc && IsDefiniteCardDecline(http))
            {
                txn.PaymentUncertain = false;
                txn.Phase = "CARD_DECLINED";
                txn.DocumentId = documentId;
                HuginPcLinkTransactionStore.Save(txn);
                result.CardDeclined = true;
                result.CanRetryCardOnSameDocument = true;
                result.StillOpen = true;
                result.Uncertain = false;
                result.ErrorCode = "CARD_DECLINED";
                if (string.IsNullOrWhiteSpace(result.ErrorMessage))
                {
                    result.ErrorMessage = "Kredi kartı ödemesi gerçekleştirilemedi.";
                }
                return result;
            }

            // Every other case is saved as uncertain, so the retry methods refuse to charge until
            // capture is known or the device shows an EFT payment.
            txn.PaymentUncertain = true;
            txn.Phase = "UNKNOWN";
            HuginPcLinkTransactionStore.Save(txn);

            result.Uncertain = true;
            result.StillOpen = stillOpenDoc;
            result.CardDeclined = false;
            result.CanRetryCardOnSameDocument = false;
            result.ErrorCode = "UNVERIFIED";
            result.ErrorMessage = "Kart sonucu henüz kesinleşmedi. Yeni tahsilat veya iptal gönderilmedi.";
            return result;
        }

        /// <summary>
        /// Completes an open document after the card charge is in place. It sends a card-type
        /// completion body and classifies paper problems, success with a receipt number, and
        /// anything else as unverified. A null receipt is replaced by an empty HuginReceiptRequest
        /// before building the body.
        /// </summary>
        private async Task<HuginCompleteResult> FinalizeOpenCardDocumentAsync(
            HttpClient client,
            CashRegisterConfig config,
            string documentId,
            HuginReceiptRequest? receipt,
            HuginTransactionRecord txn,
            HuginCompleteResult result,
            CancellationToken ct)
        {
            result.DocumentId = documentId;
            var completeBody = BuildCompleteBody(receipt ?? new HuginReceiptRequest(), "KREDI_KARTI");
            var completeHttp = await SendHttpAsync(client, config, HttpMethod.Put, $"/v1/documents/{documentId}", completeBody, includeSerial: true, ct).ConfigureAwait(false);

            if (completeHttp.TimedOut || completeHttp.ConnectionFailed)
            {
                txn.PaymentUncertain = true;
                txn.Phase = "UNKNOWN";
                HuginPcLinkTransactionStore.Save(txn);
                return FailUnreachable(completeHttp, txn);
            }

            result.HttpStatus = completeHttp.HttpStatus;
            result.HuginStatus = completeHttp.HuginStatus;
            result.DocumentTotal = ExtractJsonString(completeHttp.Body, "data", "documentTotal");

            var receiptNo = ExtractReceiptNo(completeHttp.Body);
            result.ReceiptNo = receiptNo;

            // Paper or cover problems keep the document open with phase PAPER_OUT for
            // ResumeDocumentAsync rather than for another charge.
            if (IsResumeEligible(completeHttp))
            {
                txn.Phase = "PAPER_OUT";
                HuginPcLinkTransactionStore.Save(txn);
                result.Success = false;
                result.PartialContent = completeHttp.IsHttp206;
                result.NeedsResume = true;
                result.RecoveryRequired = true;
                result.StillOpen = true;
                result.ErrorCode = "PAPER_OUT";
                result.ErrorMessage = "Hugin yazarkasada kâğıt bitti veya rulo kapağı açık. Yeni satış gönderilmedi.";
                return result;
            }
            // As with sales, success needs both SUCCESS and a receipt number. The store is cleared
            // whether or not the close is confirmed.
            if (completeHttp.IsHuginSuccess && !string.IsNullOrWhiteSpace(receiptNo))
            {
                var closed = await ConfirmDocumentClosedAsync(client, config, documentId, ct).ConfigureAwait(false);
                HuginPcLinkTransactionStore.Clear();

                result.Success = true;
                result.StillOpen = false;
                result.CardDeclined = false;
                result.Phase = "COMPLETED";
                result.ErrorMessage = closed
                    ? "Hugin satışı başarıyla tamamlandı. Fiş No: " + receiptNo
                    : "Hugin satışı cihazda tamamlandı. Fiş No: " + receiptNo;
                return result;
            }

            // Any other reply is reported as UNVERIFIED without decline classification, because a
            // charge is already assumed at this point. The saved uncertainty makes later retries
            // complete again only when a capture is known, and stop at UNVERIFIED otherwise.
            txn.PaymentUncertain = true;
            txn.Phase = "UNKNOWN";
            HuginPcLinkTransactionStore.Save(txn);

            result.Success = false;
            result.Uncertain = true;
            result.StillOpen = true;
            result.ErrorCode = "UNVERIFIED";
            result.ErrorMessage = ExtractErrorMessage(completeHttp.Body)
                ?? "Kart alındı ancak belge sonlandırması doğrulanamadı. Aynı tutarı yeniden çekmeyin.";
            return result;
        }


        /// <summary>
        /// Returns true only for failed replies that read as a card decline. Example: HTTP 400 with
        /// body status ERROR and no paper words is true through the ERROR check. HTTP 500 with
        /// status FAILED and none of the listed words is false, so it is treated as uncertain.
        /// </summary>
        private static bool IsDefiniteCardDecline(HttpCallResult http)
        {
            if (http == null || http.TimedOut || http.ConnectionFailed || http.IsHttp206 || http.IsHuginSuccess) return false;
            if (IsResumeEligible(http)) return false;
            // An HTTP 417 ExpectationFailed reply is always taken as a decline here, before any
            // body text is read.
            if (http.HttpStatus == (int)HttpStatusCode.ExpectationFailed) return true;
            var text = (http.Body + " " + http.Error + " " + http.HuginStatus).ToLowerInvariant();
            // Paper words and "unverified" exclude a decline even when decline words also appear,
            // so the text check order matters.
            if (text.Contains("err_no_paper") || text.Contains("paper_out") || text.Contains("unverified")) return false;
            if (text.Contains("declin") || text.Contains("redded") || text.Contains("yetersiz") || text.Contains("insufficient") ||
                text.Contains("reject") || text.Contains("denied") || text.Contains("yetkisiz") || text.Contains("iptal edildi") ||
                text.Contains("cancelled") || text.Contains("canceled") || text.Contains("err_eft") || text.Contains("eft_declin"))
            {
                return true;
            }
            if (string.Equals(http.HuginStatus, "ERROR", StringComparison.OrdinalIgnoreCase)) return true;
            // The final fallback treats any other 4xx reply as a decline; 5xx and other codes are
            // not.
            return http.HttpStatus >= 400 && http.HttpStatus < 500;
        }

        /// <summary>
        /// Builds the shared result for a timeout or transport failure. It saves the record with
        /// phase UNKNOWN, marks the outcome uncertain with recovery required, and reports StillOpen
        /// whenever the record holds a document id. PaymentUncertain is not changed here; callers
        /// set it first when a card may be involved.
        /// </summary>
        private static HuginCompleteResult FailUnreachable(HttpCallResult http, HuginTransactionRecord txn)
        {
            txn.Phase = "UNKNOWN";
            HuginPcLinkTransactionStore.Save(txn);
            return new HuginCompleteResult
            {
                Success = false,
                TimedOut = http.TimedOut,
                Unreachable = http.ConnectionFailed,
                Uncertain = true,
                DocumentId = txn.DocumentId,
                StillOpen = !string.IsNullOrWhiteSpace(txn.DocumentId),
                ErrorCode = http.TimedOut ? "TIMEOUT" : "UNREACHABLE",
                ErrorMessage = http.TimedOut
                    ? "Hugin işlem zaman aşımı. Cihaz durumu belirsiz, mükerrer çekim engellendi."
                    : http.Error ?? "Hugin cihaza ulaşılamadı. Lütfen ağ bağlantısını kontrol edin.",
                RecoveryRequired = true
            };
        }

        /// <summary>
        /// Returns the first problem found as a user message, or null when the config is usable.
        /// The checks run in order: config, IP, port range 1 to 65535, SoftwareId, HardwareId, and
        /// the serial number only when requireSerial is true.
        /// </summary>
        private static string? ValidateConfig(CashRegisterConfig config, bool requireSerial)
        {
            if (config == null) return "Hugin ayarları bulunamadı.";
            if (string.IsNullOrWhiteSpace(config.IpAddress)) return "Hugin cihaz IP adresi girilmelidir.";
            if (config.Port <= 0 || config.Port > 65535) return "Hugin port numarası 1 ile 65535 arasında olmalıdır.";
            if (string.IsNullOrWhiteSpace(config.SoftwareId)) return "Hugin SoftwareId / VKN girilmelidir.";
            if (string.IsNullOrWhiteSpace(config.HardwareId)) return "Hugin HardwareId girilmelidir.";
            if (requireSerial && string.IsNullOrWhiteSpace(config.SerialNo)) return "Hugin henüz eşleştirilmemiş. Lütfen önce Eşleştir butonuna basınız.";
            return null;
        }

        /// <summary>
        /// Creates a new HttpClient for each operation over HTTPS, with no proxy and no revocation
        /// check. The certificate decision goes to HuginPcLinkCertificateValidator with the
        /// configured IP. The handler is disposed with the client. Timeouts of 5 seconds or less
        /// become 90; for example 5 becomes 90 and 6 stays 6.
        /// </summary>
        private HttpClient CreateHttpClient(CashRegisterConfig config)
        {
            var handler = new HttpClientHandler
            {
                UseProxy = false,
                Proxy = null,
                CheckCertificateRevocationList = false,
                ServerCertificateCustomValidationCallback = (request, cert, chain, errors) =>
                {
                    return HuginPcLinkCertificateValidator.Validate(config.IpAddress, null, request, cert, chain, errors);
                }
            };

            var timeoutSec = config.TimeoutSeconds > 5 ? config.TimeoutSeconds : 90;
            var hostPart = config.IpAddress.Trim();
            var portPart = config.Port > 0 ? config.Port : 4443;
            var baseUri = new Uri($"https://{hostPart}:{portPart}/");
            return new HttpClient(handler, disposeHandler: true)
            {
                BaseAddress = baseUri,
                Timeout = TimeSpan.FromSeconds(timeoutSec)
            };
        }

        // Yazarkasa cihazı tek fiziksel hat üzerinden çalışır; aynı anda iki istek (ör. resume ve
        // status) birbirini ExpectationFailed (417) ile reddediyordu. Tüm HTTP çağrıları bu
        // semafor ile sıraya sokularak eşzamanlı istek engellenir.
        private static readonly SemaphoreSlim DeviceGate = new(1, 1);

        /// <summary>
        /// Sends one request while holding DeviceGate and never throws. Cancellation, including
        /// HttpClient's timeout, which surfaces as an OperationCanceledException, sets TimedOut.
        /// HttpRequestException and any other exception set ConnectionFailed. HttpStatus stays 0 in
        /// those cases. Non-2xx replies come back as normal results with their body and parsed
        /// status.
        /// </summary>
        private static async Task<HttpCallResult> SendHttpAsync(
            HttpClient client,
            CashRegisterConfig config,
            HttpMethod method,
            string path,
            string? jsonBody,
            bool includeSerial,
            CancellationToken ct)
        {
            var result = new HttpCallResult();
            // gateHeld makes sure Release only runs after WaitAsync succeeded. A release without
            // holding the gate would let a second request through, or throw once the count is
            // already at its maximum of 1.
            var gateHeld = false;
            try
            {
                await DeviceGate.WaitAsync(ct).ConfigureAwait(false);
                gateHeld = true;

                using var req = new HttpRequestMessage(method, path);
                // The identity headers are trimmed and added without validation. The serial is
                // added only when asked for and non-blank.
                if (!string.IsNullOrWhiteSpace(config.SoftwareId))
                {
                    req.Headers.TryAddWithoutValidation("X-SoftwareId", config.SoftwareId.Trim());
                }
                if (!string.IsNullOrWhiteSpace(config.HardwareId))
                {
                    req.Headers.TryAddWithoutValidation("X-HardwareId", config.HardwareId.Trim());
                }
                if (includeSerial && !string.IsNullOrWhiteSpace(config.SerialNo))
                {
                    req.Headers.TryAddWithoutValidation("X-SerialNo", config.SerialNo.Trim());
                }

                // A null body means the request has no content, as for status, cancel and resume.
                // A body is sent as UTF-8 application/json.
                if (jsonBody != null)
                {
                    req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                }

                using var resp = await client.SendAsync(req, ct).ConfigureAwait(false);
                result.HttpStatus = (int)resp.StatusCode;
                result.IsSuccessStatusCode = resp.IsSuccessStatusCode;
                // The whole body is read while the gate is still held, so the next queued request
                // waits until this reply is fully read.
                result.Body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                result.HuginStatus = ExtractHuginStatus(result.Body);
            }
            catch (OperationCanceledException)
            {
                result.TimedOut = true;
                result.Error = "Hugin işlem zaman aşımı.";
            }
            catch (HttpRequestException ex)
            {
                result.ConnectionFailed = true;
                result.Error = "Hugin bağlantı hatası: " + ex.Message;
            }
            catch (Exception ex)
            {
                result.ConnectionFailed = true;
                result.Error = "Hugin iletişim hatası: " + ex.Message;
            }
            finally
            {
                if (gateHeld)
                {
                    DeviceGate.Release();
                }
            }
            return result;
        }

        /// <summary>
        /// Reads device state from data, or from the root when data is absent. It fills in the
        /// active document's id, status, receipt number and EFT presence. When activeDocument gives
        /// no id, it takes the first lastDocuments entry whose status is OPEN or DOC. Parse errors
        /// are swallowed and whatever was filled before the error is kept.
        /// </summary>
        private static HuginDeviceStatus ParseDeviceStatus(string body)
        {
            var status = new HuginDeviceStatus { RawJson = body };
            if (string.IsNullOrWhiteSpace(body)) return status;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                var dataEl = root;
                if (root.TryGetProperty("data", out JsonElement de)) dataEl = de;

                if (dataEl.TryGetProperty("state", out JsonElement stateEl))
                {
                    status.State = stateEl.GetString();
                }
                if (dataEl.TryGetProperty("activeDocument", out JsonElement actD))
                {
                    if (actD.TryGetProperty("documentId", out JsonElement docIdEl))
                        status.ActiveDocumentId = docIdEl.GetString();
                    if (actD.TryGetProperty("documentStatus", out JsonElement docStatsEl))
                        status.DocumentStatus = docStatsEl.GetString();
                    if (actD.TryGetProperty("receiptNo", out JsonElement recNoEl))
                        status.ReceiptNo = recNoEl.GetString();
                    // EFT presence is true for a non-empty eftPayments array, or else for any
                    // payments entry of type EFT_POS or VOUCHER_POS. Example: payments
                    // [{"type":"CASH"},{"type":"EFT_POS"}] counts as EFT.
                    if (actD.TryGetProperty("eftPayments", out JsonElement eftEl) && eftEl.ValueKind == JsonValueKind.Array)
                        status.ActiveDocumentHasEft = eftEl.GetArrayLength() > 0;
                    if (!status.ActiveDocumentHasEft && actD.TryGetProperty("payments", out JsonElement payEl) && payEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var pay in payEl.EnumerateArray())
                        {
                            var pt = ReadString(pay, "type");
                            if (string.Equals(pt, "EFT_POS", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(pt, "VOUCHER_POS", StringComparison.OrdinalIgnoreCase))
                            {
                                status.ActiveDocumentHasEft = true;
                                break;
                            }
                        }
                    }
                }

                // The lastDocuments fallback runs only when activeDocument gave no id, and it
                // stops at the first open entry that supplies one.
                if (string.IsNullOrWhiteSpace(status.ActiveDocumentId) &&
                    dataEl.TryGetProperty("lastDocuments", out JsonElement lastDocs) &&
                    lastDocs.ValueKind == JsonValueKind.Array)
                {
                    foreach (var docEl in lastDocs.EnumerateArray())
                    {
                        var docStatus = docEl.TryGetProperty("documentStatus", out var stEl) ? stEl.GetString() : null;
                        if (!string.Equals(docStatus, "OPEN", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(docStatus, "DOC", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (string.IsNullOrWhiteSpace(status.ActiveDocumentId) && docEl.TryGetProperty("documentId", out JsonElement docIdEl))
                            status.ActiveDocumentId = docIdEl.GetString();
                        if (string.IsNullOrWhiteSpace(status.DocumentStatus))
                            status.DocumentStatus = docStatus;
                        if (string.IsNullOrWhiteSpace(status.ReceiptNo) && docEl.TryGetProperty("receiptNo", out JsonElement recEl))
                            status.ReceiptNo = recEl.GetString();
                        if (!string.IsNullOrWhiteSpace(status.ActiveDocumentId))
                            break;
                    }
                }
            }
            catch { }
            return status;
        }

        /// <summary>
        /// Prefers data.serialNo over a root serialNo. A non-string value makes GetString throw,
        /// which is caught and gives null.
        /// </summary>
        private static string? ExtractSerialNo(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.TryGetProperty("data", out JsonElement dataEl) && dataEl.TryGetProperty("serialNo", out JsonElement snEl))
                    return snEl.GetString();
                if (root.TryGetProperty("serialNo", out JsonElement snRootEl))
                    return snRootEl.GetString();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Prefers data.documentId over a root documentId. Callers still pass the result through
        /// NormalizeDocumentId before using it in a path.
        /// </summary>
        private static string? ExtractDocumentId(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.TryGetProperty("data", out JsonElement dataEl) && dataEl.TryGetProperty("documentId", out JsonElement idEl))
                    return idEl.GetString();
                if (root.TryGetProperty("documentId", out JsonElement idRootEl))
                    return idRootEl.GetString();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Searches for a receipt number in this order: root, data, data.activeDocument,
        /// data.lastDocuments, then a root activeDocument. Within lastDocuments it returns the
        /// first SUCCESS or COMPLETED entry with a number, else the last entry with one. Example:
        /// an OPEN entry "12" followed by a CANCELLED entry "13" gives "13"; if the first entry
        /// were SUCCESS it would give "12".
        /// </summary>
        private static string? ExtractReceiptNo(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                var rootNo = ReadString(root, "receiptNo");
                if (!string.IsNullOrWhiteSpace(rootNo)) return rootNo!.Trim();
                if (root.TryGetProperty("data", out JsonElement dataEl))
                {
                    var dataNo = ReadString(dataEl, "receiptNo");
                    if (!string.IsNullOrWhiteSpace(dataNo)) return dataNo!.Trim();
                    if (dataEl.TryGetProperty("activeDocument", out JsonElement actEl))
                    {
                        var actNo = ReadString(actEl, "receiptNo");
                        if (!string.IsNullOrWhiteSpace(actNo)) return actNo!.Trim();
                    }
                    if (dataEl.TryGetProperty("lastDocuments", out JsonElement docs) && docs.ValueKind == JsonValueKind.Array)
                    {
                        string? fallback = null;
                        foreach (var item in docs.EnumerateArray())
                        {
                            var no = ReadString(item, "receiptNo");
                            if (string.IsNullOrWhiteSpace(no)) continue;
                            fallback = no!.Trim();
                            var st = ReadString(item, "documentStatus");
                            if (string.Equals(st, "SUCCESS", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(st, "COMPLETED", StringComparison.OrdinalIgnoreCase))
                            {
                                return fallback;
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(fallback)) return fallback;
                    }
                }
                if (root.TryGetProperty("activeDocument", out JsonElement fallbackActEl))
                {
                    var fb = ReadString(fallbackActEl, "receiptNo");
                    if (!string.IsNullOrWhiteSpace(fb)) return fb!.Trim();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns null unless the element is an object and the property is a JSON string. A
        /// numeric receiptNo such as 42 therefore reads as null.
        /// </summary>
        private static string? ReadString(JsonElement el, string name)
        {
            if (el.ValueKind != JsonValueKind.Object) return null;
            if (!el.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
                return null;
            return value.GetString();
        }

        /// <summary>
        /// The top-level status wins over data.status. This value feeds IsHuginSuccess for every
        /// request.
        /// </summary>
        private static string? ExtractHuginStatus(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                var topStatus = ReadString(root, "status");
                if (!string.IsNullOrWhiteSpace(topStatus)) return topStatus;
                if (root.TryGetProperty("data", out JsonElement dataEl))
                {
                    return ReadString(dataEl, "status");
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Hugin bazen /v1/documents/documentId gibi şablon, /v1/documents/{id}/... gibi URL üretir.
        /// Bu kayıtlar yeniden kullanılırsa POST .../payments 404 verir.
        /// </summary>
        private static string? NormalizeDocumentId(string? value)
        {
            // Example: " ABC123 " becomes "ABC123". "/v1/documents/{id}" and the literal
            // "documentId" become null.
            var t = (value ?? "").Trim();
            if (t.Length == 0) return null;
            if (string.Equals(t, "documentId", StringComparison.OrdinalIgnoreCase)) return null;
            if (t.Contains('/') || t.Contains('\\')) return null;
            return t;
        }

        /// <summary>
        /// Reads error.code first, then data.error.code; only string codes are returned.
        /// </summary>
        private static string? ExtractErrorCode(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.TryGetProperty("error", out var errEl))
                {
                    var code = ReadString(errEl, "code");
                    if (!string.IsNullOrWhiteSpace(code)) return code;
                }
                if (root.TryGetProperty("data", out JsonElement dataEl) &&
                    dataEl.TryGetProperty("error", out JsonElement dataErr))
                {
                    var code = ReadString(dataErr, "code");
                    if (!string.IsNullOrWhiteSpace(code)) return code;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Treats a CUSTOM refusal as permanent when the reply is a 417, when the error code
        /// contains a format or support keyword, or when the message (or the raw body if there is
        /// no message) contains the listed local-language words. Timeouts and transport failures
        /// never count.
        /// </summary>
        private static bool IsCustomRejectedByDevice(HttpCallResult http, string? errorCode, string? errorText)
        {
            if (http.TimedOut || http.ConnectionFailed) return false;
            if (http.HttpStatus == (int)HttpStatusCode.ExpectationFailed) return true;

            var code = (errorCode ?? "").ToUpperInvariant();
            if (code.Contains("INVALID") || code.Contains("FORMAT") || code.Contains("SCHEMA") ||
                code.Contains("EXPECT") || code.Contains("UNSUPPORTED") || code.Contains("BAD_REQUEST"))
            {
                return true;
            }

            var text = (errorText ?? http.Body ?? "").ToLowerInvariant();
            return text.Contains("uyumsuz") || text.Contains("format") || text.Contains("beklenen") || text.Contains("desteklenm");
        }

        /// <summary>
        /// Line breaks become spaces so each log entry stays on one line. Anything over 800
        /// characters is cut and marked with "...".
        /// </summary>
        private static string TruncateForLog(string? value)
        {
            var normalized = (value ?? "").Replace('\r', ' ').Replace('\n', ' ');
            return normalized.Length > 800 ? normalized[..800] + "..." : normalized;
        }

        /// <summary>
        /// Prefers error.description, then message, then title, then error.code, and only after
        /// that data.error's description, message or title. A non-string error.code throws inside
        /// the try, and the method then returns null.
        /// </summary>
        private static string? ExtractErrorMessage(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.TryGetProperty("error", out JsonElement errEl))
                {
                    var description = ReadString(errEl, "description") ?? ReadString(errEl, "message") ?? ReadString(errEl, "title");
                    if (!string.IsNullOrWhiteSpace(description)) return description;
                    if (errEl.TryGetProperty("code", out JsonElement codeEl))
                        return codeEl.GetString();
                }
                if (root.TryGetProperty("data", out JsonElement dataEl) && dataEl.TryGetProperty("error", out JsonElement dataErr))
                {
                    var description = ReadString(dataErr, "description") ?? ReadString(dataErr, "message") ?? ReadString(dataErr, "title");
                    if (!string.IsNullOrWhiteSpace(description)) return description;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reads one string at section.propName. A missing section, a missing property or a
        /// non-string value all give null; for example a numeric documentTotal reads as null.
        /// </summary>
        private static string? ExtractJsonString(string body, string section, string propName)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty(section, out JsonElement secEl) && secEl.TryGetProperty(propName, out JsonElement propEl))
                    return propEl.GetString();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Outcome of one request as SendHttpAsync reports it. HttpStatus is 0 when TimedOut or
        /// ConnectionFailed is set.
        /// </summary>
        private class HttpCallResult
        {
            public int HttpStatus { get; set; }
            public bool IsSuccessStatusCode { get; set; }
            public string? Body { get; set; }
            public bool TimedOut { get; set; }
            public bool ConnectionFailed { get; set; }
            public string? Error { get; set; }
            public string? HuginStatus { get; set; }
            public bool IsHttpSuccess => HttpStatus >= 200 && HttpStatus < 300;
            public bool IsHttp206 => HttpStatus == 206;
            /// <summary>
            /// Example: 200 with status "success" is a device success, while 206 with "SUCCESS" is
            /// not, because a 206 means the work is incomplete.
            /// </summary>
            public bool IsHuginSuccess => IsHttpSuccess && !IsHttp206 &&
                string.Equals(HuginStatus, "SUCCESS", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// RECOVERY_REQUIRED is grouped with PAPER_OUT so that both phases block new sales in
        /// ExecuteSaleAsync until the stored document is resolved.
        /// </summary>
        private static bool IsPaperResumePhase(string? phase) =>
            string.Equals(phase, "PAPER_OUT", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(phase, "RECOVERY_REQUIRED", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Any 206 counts as resumable. Otherwise the body and error text are searched for paper,
        /// roll or cover words, in English and the local language. Example: a body with error code
        /// ERR_NO_PAPER is resumable. Timeouts and transport failures never are.
        /// </summary>
        private static bool IsResumeEligible(HttpCallResult? http)
        {
            if (http == null || http.TimedOut || http.ConnectionFailed) return false;
            if (http.IsHttp206) return true;
            var text = (http.Body + " " + http.Error).ToLowerInvariant();
            if (text.Contains("err_no_paper") || text.Contains("no_paper") || text.Contains("paper_out")) return true;

            var hasConsumable =
                text.Contains("kağıt") || text.Contains("kagit") ||
                text.Contains("paper") || text.Contains("rulo");
            var hasCover =
                text.Contains("kapağ") || text.Contains("kapak") || text.Contains("cover");
            return hasConsumable || hasCover;
        }

        private static bool IsPaperOut(string? body)
        {
            if (string.IsNullOrWhiteSpace(body)) return false;
            var text = body.ToLowerInvariant();
            return text.Contains("kağıt") || text.Contains("kagit")
                   || text.Contains("no_paper") || text.Contains("paper_out");
        }

        /// <summary>
        /// SUCCESS and COMPLETED, ignoring case, count as fiscally completed; null never does.
        /// </summary>
        private static bool IsFiscalCompletedStatus(string? documentStatus) =>
            string.Equals(documentStatus, "SUCCESS", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(documentStatus, "COMPLETED", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Both spellings, CANCELLED and CANCELED, are accepted, ignoring case.
        /// </summary>
        private static bool IsFiscalCancelledStatus(string? documentStatus) =>
            string.Equals(documentStatus, "CANCELLED", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(documentStatus, "CANCELED", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the status and receipt number of the first lastDocuments entry whose documentId
        /// matches, ignoring case but not trimming. It returns (null, null) when the body, the id
        /// or the array is missing, or when nothing matches.
        /// </summary>
        private static (string? DocumentStatus, string? ReceiptNo) FindLastDocument(string? body, string documentId)
        {
            if (string.IsNullOrWhiteSpace(body) || string.IsNullOrWhiteSpace(documentId))
                return (null, null);
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                var dataEl = root.TryGetProperty("data", out var de) ? de : root;
                if (!dataEl.TryGetProperty("lastDocuments", out var docs) || docs.ValueKind != JsonValueKind.Array)
                    return (null, null);
                foreach (var item in docs.EnumerateArray())
                {
                    if (!string.Equals(ReadString(item, "documentId"), documentId, StringComparison.OrdinalIgnoreCase))
                        continue;
                    return (ReadString(item, "documentStatus"), ReadString(item, "receiptNo"));
                }
            }
            catch { }
            return (null, null);
        }


        /// <summary>
        /// Reads a string at section.nested.propName. Unlike ExtractJsonString it checks the value
        /// kind instead of relying on an exception.
        /// </summary>
        private static string? ExtractNestedString(string body, string section, string nested, string propName)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty(section, out JsonElement secEl) &&
                    secEl.TryGetProperty(nested, out JsonElement nestEl) &&
                    nestEl.TryGetProperty(propName, out JsonElement propEl) &&
                    propEl.ValueKind == JsonValueKind.String)
                {
                    return propEl.GetString();
                }
            }
            catch { }
            return null;
        }
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
        }
    }
}
