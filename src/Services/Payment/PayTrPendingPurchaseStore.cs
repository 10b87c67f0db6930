/*
 * Keeps at most one in-progress purchase of licence and package items as JSON under a single
 * preferences key, so it survives an app restart. Save overwrites whatever is stored, and Load
 * returns null when nothing is stored or the JSON is unreadable. MarkPaidAwaitingActivation moves
 * the record to the paid state and creates it if missing. MarkCompleted removes it once the
 * matching order finishes.
 */
using System;
using Microsoft.Maui.Storage;
using System.Text.Json;

namespace IxveRo.Services.Payment;

/// <summary>Ödeme başlatıldıktan sonra WhatsApp/AI paket isteğini uygulama yeniden açılsa da kurtarır.</summary>
public static class PayTrPendingPurchaseStore
{
    private const string PrefKey = "melvotro.paytr.pending_purchase_v1";

    /// <summary>
    /// Status values are kept in PendingPurchase.Status as plain strings.
    /// </summary>
    public const string PendingPayment = "PendingPayment";
    public const string PaidAwaitingActivation = "PaidAwaitingActivation";
    public const string Completed = "Completed";
    public const string Failed = "Failed";

    public sealed class PendingPurchase
    {
        public string MerchantOid { get; set; } = "";
        public bool IncludeAnnualLicense { get; set; }
        public string DeviceSerial { get; set; } = "";
        public int[] AiPackageIds { get; set; } = Array.Empty<int>();
        public int[] WhatsAppPackageIds { get; set; } = Array.Empty<int>();
        public string? PackageSummary { get; set; }
        public string? AmountText { get; set; }
        public string Status { get; set; } = PendingPayment;
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
        public DateTime? PaidAtUtc { get; set; }
        public string? LastMessage { get; set; }
    }

    /// <summary>
    /// Any deserialization error is swallowed and reported as null, the same result as having no
    /// saved purchase.
    /// </summary>
    public static PendingPurchase? Load()
    {
        try
        {
            var json = Preferences.Default.Get(PrefKey, string.Empty);
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            return JsonSerializer.Deserialize<PendingPurchase>(json);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(PendingPurchase purchase)
    {
        Preferences.Default.Set(PrefKey, JsonSerializer.Serialize(purchase));
    }

    public static void Clear()
    {
        Preferences.Default.Remove(PrefKey);
    }

    public static void MarkPaidAwaitingActivation(string merchantOid, string? amountText, string? message)
    {
        // When nothing is stored, a new record starts from the merchant order id alone, so both
        // package id lists stay empty.
        var p = Load() ?? new PendingPurchase { MerchantOid = merchantOid };
        p.MerchantOid = merchantOid;
        p.Status = PaidAwaitingActivation;
        p.PaidAtUtc = DateTime.UtcNow;
        // A null amount keeps the previously saved amount, while the message is replaced even with
        // null.
        p.AmountText = amountText ?? p.AmountText;
        p.LastMessage = message;
        Save(p);
    }

    public static void MarkCompleted(string? merchantOid = null)
    {
        var p = Load();
        if (p == null)
        {
            return;
        }
        // A blank merchantOid completes whatever is stored. A non-blank one must match the stored
        // id ignoring case, so "abc" matches "ABC"; otherwise nothing changes.
        if (!string.IsNullOrWhiteSpace(merchantOid) &&
            !string.Equals(p.MerchantOid, merchantOid, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // The Completed status is saved and the key is then removed, so Load returns null
        // afterwards.
        p.Status = Completed;
        Save(p);
        Clear();
    }
}
