/*
 * Builds a fixed 10.00 TL test receipt for a chosen payment kind and supplies the labels and
 * confirmation text for a manual device test. Build, ConfirmText and LabelOf share the kind
 * constants. The 10,00 TL shown in ConfirmText matches the amounts hard-coded in Build.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxveRo.Services.Payment.Pavo;

public static class PavoManualTestHelper
{
    public const string KindCash = "NAKIT";
    public const string KindCard = "KREDI_KARTI";
    public const string KindPartial = "PARCALI";
    public const string KindMeal = "YEMEK_KARTI";

    public static PavoReceiptRequest Build(string kind, PavoCustomerParty? customerParty)
    {
        // Line totals of 2.00 + 4.00 + 4.00 add up to the 10.00 TotalAmount set below.
        var items = new List<PavoReceiptLine>
        {
            Line("TEST URUN 1", 1m, 2.00m),
            Line("TEST URUN 2", 2m, 2.00m),
            Line("TEST URUN 3", 1m, 4.00m)
        };

        var req = new PavoReceiptRequest
        {
            OrderNo = ("PAVOTEST" + Guid.NewGuid().ToString("N")).Substring(0, 32),
            FiscalRequestId = Guid.NewGuid().ToString("N"),
            TotalAmount = 10.00m,
            Items = items,
            CustomerParty = customerParty
        };

        switch (kind)
        {
            case KindCard:
                req.PaymentMethod = "Kredi Kartı";
                req.CardAmount = 10.00m;
                req.CheckCardApproval = true;
                break;
            // Split payment: 4.00 in cash plus 6.00 by card equals the 10.00 total.
            case KindPartial:
                req.PaymentMethod = "Parçalı";
                req.CashAmount = 4.00m;
                req.CardAmount = 6.00m;
                req.CheckCardApproval = true;
                break;
            case KindMeal:
                req.PaymentMethod = "Yemek Kartı";
                req.MealAmount = 10.00m;
                req.CheckCardApproval = true;
                break;
            // Any unrecognised kind, not only KindCash, falls back to a full cash payment.
            default:
                req.PaymentMethod = "Nakit";
                req.CashAmount = 10.00m;
                break;
        }

        return req;
    }

    /// <summary>
    /// Every kind except KindMeal counts here; an unknown kind returns false.
    /// </summary>
    public static bool IsInvoiceKind(string kind) => kind is KindCash or KindCard or KindPartial;

    public static bool IsMealMediatorName(string? name)
    {
        // Upper-casing first makes the match case-insensitive; a null name matches nothing.
        var n = (name ?? "").ToUpperInvariant();
        return n.Contains("YEMEK", StringComparison.Ordinal)
               || n.Contains("MEAL", StringComparison.Ordinal)
               || n.Contains("FOOD", StringComparison.Ordinal);
    }

    public static string ConfirmText(string paymentLabel)
        => "PAVO cihazından 10,00 TL tutarında gerçek mali fiş kesilecektir.\n\n"
         + $"Ödeme tipi: {paymentLabel}\n\nDevam etmek istiyor musunuz?";

    public static string LabelOf(string kind) => kind switch
    {
        KindCard => "KREDİ KARTI",
        KindMeal => "YEMEK KARTI",
        KindPartial => "PARÇALI ÖDEME",
        _ => "NAKİT"
    };

    /// <summary>
    /// GrossPrice equals the unit price, and TotalPrice is qty × unit rounded to two places, e.g. 2
    /// × 2.00 = 4.00.
    /// </summary>
    private static PavoReceiptLine Line(string name, decimal qty, decimal unit)
        => new()
        {
            Name = name,
            Quantity = qty,
            UnitPrice = unit,
            GrossPrice = unit,
            TotalPrice = decimal.Round(qty * unit, 2, MidpointRounding.AwayFromZero),
            VatRate = 10,
            TaxGroupCode = "KDV10",
            UnitCode = "KGM"
        };
}
