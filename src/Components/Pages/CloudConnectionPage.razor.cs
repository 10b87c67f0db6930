/*
 * Manages the cloud sync connection: a sync switch, four credential fields, and a save-and-connect
 * action that checks input, settles what happens to local data, stores the settings and runs a
 * first sync while showing its progress. A changed API key leads, after confirmation, to a reset
 * of local firm data and a catalogue pull before the normal cycle. A first connection to a firm
 * with local products asks whether the cloud or the local catalogue wins. The page listens to the
 * shared sync state and progress events, marshals them onto the renderer, and unsubscribes on
 * dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using IxveRo.Data;
using IxveRo.Services.Cloud;

namespace IxveRo.Components.Pages;

/// <summary>
/// Bulut Bağlantısı: senkron anahtarı ve OmniMarket API bilgileri (API adresi, Tenant ID, Firma ID, X-Api-Key).
/// Kaydet ve Bağlan bilgileri saklar ve ilk senkronu ilerlemesiyle çalıştırır. API anahtarı değişince yerel firma
/// verisi onayla sıfırlanıp yeni katalog indirilir; bir firmaya ilk bağlanışta yerel ürün varsa bulut ya da yerel
/// katalog seçilir.
/// </summary>
[Route("/cloud-connection")]
public class CloudConnectionPage : ComponentBase, IDisposable
{
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDatabaseInitializationService DbInit { get; set; } = null!;
    [Inject] private PelvaZaDbContext Db { get; set; } = null!;
    [Inject] private CloudSyncState State { get; set; } = null!;
    [Inject] private CloudSyncProgressHub Progress { get; set; } = null!;
    [Inject] private CloudSyncCoordinator Coordinator { get; set; } = null!;
    [Inject] private CloudCatalogSyncService Catalog { get; set; } = null!;
    [Inject] private LocalFirmDataResetService FirmReset { get; set; } = null!;

    private bool _enabled;
    private string _url = "";
    private string _tenantId = "";
    private string _firmaId = "";
    private string _apiKey = "";
    /// <summary>
    /// Guards the form during save-and-connect; it also decides whether progress reports are
    /// accepted.
    /// </summary>
    private bool _busy;
    /// <summary>The last title of each phase the running sync reported, in the order the phases came.</summary>
    private readonly List<(CloudSyncProgressPhase Phase, string Title)> _steps = new();
    /// <summary>
    /// Null while the current phase reports no percentage; the bar is indeterminate then.
    /// </summary>
    private int? _percent;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Bulut Bağlantısı")));
        builder.CloseComponent();

        builder.OpenComponent<MudContainer>(3);
        builder.AddComponentParameter(4, "MaxWidth", MaxWidth.Small);
        builder.AddComponentParameter(5, "Class", "py-6");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenComponent<MudPaper>(7);
            page.AddComponentParameter(8, "Class", "pa-6 d-flex flex-column gap-3");
            page.AddComponentParameter(9, "ChildContent", (RenderFragment)(card =>
            {
                card.AddMarkupContent(10, "<h1 class=\"mud-typography mud-typography-h5\">Bulut Bağlantısı</h1>");
                card.AddMarkupContent(11, "<p class=\"mud-typography mud-typography-body2\">Yerel SQLite ana veridir; bulut OmniMarket / SignalR senkronu sağlar.</p>");

                // The cloud's own message (e.g. a refused API key) follows the status text.
                card.OpenComponent<MudAlert>(12);
                // Severity picks the first that holds: any LastError is red, else Connected is
                // green, else info.
                card.AddComponentParameter(13, "Severity", !string.IsNullOrWhiteSpace(State.LastError) ? Severity.Error
                    : State.Status == CloudConnectionStatus.Connected ? Severity.Success : Severity.Info);
                card.AddComponentParameter(14, "Class", "nx-cloud-status");
                card.AddComponentParameter(15, "ChildContent", (RenderFragment)(c => c.AddContent(16,
                    State.StatusText + (State.FirmaName is { Length: > 0 } firm ? " · " + firm : "") + (State.LastError is { Length: > 0 } error ? " — " + error : ""))));
                card.CloseComponent();

                card.OpenComponent<MudSwitch<bool>>(17);
                card.AddComponentParameter(18, "Label", _enabled ? "Senkronizasyon Açık" : "Senkronizasyon Kapalı");
                card.AddComponentParameter(19, "Color", Color.Primary);
                // Disabled during a run, so the switch cannot start a second save or turn sync off
                // mid-run.
                card.AddComponentParameter(20, "Disabled", _busy);
                card.AddComponentParameter(21, "Value", _enabled);
                // Turning the switch on goes through the full save-and-connect path, not only a
                // flag change.
                card.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnSwitchAsync));
                card.CloseComponent();

                AddField(card, 23, "API Adresi", _url, v => _url = v);
                AddField(card, 24, "Tenant ID", _tenantId, v => _tenantId = v);
                AddField(card, 25, "Firma ID", _firmaId, v => _firmaId = v);
                // Masked; the stored key is read asynchronously in OnInitializedAsync.
                AddField(card, 26, "X-Api-Key", _apiKey, v => _apiKey = v, InputType.Password);

                card.OpenComponent<MudButton>(27);
                card.AddComponentParameter(28, "Variant", Variant.Filled);
                card.AddComponentParameter(29, "Color", Color.Primary);
                card.AddComponentParameter(30, "Disabled", _busy);
                card.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAndConnectAsync));
                card.AddComponentParameter(32, "ChildContent", (RenderFragment)(c => c.AddContent(33, _busy ? "Senkronize ediliyor..." : "Kaydet ve Bağlan")));
                card.CloseComponent();

                // The progress block appears once the first report arrives and stays after the
                // run, showing the final state.
                if (_steps.Count > 0)
                {
                    card.OpenElement(34, "div");
                    card.AddAttribute(35, "class", "nx-cloud-progress d-flex flex-column gap-1");
                    foreach (var step in _steps)
                    {
                        card.OpenElement(36, "div");
                        // Keyed by phase, matching the one entry per phase kept in _steps.
                        card.SetKey(step.Phase);
                        card.AddAttribute(37, "class", "mud-typography mud-typography-body2");
                        card.AddContent(38, step.Title);
                        card.CloseElement();
                    }
                    card.OpenComponent<MudProgressLinear>(39);
                    // The bar turns red only when the last listed phase is Failed.
                    card.AddComponentParameter(40, "Color", _steps[^1].Phase == CloudSyncProgressPhase.Failed ? Color.Error : Color.Primary);
                    // While busy, the percentage is used or 0 is shown; once the run ends the bar
                    // is full whatever the result.
                    card.AddComponentParameter(41, "Indeterminate", _busy && _percent is null);
                    card.AddComponentParameter(42, "Value", (double)(_busy ? _percent ?? 0 : 100));
                    card.CloseComponent();
                    card.CloseElement();
                }
            }));
            page.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void AddField(RenderTreeBuilder b, int seq, string label, string value, Action<string> set, InputType type = InputType.Text)
    {
        b.OpenComponent<MudTextField<string>>(100);
        // All fields share sequence 100; SetKey keeps each field's component instance distinct.
        b.SetKey(seq);
        b.AddComponentParameter(101, "Label", label);
        b.AddComponentParameter(102, "Variant", Variant.Outlined);
        b.AddComponentParameter(103, "Margin", Margin.Dense);
        b.AddComponentParameter(104, "InputType", type);
        b.AddComponentParameter(105, "Disabled", _busy);
        b.AddComponentParameter(106, "Value", value);
        b.AddComponentParameter(107, "ValueChanged", EventCallback.Factory.Create<string>(this, set));
        b.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the stored values load, so no change is missed; Dispose removes both
        // handlers.
        State.Changed += OnStateChanged;
        Progress.Changed += OnProgress;
        _enabled = CloudSyncSettingsStore.IsEnabled;
        _url = CloudSyncSettingsStore.GetUrl();
        _tenantId = CloudSyncSettingsStore.GetTenantId();
        _firmaId = CloudSyncSettingsStore.GetFirmaId();
        // Fills the fields from the stored settings; nothing is saved until the user acts.
        _apiKey = await CloudSyncSettingsStore.GetApiKeyAsync();
    }

    private async Task OnSwitchAsync(bool on)
    {
        if (on)
        {
            await SaveAndConnectAsync();
            return;
        }

        // Without paragraphs the dialog tells that local records stay when the cloud is turned off.
        if (await AskAsync(new()
            {
                { x => x.Title, "Bulut senkronu kapatılsın mı?" },
                { x => x.ConfirmText, "Kapat" },
                { x => x.ConfirmColor, Color.Warning },
            }) is not true)
            return;
        // Turned off only after confirmation; local records are not touched on this path.
        CloudSyncSettingsStore.SetEnabled(false);
        _enabled = false;
        // Asks the coordinator to run now, so it acts on the disabled setting.
        Coordinator.RequestSyncNow();
    }

    private async Task SaveAndConnectAsync()
    {
        // The trimmed values are the ones checked, compared and stored; the fields themselves keep
        // the raw text.
        var url = _url.Trim();
        var tenantId = _tenantId.Trim();
        var firmaId = _firmaId.Trim();
        var apiKey = _apiKey.Trim();
        // Needs the URL with http or https and numeric tenant and firm IDs, as the warning says;
        // nothing is stored when this fails.
        if (!CloudSyncSettingsStore.HasCompleteCredentials(url, tenantId, firmaId, apiKey))
        {
            Snackbar.Add("API adresini (http/https), sayısal Tenant ID ve Firma ID değerlerini ve X-Api-Key'i girin.", Severity.Warning);
            return;
        }

        _busy = true;
        _steps.Clear();
        // Clearing the old steps and percentage makes the progress view start empty for this run.
        _percent = null;
        try
        {
            // The database is prepared before any count, reset or catalogue work below.
            await DbInit.EnsureInitializedAsync();
            // A new key may belong to another firm: the local firm data goes once the user agrees.
            var resetFirm = LocalFirmDataResetService.IsApiKeyChanged(await CloudSyncSettingsStore.GetApiKeyAsync(), apiKey);
            // A declined reset returns before anything is stored; the finally below still clears
            // _busy.
            if (resetFirm && !await ConfirmFirmResetAsync())
                return;
            // Asked only when the key is unchanged and this url, tenant and firm have not yet done
            // the first catalogue transition; cancelling also stores nothing.
            if (!resetFirm && !CloudSyncSettingsStore.IsInitialCatalogTransitionDone(url, tenantId, firmaId) && !await ChooseLocalCatalogAsync())
                return;
            // The reset runs before the new settings are saved, so the old firm's data never stays
            // under the new connection.
            if (resetFirm)
                await FirmReset.ResetLocalFirmDataAsync();

            CloudSyncSettingsStore.SetConnection(url, tenantId, firmaId);
            await CloudSyncSettingsStore.SetApiKeyAsync(apiKey);
            // The key is read back to check it was stored; ShouldEnableSync gets that check
            // together with the request to enable.
            CloudSyncSettingsStore.SetEnabled(OmniCloudBinding.ShouldEnableSync(true, await CloudSyncSettingsStore.GetApiKeyAsync() == apiKey));
            _enabled = CloudSyncSettingsStore.IsEnabled;
            // The flag passed on tells the first sync whether to pull the new firm's catalogue
            // first.
            await RunFirstSyncAsync(resetFirm);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task<bool> ConfirmFirmResetAsync()
    {
        // The unsynced sale count goes into the dialog text, so the user sees what will be lost.
        var unsynced = await FirmReset.CountUnsyncedSalesAsync();
        return await AskAsync(new()
        {
            { x => x.Title, "API anahtarı değişti" },
            { x => x.Subtitle, "Yerel firma verisi sıfırlanacak" },
            { x => x.Paragraphs, new List<string>
                {
                    "Bu cihazdaki satışlar, ürünler, gruplar, müşteriler, kasiyerler ve vardiyalar silinir; bulut kayıtlarına dokunulmaz.",
                    unsynced > 0 ? $"Buluta gönderilmemiş {unsynced} satış da silinecek." : "Buluta gönderilmemiş satış yok.",
                } },
            { x => x.ConfirmText, "Sıfırla ve Bağlan" },
            { x => x.ConfirmColor, Color.Warning },
        }) is true;
    }

    /// <summary>
    /// Only products made while sync was on are marked for upload; "keep" marks the whole local catalogue so it reaches
    /// the cloud as new records. Cancel leaves the connection unsaved.
    /// </summary>
    private async Task<bool> ChooseLocalCatalogAsync()
    {
        var localProducts = await Db.Products.CountAsync();
        // With no local products there is nothing to decide, so connecting goes on without a
        // dialog.
        if (localProducts == 0)
            return true;
        var choice = await AskAsync(new()
        {
            { x => x.Title, "İlk Katalog Senkronu" },
            { x => x.Subtitle, $"Bu cihazda {localProducts} yerel ürün var" },
            { x => x.Paragraphs, new List<string>
                {
                    "Bulut kataloğunu kullan: buluttaki ürün ve gruplar yerel kayıtların üzerine yazılır; aynı barkodlu ürünler eşleştirilir.",
                    "Yerel kataloğu koru: yerel ürün ve gruplar buluta yeni kayıt olarak gönderilir.",
                } },
            { x => x.ConfirmText, "Bulut kataloğunu kullan" },
            { x => x.AlternateText, "Yerel kataloğu koru" },
        });
        // Only "keep" marks the local catalogue; the confirm choice leaves the products as they
        // are.
        if (choice is "keep")
            await Catalog.MarkUnsyncedLocalCatalogPendingAsync(Db, CancellationToken.None);
        // Any non-null choice lets connecting continue; cancel returns null and stops it.
        return choice is not null;
    }

    private async Task<object?> AskAsync(DialogParameters<CloudCatalogTransitionDialog> parameters)
    {
        // Backdrop clicks and Escape are switched off, so only the dialog's own buttons close it.
        var dialog = await DialogService.ShowAsync<CloudCatalogTransitionDialog>("", parameters,
            new DialogOptions { BackdropClick = false, CloseOnEscapeKey = false, MaxWidth = MaxWidth.Small });
        var result = await dialog.Result;
        // A canceled or missing result becomes null; otherwise the caller gets the dialog's data,
        // such as the "keep" string.
        return result is null || result.Canceled ? null : result.Data;
    }

    /// <summary>After a firm reset the new firm's catalogue comes first, then one full cycle with images.</summary>
    private async Task RunFirstSyncAsync(bool afterReset)
    {
        // Marks the run as interactive for the progress hub; always reset in the finally, even
        // when a step throws.
        Progress.IsInteractiveSession = true;
        // Image counters start from zero for this run.
        Catalog.ResetImageProgressCounters();
        try
        {
            (bool Ok, string? ErrorMessage) result = (true, null);
            // After a reset, the new firm's catalogue is pulled first; if that fails, the full
            // cycle is skipped.
            if (afterReset)
            {
                var catalog = await FirmReset.PullInitialCatalogAsync(await OmniApiCredentials.FromStoreAsync());
                result = (catalog.Success, catalog.Error);
            }
            if (result.Ok)
                result = await Coordinator.RunInteractiveCycleAsync();

            var message = result.Ok ? "Senkron tamamlandı." : "Senkron tamamlanamadı: " + (result.ErrorMessage ?? "bilinmeyen hata");
            // The final phase goes through the hub like any other report, so it lands in _steps
            // while _busy is still true.
            Progress.Report(result.Ok ? CloudSyncProgressPhase.Completed : CloudSyncProgressPhase.Failed, message);
            Snackbar.Add(message, result.Ok ? Severity.Success : Severity.Error);
        }
        finally
        {
            Progress.IsInteractiveSession = false;
        }
    }

    /// <summary>
    /// The state can change outside a UI event, so the render is queued through InvokeAsync; the
    /// returned task is discarded.
    /// </summary>
    private void OnStateChanged() => _ = InvokeAsync(StateHasChanged);

    // Reports come from the sync's threads, so the list is changed on the renderer's.
    private void OnProgress(CloudSyncProgressSnapshot snapshot) => _ = InvokeAsync(() =>
    {
        // Reports after the run has ended, or from syncs the page did not start, are ignored.
        if (!_busy)
            return;
        // A phase seen before keeps its place and takes the newer title; for example, reports A,
        // B, A leave [A, B] with A's latest title.
        var i = _steps.FindIndex(s => s.Phase == snapshot.Phase);
        if (i >= 0)
            _steps[i] = (snapshot.Phase, snapshot.Title);
        else
            _steps.Add((snapshot.Phase, snapshot.Title));
        // Each report replaces the percentage, so a report without one switches the bar back to
        // indeterminate.
        _percent = snapshot.Percent;
        StateHasChanged();
    });

    /// <summary>
    /// Unsubscribing stops the shared services from calling into this page after it is gone.
    /// </summary>
    public void Dispose()
    {
        State.Changed -= OnStateChanged;
        Progress.Changed -= OnProgress;
    }
}
