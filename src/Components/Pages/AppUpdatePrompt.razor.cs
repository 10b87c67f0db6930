/*
 * Shows a modal card that offers an app update and runs the download and install through
 * IAppUpdateService, building its own markup and stylesheet by hand. OnInitialized starts an
 * update check task, or wraps a prefetched result. BindAsync awaits that task after the first
 * render, and ApplyResult turns the result into card state. Static AppUpdateSession events and an
 * internet-available notice start fresh checks later through the same BindAsync path. Only one
 * card may be open at a time: a prompt claim is taken from AppUpdateSession before showing and is
 * released on hide, dismiss or dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using IxveRo.Services.Device;
using IxveRo.Services.Updates;

namespace IxveRo.Components.Pages;

/// <summary>
/// Implements IDisposable so that the static event handlers and any prompt claim this instance
/// holds are released when the component leaves the tree.
/// </summary>
public class AppUpdatePrompt : ComponentBase, IDisposable
{
    /// <summary>
    /// Its InternetBecameAvailable event triggers a forced re-check, but only while no card is
    /// shown, no download is running and the user has not dismissed.
    /// </summary>
    [Inject] private IOfflineBootNoticeService OfflineBootNotice { get; set; } = null!;

    [Inject] private ILogger<AppUpdatePrompt> Logger { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IAppUpdateService UpdateService { get; set; } = null!;

    /// <summary>
    /// When true, the backdrop becomes opaque and full-screen and a brand line is added. The card
    /// also stays open at the Done stage after the install starts, instead of closing.
    /// </summary>
    [Parameter] public bool StartupGate { get; set; }

    /// <summary>
    /// Lets OnInitialized start a check even after AppUpdateSession reports that the startup check
    /// has finished.
    /// </summary>
    [Parameter] public bool ResumeOnly { get; set; }

    /// <summary>
    /// When set, this result is used directly and OnInitialized returns before subscribing to any
    /// events, so this instance never re-checks on new launches or connectivity changes.
    /// </summary>
    [Parameter] public UpdateCheckResult? PrefetchedResult { get; set; }

    /// <summary>
    /// Invoked only from Dismiss. Neither a successful install nor hiding the card after a
    /// no-update result calls it.
    /// </summary>
    [Parameter] public EventCallback OnContinue { get; set; }

    /// <summary>
    /// Holds the latest check. OnInitialized and the event handlers replace it, and BindAsync
    /// awaits it, starting a new check through ??= only when none exists.
    /// </summary>
    private Task<UpdateCheckResult>? _checkTask;
    /// <summary>
    /// The card renders only when this is true and _info is set. ApplyResult sets it only after a
    /// successful claim, so a shown card always holds the prompt claim.
    /// </summary>
    private bool _show;
    private AppVersionDto? _info;
    private string _currentVersion = "";
    private long _currentVersionCode;
    /// <summary>
    /// Total package size as display text. It stays "—" until a result arrives, or when the
    /// reported size is zero or negative.
    /// </summary>
    private string _sizeText = "—";
    /// <summary>
    /// While true, the action buttons are replaced by the progress bar, and OnNewLaunch and
    /// OnInternetBecameAvailable do nothing.
    /// </summary>
    private bool _downloading;
    private bool _installReady;
    private int _progress;
    /// <summary>
    /// The last status text reported by the service. IsVerifyStatus reads it to pick the Verify
    /// stage, and it becomes the error text on failure.
    /// </summary>
    private string _status = "";
    /// <summary>
    /// Any non-blank value forces the Error stage, whatever the other flags say.
    /// </summary>
    private string _error = "";
    private bool _subscribed;
    /// <summary>
    /// True while this instance holds the AppUpdateSession prompt claim, so ReleasePrompt is called
    /// only for a claim actually taken here.
    /// </summary>
    private bool _claimedPrompt;

    /// <summary>
    /// Sequence numbers are fixed per call site because the renderer diffs by them. New nodes need
    /// unused numbers, not a renumbering of existing ones. The stylesheet at the end is emitted
    /// even when the card is hidden.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_show && _info != null)
        {
            // The stage is computed once per render so that the class, icon, title, notes and size
            // line all agree.
            var stage = UiStage;
            // Clamps reported progress for display: 130 shows as 100, and -5 shows as 0.
            var percent = Math.Clamp(_progress, 0, 100);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "nx-upd-backdrop " + (StartupGate ? "is-startup" : ""));

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "nx-upd-card " + StageCss(stage));
            builder.AddAttribute(4, "role", "dialog");
            builder.AddAttribute(5, "aria-labelledby", "nx-upd-title");
            builder.AddAttribute(6, "aria-live", "polite");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "nx-upd-hero");
            builder.AddAttribute(9, "aria-hidden", "true");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "nx-upd-orb");
            builder.AddMarkupContent(12, "<span class=\"nx-upd-glow\"></span>\n                    <span class=\"nx-upd-ring\"></span>\n                    ");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "nx-upd-glyph");
            builder.OpenComponent<MudIcon>(15);
            // StageIcon returns SVG path markup, which MudIcon takes as its Icon parameter.
            builder.AddComponentParameter(16, "Icon", StageIcon(stage));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (StartupGate)
                builder.AddMarkupContent(17, "<div class=\"nx-upd-brand\">PelvaZa POS</div>");

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "id", "nx-upd-title");
            builder.AddAttribute(20, "class", "nx-upd-title");
            builder.AddContent(21, StageTitle(stage));
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n            ");

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "nx-upd-sub");
            builder.AddContent(25, "Mevcut: ");
            // Both the current and the new version go through PelvaZaVersion.Normalize, so they
            // display in the same format.
            builder.AddContent(26, PelvaZaVersion.Normalize(_currentVersion));
            builder.AddMarkupContent(27, " · Yeni: ");
            builder.AddContent(28, PelvaZaVersion.Normalize(_info.LatestVersion));
            builder.CloseElement();

            // The mandatory notice appears in every stage for as long as _info says the update is
            // mandatory.
            if (_info.IsMandatory)
                builder.AddMarkupContent(29, "<div class=\"nx-upd-mandatory\">Bu sürüm zorunlu güncelleme olarak yayınlanmıştır. İnternet yoksa satış devam eder.</div>");

            // Release notes appear only before a download starts or after a failure. Blank notes
            // fall back to a generic line.
            if (stage is UpdateUiStage.Ready or UpdateUiStage.Error)
            {
                builder.OpenElement(30, "p");
                builder.AddAttribute(31, "class", "nx-upd-notes");
                builder.AddContent(32, string.IsNullOrWhiteSpace(_info.ReleaseNotes)
                    ? "Yeni özellikler ve iyileştirmeler."
                    : _info.ReleaseNotes);
                builder.CloseElement();
            }

            builder.OpenElement(33, "p");
            builder.AddAttribute(34, "class", "nx-upd-size");
            builder.AddContent(35, SizeLine(stage));
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(_error))
            {
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "nx-upd-error");
                builder.AddContent(38, _error);
                builder.CloseElement();
            }

            // Progress and actions are mutually exclusive, so no button can be pressed while a
            // download is running.
            if (_downloading)
            {
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "nx-upd-progress");

                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "nx-upd-progress-meta");
                builder.OpenElement(43, "span");
                builder.AddAttribute(44, "class", "nx-upd-status");
                builder.AddContent(45, _status);
                builder.CloseElement();
                builder.AddMarkupContent(46, "\n                        ");
                builder.OpenElement(47, "span");
                builder.AddAttribute(48, "class", "nx-upd-pct");
                builder.AddContent(49, "%");
                builder.AddContent(50, percent);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(51, "\n                    ");

                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "nx-upd-bar");
                builder.AddAttribute(54, "style", $"--nx-upd-pct: {percent}%");
                builder.AddMarkupContent(55, "<div class=\"nx-upd-bar-fill\"></div>");
                builder.CloseElement();

                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(56, "div");
                builder.AddAttribute(57, "class", "nx-upd-actions");

                // The dismiss button is left out for mandatory updates, and Dismiss itself also
                // refuses them.
                if (_info == null || !_info.IsMandatory)
                {
                    builder.OpenComponent<MudButton>(58);
                    builder.AddComponentParameter(59, "Variant", Variant.Text);
                    builder.AddComponentParameter(60, "Color", Color.Secondary);
                    builder.AddComponentParameter(61, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, Dismiss));
                    builder.AddComponentParameter(62, "ChildContent",
                        (RenderFragment)(content => content.AddContent(63, "Daha Sonra")));
                    builder.CloseComponent();
                }

                // The install button is always present in the actions area. After a failure,
                // _downloading is false again, so it reappears and StartAsync clears _error for a
                // retry.
                builder.OpenComponent<MudButton>(64);
                builder.AddComponentParameter(65, "Variant", Variant.Filled);
                builder.AddComponentParameter(66, "Color", Color.Primary);
                builder.AddComponentParameter(67, "Class", "nx-upd-cta");
                // An EventCallback created with this as receiver re-renders the component after
                // the handler's task completes.
                builder.AddComponentParameter(68, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, StartAsync));
                builder.AddComponentParameter(69, "ChildContent",
                    (RenderFragment)(content => content.AddMarkupContent(70, "Güncelle")));
                builder.CloseComponent();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        // Emitted outside the _show check, so the styles are already in place when the card first
        // appears.
        builder.AddMarkupContent(71, StyleMarkup);
    }

    protected override void OnInitialized()
    {
        // A prefetched result skips the check entirely. ApplyResult's return value is ignored here
        // because the first render follows anyway.
        if (PrefetchedResult != null)
        {
            // Wraps the result in a completed task so that BindAsync after the first render awaits
            // it without calling the service.
            _checkTask = Task.FromResult(PrefetchedResult);
            ApplyResult(PrefetchedResult);
            return;
        }

        // Guards against a second subscription to the static events, which would double every
        // handler call.
        if (!_subscribed)
        {
            AppUpdateSession.NewLaunch += OnNewLaunch;
            OfflineBootNotice.InternetBecameAvailable += OnInternetBecameAvailable;
            _subscribed = true;
        }

        // Once the user has dismissed for this foreground, no check is started here.
        if (AppUpdateSession.DismissedThisForeground)
            return;

        // When the startup check has finished and this instance is not resume-only, no check is
        // started here.
        if (!ResumeOnly && AppUpdateSession.StartupCheckFinished && PrefetchedResult == null)
            return;

        // The check is started but not awaited, so the first render is not blocked. BindAsync
        // awaits it in OnAfterRenderAsync.
        _checkTask = UpdateService.CheckForUpdateAsync();
    }

    /// <summary>
    /// The event comes from outside the renderer. The quick test avoids dispatching at all, and the
    /// same test is repeated inside InvokeAsync because state may change before the dispatched work
    /// runs.
    /// </summary>
    private void OnInternetBecameAvailable()
    {
        if (_downloading || _show || AppUpdateSession.DismissedThisForeground)
            return;

        // The task is discarded because the handler returns void. Failures inside BindAsync are
        // caught and logged there.
        _ = InvokeAsync(async () =>
        {
            if (_downloading || _show || AppUpdateSession.DismissedThisForeground)
                return;

            // forceRefresh is passed only on this path, so a check after connectivity returns is
            // not served from any earlier result the service may keep.
            _checkTask = UpdateService.CheckForUpdateAsync(forceRefresh: true);
            await BindAsync();
        });
    }

    /// <summary>
    /// Binds only once, after the first render. Later renders come from StateHasChanged calls and
    /// need no new binding.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;

        await BindAsync();
    }

    /// <summary>
    /// Skipped while downloading, so a new check cannot replace the install in progress. The
    /// dismissal flag is not tested here because BindAsync tests it before and after the await.
    /// </summary>
    private void OnNewLaunch()
    {
        if (_downloading)
            return;

        _ = InvokeAsync(async () =>
        {
            _checkTask = UpdateService.CheckForUpdateAsync();
            await BindAsync();
        });
    }

    /// <summary>
    /// Awaits the current check and applies its result. Dismissal is tested both before and after
    /// the await, because the user may dismiss while the check runs. Any exception is logged and
    /// swallowed, so event-driven rebinding never faults the caller.
    /// </summary>
    private async Task BindAsync()
    {
        try
        {
            if (AppUpdateSession.DismissedThisForeground)
                return;

            _checkTask ??= UpdateService.CheckForUpdateAsync();
            var result = await _checkTask;
            if (AppUpdateSession.DismissedThisForeground)
                return;

            if (!ApplyResult(result))
                return;

            // A render is requested only when ApplyResult reports a change. The await may have
            // resumed off the renderer context, so StateHasChanged goes through InvokeAsync.
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "MelvotroUpdate pencere baglama hatasi");
        }
    }

    /// <summary>
    /// Returns false when nothing should render. A failed query with no update is logged and
    /// returns false. A result with no update hides any open card and returns true. An update whose
    /// claim is refused returns false. Otherwise the card fields are filled and the method returns
    /// true. A failed query that still reports HasUpdate takes the update path.
    /// </summary>
    private bool ApplyResult(UpdateCheckResult result)
    {
        if (!result.IsSuccessfulQuery && !result.HasUpdate)
        {
            Logger.LogWarning(
                "MelvotroUpdate pencere acilmadi: {Error} ({Failure})",
                result.ErrorMessage,
                result.Failure);
            return false;
        }

        if (!result.HasUpdate || result.VersionInfo == null)
        {
            // Hiding releases the claim first, so another instance can show a card.
            if (_show)
            {
                ReleaseClaimedPrompt();
                _show = false;
            }

            return true;
        }

        // An already-visible card holds the claim, so a newer result just refreshes its fields
        // without claiming again.
        if (!_show && !TryClaimPrompt())
            return false;

        _currentVersion = result.CurrentVersion;
        _currentVersionCode = result.CurrentVersionCode;
        _info = result.VersionInfo;
        _sizeText = FormatSize(_info.FileSizeBytes);
        // Clearing _error and _installReady returns a refreshed card to the Ready stage, unless
        // _downloading is still set.
        _error = "";
        _installReady = false;
        _show = true;
        return true;
    }

    /// <summary>
    /// Idempotent: a second call while the claim is held returns true without asking
    /// AppUpdateSession again.
    /// </summary>
    private bool TryClaimPrompt()
    {
        if (_claimedPrompt)
            return true;

        if (!AppUpdateSession.TryClaimPrompt())
            return false;

        _claimedPrompt = true;
        return true;
    }

    /// <summary>
    /// Does nothing when no claim is held, so hide, dismiss and Dispose can all call it without
    /// tracking order.
    /// </summary>
    private void ReleaseClaimedPrompt()
    {
        if (!_claimedPrompt)
            return;

        AppUpdateSession.ReleasePrompt();
        _claimedPrompt = false;
    }

    /// <summary>
    /// The flags are set and a render is forced before the long await, so the progress UI appears
    /// at once. The service is expected to report percentages and status text through the callbacks
    /// while it works.
    /// </summary>
    private async Task StartAsync()
    {
        if (_info == null) return;

        _downloading = true;
        _installReady = false;
        _progress = 0;
        _error = "";
        _status = "İndirme başlatılıyor...";
        StateHasChanged();

        // Progress<T> captures the synchronization context when it is constructed. InvokeAsync
        // still routes the render onto the renderer, because the callback may run elsewhere.
        var progress = new Progress<int>(percent =>
        {
            _progress = percent;
            _ = InvokeAsync(StateHasChanged);
        });

        // Returns false on failure. The last status text received through this callback becomes
        // the error message.
        var ok = await UpdateService.DownloadAndInstallAsync(_info, progress,
            status =>
            {
                _status = status;
                _ = InvokeAsync(StateHasChanged);
            });

        if (!ok)
        {
            // If the service reported no status at all, a fixed failure text is shown instead. The
            // snackbar always gets the raw _status, which may be blank.
            _error = string.IsNullOrWhiteSpace(_status)
                ? "Güncelleme paketi yüklenemedi."
                : _status;
            Snackbar.Add("Güncelleme paketi yüklenemedi: " + _status, Severity.Error);
            _downloading = false;
            _installReady = false;
            StateHasChanged();
            return;
        }

        // Forces 100 so the bar is full at Done, even if the last reported percentage was lower.
        _progress = 100;
        _installReady = true;
        _status = "Kurulum başlatıldı. Android kurulum ekranından Aç ile yeni sürüme geçin.";
        StateHasChanged();
        // Holds the Done stage on screen for 720 ms before the snackbar and the possible close.
        await Task.Delay(720);

        Snackbar.Add("Güncelleme kurulumu başlatıldı.", Severity.Info);

        // In startup-gate mode the card stays at Done with the progress bar visible, so nothing
        // behind it can be used. Otherwise the card closes and its claim is released.
        if (!StartupGate)
        {
            ReleaseClaimedPrompt();
            _show = false;
            _downloading = false;
            _installReady = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Mandatory updates cannot be dismissed. Otherwise a session-wide flag is set, which makes
    /// OnInitialized, BindAsync and the internet handler skip checks until it is reset elsewhere.
    /// The claim is then released and the host is told to continue.
    /// </summary>
    private async Task Dismiss()
    {
        if (_info?.IsMandatory == true)
            return;

        AppUpdateSession.DismissForThisForeground();
        ReleaseClaimedPrompt();
        _show = false;

        if (OnContinue.HasDelegate)
            await OnContinue.InvokeAsync();
    }

    /// <summary>
    /// Releases the claim and unsubscribes from the static events, which would otherwise keep
    /// calling into this disposed instance.
    /// </summary>
    public void Dispose()
    {
        ReleaseClaimedPrompt();

        if (_subscribed)
        {
            AppUpdateSession.NewLaunch -= OnNewLaunch;
            OfflineBootNotice.InternetBecameAvailable -= OnInternetBecameAvailable;
            _subscribed = false;
        }
    }

    /// <summary>
    /// Visual stages of the card. They are derived on each render by UiStage and never stored.
    /// </summary>
    private enum UpdateUiStage
    {
        Ready,
        Download,
        Verify,
        Done,
        Error
    }

    /// <summary>
    /// Precedence is error, then done, then ready, then verify, then download. For example, with
    /// _downloading true, no error, and _status containing "SHA-256", the stage is Verify. If
    /// _error is set at the same time, it is Error.
    /// </summary>
    private UpdateUiStage UiStage
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_error))
                return UpdateUiStage.Error;

            if (_installReady)
                return UpdateUiStage.Done;

            if (!_downloading)
                return UpdateUiStage.Ready;

            if (IsVerifyStatus(_status))
                return UpdateUiStage.Verify;

            return UpdateUiStage.Download;
        }
    }

    /// <summary>
    /// During download, verify or done with a known size, shows received and total bytes, where
    /// received is estimated from the percentage. Example: a 20,971,520-byte package at 45% gives
    /// 9,437,184 bytes, shown as "9,00 MB / 20,00 MB". Otherwise it shows the total size only.
    /// </summary>
    private string SizeLine(UpdateUiStage stage)
    {
        if (stage is UpdateUiStage.Download or UpdateUiStage.Verify or UpdateUiStage.Done &&
            _info?.FileSizeBytes > 0)
        {
            var received = (long)(_info.FileSizeBytes * (Math.Clamp(_progress, 0, 100) / 100.0));
            return $"{FormatSize(received)} / {_sizeText}";
        }

        return $"APK boyutu: {_sizeText}";
    }

    /// <summary>
    /// Verify is detected only by matching substrings in the service's status text,
    /// case-insensitively. If that wording changes, the card stays in the Download stage.
    /// </summary>
    private static bool IsVerifyStatus(string status) =>
        !string.IsNullOrWhiteSpace(status) &&
        (status.Contains("doğrulanıyor", StringComparison.OrdinalIgnoreCase) ||
         status.Contains("doğrula", StringComparison.OrdinalIgnoreCase) ||
         status.Contains("SHA-256", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// These class names select the per-stage ring, glow and glyph animations defined in
    /// StyleMarkup. Anything unmatched falls back to is-ready.
    /// </summary>
    private static string StageCss(UpdateUiStage stage) => stage switch
    {
        UpdateUiStage.Download => "is-download",
        UpdateUiStage.Verify => "is-verify",
        UpdateUiStage.Done => "is-done",
        UpdateUiStage.Error => "is-error",
        _ => "is-ready"
    };

    /// <summary>
    /// Titles per stage. The default arm covers Ready.
    /// </summary>
    private static string StageTitle(UpdateUiStage stage) => stage switch
    {
        UpdateUiStage.Download => "Güncelleme indiriliyor...",
        UpdateUiStage.Verify => "Güncelleme paketi doğrulanıyor...",
        UpdateUiStage.Done => "Kuruluma hazır",
        UpdateUiStage.Error => "Güncelleme yapılamadı",
        _ => "PelvaZa Güncellemesi Hazır"
    };

    /// <summary>
    /// Per-stage SVG path markup for MudIcon. The default arm covers Ready.
    /// </summary>
    private static string StageIcon(UpdateUiStage stage) => stage switch
    {
        UpdateUiStage.Download => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM17 13l-5 5-5-5h3V9h4v4h3z\"/>",
        UpdateUiStage.Verify => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4zm-2 16l-4-4 1.41-1.41L10 14.17l6.59-6.59L18 9l-8 8z\"/>",
        UpdateUiStage.Done => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>",
        UpdateUiStage.Error => "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 15h2v2h-2zm0-8h2v6h-2zm.99-5C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/>",
        _ => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 1.01L7 1c-1.1 0-2 .9-2 2v18c0 1.1.9 2 2 2h10c1.1 0 2-.9 2-2V3c0-1.1-.9-1.99-2-1.99zM17 19H7V5h10v14zm-1-6h-3V8h-2v5H8l4 4 4-4z\"/>"
    };

    /// <summary>
    /// Sizes under 1 MiB show as KB with at most one decimal, and larger ones as MB with two
    /// decimals. Both use Turkish number formatting, so 1,536 bytes gives "1,5 KB" and 2,621,440
    /// bytes gives "2,50 MB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "—";
        return bytes < 1024L * 1024
            ? (bytes / 1024.0).ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + " KB"
            : (bytes / 1024.0 / 1024.0).ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + " MB";
    }

    /// <summary>
    /// The stylesheet for the card. The is-startup backdrop is opaque and stacks above the normal
    /// backdrop. The is-* stage classes drive the animations, narrow and mid-width screens shrink
    /// the card and orb, and reduced-motion users get no animations or bar transition.
    /// </summary>
    private const string StyleMarkup = """
<style>
    .nx-upd-backdrop {
        position: fixed;
        inset: 0;
        z-index: 9999;
        background: rgba(8, 12, 16, 0.72);
        backdrop-filter: blur(10px);
        -webkit-backdrop-filter: blur(10px);
        display: flex;
        align-items: center;
        justify-content: center;
        padding: clamp(10px, 2.4vw, 22px);
    }

    .nx-upd-backdrop.is-startup {
        background: #16191d;
        backdrop-filter: none;
        -webkit-backdrop-filter: none;
        z-index: 100000;
        padding: 0;
    }

    .nx-upd-brand {
        text-align: center;
        font-size: 0.78rem;
        font-weight: 700;
        letter-spacing: 0.08em;
        text-transform: uppercase;
        color: rgba(238, 246, 248, 0.55);
        margin-bottom: 6px;
    }

    .nx-upd-card {
        width: min(460px, 100%);
        max-height: min(86vh, 620px);
        overflow: auto;
        color: #eef6f8;
        background:
            linear-gradient(180deg, rgba(38, 46, 54, 0.82) 0%, rgba(22, 26, 31, 0.92) 100%);
        border: 1px solid rgba(103, 232, 249, 0.18);
        border-radius: 20px;
        padding: clamp(16px, 2.2vw, 24px) clamp(16px, 2.4vw, 26px) clamp(14px, 2vw, 20px);
        box-shadow:
            0 22px 48px rgba(0, 0, 0, 0.46),
            inset 0 1px 0 rgba(255, 255, 255, 0.06);
        backdrop-filter: blur(18px);
        -webkit-backdrop-filter: blur(18px);
        animation: nx-upd-enter 0.38s cubic-bezier(0.2, 0.8, 0.2, 1);
    }

    .melvotro-theme-light .nx-upd-card {
        background: linear-gradient(180deg, rgba(48, 56, 64, 0.9) 0%, rgba(28, 34, 40, 0.94) 100%);
        border-color: rgba(34, 211, 238, 0.22);
    }

    .nx-upd-hero {
        display: flex;
        justify-content: center;
        margin: 2px 0 12px;
    }

    .nx-upd-orb {
        position: relative;
        width: 72px;
        height: 72px;
        display: grid;
        place-items: center;
    }

    .nx-upd-glow {
        position: absolute;
        inset: 8px;
        border-radius: 50%;
        background: radial-gradient(circle, rgba(34, 211, 238, 0.38) 0%, rgba(6, 182, 212, 0.08) 55%, transparent 72%);
        opacity: 0.55;
    }

    .nx-upd-ring {
        position: absolute;
        inset: 0;
        border-radius: 50%;
        border: 2px solid rgba(103, 232, 249, 0.16);
        border-top-color: #22d3ee;
        border-right-color: rgba(20, 184, 166, 0.55);
        box-sizing: border-box;
    }

    .nx-upd-glyph {
        position: relative;
        z-index: 1;
        width: 42px;
        height: 42px;
        border-radius: 50%;
        display: grid;
        place-items: center;
        background: rgba(15, 23, 32, 0.72);
        color: #67e8f9;
        box-shadow: 0 0 0 1px rgba(103, 232, 249, 0.18);
    }

    .nx-upd-glyph .mud-icon-root {
        font-size: 1.55rem !important;
        width: 1.55rem !important;
        height: 1.55rem !important;
    }

    .nx-upd-card.is-ready .nx-upd-glow {
        animation: nx-upd-breathe 2.8s ease-in-out infinite;
    }

    .nx-upd-card.is-download .nx-upd-ring,
    .nx-upd-card.is-verify .nx-upd-ring {
        animation: nx-upd-spin 2.4s linear infinite;
    }

    .nx-upd-card.is-verify .nx-upd-ring {
        animation-duration: 3.4s;
        border-top-color: #5eead4;
    }

    .nx-upd-card.is-verify .nx-upd-glow {
        animation: nx-upd-breathe 1.8s ease-in-out infinite;
        background: radial-gradient(circle, rgba(94, 234, 212, 0.4) 0%, rgba(6, 182, 212, 0.1) 55%, transparent 72%);
    }

    .nx-upd-card.is-done .nx-upd-ring {
        border-color: rgba(45, 212, 191, 0.55);
        animation: none;
    }

    .nx-upd-card.is-done .nx-upd-glyph {
        color: #5eead4;
        animation: nx-upd-pop 0.42s cubic-bezier(0.2, 0.85, 0.2, 1);
    }

    .nx-upd-card.is-done .nx-upd-glow {
        opacity: 0.85;
        background: radial-gradient(circle, rgba(45, 212, 191, 0.48) 0%, transparent 70%);
    }

    .nx-upd-card.is-error .nx-upd-ring,
    .nx-upd-card.is-error .nx-upd-glow {
        animation: none;
    }

    .nx-upd-card.is-error .nx-upd-ring {
        border-color: rgba(248, 113, 113, 0.45);
        border-top-color: #f87171;
    }

    .nx-upd-card.is-error .nx-upd-glyph {
        color: #fca5a5;
        box-shadow: 0 0 0 1px rgba(248, 113, 113, 0.28);
    }

    .nx-upd-card.is-error .nx-upd-glow {
        opacity: 0.35;
        background: radial-gradient(circle, rgba(248, 113, 113, 0.35) 0%, transparent 70%);
    }

    .nx-upd-title {
        font-size: clamp(1.02rem, 1.7vw, 1.18rem);
        font-weight: 700;
        line-height: 1.3;
        color: #f8fbff;
        text-align: center;
    }

    .nx-upd-sub {
        font-size: 0.78rem;
        color: #67e8f9;
        font-weight: 600;
        margin-top: 4px;
        text-align: center;
        letter-spacing: 0.01em;
    }

    .nx-upd-mandatory {
        margin: 12px 0 0;
        padding: 8px 12px;
        border-radius: 10px;
        background: rgba(220, 38, 38, 0.16);
        border: 1px solid rgba(248, 113, 113, 0.35);
        color: #fecaca;
        font-size: 0.78rem;
        font-weight: 600;
    }

    .nx-upd-notes {
        margin: 12px 0 8px;
        font-size: 0.86rem;
        line-height: 1.5;
        color: #c5d0d6;
        background: rgba(12, 16, 20, 0.45);
        border: 1px solid rgba(255, 255, 255, 0.06);
        border-radius: 12px;
        padding: 10px 12px;
        white-space: pre-wrap;
        max-height: 7.2em;
        overflow: auto;
    }

    .nx-upd-size, .nx-upd-status {
        font-size: 0.78rem;
        color: #93a4ae;
        text-align: center;
        margin: 6px 0 0;
    }

    .nx-upd-progress {
        margin-top: 14px;
    }

    .nx-upd-progress-meta {
        display: flex;
        justify-content: space-between;
        align-items: baseline;
        gap: 10px;
        margin-bottom: 8px;
    }

    .nx-upd-progress-meta .nx-upd-status {
        text-align: left;
        margin: 0;
        flex: 1;
        min-width: 0;
    }

    .nx-upd-pct {
        font-size: 0.92rem;
        font-weight: 800;
        color: #67e8f9;
        font-variant-numeric: tabular-nums;
        letter-spacing: 0.02em;
    }

    .nx-upd-bar {
        height: 8px;
        border-radius: 999px;
        background: rgba(255, 255, 255, 0.08);
        overflow: hidden;
        position: relative;
        border: 1px solid rgba(103, 232, 249, 0.14);
    }

    .nx-upd-bar-fill {
        height: 100%;
        width: var(--nx-upd-pct, 0%);
        border-radius: inherit;
        background: linear-gradient(90deg, #0e7490 0%, #06b6d4 48%, #22d3ee 100%);
        transition: width 0.32s ease;
        position: relative;
        overflow: hidden;
    }

    .nx-upd-bar-fill::after {
        content: "";
        position: absolute;
        top: 0;
        bottom: 0;
        left: 0;
        width: 42%;
        background: linear-gradient(90deg, transparent, rgba(255, 255, 255, 0.42), transparent);
        animation: nx-upd-shine 1.7s ease-in-out infinite;
    }

    .nx-upd-card.is-verify .nx-upd-bar-fill::after,
    .nx-upd-card.is-done .nx-upd-bar-fill::after {
        animation-duration: 2.2s;
    }

    .nx-upd-error {
        margin-top: 10px;
        padding: 8px 12px;
        border-radius: 10px;
        background: rgba(220, 38, 38, 0.16);
        border: 1px solid rgba(248, 113, 113, 0.35);
        color: #fecaca;
        font-size: 0.8rem;
        font-weight: 600;
    }

    .nx-upd-actions {
        display: flex;
        justify-content: flex-end;
        gap: 8px;
        flex-wrap: wrap;
        margin-top: 16px;
    }

    .nx-upd-cta.mud-button-filled {
        background: linear-gradient(135deg, #0891b2 0%, #22d3ee 100%) !important;
        color: #042f38 !important;
        font-weight: 800 !important;
        box-shadow: 0 8px 18px rgba(6, 182, 212, 0.28) !important;
    }

    @keyframes nx-upd-enter {
        from { opacity: 0; transform: translateY(8px) scale(0.97); }
        to { opacity: 1; transform: none; }
    }

    @keyframes nx-upd-spin {
        to { transform: rotate(360deg); }
    }

    @keyframes nx-upd-breathe {
        0%, 100% { opacity: 0.42; transform: scale(1); }
        50% { opacity: 0.9; transform: scale(1.08); }
    }

    @keyframes nx-upd-shine {
        from { transform: translateX(-120%); }
        to { transform: translateX(280%); }
    }

    @keyframes nx-upd-pop {
        0% { transform: scale(0.72); opacity: 0.35; }
        70% { transform: scale(1.08); }
        100% { transform: scale(1); opacity: 1; }
    }

    @media (max-width: 767px) {
        .nx-upd-card { width: min(420px, 100%); border-radius: 16px; }
        .nx-upd-orb { width: 64px; height: 64px; }
        .nx-upd-notes { max-height: 5.4em; }
    }

    @media (min-width: 992px) and (max-width: 1279px) {
        .nx-upd-card { width: min(440px, 92vw); }
        .nx-upd-orb { width: 68px; height: 68px; }
    }

    @media (prefers-reduced-motion: reduce) {
        .nx-upd-card,
        .nx-upd-glow,
        .nx-upd-ring,
        .nx-upd-glyph,
        .nx-upd-bar-fill::after {
            animation: none !important;
        }
        .nx-upd-bar-fill { transition: none; }
    }
</style>
""";
}
