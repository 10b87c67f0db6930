using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using static CashRegisters.Wire;

namespace CashRegisters;

/// <summary>
/// A ProPay terminal on a WebSocket at "/": each text message is a sale (the app's ProPayReceiptRequest as JSON) and is
/// answered with one message in the shape of the app's ProPayCallResult: Status SUCCESS with ReceiptNo, FiscalReceiptNo
/// and ZNo, or Status FAIL with ErrorMessage. An order number already printed is answered with its receipt again.
/// </summary>
public sealed class ProPayDevice
{
    readonly object _gate = new();
    readonly List<ProPaySale> _sales = new();

    /// <summary>
    /// Fixed at 1 and never raised, since no end-of-day report is ever taken here, unlike a real
    /// fiscal device, whose Z number rises with each such report.
    /// </summary>
    public int ZNo { get; } = 1;

    public IReadOnlyList<ProPaySale> Sales { get { lock (_gate) return _sales.ToList(); } }

    internal void Map(IEndpointRouteBuilder device) => device.Map("/", async (HttpContext context) =>
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var buffer = new byte[16 * 1024];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult received;
                do
                {
                    received = await socket.ReceiveAsync(buffer, context.RequestAborted);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        return;
                    }
                    message.Write(buffer, 0, received.Count);
                } while (!received.EndOfMessage);
                var reply = JsonSerializer.SerializeToUtf8Bytes(Sell(message.ToArray()), Json);
                await socket.SendAsync(reply, WebSocketMessageType.Text, true, context.RequestAborted);
            }
        }
        catch (WebSocketException)
        {
            // The app drops the socket once it has its answer.
        }
    });

    /// <summary>
    /// Nothing is printed: a sale is only recorded in memory and answered, where a real terminal
    /// prints the receipt.
    /// </summary>
    object Sell(byte[] message)
    {
        JsonNode? request;
        try { request = JsonNode.Parse(message); }
        catch (JsonException) { return Fail("İstek okunamadı."); }
        var orderNo = (string?)request?["OrderNo"] ?? "";
        if (request?["Items"] is not JsonArray { Count: > 0 } items) return Fail("Satışta kalem yok.");

        decimal total = 0;
        foreach (var item in items)
        {
            var line = Dec(item?["TotalPrice"]);
            if (Math.Abs(Math.Round(Dec(item?["Quantity"]) * Dec(item?["UnitPrice"]), 2) - line) > 0.01m)
                return Fail("Kalem tutarı miktar × birim fiyatla uyuşmuyor: " + item?["Name"]);
            total += line;
        }
        if (Math.Abs(Dec(request["TotalAmount"]) - total) > 0.01m) return Fail("Satış toplamı kalemlerin toplamıyla uyuşmuyor.");
        var tendered = Dec(request["CashAmount"]) + Dec(request["CardAmount"]);
        if (tendered > 0 && Math.Abs(tendered - total) > 0.01m) return Fail("Nakit ve kart tutarları toplamla uyuşmuyor.");

        lock (_gate)
        {
            if (orderNo.Length > 0 && _sales.Find(s => s.OrderNo == orderNo) is { } printed)
                return Done(printed, "Bu sipariş daha önce yazdırıldı.");
            var sale = new ProPaySale(orderNo, total, (_sales.Count + 1).ToString("D4"), $"Z{ZNo:D4}-{_sales.Count + 1:D4}");
            _sales.Add(sale);
            return Done(sale, "Fiş yazdırıldı.");
        }
    }

    object Done(ProPaySale sale, string message) => new
    {
        Status = "SUCCESS",
        sale.OrderNo,
        sale.ReceiptNo,
        sale.FiscalReceiptNo,
        ZNo = ZNo.ToString("D4"),
        DeviceStatus = "IDLE",
        DeviceMessage = message,
    };

    static object Fail(string message) => new { Status = "FAIL", DeviceStatus = "IDLE", ErrorMessage = message };
}

public sealed record ProPaySale(string OrderNo, decimal Total, string ReceiptNo, string FiscalReceiptNo);
