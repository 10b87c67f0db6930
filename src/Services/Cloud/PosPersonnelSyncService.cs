/*
 * Downloads the cloud user list and merges it into the local PosOperators rows for the current
 * tenant and firm. Each user is matched to an existing cloud operator by cloud user id, then by
 * login; a new operator is created when neither matches. The matched operator is then overwritten
 * with the cloud values and reactivated. Only a run with no stored cursor deactivates cloud
 * operators that the list omits. Changes are saved before the cursor advances, so a save that
 * throws leaves the cursor where it was and the same changes are fetched again.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Storage;
using IxveRo.Data;
using IxveRo.Models;

namespace IxveRo.Services.Cloud;

/// <summary>
/// Bulut POS kullanıcılarını yerel PosOperators tablosuna indirir. Elle oluşturulmuş
/// (IsCloudUser = false) operatörlere dokunulmaz.
/// </summary>
public sealed class PosPersonnelSyncService
{
    /// <summary>
    /// This key uses the same prefix as CloudSyncSettingsStore but is kept outside that class, so
    /// none of its clear methods reset it.
    /// </summary>
    private const string SinceKey = "melvotro.omni.personnelSinceUtc";
    private readonly OmniMarketApiClient _api;
    private readonly CloudSyncProgressHub _progress;

    public PosPersonnelSyncService(OmniMarketApiClient api, CloudSyncProgressHub progress)
    {
        _api = api;
        _progress = progress;
    }

    /// <summary>
    /// Failures are not raised: the cursor stays put and the next cycle asks again. Only a full
    /// list (no cursor yet) can prove absence, so only then are cloud operators of this firm that
    /// the list lacks deactivated.
    /// </summary>
    public async Task SyncAllAsync(PelvaZaDbContext db, OmniApiCredentials creds, CancellationToken cancellationToken)
    {
        if (_progress.IsInteractiveSession)
            _progress.Report(CloudSyncProgressPhase.SyncingPersonnel, "Personel bilgileri alınıyor...");

        var since = Preferences.Get(SinceKey, "") ?? "";
        var result = await _api.GetPersonnelAsync(creds, since, cancellationToken).ConfigureAwait(false);
        // A transport failure, or an envelope without Success, ends the run with no local changes
        // and the cursor unchanged.
        if (!result.Ok || result.Value is not { Success: true } envelope)
            return;

        // Manual operators are never loaded. A cloud login equal to a manual operator's login
        // therefore gets its own row instead of taking that one over.
        var operators = await db.PosOperators
            .Where(o => o.IsCloudUser && o.TenantId == creds.TenantId && o.FirmaId == creds.FirmaId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var seen = new HashSet<PosOperator>();
        var now = DateTime.UtcNow;

        foreach (var user in envelope.Data)
        {
            if (string.IsNullOrWhiteSpace(user.KullaniciAdi))
                continue;

            var login = user.KullaniciAdi.Trim();
            var cloudUserId = user.KullaniciId?.ToString(CultureInfo.InvariantCulture);
            // The id match comes first, so a login renamed in the cloud still finds its row. The
            // login fallback ignores case and applies when the id is absent or matches nothing.
            var op = operators.FirstOrDefault(o =>
                         cloudUserId != null && o.CloudKullaniciId == cloudUserId)
                     ?? operators.FirstOrDefault(o =>
                         string.Equals(o.Login, login, StringComparison.OrdinalIgnoreCase));
            if (op is null)
            {
                op = new PosOperator { IsCloudUser = true, TenantId = creds.TenantId, FirmaId = creds.FirmaId, CreatedAt = now };
                db.PosOperators.Add(op);
                // The new operator is added to the working list so that a later entry with the
                // same login in the same feed updates this row instead of adding another.
                operators.Add(op);
            }

            op.Login = login;
            op.DisplayName = string.IsNullOrWhiteSpace(user.AdSoyad) ? login : user.AdSoyad.Trim();
            // A missing hash is stored as "".
            op.PinHash = user.PosPinHash ?? "";
            op.Rol = string.IsNullOrWhiteSpace(user.Rol) ? "User" : user.Rol.Trim();
            op.YetkiGrubuAdi = user.YetkiGrubuAdi;
            op.CloudKullaniciId = cloudUserId;
            op.CloudPersonelId = user.EmployeeId?.ToString("D");
            op.AllowDesktopLogin = user.AllowDesktopLogin;
            op.SetPermissions(user.Permissions);
            op.IsActive = true;
            op.IsDeleted = false;
            op.LastSyncAt = now;
            seen.Add(op);
        }

        // An empty cursor means this was a full list, the only case where a user's absence proves
        // they are gone.
        if (string.IsNullOrWhiteSpace(since))
        {
            foreach (var op in operators.Where(o => !seen.Contains(o) && o.IsActive))
                op.IsActive = false;
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // The server's clock is preferred; local UTC now in "o" format is the fallback.
        Preferences.Set(SinceKey, string.IsNullOrWhiteSpace(envelope.ServerUtc)
            ? now.ToString("o", CultureInfo.InvariantCulture)
            : envelope.ServerUtc);
    }
}
