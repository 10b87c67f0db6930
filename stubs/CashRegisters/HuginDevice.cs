using System.Text.Json.Nodes;
using static CashRegisters.Wire;

namespace CashRegisters;

/// <summary>
/// A Hugin register on PC-Link: one document open at a time; items and payments are put on it, and once the payments
/// cover the total it prints and gets the next receipt number. Answers are {"status":"SUCCESS","data":{...}} or
/// {"status":"ERROR","error":{"code","description"}}.
/// </summary>
public sealed class HuginDevice
{
    readonly object _gate = new();
    readonly List<HuginDocument> _documents = new();
    /// <summary>
    /// Receipt numbers live only in this field and restart at 0001 with each new instance, unlike a
    /// real register, which keeps its count across restarts.
    /// </summary>
    int _receipts;

    /// <summary>
    /// Each instance draws a fresh random serial, so it changes on every start, unlike a real
    /// register, whose serial number is fixed to the device.
    /// </summary>
    public string SerialNo { get; } = "HG" + Random.Shared.Next(10000000, 99999999);

    /// <summary>The roll is out: a paid document waits unprinted (206) and resume answers 206 until this is cleared.</summary>
    public bool PaperOut { get; set; }

    /// <summary>The bank declines the next card payment (417); the document stays open.</summary>
    public bool DeclineNextCard { get; set; }

    public IReadOnlyList<HuginDocument> Documents { get { lock (_gate) return _documents.ToList(); } }

    internal void Map(IEndpointRouteBuilder device)
    {
        var v1 = device.MapGroup("/v1").AddEndpointFilter(async (context, next) =>
        {
            var headers = context.HttpContext.Request.Headers;
            if (string.IsNullOrWhiteSpace(headers["X-SoftwareId"]) || string.IsNullOrWhiteSpace(headers["X-HardwareId"]))
                return Error(400, "ERR_HEADERS", "X-SoftwareId ve X-HardwareId başlıkları gerekli.");
            // The serial is what pairing (GET /v1/settings) gives; documents need it.
            var serial = headers["X-SerialNo"].ToString();
            if (serial.Length > 0 ? serial != SerialNo : context.HttpContext.Request.Path.StartsWithSegments("/v1/documents"))
                return Error(401, "ERR_SERIAL", "Seri numarası eşleşmiyor.");
            return await next(context);
        });

        v1.MapGet("/settings", () => Ok(new { serialNo = SerialNo }));

        v1.MapGet("/status", () =>
        {
            lock (_gate)
            {
                var open = Open();
                return Ok(new
                {
                    state = open is null ? "IDLE" : "DOC",
                    activeDocument = open is null ? null : View(open),
                    lastDocuments = _documents.TakeLast(10).Reverse().Select(View).ToList(),
                });
            }
        });

        v1.MapPost("/documents", (JsonObject body) =>
        {
            var category = (string?)body["docCategory"];
            lock (_gate)
            {
                if (Open() is { } open)
                    return Error(409, "ERR_OPEN_DOCUMENT", "Cihazda açık belge var: " + open.Id);
                if (category is not ("SALE" or "CHARGE_ACCOUNT" or "CUSTOM"))
                    return Error(400, "ERR_INVALID_CATEGORY", "Geçersiz belge türü.");
                var document = new HuginDocument { Id = Guid.NewGuid().ToString("N")[..12], Category = category };
                _documents.Add(document);
                // A free information slip prints as it opens.
                return category == "CUSTOM" ? Print(document) : Ok(new { documentId = document.Id });
            }
        });

        v1.MapPut("/documents/{id}", (string id, JsonObject body) =>
        {
            lock (_gate)
            {
                if (Editable(id, out var document) is { } refused) return refused;
                if (document.Category == "SALE" && body["items"] is JsonArray { Count: > 0 } items)
                {
                    decimal total = 0, vat = 0;
                    foreach (var item in items)
                    {
                        var amount = Dec(item?["amount"]);
                        var rate = Dec(item?["vatRate"]);
                        if (item?["quantity"] is { } quantity && Math.Abs(Math.Round(Dec(quantity) * Dec(item["unitPrice"]), 2) - amount) > 0.01m)
                            return Error(400, "ERR_ITEM_AMOUNT", "Kalem tutarı miktar × birim fiyatla uyuşmuyor: " + item["name"]);
                        total += amount;
                        vat += Math.Round(amount * rate / (100 + rate), 2);
                    }
                    if (body["totals"]?["documentTotal"] is { } declared && Math.Abs(Dec(declared) - total) > 0.005m)
                        return Error(400, "ERR_TOTAL_MISMATCH", "Belge toplamı kalemlerin toplamıyla uyuşmuyor.");
                    (document.Total, document.VatTotal) = (total, vat);
                }
                else if (document.Category == "CHARGE_ACCOUNT")
                {
                    if (string.IsNullOrWhiteSpace((string?)body["customer"]?["id"]) || string.IsNullOrWhiteSpace((string?)body["accountStatementCode"]))
                        return Error(400, "ERR_CUSTOMER", "Müşteri ve ekstre bilgisi gerekli.");
                    document.Total = (body["payments"] as JsonArray ?? []).Sum(p => Dec(p?["amount"]));
                    document.FooterNotes = (body["footerNotes"] as JsonArray ?? []).Select(n => (string?)n ?? "").ToList();
                }

                // A payment already taken on this document (same type and amount) is not taken again.
                foreach (var payment in body["payments"] as JsonArray ?? [])
                {
                    var type = (string?)payment?["type"] ?? "";
                    var amount = Dec(payment?["amount"]);
                    if (document.Payments.Any(p => p.Type == type && p.Amount == amount)) continue;
                    if (type == "EFT_POS" && Declined() is { } declined) return declined;
                    document.Payments.Add(new HuginPayment(type, amount, type == "EFT_POS" ? Guid.NewGuid().ToString("N")[..10] : null));
                }

                var paid = document.Payments.Sum(p => p.Amount);
                if (document.Total <= 0 || paid < document.Total - 0.005m)
                    return Error(400, "ERR_PAYMENT_INSUFFICIENT", $"Ödeme ({Amt(paid)}) belge toplamını ({Amt(document.Total)}) karşılamıyor.");
                return Print(document);
            }
        });

        v1.MapPost("/documents/{id}/payments/EFT_POS", (string id, JsonObject body) =>
        {
            lock (_gate)
            {
                if (Editable(id, out var document) is { } refused) return refused;
                if (Declined() is { } declined) return declined;
                var payment = new HuginPayment("EFT_POS", Dec(body["amount"]), Guid.NewGuid().ToString("N")[..10]);
                document.Payments.Add(payment);
                // The authorization code is a random six-digit number here, while a real register
                // reports the one the bank returned.
                return Ok(new { transactionId = payment.TransactionId, amount = Amt(payment.Amount), authorizationCode = Random.Shared.Next(100000, 999999).ToString() });
            }
        });

        v1.MapPost("/documents/{id}/resume", (string id) =>
        {
            lock (_gate)
            {
                var document = _documents.Find(d => d.Id == id);
                if (document is not { Status: "OPEN", WaitingForPaper: true })
                    return Error(409, "ERR_NOTHING_TO_RESUME", "Devam ettirilecek belge yok.");
                return Print(document);
            }
        });

        // Card payments on a cancelled document are voided with it.
        v1.MapPost("/documents/{id}/cancel", (string id) =>
        {
            lock (_gate)
            {
                var document = _documents.Find(d => d.Id == id);
                if (document is not { Status: "OPEN" })
                    return Error(409, "ERR_NO_OPEN_DOCUMENT", "İptal edilecek açık belge yok.");
                document.Status = "CANCELLED";
                document.WaitingForPaper = false;
                return Ok(new { documentId = document.Id, documentStatus = document.Status });
            }
        });
    }

    HuginDocument? Open() => _documents.LastOrDefault(d => d.Status == "OPEN");

    IResult? Editable(string id, out HuginDocument document)
    {
        document = _documents.Find(d => d.Id == id)!;
        if (document is null) return Error(404, "ERR_DOCUMENT_NOT_FOUND", "Belge bulunamadı.");
        return document.Status != "OPEN" || document.WaitingForPaper ? Error(409, "ERR_DOCUMENT_STATE", "Belge işleme kapalı: " + document.Status) : null;
    }

    IResult? Declined()
    {
        if (!DeclineNextCard) return null;
        DeclineNextCard = false;
        return Error(417, "ERR_EFT_DECLINED", "Kart işlemi reddedildi: bakiye yetersiz.");
    }

    /// <summary>
    /// Nothing is printed: this only marks the document done and numbers it, where a real register
    /// prints the receipt on paper.
    /// </summary>
    IResult Print(HuginDocument document)
    {
        if (PaperOut)
        {
            document.WaitingForPaper = true;
            return Answer(new { status = "PARTIAL", error = new { code = "ERR_NO_PAPER", description = "Kağıt bitti veya kapak açık." } }, 206);
        }
        document.WaitingForPaper = false;
        document.Status = "SUCCESS";
        if (document.Category != "CUSTOM") document.ReceiptNo = (++_receipts).ToString("D4");
        var paid = document.Payments.Sum(p => p.Amount);
        var card = document.Payments.LastOrDefault(p => p.Type == "EFT_POS");
        return Ok(new
        {
            documentId = document.Id,
            receiptNo = document.ReceiptNo,
            documentTotal = Amt(document.Total),
            vatTotal = Amt(document.VatTotal),
            cashReturn = Amt(Math.Max(0, paid - document.Total)),
            transactionId = card?.TransactionId,
            eftAmount = card is null ? null : Amt(card.Amount),
        });
    }

    static object View(HuginDocument d) => new
    {
        documentId = d.Id,
        docCategory = d.Category,
        documentStatus = d.Status,
        receiptNo = d.ReceiptNo,
        documentTotal = Amt(d.Total),
        payments = d.Payments.Select(p => new { type = p.Type, amount = Amt(p.Amount) }).ToList(),
        eftPayments = d.Payments.Where(p => p.Type == "EFT_POS").Select(p => new { transactionId = p.TransactionId, amount = Amt(p.Amount) }).ToList(),
    };

    static IResult Ok(object data) => Answer(new { status = "SUCCESS", data });

    static IResult Error(int status, string code, string description) => Answer(new { status = "ERROR", error = new { code, description } }, status);
}

public sealed class HuginDocument
{
    public string Id { get; init; } = "";
    public string Category { get; init; } = "";
    /// <summary>OPEN, SUCCESS or CANCELLED.</summary>
    public string Status { get; set; } = "OPEN";
    public string? ReceiptNo { get; set; }
    public decimal Total { get; set; }
    public decimal VatTotal { get; set; }
    public bool WaitingForPaper { get; set; }
    public List<HuginPayment> Payments { get; } = new();
    public List<string> FooterNotes { get; set; } = new();
}

public sealed record HuginPayment(string Type, decimal Amount, string? TransactionId);
