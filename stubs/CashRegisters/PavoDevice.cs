using System.Text.Json.Nodes;
using static CashRegisters.Wire;

namespace CashRegisters;

/// <summary>
/// A PAVO terminal's local REST service: every call is POST /{Operation} with a TransactionHandle, answered with
/// {HasError, Message, Data, TransactionHandle}. Only a fingerprint that went through Pairing is served (401 "Unpaired"
/// otherwise). A completed sale has a sale number, a receipt number and an invoice number (StatusId 4); a declined card
/// leaves it at StatusId 3 and a cancelled one at 7.
/// </summary>
public sealed class PavoDevice
{
    readonly object _gate = new();
    readonly HashSet<string> _paired = new();
    readonly List<PavoSale> _sales = new();
    /// <summary>
    /// Receipt numbers live only in this field and restart at 0001 with each new instance, unlike a
    /// real terminal, which keeps its count across restarts.
    /// </summary>
    int _receipts;

    /// <summary>
    /// Each instance draws a fresh random serial, so it changes on every start, unlike a real
    /// terminal, whose serial number is fixed to the device.
    /// </summary>
    public string SerialNumber { get; } = "PAV" + Random.Shared.Next(10000000, 99999999);

    /// <summary>The bank declines the card or meal card payment of the next sale.</summary>
    public bool DeclineNextCard { get; set; }

    /// <summary>The terminal's payment means: cash, card and two meal cards.</summary>
    public IReadOnlyList<PavoMediator> Mediators { get; } =
        [new(1, "NAKİT", 1), new(2, "KREDİ KARTI", 2), new(3, "YEMEK KARTI (Sodexo)", 3), new(4, "YEMEK KARTI (Multinet)", 3)];

    public IReadOnlyList<PavoSale> Sales { get { lock (_gate) return _sales.ToList(); } }

    internal void Map(IEndpointRouteBuilder device) => device.MapPost("/{operation}", (string operation, JsonObject body) =>
    {
        var handle = body["TransactionHandle"];
        var fingerprint = (string?)handle?["Fingerprint"] ?? "";
        IResult Reply(int status, (bool Error, string Message, object? Data) answer) => Answer(new
        {
            HasError = answer.Error,
            answer.Message,
            answer.Data,
            TransactionHandle = new
            {
                SerialNumber,
                Fingerprint = fingerprint,
                TransactionSequence = (int)Dec(handle?["TransactionSequence"]),
                TransactionDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
            },
        }, status);

        lock (_gate)
        {
            if (operation == "Pairing")
            {
                _paired.Add(fingerprint);
                return Reply(200, (false, "Eşleştirme başarılı.", null));
            }
            if (!_paired.Contains(fingerprint))
                return Reply(401, (true, "Unpaired: cihaz bu uygulama ile eşleştirilmemiş.", null));
            var sale = body["Sale"];
            return operation switch
            {
                "Ping" => Reply(200, (false, "Cihaz hazır.", null)),
                "PaymentMediators" => Reply(200, (false, "", new { PaymentMediators = Mediators })),
                "CompleteSale" => Reply(200, Complete(sale)),
                "CancelSale" => Reply(200, Cancel(sale)),
                "GetSaleResult" => Reply(200, Result(Find(sale))),
                "LastProcessedSale" => Reply(200, Result(_sales.LastOrDefault())),
                "ReverseLastPayment" => Reply(200, Reverse(body["ReversalData"])),
                _ => Reply(404, (true, "Bilinmeyen işlem: " + operation, null)),
            };
        }
    });

    (bool, string, object?) Complete(JsonNode? request)
    {
        var orderNo = (string?)request?["OrderNo"] ?? "";
        if (orderNo.Length > 0 && _sales.Any(s => s.OrderNo == orderNo && s.StatusId == 4))
            return (true, "Bu sipariş numarasıyla satış zaten tamamlandı: " + orderNo, null);
        if (request?["AddedSaleItems"] is not JsonArray { Count: > 0 } items)
            return (true, "Satışta kalem yok.", null);

        decimal total = 0;
        foreach (var item in items)
        {
            var line = Dec(item?["TotalPriceAmount"]);
            if (Math.Abs(Math.Round(Dec(item?["ItemQuantity"]) * Dec(item?["UnitPriceAmount"]), 2) - line) > 0.01m)
                return (true, "Kalem tutarı miktar × birim fiyatla uyuşmuyor: " + item?["Name"], null);
            total += line;
        }
        if (Math.Abs(Dec(request["TotalPrice"]) - total) > 0.01m)
            return (true, "Satış toplamı kalemlerin toplamıyla uyuşmuyor.", null);

        var payments = new List<PavoPayment>();
        foreach (var payment in request["PaymentInformations"] as JsonArray ?? [])
        {
            var mediator = Mediators.FirstOrDefault(m => m.Id == Dec(payment?["Mediator"]));
            if (mediator is null) return (true, "Ödeme aracı bulunamadı: " + payment?["Mediator"], null);
            payments.Add(new PavoPayment { Mediator = mediator.Id, PaymentTypeId = mediator.PaymentTypeId, Amount = Dec(payment?["Amount"]) });
        }
        if (Math.Abs(payments.Sum(p => p.Amount) - total) > 0.01m)
            return (true, "Ödeme toplamı satış toplamıyla uyuşmuyor.", null);

        var sale = new PavoSale
        {
            SaleNumber = Guid.NewGuid().ToString("N")[..16].ToUpperInvariant(),
            OrderNo = orderNo,
            Total = total,
            Payments = payments,
            CustomerParty = request["CustomerParty"]?.ToJsonString(),
        };
        _sales.Add(sale);
        if (DeclineNextCard && payments.Any(p => p.PaymentTypeId != 1))
        {
            DeclineNextCard = false;
            sale.StatusId = 3;
            foreach (var card in payments.Where(p => p.PaymentTypeId != 1)) card.StatusId = 3;
            return (false, "Ödeme onaylanmadı.", View(sale));
        }
        sale.StatusId = 4;
        sale.ReceiptNo = (++_receipts).ToString("D4");
        sale.InvoiceNo = $"PVO{DateTime.Now:yyyy}{_receipts:D9}";
        return (false, "Satış tamamlandı.", View(sale));
    }

    (bool, string, object?) Cancel(JsonNode? request)
    {
        var sale = Find(request);
        if (sale is null) return (true, "İptal edilecek satış bulunamadı.", null);
        if (sale.StatusId == 7) return (true, "Satış zaten iptal edilmiş.", null);
        sale.StatusId = 7;
        return (false, "Satış iptal edildi.", new { sale.SaleNumber, sale.OrderNo, sale.InvoiceNo, sale.ReceiptNo });
    }

    (bool, string, object?) Reverse(JsonNode? request)
    {
        var sale = _sales.LastOrDefault();
        var card = sale?.Payments.LastOrDefault(p => p.PaymentTypeId != 1 && p.StatusId == 2);
        if (sale is null || sale.SaleNumber != (string?)request?["SaleNumber"] || card is null)
            return (true, "Terslenecek kart ödemesi yok.", null);
        card.StatusId = 6;
        return (false, "Son ödeme terslendi.", View(sale));
    }

    static (bool, string, object?) Result(PavoSale? sale) => sale is null ? (true, "Satış bulunamadı.", null) : (false, "", View(sale));

    /// <summary>By invoice number, sale number or order number, whichever the request names.</summary>
    PavoSale? Find(JsonNode? request)
    {
        var invoiceNo = (string?)request?["InvoiceNo"];
        var saleNumber = (string?)request?["SaleNumber"];
        var orderNo = (string?)request?["OrderNo"];
        return _sales.LastOrDefault(s => invoiceNo is not null ? s.InvoiceNo == invoiceNo
            : saleNumber is not null ? s.SaleNumber == saleNumber
            : orderNo is not null && s.OrderNo == orderNo);
    }

    static object View(PavoSale s) => new
    {
        s.SaleNumber,
        s.OrderNo,
        s.StatusId,
        s.ReceiptNo,
        s.InvoiceNo,
        TotalPrice = s.Total,
        RemainingPaymentAmount = 0m,
        IsSuspendedSale = false,
        FinancialDocuments = s.InvoiceNo is null ? null : new[] { new { s.InvoiceNo, DocumentType = s.CustomerParty is null ? "Bilgi Fişi" : "e-Arşiv Fatura" } },
        AddedPayments = s.Payments.Select(p => new
        {
            p.Mediator,
            p.Amount,
            p.StatusId,
            OnlinePayment = p.PaymentTypeId == 1 ? null : new
            {
                ResponseCode = p.StatusId == 3 ? "05" : "00",
                ResponseDescription = p.StatusId == 3 ? "İşlem onaylanmadı\nLimit yetersiz" : "Onaylandı",
            },
        }).ToList(),
        CustomerReceiptJson = s.StatusId == 7 ? "SATIŞTAN VAZGEÇİLDİ" : null,
    };
}

public sealed record PavoMediator(int Id, string Name, int PaymentTypeId);

public sealed class PavoPayment
{
    public int Mediator { get; init; }
    public int PaymentTypeId { get; init; }
    public decimal Amount { get; init; }
    /// <summary>2 approved, 3 declined, 6 reversed.</summary>
    public int StatusId { get; set; } = 2;
}

public sealed class PavoSale
{
    public string SaleNumber { get; init; } = "";
    public string OrderNo { get; init; } = "";
    public decimal Total { get; init; }
    public List<PavoPayment> Payments { get; init; } = new();
    /// <summary>The invoice's customer as the request sent it (JSON), or null for a plain receipt.</summary>
    public string? CustomerParty { get; init; }
    public int StatusId { get; set; }
    public string? ReceiptNo { get; set; }
    public string? InvoiceNo { get; set; }
}
