/*
 * Builds printable HTML fragments for a customer account: a copy slip for one movement and a
 * statement covering many movements. Both return nested divs styled as a narrow monospace receipt
 * and marked as having no fiscal value. The caller supplies the customer and CustomerLedger.Line
 * items with their FormattedBalance and DisplayDocumentNo already set. These methods only lay
 * those values out and format amounts with the N2 pattern of CustomerLedger.TrCulture. Every
 * free-text value passes through E for HTML encoding before it is placed in the markup. Neither
 * method keeps state, so calls can be made in any order.
 */
using System.Net;
using System.Text;
using IxveRo.Models;

namespace IxveRo.Services.Customers;

/// <summary>
/// Müşteri hareketi ve cari ekstresi için yazdırılabilir HTML (bilgi amaçlı — mali değer değil).
/// </summary>
public static class CustomerLedgerDocuments
{
    /// <summary>Thermal fiş formatında tek bir fiş.</summary>
    public static string BuildSlip(Customer customer, CustomerLedger.Line line, IReadOnlyList<SlipProduct> products)
    {
        // The movement supplies the date, document numbers, type, description and amounts. The
        // balance comes from the line, which holds it already formatted.
        var m = line.Movement;
        var sb = new StringBuilder();
        // Layout uses inline styles plus class names such as d-flex and justify-space-between, so
        // the look depends on the stylesheet of the page that shows this fragment.
        sb.AppendLine("<div style=\"font-family: 'Courier New', Courier, monospace; font-size: 0.85rem; color: #000; line-height: 1.3;\">");
        sb.AppendLine("<div class=\"text-center mb-3\">");
        sb.AppendLine("<div style=\"font-size: 1.2rem; font-weight: bold; margin-bottom: 2px;\">PELVAZA</div>");
        sb.AppendLine("<div style=\"font-weight: bold; font-size: 1rem; border-top: 1px dashed #000; border-bottom: 1px dashed #000; padding: 4px 0; margin: 4px 0;\">*** KOPYA FİŞ ***</div>");
        sb.AppendLine("<div style=\"font-size: 0.75rem; font-weight: bold;\">MALİ DEĞERİ YOKTUR</div>");
        sb.AppendLine("</div>");

        sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\"><span>Tarih:</span><span>{m.Date:dd.MM.yyyy HH:mm}</span></div>");
        if (!string.IsNullOrWhiteSpace(m.DocumentNo))
        {
            sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\"><span>Belge No:</span><span>{E(m.DocumentNo)}</span></div>");
        }
        // The cloud number gets its own row only when it differs from the local one under ordinal
        // comparison, so equal numbers are not printed twice. If DocumentNo is blank, any cloud
        // number is shown.
        if (!string.IsNullOrWhiteSpace(m.CloudDocumentNo) && m.CloudDocumentNo != m.DocumentNo)
        {
            sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\"><span>Bulut Belge:</span><span>{E(m.CloudDocumentNo)}</span></div>");
        }
        sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\"><span>İşlem Türü:</span><span>{E(m.MovementType)}</span></div>");
        sb.AppendLine($"<div class=\"d-flex justify-space-between mb-2\"><span>Müşteri:</span><span style=\"font-weight: bold;\">{E(customer.Name)}</span></div>");

        // Product rows take precedence. The description is printed only when the products list is
        // empty.
        if (products.Count > 0)
        {
            sb.AppendLine("<div style=\"border-top: 1px dashed #000; border-bottom: 1px dashed #000; padding: 4px 0; margin: 8px 0; font-weight: bold;\">");
            sb.AppendLine("<div class=\"d-flex justify-space-between\"><span>ÜRÜN</span><span>TUTAR</span></div>");
            sb.AppendLine("</div>");
            foreach (var p in products)
            {
                sb.AppendLine("<div class=\"d-flex justify-space-between mb-1\">");
                // G29 drops trailing zeros from the quantity, so 2.50 prints as 2.5, while prices
                // always show two decimals in TrCulture grouping.
                sb.AppendLine($"<div style=\"max-width: 200px; word-break: break-all;\">{E(p.Name)}<br/><span style=\"font-size: 0.75rem;\">{p.Quantity:G29} x {p.UnitPrice.ToString("N2", CustomerLedger.TrCulture)}</span></div>");
                sb.AppendLine($"<div>{p.TotalPrice.ToString("N2", CustomerLedger.TrCulture)} TL</div>");
                sb.AppendLine("</div>");
            }
        }
        else if (!string.IsNullOrWhiteSpace(m.Description))
        {
            // The description is encoded, so characters such as < or & appear as text instead of
            // markup.
            sb.AppendLine($"<div class=\"mb-2\" style=\"border-top: 1px dotted #000; padding-top: 4px;\"><span>Açıklama: {E(m.Description)}</span></div>");
        }

        sb.AppendLine("<div style=\"border-top: 1px dashed #000; margin-top: 8px; padding-top: 6px;\">");
        // Each amount row appears only when strictly positive. A movement with zero debit and zero
        // credit shows just the resulting balance.
        if (m.Debit > 0m)
        {
            sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\" style=\"font-size: 1rem; font-weight: bold;\"><span>BORÇ TUTARI:</span><span>{m.Debit.ToString("N2", CustomerLedger.TrCulture)} TL</span></div>");
        }
        if (m.Credit > 0m)
        {
            sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\" style=\"font-size: 1rem; font-weight: bold;\"><span>TAHSİLAT TUTARI:</span><span>{m.Credit.ToString("N2", CustomerLedger.TrCulture)} TL</span></div>");
        }
        // The after-movement balance is taken from line.FormattedBalance, not recomputed from
        // Debit and Credit, so it matches what the ledger screen shows.
        sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\" style=\"border-top: 1px dotted #000; padding-top: 4px;\"><span>İŞLEM SONRASI BAKİYE:</span><span style=\"font-weight: bold;\">{E(line.FormattedBalance)}</span></div>");
        sb.AppendLine("</div>");

        sb.AppendLine("<div class=\"text-center mt-4\" style=\"font-size: 0.75rem; border-top: 1px dashed #000; padding-top: 6px;\">");
        sb.AppendLine("*** BİLGİ FİŞİDİR — MALİ DEĞERİ YOKTUR ***");
        sb.AppendLine("</div>");
        sb.AppendLine("</div>");
        return sb.ToString();
    }

    /// <summary>Thermal formatında cari hesap ekstresi.</summary>
    public static string BuildStatement(Customer customer, IReadOnlyList<CustomerLedger.Line> chronological, decimal accountBalance, bool filtered)
    {
        // Totals cover only the lines passed in. When the list is filtered, these sums describe
        // the filtered rows, while the closing balance comes separately from accountBalance.
        decimal debitSum = 0, creditSum = 0;
        foreach (var l in chronological)
        {
            debitSum += l.Movement.Debit;
            creditSum += l.Movement.Credit;
        }

        var sb = new StringBuilder();
        sb.AppendLine("<div style=\"font-family: 'Courier New', Courier, monospace; font-size: 0.85rem; color: #000; line-height: 1.3;\">");
        sb.AppendLine("<div class=\"text-center mb-3\">");
        sb.AppendLine("<div style=\"font-size: 1.2rem; font-weight: bold; margin-bottom: 2px;\">PELVAZA</div>");
        sb.AppendLine("<div style=\"font-weight: bold; font-size: 1rem; border-top: 1px dashed #000; border-bottom: 1px dashed #000; padding: 4px 0; margin: 4px 0;\">MÜŞTERİ CARİ HESAP EKSTRESİ</div>");
        sb.AppendLine("<div style=\"font-size: 0.75rem;\">MALİ DEĞERİ YOKTUR</div>");
        sb.AppendLine("</div>");

        sb.AppendLine("<div style=\"border-bottom: 1px dashed #000; padding-bottom: 6px; margin-bottom: 6px;\">");
        sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\"><span>Müşteri:</span><span style=\"font-weight: bold;\">{E(customer.Name)}</span></div>");
        if (!string.IsNullOrWhiteSpace(customer.CariKodu))
        {
            sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\"><span>Cari Kodu:</span><span>{E(customer.CariKodu)}</span></div>");
        }
        if (!string.IsNullOrWhiteSpace(customer.Phone))
        {
            sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\"><span>Telefon:</span><span>{E(customer.Phone)}</span></div>");
        }
        // The statement date is the local clock at build time, so two builds of the same data
        // differ in this row.
        sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\"><span>Ekstre Tarihi:</span><span>{DateTime.Now:dd.MM.yyyy HH:mm}</span></div>");
        // The filter note only flags that the list may be partial; the filter itself is applied by
        // the caller before the lines arrive.
        if (filtered)
        {
            sb.AppendLine("<div class=\"mb-1\">Liste, ekrandaki filtreye uyan tüm hareketlerdir.</div>");
        }
        sb.AppendLine("</div>");

        sb.AppendLine("<div style=\"border-bottom: 1px dashed #000; padding-bottom: 4px; margin-bottom: 6px; font-weight: bold;\">");
        sb.AppendLine("<div class=\"d-flex justify-space-between\"><span>TARİH / BELGE / TÜR</span><span>BORÇ / ALACAK / BAKİYE</span></div>");
        sb.AppendLine("</div>");

        foreach (var l in chronological)
        {
            var m = l.Movement;
            // Debit wins when positive, and otherwise the credit is shown. A movement with both
            // amounts set lists only the debit here, and one with neither reads "Alacak: 0,00 TL"
            // style zero output.
            var amt = m.Debit > 0m ? $"Borç: {m.Debit.ToString("N2", CustomerLedger.TrCulture)} TL" : $"Alacak: {m.Credit.ToString("N2", CustomerLedger.TrCulture)} TL";
            sb.AppendLine("<div style=\"margin-bottom: 6px; border-bottom: 1px dotted #ccc; padding-bottom: 4px;\">");
            sb.AppendLine($"<div class=\"d-flex justify-space-between\"><span>{m.Date:dd.MM.yyyy HH:mm}</span><span style=\"font-weight: 600;\">{E(m.MovementType)}</span></div>");
            // DisplayDocumentNo is used instead of the raw movement numbers, so the choice between
            // local and cloud number is left to the ledger line.
            sb.AppendLine($"<div class=\"d-flex justify-space-between\" style=\"font-size: 0.75rem; color: #555;\"><span>Belge: {E(l.DisplayDocumentNo)}</span><span>{amt}</span></div>");
            if (!string.IsNullOrWhiteSpace(m.Description))
            {
                sb.AppendLine($"<div style=\"font-size: 0.75rem;\">Açıklama: {E(m.Description)}</div>");
            }
            // Each row ends with that line's running balance, so the list reads top to bottom in
            // the order given by chronological.
            sb.AppendLine($"<div class=\"d-flex justify-space-between\" style=\"font-weight: bold;\"><span>Bakiye:</span><span>{E(l.FormattedBalance)}</span></div>");
            sb.AppendLine("</div>");
        }

        sb.AppendLine("<div style=\"border-top: 1px dashed #000; margin-top: 8px; padding-top: 6px; font-weight: bold;\">");
        sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\"><span>TOPLAM BORÇ:</span><span>{debitSum.ToString("N2", CustomerLedger.TrCulture)} TL</span></div>");
        sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\"><span>TOPLAM ALACAK:</span><span>{creditSum.ToString("N2", CustomerLedger.TrCulture)} TL</span></div>");
        // The current balance is formatted by CustomerLedger.FormatBalance, the same helper family
        // that produces per-line balances, and is encoded like any other text.
        sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\" style=\"font-size: 1rem; border-top: 1px dashed #000; padding-top: 4px;\"><span>GÜNCEL BAKİYE:</span><span>{E(CustomerLedger.FormatBalance(accountBalance))}</span></div>");
        // The count is simply the number of lines passed, filtered or not.
        sb.AppendLine($"<div class=\"d-flex justify-space-between mb-1\" style=\"font-size: 0.75rem; font-weight: normal; color: #666;\"><span>Toplam Hareket Sayısı:</span><span>{chronological.Count}</span></div>");
        sb.AppendLine("</div>");

        sb.AppendLine("<div class=\"text-center mt-4\" style=\"font-size: 0.75rem; border-top: 1px dashed #000; padding-top: 6px;\">");
        sb.AppendLine("*** BİLGİ AMAÇLIDIR — MALİ DEĞERİ YOKTUR ***");
        sb.AppendLine("</div>");
        sb.AppendLine("</div>");
        return sb.ToString();
    }

    /// <summary>
    /// Null becomes an empty string, so missing names or phones render as blank rather than
    /// throwing. Dates and numbers are inserted unencoded because they are produced by format
    /// strings.
    /// </summary>
    private static string E(string value) => WebUtility.HtmlEncode(value ?? "");

    /// <summary>Fiş için ürün satırı özeti.</summary>
    public readonly record struct SlipProduct(string Name, decimal Quantity, decimal UnitPrice, decimal TotalPrice);
}
