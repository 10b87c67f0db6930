/*
 * Sends one fiscal sale at a time to a terminal over a WebSocket, and keeps a persisted
 * transaction record so that a sale with an unknown outcome is not sent twice. ProcessSaleAsync
 * first checks the stored record for the same order. It then moves the record through connect,
 * Sent, and Success, Failed or Ambiguous, saving it before each next network step. ConnectAsync,
 * ReceiveAsync and Parse handle transport and decoding, and a static semaphore serialises both
 * public calls across all instances.
 */
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using IxveRo.Models;
using IxveRo.Services.Payment.Hugin;
using Microsoft.Extensions.Logging;

namespace IxveRo.Services.Payment.ProPay;

/// <summary>
/// ProPay terminal over a WebSocket (WSS by default, port from the config). A sale is one message,
/// the ProPayReceiptRequest as JSON, answered by one message in the shape of ProPayCallResult (Status,
/// ReceiptNo, FiscalReceiptNo, ZNo, DeviceStatus, DeviceMessage / ErrorMessage); the sale is recorded
/// in ProPayTransactionStore before it is sent, so an unanswered sale is never sent twice.
/// </summary>
public class ProPayService : IProPayService
{
    /// <summary>
    /// Static, so even separate service instances never talk to the terminal at the same time; each
    /// public call releases it in finally.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private readonly ILogger<ProPayService> _logger;

    public ProPayService(ILogger<ProPayService> logger)
    {
        _logger = logger;
    }

    public async Task<ProPayCallResult> TestConnectionAsync(CashRegisterConfig config, CancellationToken ct = default)
    {
        // Checked before the gate is taken, so a missing address fails at once instead of waiting
        // behind a running sale.
        if (string.IsNullOrWhiteSpace(config.IpAddress))
            return ProPayCallResult.Fail("ProPay cihaz IP adresi belirtilmemiş.");

        await Gate.WaitAsync(ct);
        try
        {
            using var socket = await ConnectAsync(config, ct);
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "test", ct);
            return ProPayCallResult.Ok("ProPay bağlantısı başarılı.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "[ProPay] Baglanti testi basarisiz");
            return ProPayCallResult.Fail("ProPay cihazına bağlanılamadı: " + ex.Message, "OFFLINE");
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task<ProPayCallResult> ProcessSaleAsync(CashRegisterConfig config, ProPayReceiptRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(config.IpAddress))
            return ProPayCallResult.Fail("ProPay cihaz IP adresi belirtilmemiş.");
        if (request.Items.Count == 0)
            return ProPayCallResult.Fail("ProPay mali fiş için en az bir ürün kalemi gereklidir.");

        await Gate.WaitAsync(ct);
        try
        {
            // The same order is answered from the store: a completed sale returns its receipt, an
            // unanswered one must be checked on the device before any retry.
            var previous = ProPayTransactionStore.Load();
            // Order numbers must match exactly, case included. A stored record for another order
            // does not block this sale, and a Failed record for this order lets it be sent again.
            if (previous != null && string.Equals(previous.OrderNo, request.OrderNo, StringComparison.Ordinal))
            {
                // ZNo is not kept in the record, so a replayed success has an empty one.
                if (previous.Phase == "Success")
                    return Success(previous.ReceiptNo, previous.FiscalReceiptNo, string.Empty, request.OrderNo, "Satış daha önce tamamlandı.");
                if (previous.Phase is "Sent" or "Ambiguous")
                    return Ambiguous(request.OrderNo, "Önceki ProPay satışının sonucu bilinmiyor. Cihazdan kontrol etmeden yeniden göndermeyin.");
            }

            var txn = new ProPayTransactionRecord
            {
                OrderNo = request.OrderNo,
                PaymentMethod = request.PaymentMethod,
                TotalAmount = request.TotalAmount,
                CashAmount = request.CashAmount,
                CardAmount = request.CardAmount
            };
            ProPayTransactionStore.Save(txn);

            ClientWebSocket socket;
            try
            {
                socket = await ConnectAsync(config, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Nothing reached the terminal, so the sale can be sent again.
                txn.Phase = "Failed";
                txn.LastError = ex.Message;
                ProPayTransactionStore.Save(txn);
                return ProPayCallResult.Fail("ProPay cihazına bağlanılamadı: " + ex.Message, "OFFLINE");
            }

            using (socket)
            {
                string raw;
                try
                {
                    var payload = JsonSerializer.SerializeToUtf8Bytes(request);
                    // Sent is persisted before SendAsync. If the process dies or the send throws
                    // after this point, the next call for this order returns Ambiguous instead of
                    // sending again.
                    txn.Phase = "Sent";
                    ProPayTransactionStore.Save(txn);
                    await socket.SendAsync(payload, WebSocketMessageType.Text, true, ct);
                    raw = await ReceiveAsync(socket, ct);
                }
                catch (Exception ex)
                {
                    txn.Phase = "Ambiguous";
                    txn.LastError = ex.Message;
                    ProPayTransactionStore.Save(txn);
                    ProPayTransactionStore.AppendRecoveryLog($"ProPay satış BELİRSİZ: Sipariş {request.OrderNo}: {ex.Message}");
                    return Ambiguous(request.OrderNo, "ProPay yanıtı alınamadı; satış sonucu bilinmiyor.");
                }

                // Any parsed reply is final. A success stores the receipt numbers and the
                // completion time; anything else stores Failed with its error, which allows a
                // later resend of the same order.
                var result = Parse(raw, request.OrderNo);
                txn.ReceiptNo = result.ReceiptNo;
                txn.FiscalReceiptNo = result.FiscalReceiptNo;
                txn.Phase = result.IsSuccess ? "Success" : "Failed";
                txn.LastError = result.IsSuccess ? null : result.ErrorMessage;
                if (result.IsSuccess) txn.CompletedAtUtc = DateTime.UtcNow;
                ProPayTransactionStore.Save(txn);
                ProPayTransactionStore.AppendRecoveryLog($"ProPay satış {txn.Phase}: Sipariş {request.OrderNo}, Fiş {result.ReceiptNo}, Tutar {request.TotalAmount} TL");
                return result;
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    private static async Task<ClientWebSocket> ConnectAsync(CashRegisterConfig config, CancellationToken ct)
    {
        // Any ConnectionType containing WSS, in any case, selects the secure scheme; everything
        // else uses plain ws.
        var scheme = config.ConnectionType.Contains("WSS", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws";
        // A zero or negative Port falls back to 3001, the address is trimmed, and the path is
        // always the root.
        var uri = new Uri($"{scheme}://{config.IpAddress!.Trim()}:{(config.Port > 0 ? config.Port : 3001)}/");
        var socket = new ClientWebSocket();
        // Certificate checks go through the shared register validator with the configured address.
        // The GET message for the same URI is built only to be passed to it and is disposed right
        // after.
        socket.Options.RemoteCertificateValidationCallback = (_, cert, chain, errors) =>
        {
            using var probe = new HttpRequestMessage(HttpMethod.Get, uri);
            return HuginPcLinkCertificateValidator.Validate(config.IpAddress, null, probe, cert as X509Certificate2, chain, errors);
        };
        // This timeout covers the connect alone; the later send and receive use only the caller's
        // token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(config.TimeoutSeconds > 0 ? config.TimeoutSeconds : 30));
        try
        {
            await socket.ConnectAsync(uri, timeout.Token);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private static async Task<string> ReceiveAsync(ClientWebSocket socket, CancellationToken ct)
    {
        // Fragments are gathered in 8 KB chunks and decoded only after EndOfMessage, so a
        // multi-byte UTF-8 character split across chunks is still read correctly.
        var buffer = new byte[8192];
        using var text = new MemoryStream();
        WebSocketReceiveResult received;
        do
        {
            received = await socket.ReceiveAsync(buffer, ct);
            // A close frame before a full reply becomes an exception, which ProcessSaleAsync
            // records as Ambiguous.
            if (received.MessageType == WebSocketMessageType.Close)
                throw new WebSocketException("ProPay bağlantıyı yanıt vermeden kapattı.");
            text.Write(buffer, 0, received.Count);
        } while (!received.EndOfMessage);
        return Encoding.UTF8.GetString(text.ToArray());
    }

    /// <summary>
    /// A sale succeeds only with status SUCCESS and a receipt number; any other answer is a
    /// definite failure.
    /// </summary>
    private static ProPayCallResult Parse(string raw, string orderNo)
    {
        // Takes the first property whose name matches without regard to case. A missing or null
        // value, or a non-object root, gives an empty string, and a number comes back as its JSON
        // text, so ReceiptNo 42 reads as 42.
        string Read(JsonElement root, string name) =>
            root.ValueKind == JsonValueKind.Object && root.EnumerateObject()
                .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value is { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null } v
                ? v.ToString().Trim()
                : string.Empty;

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            var status = Read(root, "Status");
            var receiptNo = Read(root, "ReceiptNo");
            var fiscalNo = Read(root, "FiscalReceiptNo");
            var message = Read(root, "DeviceMessage");
            // Either number is enough, so a success status in any case with only FiscalReceiptNo
            // set still counts. SUCCESS with neither number falls through and fails with code
            // SUCCESS.
            if (string.Equals(status, "SUCCESS", StringComparison.OrdinalIgnoreCase) && (receiptNo.Length > 0 || fiscalNo.Length > 0))
            {
                var ok = Success(receiptNo, fiscalNo, Read(root, "ZNo"), orderNo, message);
                ok.DeviceStatus = Read(root, "DeviceStatus");
                ok.RawResponse = raw;
                return ok;
            }

            var error = Read(root, "ErrorMessage");
            var fail = ProPayCallResult.Fail(error.Length > 0 ? error : "ProPay satışı onaylamadı.", status.Length > 0 ? status : "FAIL");
            fail.DeviceStatus = Read(root, "DeviceStatus");
            fail.RawResponse = raw;
            fail.OrderNo = orderNo;
            return fail;
        }
        catch (JsonException)
        {
            var fail = ProPayCallResult.Fail("ProPay yanıtı okunamadı.");
            fail.RawResponse = raw;
            fail.OrderNo = orderNo;
            return fail;
        }
    }

    private static ProPayCallResult Success(string receiptNo, string fiscalNo, string zNo, string orderNo, string message)
    {
        var ok = ProPayCallResult.Ok(message);
        ok.ReceiptNo = receiptNo;
        ok.FiscalReceiptNo = fiscalNo;
        ok.ZNo = zNo;
        ok.OrderNo = orderNo;
        return ok;
    }

    /// <summary>
    /// Unlike a Fail result, this one is marked not definitive and needing recovery, so callers can
    /// tell an unknown outcome from a refused sale; it carries no receipt numbers.
    /// </summary>
    private static ProPayCallResult Ambiguous(string orderNo, string message) => new()
    {
        IsSuccess = false,
        Definitive = false,
        RecoveryRequired = true,
        Status = "UNKNOWN",
        ErrorMessage = message,
        OrderNo = orderNo
    };
}
