/*
 * Turns customer movements, already in date and Id order, into a statement whose lines carry the
 * cumulative debit minus credit, its tr-TR text and a display document number. The totals are held
 * in a Snapshot that also lists the lines newest first, and every amount is formatted through one
 * shared culture.
 */
using System.Globalization;
using IxveRo.Models;

namespace IxveRo.Services.Customers;

/// <summary>
/// Cari ekstre hesapları: yürüyen bakiye, toplamlar ve bakiye metinleri.
/// Pozitif bakiye müşterinin borcudur (borç − alacak).
/// </summary>
public static class CustomerLedger
{
    /// <summary>
    /// Shared by the money formatting and by the name comparison below, so both follow Turkish
    /// casing rules such as the dotted and dotless I.
    /// </summary>
    public static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");

    private const string SystemCashCustomerName = "Peşin Satış";

    /// <summary>
    /// N2 in tr-TR groups thousands with dots and uses a decimal comma, so 1234.5 becomes 1.234,50
    /// TL.
    /// </summary>
    public static string Money(decimal amount) => amount.ToString("N2", TrCulture) + " TL";

    /// <summary>Tutar işaretsiz yazılır, yön (B)/(A) ile gösterilir.</summary>
    public static string FormatBalance(decimal balance)
        => Money(Math.Abs(balance)) + (balance > 0m ? " (B)" : balance < 0m ? " (A)" : "");

    public static string BalanceSide(decimal balance)
        => balance > 0m ? "Borçlu" : balance < 0m ? "Alacaklı" : "Bakiye yok";

    /// <summary>"Peşin Satış" sistem müşterisi silinemez.</summary>
    public static bool IsSystemCashCustomer(string? name)
        => name != null && TrCulture.CompareInfo.Compare(name.Trim(), SystemCashCustomerName, CompareOptions.IgnoreCase) == 0;

    /// <summary>Hareketler tarih, Id sırasıyla gelmelidir; yürüyen bakiye bu sırayla hesaplanır.</summary>
    public static Snapshot Build(IReadOnlyList<CustomerMovement> movements)
    {
        var lines = new List<Line>(movements.Count);
        decimal debit = 0m, credit = 0m;
        foreach (var m in movements)
        {
            debit += m.Debit;
            credit += m.Credit;
            // Taken from the cumulative totals: debit 100 and then credit 140 give 100,00 TL (B)
            // and then 40,00 TL (A). The last value always equals Snapshot.Balance.
            var running = debit - credit;
            lines.Add(new Line(m, running, FormatBalance(running), DocumentNoOf(m)));
        }
        return new Snapshot(lines, debit, credit);
    }

    /// <summary>
    /// Prefers the cloud number and then the local one; blank or whitespace values count as
    /// missing, and a dash is shown when both are missing.
    /// </summary>
    private static string DocumentNoOf(CustomerMovement m)
        => !string.IsNullOrWhiteSpace(m.CloudDocumentNo) ? m.CloudDocumentNo
            : !string.IsNullOrWhiteSpace(m.DocumentNo) ? m.DocumentNo : "-";

    public sealed class Snapshot
    {
        public static readonly Snapshot Empty = new(new List<Line>(), 0m, 0m);

        public Snapshot(List<Line> chronological, decimal totalDebit, decimal totalCredit)
        {
            Chronological = chronological;
            // A reversed copy is made once here, so neither order needs sorting later;
            // Chronological keeps the very list that was passed in.
            NewestFirst = Enumerable.Reverse(chronological).ToList();
            TotalDebit = totalDebit;
            TotalCredit = totalCredit;
        }

        public IReadOnlyList<Line> Chronological { get; }
        public IReadOnlyList<Line> NewestFirst { get; }
        public decimal TotalDebit { get; }
        public decimal TotalCredit { get; }
        public decimal Balance => TotalDebit - TotalCredit;
    }

    public sealed record Line(CustomerMovement Movement, decimal RunningBalance, string FormattedBalance, string DisplayDocumentNo);
}
