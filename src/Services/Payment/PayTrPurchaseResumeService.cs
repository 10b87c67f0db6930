/*
 * Resumes a purchase left open on this device. It first copies any paid-but-unactivated record the
 * server holds for the device serial into PayTrPendingPurchaseStore, and only then loads the local
 * record, so a purchase made elsewhere is picked up. It asks check-status for that merchant oid
 * and sorts the answer into failed, not yet confirmed, paid with activation pending, or completed.
 * For the pending case it posts complete-activation and checks the status again. One HttpClient
 * with a 10-second timeout serves every request in a call, and the outcome comes back as a
 * ResumeResult.
 */
using IxveRo.Services.Activation;
using System.Net.Http.Json;

namespace IxveRo.Services.Payment;

/// <summary>
/// Bekleyen satın alma → ödeme durumu → aktivasyon sırası.
/// </summary>
public static class PayTrPurchaseResumeService
{
    /// <summary>
    /// Nothing pending, or an already completed local record, gives HadPending false. Errors thrown
    /// while checking status fall into the final catch, which keeps the record for a later retry.
    /// </summary>
    public static async Task<ResumeResult> TryResumeAsync(
        ILicenseService licenseService,
        CancellationToken cancellationToken = default)
    {
        var cloudUrl = licenseService.GetCloudUrl();
        // The serial may be blank, and then the server sync is skipped.
        var serial = await licenseService.GetDeviceSerialAsync();
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        // Sunucu kaydını cihaza indir — başka / yeni cihazda bekleyen satın alma kaybolmasın
        await SyncLocalCacheFromServerAsync(client, cloudUrl, serial, cancellationToken);

        // This must come after the sync, or a record just written from the server would not be
        // seen.
        var pending = PayTrPendingPurchaseStore.Load();
        if (pending is null || string.IsNullOrWhiteSpace(pending.MerchantOid))
            return new ResumeResult { HadPending = false };

        // A record already marked Completed is removed and treated as if nothing were pending.
        if (string.Equals(pending.Status, "Completed", StringComparison.OrdinalIgnoreCase))
        {
            PayTrPendingPurchaseStore.Clear();
            return new ResumeResult { HadPending = false };
        }

        try
        {
            // GetFromJsonAsync throws on a non-success HTTP status or a timeout, so such cases
            // land in the outer catch, not in the null check below.
            var status = await client.GetFromJsonAsync<StatusDto>(
                $"{cloudUrl}/api/v1/payment/check-status/{Uri.EscapeDataString(pending.MerchantOid)}",
                cancellationToken);

            // Null here means the response body was JSON null.
            if (status == null)
            {
                return new ResumeResult
                {
                    HadPending = true,
                    MerchantOid = pending.MerchantOid,
                    Message =
                        "Bekleyen satın alma durumu sunucudan okunamadı."
                };
            }

            // On a confirmed failure the record is saved as Failed with the server's reason, or a
            // default text, and then cleared.
            if (LicenseGatePolicy.IsConfirmedPaymentFailure(status.Status))
            {
                pending.Status = "Failed";
                pending.LastMessage = status.FailedReason ?? "Ödeme başarısız.";
                PayTrPendingPurchaseStore.Save(pending);
                PayTrPendingPurchaseStore.Clear();
                return new ResumeResult
                {
                    HadPending = true,
                    MerchantOid = pending.MerchantOid,
                    Message = pending.LastMessage
                };
            }

            var paymentOk =
                LicenseGatePolicy.IsConfirmedPaymentSuccess(status.Status)
                || string.Equals(status.PaymentStatus, "Onaylandı", StringComparison.OrdinalIgnoreCase);

            // The flow continues if paymentOk holds or PaymentStatus merely starts with "Onay".
            // For example, Status "X" with a null PaymentStatus returns the not-yet-confirmed
            // message.
            if (!paymentOk && status.PaymentStatus?.StartsWith("Onay", StringComparison.OrdinalIgnoreCase) != true)
            {
                return new ResumeResult
                {
                    HadPending = true,
                    MerchantOid = pending.MerchantOid,
                    Message = "Ödeme henüz sunucuda onaylanmadı."
                };
            }

            // A record written by the sync always has Status PaidAwaitingActivation, so a
            // server-sourced purchase always takes this branch.
            var activationPending =
                IsPending(status.ActivationStatus) || IsPending(status.FulfillmentStatus) ||
                string.Equals(pending.Status, "PaidAwaitingActivation", StringComparison.Ordinal);

            if (activationPending)
            {
                // The paid state is stored before the activation attempt, so a failure after this
                // point still leaves the purchase recorded as paid. The amount falls back to the
                // server's formatted price.
                PayTrPendingPurchaseStore.MarkPaidAwaitingActivation(
                    pending.MerchantOid,
                    pending.AmountText ?? status.FormattedPrice,
                    "Ödeme alındı; aktivasyon bekliyor.");

                // Errors here are swallowed, so the status check that follows alone decides the
                // outcome.
                await TryCompleteActivationOnServerAsync(client, cloudUrl, pending, cancellationToken);

                var refreshed = await client.GetFromJsonAsync<StatusDto>(
                    $"{cloudUrl}/api/v1/payment/check-status/{Uri.EscapeDataString(pending.MerchantOid)}",
                    cancellationToken);

                // To complete, the payment must be confirmed, neither field may read as pending,
                // and either the entitlement is used or a field reads as done. With both fields
                // null, IsPending gives false and IsDone gives true, so this passes.
                if (refreshed != null
                    && (LicenseGatePolicy.IsConfirmedPaymentSuccess(refreshed.Status)
                        || refreshed.PaymentStatus?.StartsWith("Onay", StringComparison.OrdinalIgnoreCase) == true)
                    && !IsPending(refreshed.ActivationStatus)
                    && !IsPending(refreshed.FulfillmentStatus)
                    && (refreshed.EntitlementUsed
                        || IsDone(refreshed.ActivationStatus)
                        || IsDone(refreshed.FulfillmentStatus)))
                {
                    PayTrPendingPurchaseStore.MarkCompleted(pending.MerchantOid);
                    return new ResumeResult
                    {
                        HadPending = true,
                        PaymentConfirmed = true,
                        Completed = true,
                        MerchantOid = pending.MerchantOid,
                        Message = "Bekleyen aktivasyon tamamlandı; paket hakları tanımlandı."
                    };
                }

                // Ödeme alındı — aktivasyon sunucuda eksik; hak silinmez
                return new ResumeResult
                {
                    HadPending = true,
                    PaymentConfirmed = true,
                    ActivationPending = true,
                    MerchantOid = pending.MerchantOid,
                    Message =
                        "Ödemeniz başarıyla alındı. Aktivasyon işleminiz henüz tamamlanamadı. " +
                        "Satın aldığınız paket hakkınız korunmaktadır. Tekrar ödeme yapmanız gerekmemektedir."
                };
            }

            // Reached when the payment is confirmed and no pending marker was found on the server
            // or in the local record.
            PayTrPendingPurchaseStore.MarkCompleted(pending.MerchantOid);
            return new ResumeResult
            {
                HadPending = true,
                PaymentConfirmed = true,
                Completed = true,
                MerchantOid = pending.MerchantOid,
                Message = "Ödeme doğrulandı; paket hakları güncellendi."
            };
        }
        catch
        {
            // ActivationPending comes from the local status, because the server could not be
            // asked.
            return new ResumeResult
            {
                HadPending = true,
                MerchantOid = pending.MerchantOid,
                ActivationPending = string.Equals(pending.Status, "PaidAwaitingActivation", StringComparison.Ordinal),
                Message =
                    "Bağlantı hatası. Bekleyen satın alma hakkınız korunuyor; yeniden denenecek."
            };
        }
    }

    /// <summary>Sunucu pipeline kaydını yerel cache'e yazar (farklı cihaz / tekrar giriş).</summary>
    private static async Task SyncLocalCacheFromServerAsync(
        HttpClient client,
        string cloudUrl,
        string? serial,
        CancellationToken cancellationToken)
    {
        // Without a serial there is nothing to look up.
        if (string.IsNullOrWhiteSpace(serial))
            return;

        try
        {
            var url = $"{cloudUrl}/api/v1/payment/pending-entitlement" +
                      $"?deviceSerial={Uri.EscapeDataString(serial)}&uygulamaKodu={Uri.EscapeDataString("IxveRo")}";
            var record = await client.GetFromJsonAsync<PendingEntitlementDto>(url, cancellationToken);
            // The record is used only when Found is true and a merchant oid is present.
            if (record?.Found != true || string.IsNullOrWhiteSpace(record.MerchantOid))
                return;

            // The device serial falls back to the local one, and the creation time falls back to
            // now when no payment time is given.
            var pending = new PayTrPendingPurchaseStore.PendingPurchase
            {
                MerchantOid = record.MerchantOid,
                DeviceSerial = record.DeviceSerial ?? serial,
                Status = "PaidAwaitingActivation",
                PackageSummary = record.PackageSummary,
                AmountText = record.FormattedPrice,
                PaidAtUtc = record.PaidAtUtc,
                CreatedAtUtc = record.PaidAtUtc ?? DateTime.UtcNow,
                LastMessage = record.PipelineStatus
            };

            PayTrPendingPurchaseStore.Save(pending);
        }
        catch
        {
            // İnternet/sunucu yoksa yalnızca yerel cache ile devam
        }
    }

    /// <summary>
    /// Asks the server to finish activation for this oid and serial. The response is disposed
    /// without being read, and any exception is swallowed.
    /// </summary>
    private static async Task TryCompleteActivationOnServerAsync(
        HttpClient client,
        string cloudUrl,
        PayTrPendingPurchaseStore.PendingPurchase pending,
        CancellationToken cancellationToken)
    {
        try
        {
            var body = new
            {
                merchantOid = pending.MerchantOid,
                deviceSerial = pending.DeviceSerial,
                uygulamaKodu = "IxveRo"
            };

            using var response = await client.PostAsJsonAsync(
                $"{cloudUrl}/api/v1/payment/complete-activation",
                body,
                cancellationToken);
        }
        catch
        {
            // Çevrim dışı ise kullanıcıya aktivasyon bekliyor göster
        }
    }

    /// <summary>
    /// Does a case-insensitive substring match, and a blank value gives false. Failure words count
    /// as pending too, so a "Failed" activation blocks completion and the purchase stays open.
    /// </summary>
    private static bool IsPending(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        return value.Contains("bekliyor", StringComparison.OrdinalIgnoreCase)
            || value.Contains("pending", StringComparison.OrdinalIgnoreCase)
            || value.Contains("başarısız", StringComparison.OrdinalIgnoreCase)
            || value.Contains("basarisiz", StringComparison.OrdinalIgnoreCase)
            || value.Contains("failed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank value counts as done, so a field the server leaves empty does not block completion.
    /// </summary>
    private static bool IsDone(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return true;

        return value.Contains("tamamlandi", StringComparison.OrdinalIgnoreCase)
            || value.Contains("tamamlandı", StringComparison.OrdinalIgnoreCase)
            || value.Contains("gerekmiyor", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Flag combinations in use: nothing pending; pending and unresolved; paid with activation
    /// pending; and completed with payment confirmed.
    /// </summary>
    public sealed class ResumeResult
    {
        public bool HadPending { get; init; }
        public bool PaymentConfirmed { get; init; }
        /// <summary>Ödeme alındı; sunucu onayı / aktivasyon hâlâ bekliyor.</summary>
        public bool ActivationPending { get; init; }
        public bool Completed { get; init; }
        public string? Message { get; init; }
        public string? MerchantOid { get; init; }
    }

    private sealed class StatusDto
    {
        /// <summary>
        /// Defaults to an empty string when the response omits it, so the policy checks never see
        /// null.
        /// </summary>
        public string Status { get; set; } = "";
        public string? FailedReason { get; set; }
        public string? PaymentStatus { get; set; }
        public string? ActivationStatus { get; set; }
        public string? FulfillmentStatus { get; set; }
        public string? FormattedPrice { get; set; }
        public bool EntitlementUsed { get; set; }
    }

    private sealed class PendingEntitlementDto
    {
        public bool Found { get; set; }
        public string? MerchantOid { get; set; }
        public string? PackageSummary { get; set; }
        public string? FormattedPrice { get; set; }
        public DateTime? PaidAtUtc { get; set; }
        public string? DeviceSerial { get; set; }
        public string? PipelineStatus { get; set; }
    }
}
