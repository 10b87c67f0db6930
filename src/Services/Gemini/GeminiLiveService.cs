/*
 * Bridges a browser-side voice assistant script (the geminiLive JavaScript object) to the .NET
 * app. It loads settings, checks microphone permission, and starts or stops the script session
 * through IJSRuntime. The script reports back through the JSInvokable callbacks, which update the
 * status flags, the chat message list and the audio level. Each of these changes raises
 * OnStateChanged. Tool calls asked for by the model arrive at ExecuteToolCallAsync, which routes
 * them to page navigation, device app launching, web search or the shop service, and returns a
 * JSON string to the script. StartAsync, StopAsync and ToggleAsync share one cancellation source,
 * so a stop or toggle during an awaited step makes a pending start give up.
 */
namespace IxveRo.Services.Gemini;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

public class GeminiLiveService : IAsyncDisposable
{
    /// <summary>
    /// Replaced whenever a non-null runtime is passed to an Attach, Start, Stop, Toggle or send
    /// method, so later script calls go to the latest one. Several calls use it with the
    /// null-forgiving operator, so a runtime must have been attached first.
    /// </summary>
    private IJSRuntime? _jsRuntime;
    /// <summary>
    /// The constructor points this service's Announce callback at SpeakNoticeAsync, so shop events
    /// can make the assistant speak a sentence.
    /// </summary>
    private readonly IxveRo.Services.Shop.ShopCommandService _shop;
    private IxveRo.Services.Device.IDeviceAppLauncher _deviceAppLauncher;
    private Microsoft.AspNetCore.Components.NavigationManager _navigationManager;
    /// <summary>
    /// The raw fingerprint, JSON result and UTC time of the last executed shop tool call.
    /// ExecuteShopToolAsync uses them to answer an identical repeat within two seconds without
    /// running the command again.
    /// </summary>
    private string _lastToolFingerprint;
    private string _lastToolResult;

    public GeminiLiveConfig Config { get; private set; }
    public bool ManuallyDisabled { get; private set; }

    public bool IsActive { get; private set; }
    public bool IsConnected { get; private set; }
    public bool IsListening { get; private set; }
    public bool IsSpeaking { get; private set; }
    public bool IsConnecting => Status == "connecting";
    /// <summary>
    /// Set by StartAsync once a greeting has been built. The public setter lets callers clear it so
    /// that a later start may greet again.
    /// </summary>
    public bool HasGreetedInCurrentSession { get; set; }

    /// <summary>
    /// Values set in this class are "disconnected", "connecting", "error", "disabled" and
    /// "interrupted". OnStatusChanged stores any string the script sends, so other values can
    /// appear here too.
    /// </summary>
    public string Status { get; private set; } = "disconnected";
    public string StatusMessage { get; private set; } = "Hazır";
    public string? ErrorMessage { get; private set; }
    public float AudioLevel { get; private set; }
    /// <summary>
    /// Appended to by sent text, transcripts and tool results. It is emptied only by ClearMessages.
    /// </summary>
    public List<LiveChatMessage> Messages { get; } = new();

    public event Action? OnStateChanged;

    /// <summary>
    /// The callback reference handed to the script, together with the runtime it was created for.
    /// EnsureDotNetRef compares the two to decide whether a new reference is needed.
    /// </summary>
    private DotNetObjectReference<GeminiLiveService>? _dotNetRef;
    private IJSRuntime? _dotNetRefRuntime;
    /// <summary>
    /// The assistant message currently being built from transcript chunks. Null means the next
    /// non-empty chunk starts a new message.
    /// </summary>
    private LiveChatMessage? _currentAssistantMessage;
    /// <summary>
    /// Each start attempt gets a fresh source. Stop, Toggle or a new Start cancels it, and the
    /// pending start checks the token after every await.
    /// </summary>
    private System.Threading.CancellationTokenSource? _connectionCts;
    /// <summary>
    /// Static, so it is shared by all instances in the process. Auto-start therefore happens at
    /// most once per process run, even if the service is created again.
    /// </summary>
    private static bool _hasEverAutoStartedInSession;

    private readonly IxveRo.Services.Activation.IDeviceAddonService? _deviceAddonService;
    /// <summary>
    /// Maps a tool call id to the JSON already returned for it. Remember empties the whole map once
    /// it holds more than 40 entries, so it never exceeds 41.
    /// </summary>
    private readonly Dictionary<string, string> _toolResults = new();
    /// <summary>
    /// Starts at MinValue so the first two-second comparison in ExecuteShopToolAsync can never
    /// match.
    /// </summary>
    private DateTime _lastToolAt = DateTime.MinValue;

    /// <summary>
    /// The navigation manager is stored even when null. GoAsync and NavigateToPageAsync both check
    /// it before use, and NavigateToPageAsync falls back to a script function when it is missing.
    /// </summary>
    public GeminiLiveService(IJSRuntime jsRuntime, IxveRo.Services.Shop.ShopCommandService shop, IxveRo.Services.Device.IDeviceAppLauncher? deviceAppLauncher = null, Microsoft.AspNetCore.Components.NavigationManager? navigationManager = null, IxveRo.Services.Activation.IDeviceAddonService? deviceAddonService = null)
    {
        _jsRuntime = jsRuntime;
        _shop = shop;
        _shop.Announce = SpeakNoticeAsync;
        _deviceAppLauncher = deviceAppLauncher ?? new IxveRo.Services.Device.DeviceAppLauncher();
        _navigationManager = navigationManager!;
        _deviceAddonService = deviceAddonService;
        // Loaded here so TryAutoStartAsync can read AutoStart before any start. StartAsync loads
        // it again on each attempt.
        Config = GeminiLiveConfig.Load();
        if (_deviceAddonService != null)
        {
            _deviceAddonService.OnAddonsChanged += () =>
            {
                // When the addon is switched off during an active session, the session is stopped
                // on a thread-pool thread. The status is set to "disabled" only after StopAsync
                // has set "disconnected", so "disabled" is the value that remains. Any failure in
                // this background work is swallowed.
                if (!_deviceAddonService.IsMelvotroAiEnabled && IsActive)
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await StopAsync(_jsRuntime);
                            Status = "disabled";
                            StatusMessage = "Eklenti devre dışı bırakıldı";
                            NotifyStateChanged();
                        }
                        catch { }
                    });
                }
                else
                {
                    NotifyStateChanged();
                }
            };
        }
    }

    /// <summary>
    /// The three Attach methods ignore null, so passing nothing keeps the previously stored
    /// dependency.
    /// </summary>
    public void AttachJSRuntime(IJSRuntime jsRuntime)
    {
        if (jsRuntime != null)
        {
            _jsRuntime = jsRuntime;
        }
    }

    public void AttachNavigationManager(Microsoft.AspNetCore.Components.NavigationManager navigationManager)
    {
        if (navigationManager is not null)
        {
            _navigationManager = navigationManager;
        }
    }

    public void AttachDeviceAppLauncher(IxveRo.Services.Device.IDeviceAppLauncher deviceAppLauncher)
    {
        if (deviceAppLauncher != null)
        {
            _deviceAppLauncher = deviceAppLauncher;
        }
    }

    /// <summary>
    /// Returns true when the script reports a started session, or when a session is already active
    /// or connecting. Returns false when the service is manually disabled, the addon is off, the
    /// API key is blank, the microphone is refused, the attempt is cancelled, or the script returns
    /// false. Exceptions are turned into an "error" status and a false result.
    /// </summary>
    public async Task<bool> StartAsync(IJSRuntime? jsRuntime = null, bool allowGreeting = true)
    {
        try
        {
            if (ManuallyDisabled) return false;

            if (_deviceAddonService != null && !_deviceAddonService.IsMelvotroAiEnabled)
            {
                ErrorMessage = "Melvotro AI eklentisi bu cihaz için kapalıdır. Yönetim panelinden aktifleştirebilirsiniz.";
                Status = "disabled";
                StatusMessage = "Eklenti devre dışı";
                NotifyStateChanged();
                return false;
            }

            // Repeated calls while a session is active or connecting do not open a second
            // connection.
            if (IsActive || Status == "connecting") return true;

            // Cancelling the previous source makes an older StartAsync that is still awaiting see
            // its token cancelled and return false.
            _connectionCts?.Cancel();
            _connectionCts?.Dispose();
            _connectionCts = new System.Threading.CancellationTokenSource();
            var token = _connectionCts.Token;

            if (jsRuntime is not null) _jsRuntime = jsRuntime;

            ErrorMessage = null;
            // Reloading picks up any settings saved since the last start, including through
            // SaveConfig.
            Config = GeminiLiveConfig.Load();

            if (string.IsNullOrWhiteSpace(Config.ApiKey))
            {
                ErrorMessage = "Gemini API anahtarı ayarlanmamış. Lütfen Ayarlar sayfasından anahtarınızı kaydedin.";
                Status = "disconnected";
                StatusMessage = "API anahtarı eksik";
                NotifyStateChanged();
                return false;
            }

            // These checks follow each await, because StopAsync or ToggleAsync may have run in the
            // meantime.
            if (token.IsCancellationRequested || ManuallyDisabled) return false;

            // İzin kontrolü
            var micAllowed = await CheckMicrophonePermissionAsync();
            if (token.IsCancellationRequested || ManuallyDisabled) return false;
            if (!micAllowed)
            {
                Status = "error";
                // CheckMicrophonePermissionAsync sets ErrorMessage when it refuses, so its
                // platform-specific text is shown here when available.
                StatusMessage = ErrorMessage ?? "Mikrofon izni verilmedi.";
                NotifyStateChanged();
                return false;
            }

            // The script gets a callback reference that is valid for the current runtime.
            EnsureDotNetRef();

            // Aynı oturumda sadece bir kez karşılama
            string? voiceGreeting = null;
            if (allowGreeting && Config.VoiceGreeting && !HasGreetedInCurrentSession)
            {
                string? firstName = null;
                var userName = GeminiLiveConfig.ResolveCurrentUserName();
                if (!string.IsNullOrWhiteSpace(userName))
                {
                    // Example: "  ayşe  nur " is trimmed and split with empty entries removed,
                    // giving "ayşe", which becomes "Ayşe". Only the first word is used.
                    firstName = userName.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
                    firstName = char.ToUpper(firstName[0]) + (firstName.Length > 1 ? firstName.Substring(1) : "");
                }
                voiceGreeting = GeminiLiveConfig.BuildVoiceGreeting(Config.SpeechLanguage, firstName);
                // The flag is set even if BuildVoiceGreeting returns null, so no later start in
                // this session greets.
                HasGreetedInCurrentSession = true;
            }

            // Sistem talimatı
            var systemInstruction = GeminiLiveConfig.ComposeRuntimeSystemInstruction(
                Config.SystemInstruction, Config.SpeechLanguage);

            // Passed to geminiLive.start as its configuration object. The API key is trimmed here,
            // while the stored value keeps whatever the user saved.
            var config = new
            {
                apiKey = Config.ApiKey.Trim(),
                model = Config.Model,
                voice = Config.Voice,
                systemInstruction,
                voiceGreeting,
                endpoint = Config.Endpoint
            };

            if (token.IsCancellationRequested || ManuallyDisabled) return false;

            // IsActive and the "connecting" status are set before the script call. While the call
            // is running, ToggleAsync and TryAutoStartAsync therefore treat the session as already
            // starting.
            Status = "connecting";
            StatusMessage = "Bağlantı başlatılıyor...";
            IsActive = true;
            NotifyStateChanged();

            var result = await _jsRuntime!.InvokeAsync<bool>(
                "geminiLive.start", _dotNetRef, config);

            // If a stop or toggle happened during the script call, the just-started script session
            // is stopped too, so it does not keep running unnoticed.
            if (token.IsCancellationRequested || ManuallyDisabled)
            {
                await StopAsync(_jsRuntime);
                return false;
            }

            if (!result)
            {
                IsActive = false;
                // The status is overwritten only if it is still "connecting". A status or error
                // the script reported through callbacks during the await is kept.
                if (Status == "connecting")
                {
                    Status = "error";
                    StatusMessage = ErrorMessage ?? "Asistan başlatılamadı.";
                }
                NotifyStateChanged();
            }

            return result;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Asistan başlatılırken hata: " + ex.Message;
            Status = "error";
            StatusMessage = ErrorMessage;
            IsActive = false;
            NotifyStateChanged();
            return false;
        }
    }

    /// <summary>
    /// On Android and on other non-Windows platforms, the permission is requested when it is not
    /// granted, and refusal sets ErrorMessage and returns false. On Windows the native result is
    /// ignored and the method always returns true. An exception on any platform also returns true.
    /// </summary>
    private async Task<bool> CheckMicrophonePermissionAsync()
    {
        try
        {
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                var status = await Permissions.CheckStatusAsync<Permissions.Microphone>();
                if (status != PermissionStatus.Granted)
                {
                    status = await Permissions.RequestAsync<Permissions.Microphone>();
                    if (status != PermissionStatus.Granted)
                    {
                        ErrorMessage = "Mikrofon izni verilmedi. Android ayarlarından uygulamaya mikrofon erişim izni vermeniz gerekmektedir.";
                        return false;
                    }
                }
                return true;
            }
            else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            {
                try
                {
                    var status = await Permissions.CheckStatusAsync<Permissions.Microphone>();
                    if (status != PermissionStatus.Granted)
                    {
                        await Permissions.RequestAsync<Permissions.Microphone>();
                    }
                }
                catch (Exception)
                {
                    // Ignore any native permission errors on Windows desktop as the WebView handles browser mic permissions.
                }
                return true;
            }
            else
            {
                var status = await Permissions.CheckStatusAsync<Permissions.Microphone>();
                if (status != PermissionStatus.Granted)
                {
                    status = await Permissions.RequestAsync<Permissions.Microphone>();
                    if (status != PermissionStatus.Granted)
                    {
                        ErrorMessage = "Mikrofon izni verilmedi.";
                        return false;
                    }
                }
                return true;
            }
        }
        catch (Exception)
        {
            // If native permission check fails entirely, let the browser fallback handle it
            return true;
        }
    }

    /// <summary>
    /// The flags are reset before the script call, so the UI shows a stopped session even when the
    /// script call fails. The finally block always raises OnStateChanged. ManuallyDisabled is left
    /// unchanged.
    /// </summary>
    public async Task StopAsync(IJSRuntime? jsRuntime = null)
    {
        try
        {
            _connectionCts?.Cancel();
            _connectionCts?.Dispose();
            _connectionCts = null;

            if (jsRuntime is not null) _jsRuntime = jsRuntime;

            IsActive = false;
            IsConnected = false;
            IsListening = false;
            IsSpeaking = false;
            AudioLevel = 0f;
            Status = "disconnected";
            StatusMessage = "Asistan durduruldu.";

            if (_jsRuntime is not null)
            {
                await _jsRuntime.InvokeVoidAsync("geminiLive.stop");
            }
        }
        catch (Exception) { }
        finally
        {
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// While connecting, it returns IsActive, which StartAsync set to true, and changes nothing. If
    /// a session looks alive, it marks the service as manually disabled and stops. Otherwise it
    /// clears that mark and starts again without a greeting.
    /// </summary>
    public async Task<bool> ToggleAsync(IJSRuntime? jsRuntime = null)
    {
        if (jsRuntime != null) _jsRuntime = jsRuntime;

        if (IsConnecting)
        {
            return IsActive;
        }

        // Status strings are checked as well, because the script can report "connected",
        // "listening" or "speaking" while IsActive is false.
        if (IsActive || IsConnected || Status == "connected" || Status == "listening" || Status == "speaking")
        {
            ManuallyDisabled = true;
            _connectionCts?.Cancel();
            _connectionCts?.Dispose();
            _connectionCts = null;

            await StopAsync(_jsRuntime);

            try {
                // The manual-disable state is also passed to the script, and failures there are
                // ignored.
                if (_jsRuntime != null) await _jsRuntime.InvokeVoidAsync("geminiLive.setManuallyDisabled", true);
            } catch { }

            NotifyStateChanged();
            return false;
        }

        ManuallyDisabled = false;
        try {
            if (_jsRuntime != null) await _jsRuntime.InvokeVoidAsync("geminiLive.setManuallyDisabled", false);
        } catch { }

        return await StartAsync(_jsRuntime, allowGreeting: false);
    }

    /// <summary>
    /// Returns false without starting when the addon is off, auto-start has already run in this
    /// process, the service is manually disabled, AutoStart is off, or a session is active or
    /// connecting.
    /// </summary>
    public async Task<bool> TryAutoStartAsync(IJSRuntime? jsRuntime = null)
    {
        if (_deviceAddonService != null && !_deviceAddonService.IsMelvotroAiEnabled)
        {
            return false;
        }

        if (_hasEverAutoStartedInSession || ManuallyDisabled || !Config.AutoStart || IsActive || IsConnecting)
        {
            return false;
        }

        // Auto-start sadece app açılışında 1 kere
        _hasEverAutoStartedInSession = true;
        return await StartAsync(jsRuntime, allowGreeting: true);
    }

    /// <summary>
    /// Blank text is ignored. The user message is added locally before the script call, so it stays
    /// in the list even if sending fails, and the failure only sets ErrorMessage.
    /// </summary>
    public async Task SendTextMessageAsync(string text, IJSRuntime? jsRuntime = null)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        if (jsRuntime is not null) _jsRuntime = jsRuntime;

        // Kullanıcı mesajını listeye ekle
        Messages.Add(new LiveChatMessage
        {
            IsUser = true,
            Text = text.Trim(),
            Timestamp = DateTime.Now
        });
        // Ending the current assistant message makes the reply to this text start a new message
        // instead of extending the old one.
        _currentAssistantMessage = null;
        NotifyStateChanged();

        try
        {
            await _jsRuntime!.InvokeVoidAsync("geminiLive.sendTextMessage", text.Trim());
        }
        catch (Exception ex)
        {
            ErrorMessage = "Mesaj gönderilemedi: " + ex.Message;
            NotifyStateChanged();
        }
    }

    public void ClearMessages()
    {
        Messages.Clear();
        _currentAssistantMessage = null;
        NotifyStateChanged();
    }

    /// <summary>
    /// The first four settings are always overwritten. The optional ones change only when a value
    /// is given, and the speech language is normalized first. The running session keeps its old
    /// settings until ApplySavedConfigToLiveSessionAsync or the next StartAsync.
    /// </summary>
    public void SaveConfig(string apiKey, string model, string voice, string systemInstruction,
        bool? autoStart = null, bool? voiceGreeting = null, string? userName = null, string? speechLanguage = null)
    {
        Config.ApiKey = apiKey;
        Config.Model = model;
        Config.Voice = voice;
        Config.SystemInstruction = systemInstruction;
        if (autoStart.HasValue) Config.AutoStart = autoStart.Value;
        if (voiceGreeting.HasValue) Config.VoiceGreeting = voiceGreeting.Value;
        if (userName != null) Config.UserName = userName.Trim();
        if (speechLanguage != null) Config.SpeechLanguage = GeminiLiveConfig.NormalizeSpeechLanguage(speechLanguage);
        Config.Save();
        NotifyStateChanged();
    }

    /// <summary>
    /// Does nothing when the service is manually disabled or no session is active or connecting.
    /// Otherwise it performs a full stop and a new start, with the greeting suppressed.
    /// </summary>
    public async Task ApplySavedConfigToLiveSessionAsync(IJSRuntime? jsRuntime = null)
    {
        if (jsRuntime is not null) _jsRuntime = jsRuntime;

        if (ManuallyDisabled) return;
        if (!IsActive && Status != "connecting") return;

        // WebSocket/mikrofon durumunu tam temizle.
        await StopAsync(_jsRuntime);
        await StartAsync(_jsRuntime, allowGreeting: false);
    }

    // ===== JS'ten çağrılan callback metotları =====

    [JSInvokable]
    public void OnStatusChanged(string status, string message)
    {
        Status = status;
        StatusMessage = message;

        switch (status)
        {
            case "connecting":
                IsConnected = false;
                IsListening = false;
                IsSpeaking = false;
                break;
            case "connected":
                IsConnected = true;
                break;
            case "listening":
                IsConnected = true;
                IsListening = true;
                IsSpeaking = false;
                break;
            case "speaking":
                IsConnected = true;
                IsSpeaking = true;
                break;
            case "disconnected":
                // Bu, JS tarafından asenkron gelen bir event olduğu için
                // kullanıcı Stop/Toggle yaptığında UI titreşimi/sıçramasını önlemek
                // adına state'i minimal tutarak kapat.
                IsActive = false;
                IsConnected = false;
                IsListening = false;
                IsSpeaking = false;
                AudioLevel = 0f;
                break;
        }

        NotifyStateChanged();
    }

    [JSInvokable]
    public void OnError(string errorMessage)
    {
        ErrorMessage = errorMessage;
        Status = "error";
        StatusMessage = errorMessage;
        NotifyStateChanged();
    }

    /// <summary>
    /// Non-empty text extends the streaming message or starts a new one. When isFinal is true, the
    /// message is closed even if the text is empty. Example: ("Mer", false) followed by ("haba",
    /// true) gives one closed message, "Merhaba".
    /// </summary>
    [JSInvokable]
    public void OnTranscript(string text, bool isFinal)
    {
        if (!string.IsNullOrEmpty(text))
        {
            if (_currentAssistantMessage == null || !_currentAssistantMessage.IsStreaming)
            {
                _currentAssistantMessage = new LiveChatMessage
                {
                    IsUser = false,
                    Text = text,
                    Timestamp = DateTime.Now,
                    IsStreaming = true
                };
                Messages.Add(_currentAssistantMessage);
            }
            else
            {
                _currentAssistantMessage.Text += text;
            }
        }

        if (isFinal && _currentAssistantMessage != null)
        {
            _currentAssistantMessage.IsStreaming = false;
            _currentAssistantMessage = null;
        }

        NotifyStateChanged();
    }

    [JSInvokable]
    public void OnInterrupted()
    {
        if (_currentAssistantMessage != null && _currentAssistantMessage.IsStreaming)
        {
            _currentAssistantMessage.Text += " ⚡ [Söz kesildi]";
            _currentAssistantMessage.IsStreaming = false;
            _currentAssistantMessage = null;
        }

        IsSpeaking = false;
        IsListening = true;
        Status = "interrupted";
        StatusMessage = "Söz kesildi, sizi dinliyor...";
        NotifyStateChanged();
    }

    [JSInvokable]
    public void OnAudioLevel(float level)
    {
        AudioLevel = level;
        NotifyStateChanged();
    }

    [JSInvokable]
    public async Task<string> ExecuteToolCallAsync(string callId, string functionName, string argsJson)
    {
        try
        {
            var currentUserName = GeminiLiveConfig.ResolveCurrentUserName();
            // This fallback name is passed to the app launcher when no current user name can be
            // resolved.
            if (string.IsNullOrWhiteSpace(currentUserName)) currentUserName = "Kullanıcı";

            if (!string.IsNullOrWhiteSpace(callId) && _toolResults.TryGetValue(callId, out var cached))
            {
                return cached;
            }

            // Blank arguments are parsed as an empty object, so the argument lookups that follow
            // find nothing instead of throwing.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson);
            var root = doc.RootElement;

            switch (functionName)
            {
                case "navigate_app_page":
                {
                    var page = root.TryGetProperty("page", out var p) ? (p.GetString() ?? "") : "";
                    var navRes = await NavigateToPageAsync(page);
                    Messages.Add(new LiveChatMessage { IsUser = false, Text = "⚡ [Ekran]: " + navRes.Message, Timestamp = DateTime.Now });
                    NotifyStateChanged();
                    return JsonSerializer.Serialize(new { success = navRes.Success, page = page, message = navRes.Message });
                }
                case "launch_device_app":
                {
                    var appName = root.TryGetProperty("app_name", out var p) ? (p.GetString() ?? "") : "";
                    // A default launcher is created if none has been attached.
                    if (_deviceAppLauncher == null) _deviceAppLauncher = new IxveRo.Services.Device.DeviceAppLauncher();
                    var result = await _deviceAppLauncher.LaunchAppAsync(appName, currentUserName);
                    Messages.Add(new LiveChatMessage { IsUser = false, Text = "📱 [Uygulama]: " + result.Message, Timestamp = DateTime.Now });
                    NotifyStateChanged();
                    return JsonSerializer.Serialize(new { success = result.Success, installed = result.Installed, app_name = appName, message = result.Message });
                }
                case "open_web_search":
                {
                    var target = root.TryGetProperty("target", out var p1) ? (p1.GetString() ?? "google_search") : "google_search";
                    var query = root.TryGetProperty("query", out var p2) ? (p2.GetString() ?? "") : "";
                    if (_deviceAppLauncher == null) _deviceAppLauncher = new IxveRo.Services.Device.DeviceAppLauncher();
                    var result = await _deviceAppLauncher.OpenWebOrSearchAsync(target, query);
                    Messages.Add(new LiveChatMessage { IsUser = false, Text = "🌐 [Web]: " + result.Message, Timestamp = DateTime.Now });
                    NotifyStateChanged();
                    return Remember(callId, JsonSerializer.Serialize(new { success = result.Success, target, query, message = result.Message }));
                }

                // All of these names go to ExecuteShopToolAsync, which applies the repeat check
                // and records the reply.
                case "open_count":
                case "count_item":
                case "set_count_quantity":
                case "show_count":
                case "remove_last_count_item":
                case "request_save_count":
                case "cancel_count":
                case "open_stock":
                case "prepare_stock":
                case "confirm_pending":
                case "cancel_pending":
                case "resolve_duplicate":
                case "open_camera":
                case "close_camera":
                case "read_next_barcode":
                case "find_product":
                    return await ExecuteShopToolAsync(callId, functionName, argsJson, root);

                default:
                    // An unknown function name gets a success=false JSON naming the function, and
                    // nothing is executed.
                    return JsonSerializer.Serialize(new { success = false, message = "'" + functionName + "' işlemi tanımlı değil veya yetkisizdir." });
            }
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { success = false, message = "İşlem gerçekleştirilirken hata: " + ex.Message });
        }
    }

    /// <summary>Ürün sayım/stok komutları.</summary>
    private async Task<string> ExecuteShopToolAsync(string callId, string functionName, string argsJson, JsonElement root)
    {
        var fingerprint = functionName + "|" + argsJson;
        if (functionName is not ("show_count" or "find_product")
            && fingerprint == _lastToolFingerprint
            && DateTime.UtcNow - _lastToolAt < TimeSpan.FromSeconds(2)
            && _lastToolResult is not null)
        {
            return _lastToolResult;
        }

        IxveRo.Services.Shop.ShopReply reply = functionName switch
        {
            "open_count" => await _shop.OpenCountAsync(),
            "count_item" => await _shop.CountItemAsync(ReadString(root, "product_name"), ReadString(root, "barcode"),
                ReadDecimal(root, "quantity"), ReadString(root, "unit"), ReadString(root, "mode")),
            "set_count_quantity" => await SetCountFromToolAsync(root),
            "remove_last_count_item" => await _shop.RemoveLastAsync(),
            "show_count" => await _shop.ShowCountAsync(),
            "request_save_count" => await _shop.RequestSaveCountAsync(),
            "cancel_count" => await _shop.CancelCountAsync(),
            "open_stock" => await OpenStockFromToolAsync(root),
            "prepare_stock" => await PrepareStockFromToolAsync(root),
            "confirm_pending" => await _shop.ConfirmPendingAsync(),
            "cancel_pending" => await _shop.CancelPendingAsync(),
            "resolve_duplicate" => await _shop.ResolveDuplicateAsync(ReadString(root, "mode")),
            "open_camera" => await _shop.OpenCameraAsync(),
            "close_camera" => await _shop.CloseCameraAsync(),
            "read_next_barcode" => await _shop.ReadNextBarcodeAsync(),
            "find_product" => await _shop.FindProductAsync(ReadString(root, "product_name"), ReadString(root, "barcode")),
            _ => IxveRo.Services.Shop.ShopReply.Fail("Bu işlem tanımlı değil.")
        };

        // Only successful open_count and open_stock replies also move the app to their page.
        if (functionName == "open_count" && reply.Success)
            await GoAsync("/inventory");
        if (functionName == "open_stock" && reply.Success)
            await GoAsync("/stock-movement");

        // Returned to the script, which uses the needs_confirmation and needs_choice flags to know
        // that a follow-up is expected.
        var json = JsonSerializer.Serialize(new
        {
            success = reply.Success,
            needs_confirmation = reply.NeedsConfirmation,
            needs_choice = reply.NeedsChoice,
            message = reply.Message
        });

        // The reply text is also shown in the chat, including for failures.
        Messages.Add(new LiveChatMessage { IsUser = false, Text = reply.Message, Timestamp = DateTime.Now });
        NotifyStateChanged();

        // Recorded after every executed call, failures included, so an identical failed call
        // within two seconds returns the same failure.
        _lastToolFingerprint = fingerprint;
        _lastToolAt = DateTime.UtcNow;
        _lastToolResult = json;

        return Remember(callId, json);
    }

    /// <summary>
    /// Without a readable direction the shop is not called, and the reply asks whether to open
    /// stock in or stock out.
    /// </summary>
    private async Task<IxveRo.Services.Shop.ShopReply> OpenStockFromToolAsync(JsonElement root)
    {
        var inbound = ReadInbound(root);
        if (inbound is null)
            return IxveRo.Services.Shop.ShopReply.Fail("Stok girişi mi yoksa çıkışı mı açayım?");
        return await _shop.OpenStockAsync(inbound.Value);
    }

    private async Task<IxveRo.Services.Shop.ShopReply> PrepareStockFromToolAsync(JsonElement root)
    {
        // A missing or unreadable quantity fails before the shop is called. SetCountFromToolAsync
        // applies the same rule.
        var qty = ReadDecimal(root, "quantity");
        if (qty is null) return IxveRo.Services.Shop.ShopReply.Fail("Miktar söyleyin.");
        return await _shop.PrepareStockAsync(qty.Value, ReadString(root, "unit"));
    }

    private async Task<IxveRo.Services.Shop.ShopReply> SetCountFromToolAsync(JsonElement root)
    {
        var qty = ReadDecimal(root, "quantity");
        if (qty is null) return IxveRo.Services.Shop.ShopReply.Fail("Miktar söyleyin.");
        return await _shop.SetCountQuantityAsync(qty.Value, ReadString(root, "product_name"));
    }

    /// <summary>
    /// Navigation runs on the main thread. It does nothing if no navigation manager is attached,
    /// and errors are swallowed.
    /// </summary>
    private async Task GoAsync(string route)
    {
        try
        {
            await MainThread.InvokeOnMainThreadAsync(() => _navigationManager?.NavigateTo(route));
        }
        catch { }
    }

    /// <summary>Okunan barkod gibi olaylarda assistant'ı susturup doğrudan cümle söyletir.</summary>
    private async Task SpeakNoticeAsync(string message)
    {
        // Does nothing unless the script reports a connected session. Double quotes are removed so
        // the message cannot close the quoted sentence in the instruction. The instruction is sent
        // as a user text but is not added to Messages.
        if (!IsConnected || string.IsNullOrWhiteSpace(message)) return;
        try
        {
            var safe = message.Replace("\"", string.Empty);
            await _jsRuntime!.InvokeVoidAsync("geminiLive.sendTextMessage",
                "Sistem bildirimi. Başka işlem yapma, ürün veya barkod uydurma. " +
                "Yalnızca şu cümleyi sesli söyle: \"" + safe + "\"");
        }
        catch { }
    }

    /// <summary>
    /// A blank callId is not stored, and the JSON is still returned.
    /// </summary>
    private string Remember(string callId, string json)
    {
        if (!string.IsNullOrWhiteSpace(callId))
        {
            if (_toolResults.Count > 40) _toolResults.Clear();
            _toolResults[callId] = json;
        }
        return json;
    }

    // ---- Tool argüman okuyucuları ----

    private static string? ReadString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind == JsonValueKind.Null) return null;
        var value = el.GetString();
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Accepts a JSON number that fits a decimal, or a string that ShopVoiceLogic.TryParseQuantity
    /// can read. Any other kind of value gives null.
    /// </summary>
    private static decimal? ReadDecimal(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind == JsonValueKind.Null) return null;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetDecimal(out var d)) return d;
        if (el.ValueKind == JsonValueKind.String &&
            IxveRo.Services.Shop.ShopVoiceLogic.TryParseQuantity(el.GetString(), out var p)) return p;
        return null;
    }

    /// <summary>
    /// Lowercases the text and folds the Turkish letters to plain ASCII before matching. Example:
    /// "ÇIKIŞ" becomes "çikiş" and then "cikis", giving false. Any unrecognized word gives null.
    /// </summary>
    private static bool? ReadInbound(JsonElement root)
    {
        var dir = ReadString(root, "direction");
        if (dir is null) return null;
        var k = dir.ToLowerInvariant().Replace("ğ", "g").Replace("ı", "i").Replace("ş", "s")
            .Replace("ö", "o").Replace("ü", "u").Replace("ç", "c");
        if (k is "in" or "giris" or "+" or "arti") return true;
        if (k is "out" or "cikis" or "-" or "eksi") return false;
        return null;
    }

    /// <summary>
    /// Maps English and Turkish page aliases to routes. An unknown alias returns false without
    /// navigating. When no navigation manager is attached, the script function melvotroNavigateTo
    /// is called without being awaited. If neither the manager nor the script is available, no
    /// navigation happens but success is still reported.
    /// </summary>
    private async Task<(bool Success, string Message)> NavigateToPageAsync(string page)
    {
        string targetRoute;
        // A null page becomes an empty string and falls to the default case.
        var cleanPage = page?.ToLowerInvariant().Trim() ?? "";
        string displayName;

        switch (cleanPage)
        {
            case "sales":
            case "pos":
            case "kasa": targetRoute = "/sales"; displayName = "Satış ekranı"; break;
            case "items":
            case "products":
            case "urunler": targetRoute = "/products"; displayName = "Ürünler ekranı"; break;
            case "cariler":
            case "customers":
            case "musteriler": targetRoute = "/customers"; displayName = "Müşteriler ekranı"; break;
            case "raporlar":
            case "reports": targetRoute = "/reports"; displayName = "Raporlar ekranı"; break;
            case "settings":
            case "ayarlar": targetRoute = "/settings"; displayName = "Ayarlar ekranı"; break;
            case "sayim":
            case "inventory": targetRoute = "/inventory"; displayName = "Sayım ekranı"; break;
            case "stock_in":
            case "stok_giris":
                // The stock direction is chosen in the shop service before the page opens. The
                // shop reply is not checked here.
                await _shop.OpenStockAsync(true);
                targetRoute = "/stock-movement"; displayName = "Stok hareketi"; break;
            case "stock_out":
            case "stok_cikis":
                await _shop.OpenStockAsync(false);
                targetRoute = "/stock-movement"; displayName = "Stok hareketi"; break;
            case "definitions":
            case "tanimlamalar": targetRoute = "/definitions"; displayName = "Tanımlamalar ekranı"; break;
            case "product_groups":
            case "product-groups":
            case "urun_gruplari":
            case "urun-gruplari": targetRoute = "/product-groups"; displayName = "Ürün Grupları ekranı"; break;
            case "melvotro_ai":
            case "melvotro-ai":
            case "asistan":
            case "ai": targetRoute = "/melvotro-ai"; displayName = "Melvotro AI ekranı"; break;
            case "sales_history":
            case "sales-history":
            case "gecmis": targetRoute = "/sales-history"; displayName = "Satış Geçmişi ekranı"; break;
            case "banks":
            case "bankalar": targetRoute = "/banks"; displayName = "Bankalar ekranı"; break;
            case "etiketler":
            case "labels":
            case "etiket": targetRoute = "/labels"; displayName = "Etiket Basım ekranı"; break;
            case "home":
            case "anaekran":
            // The home aliases lead to the same route as the sales aliases.
            case "ana_ekran": targetRoute = "/sales"; displayName = "Ana ekran (Satış)"; break;
            default:
                return (false, "'" + page + "' ekranı bulunamadı.");
        }

        string? exactMessage = null;
        // The count page also opens a count in the shop service, and that reply's message is
        // returned whether or not it succeeded.
        if (targetRoute == "/inventory")
        {
            var reply = await _shop.OpenCountAsync();
            exactMessage = reply.Message;
        }
        else if (cleanPage is "stock_in" or "stok_giris")
        {
            exactMessage = "Stok hareketi ekranını açtım. Stok girişi seçildi.";
        }
        else if (cleanPage is "stock_out" or "stok_cikis")
        {
            exactMessage = "Stok hareketi ekranını açtım. Stok çıkışı seçildi.";
        }

        try
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (_navigationManager != null)
                {
                    _navigationManager.NavigateTo(targetRoute);
                }
                else if (_jsRuntime is not null)
                {
                    _ = _jsRuntime.InvokeVoidAsync("melvotroNavigateTo", targetRoute);
                }
            });
            return (true, exactMessage ?? (displayName + " başarıyla açıldı."));
        }
        catch (Exception ex)
        {
            return (false, displayName + " açılırken hata oluştu: " + ex.Message);
        }
    }

    // ===== Mikrofon Test Fonksiyonaliteleri =====

    public event Action<float>? OnMicTestLevelUpdated;
    public event Action<bool, string>? OnMicTestCompleted;
    public bool IsMicTesting { get; private set; }

    /// <summary>
    /// Only checks and never requests. Android maps Granted to Ready, Denied to PermissionNeeded
    /// and any other status to Error. Windows always reports Ready. Other platforms report Ready
    /// only when the permission is granted. Any exception gives Error.
    /// </summary>
    public async Task<MicPermissionState> CheckMicrophonePermissionStateAsync()
    {
        try
        {
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                var status = await Permissions.CheckStatusAsync<Permissions.Microphone>();
                if (status == PermissionStatus.Granted) return MicPermissionState.Ready;
                if (status == PermissionStatus.Denied) return MicPermissionState.PermissionNeeded;
                return MicPermissionState.Error;
            }
            else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            {
                return MicPermissionState.Ready;
            }
            else
            {
                var status = await Permissions.CheckStatusAsync<Permissions.Microphone>();
                return status == PermissionStatus.Granted ? MicPermissionState.Ready : MicPermissionState.PermissionNeeded;
            }
        }
        catch
        {
            return MicPermissionState.Error;
        }
    }

    /// <summary>
    /// On Android a refused request opens the app settings screen and returns false. Other
    /// platforms request directly. An exception on any platform also opens the settings screen and
    /// returns false.
    /// </summary>
    public async Task<bool> RequestMicrophonePermissionAsync()
    {
        try
        {
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                var status = await Permissions.CheckStatusAsync<Permissions.Microphone>();
                if (status == PermissionStatus.Granted) return true;
                var newStatus = await Permissions.RequestAsync<Permissions.Microphone>();
                if (newStatus == PermissionStatus.Granted) return true;

                // Deny sonrası açık "uygulama ayarları" ekranı (Android 11+ / OneUI'de
                // sistem dialog'u çoğu zaman gösterilmez; kullanıcı ayarlardan verir).
                try { AppInfo.Current.ShowSettingsUI(); } catch { }
                return false;
            }
            else
            {
                var status = await Permissions.RequestAsync<Permissions.Microphone>();
                return status == PermissionStatus.Granted;
            }
        }
        catch
        {
            try { AppInfo.Current.ShowSettingsUI(); } catch { }
            return false;
        }
    }

    /// <summary>
    /// A second call during a test returns true without starting another. IsMicTesting is cleared
    /// only by OnMicTestComplete or by an exception here. The result is whatever the script
    /// returns.
    /// </summary>
    public async Task<bool> StartMicrophoneTestAsync(IJSRuntime? jsRuntime = null)
    {
        if (jsRuntime is not null) _jsRuntime = jsRuntime;
        if (IsMicTesting) return true;

        try
        {
            IsMicTesting = true;
            EnsureDotNetRef();
            return await _jsRuntime!.InvokeAsync<bool>("geminiLive.testMicrophone", _dotNetRef);
        }
        catch (Exception ex)
        {
            IsMicTesting = false;
            OnMicTestCompleted?.Invoke(false, "Mikrofon testi başlatılamadı: " + ex.Message);
            return false;
        }
    }

    [JSInvokable]
    public void OnMicTestLevel(float level)
    {
        // Levels are passed straight to OnMicTestLevelUpdated and do not raise OnStateChanged.
        OnMicTestLevelUpdated?.Invoke(level);
    }

    [JSInvokable]
    public void OnMicTestComplete(bool success, string message)
    {
        IsMicTesting = false;
        OnMicTestCompleted?.Invoke(success, message);
    }

    /// <summary>
    /// A reference is tracked by the one JSRuntime it was first sent through, so a new circuit (a reloaded page) gets
    /// a new one.
    /// </summary>
    private void EnsureDotNetRef()
    {
        // Called before each session start and microphone test, so the script always receives a
        // reference created for the runtime it is called through.
        if (_dotNetRef is not null && ReferenceEquals(_dotNetRefRuntime, _jsRuntime)) return;
        _dotNetRef?.Dispose();
        _dotNetRef = DotNetObjectReference.Create(this);
        _dotNetRefRuntime = _jsRuntime;
    }

    private void NotifyStateChanged()
    {
        // Raised on whatever thread made the change, which is a thread-pool thread when the addon
        // handler stops the session.
        OnStateChanged?.Invoke();
    }

    public async ValueTask DisposeAsync()
    {
        // Stops using the last attached runtime, then releases the callback reference so the
        // script can no longer call back.
        try { await StopAsync(null); } catch { }
        _dotNetRef?.Dispose();
        _dotNetRef = null;
    }
}
