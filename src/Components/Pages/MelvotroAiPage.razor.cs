/*
 * Runs the live voice assistant page. Buttons start or stop the GeminiLiveService session, run a
 * microphone test and clear the transcript, and a text box sends typed messages while the session
 * is connected. The page keeps no session state of its own: status, errors, messages and flags are
 * read from the service on every render, and the service's state, mic-level and mic-done events
 * trigger re-renders. Settings are copied from Live.Config into local fields at start, edited
 * locally, and written back only by Save, which also applies them to a running session. Event
 * handlers are added in OnInitialized and removed in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using IxveRo.Components.Shared;
using IxveRo.Services.Activation;
using IxveRo.Services.Gemini;

namespace IxveRo.Components.Pages;

/// <summary>
/// Melvotro AI (Canlı Ses): starts and stops the live session, shows the transcript, sends typed messages while
/// connected, tests the microphone and saves the assistant settings through GeminiLiveService.SaveConfig. The device
/// add-on flag locks the session controls.
/// </summary>
[Route("/melvotro-ai")]
public class MelvotroAiPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Page-scoped CSS, written out as a style element on each render; all its class names use the
    /// nx-ai- prefix.
    /// </summary>
    private const string PageStyle = """
        <style>
            .nx-ai-shell { max-width: 900px; margin: 0 auto; padding: 16px; display: flex; flex-direction: column; gap: 12px; }
            .nx-ai-head { display: flex; align-items: center; gap: 12px; }
            .nx-ai-head-main { flex: 1; }
            .nx-ai-actions { display: flex; flex-wrap: wrap; gap: 8px; align-items: center; }
            .nx-ai-transcript { display: flex; flex-direction: column; gap: 8px; min-height: 220px; max-height: 50vh; overflow-y: auto; padding: 12px; border: 1px solid var(--mud-palette-lines-default); border-radius: 12px; }
            .nx-ai-msg { max-width: 80%; padding: 8px 12px; border-radius: 12px; white-space: pre-wrap; }
            .nx-ai-msg.is-user { align-self: flex-end; background: var(--mud-palette-primary); color: var(--mud-palette-primary-text); }
            .nx-ai-msg.is-assistant { align-self: flex-start; background: var(--mud-palette-background-gray); }
            .nx-ai-send { display: flex; gap: 8px; align-items: center; }
            .nx-ai-settings { display: grid; grid-template-columns: repeat(auto-fit, minmax(220px, 1fr)); gap: 12px; padding: 12px; border: 1px solid var(--mud-palette-lines-default); border-radius: 12px; }
        </style>
        """;

    [Inject] private GeminiLiveService Live { get; set; } = default!;
    [Inject] private IDeviceAddonService Addons { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    /// <summary>
    /// Draft of the typed message; it is cleared before the message is sent.
    /// </summary>
    private string _text = "";
    private bool _showSettings;
    /// <summary>
    /// This field and the settings fields after it are local drafts of Live.Config, and edits stay
    /// here until SaveSettingsAsync.
    /// </summary>
    private string _apiKey = "";
    private string _model = "";
    private string _voice = "";
    private string _language = "";
    private bool _autoStart;
    private bool _greeting;
    /// <summary>
    /// Latest microphone test level from the service. The progress bar shows it times 100, so a
    /// level of 0.42 fills the bar to 42.
    /// </summary>
    private double _micLevel;
    /// <summary>
    /// Message from the last finished microphone test. Null hides the result line, and starting a
    /// new test resets it to null.
    /// </summary>
    private string? _micResult;

    protected override void OnInitialized()
    {
        _apiKey = Live.Config.ApiKey;
        _model = Live.Config.Model;
        _voice = Live.Config.Voice;
        _language = Live.Config.SpeechLanguage;
        _autoStart = Live.Config.AutoStart;
        _greeting = Live.Config.VoiceGreeting;
        // The service holds references to these handlers until Dispose removes them.
        Live.OnStateChanged += Refresh;
        Live.OnMicTestLevelUpdated += OnMicLevel;
        Live.OnMicTestCompleted += OnMicDone;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Read on every render, so a change in the add-on flag shows up the next time the page
        // renders.
        var locked = !Addons.IsMelvotroAiEnabled;
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Melvotro AI | PelvaZa")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, PageStyle);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "nx-ai-shell");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "nx-ai-head");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "nx-ai-head-main");
        builder.AddMarkupContent(10, "<h1 class=\"mud-typography mud-typography-h5\">Melvotro AI (Canlı Ses)</h1>");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "nx-ai-status");
        builder.AddContent(13, Live.StatusMessage);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenComponent<MudIconButton>(14);
        builder.AddComponentParameter(15, "Icon", Icons.Material.Filled.Settings);
        builder.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showSettings = !_showSettings));
        builder.AddComponentParameter(17, "UserAttributes", new Dictionary<string, object> { ["aria-label"] = "Ayarlar" });
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<AssistStatusStrip>(18);
        builder.CloseComponent();

        // The add-on warning comes first, so while the page is locked a service error is not
        // shown. Both alerts use sequence 19 because only one branch renders.
        if (locked)
            Alert(builder, 19, Severity.Warning, "Melvotro AI eklentisi bu cihaz için kapalıdır. Yönetim panelinden aktifleştirebilirsiniz.");
        else if (!string.IsNullOrWhiteSpace(Live.ErrorMessage))
            Alert(builder, 19, Severity.Error, Live.ErrorMessage);

        if (_showSettings)
            BuildSettings(builder);

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "nx-ai-actions");
        // A single button toggles: while a session is active it shows Stop with the MicOff icon in
        // the error colour, and otherwise it shows Start. It is disabled while the page is locked
        // or a connection is in progress.
        Button(builder, 22, Live.IsActive ? "Durdur" : "Başlat", Live.IsActive ? Icons.Material.Filled.MicOff : Icons.Material.Filled.Mic,
            Live.IsActive ? Color.Error : Color.Primary, locked || Live.IsConnecting, ToggleAsync);
        // Disabled while a test runs, so a second test cannot start on top of a running one.
        Button(builder, 30, "Mikrofonu Test Et", Icons.Material.Filled.GraphicEq, Color.Default, Live.IsMicTesting, TestMicrophoneAsync);
        // Disabled when the transcript has no messages to clear.
        Button(builder, 38, "Temizle", Icons.Material.Filled.DeleteSweep, Color.Default, Live.Messages.Count == 0, () => { Live.ClearMessages(); return Task.CompletedTask; });
        builder.CloseElement();

        // During a test a live level bar is shown; afterwards the result text stays until the next
        // test starts.
        if (Live.IsMicTesting)
        {
            builder.OpenComponent<MudProgressLinear>(46);
            builder.AddComponentParameter(47, "Value", _micLevel * 100);
            builder.AddComponentParameter(48, "Color", Color.Success);
            builder.CloseComponent();
        }
        else if (_micResult is not null)
        {
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "nx-ai-mic-result");
            builder.AddContent(51, _micResult);
            builder.CloseElement();
        }

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "nx-ai-transcript");
        // Messages render in the service's order and are styled by IsUser: user messages sit on
        // the right in the primary colour, assistant messages on the left.
        foreach (var message in Live.Messages)
        {
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", message.IsUser ? "nx-ai-msg is-user" : "nx-ai-msg is-assistant");
            builder.AddContent(56, message.Text);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "nx-ai-send");
        builder.OpenComponent<MudTextField<string>>(59);
        builder.AddComponentParameter(60, "Value", _text);
        builder.AddComponentParameter(61, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _text = value));
        builder.AddComponentParameter(62, "Immediate", true);
        builder.AddComponentParameter(63, "Disabled", !Live.IsConnected);
        builder.AddComponentParameter(64, "Placeholder", Live.IsConnected ? "Mesaj yazın..." : "Mesaj yazmak için oturumu başlatın");
        // Enter sends, and other keys do nothing here; SendAsync checks the connection and empty
        // text again itself.
        builder.AddComponentParameter(65, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => e.Key == "Enter" ? SendAsync() : Task.CompletedTask));
        builder.AddComponentParameter(66, "Variant", Variant.Outlined);
        builder.AddComponentParameter(67, "Margin", Margin.Dense);
        builder.CloseComponent();
        Button(builder, 68, "Gönder", Icons.Material.Filled.Send, Color.Primary, !Live.IsConnected || string.IsNullOrWhiteSpace(_text), SendAsync);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildSettings(RenderTreeBuilder builder)
    {
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "nx-ai-settings");
        // The API key field uses the password input type, so the key is masked on screen.
        Field(builder, 82, "API anahtarı", _apiKey, value => _apiKey = value, InputType.Password);
        Field(builder, 90, "Model", _model, value => _model = value, InputType.Text);
        Field(builder, 98, "Ses", _voice, value => _voice = value, InputType.Text);
        builder.OpenComponent<MudSelect<string>>(106);
        builder.AddComponentParameter(107, "Label", "Dil");
        builder.AddComponentParameter(108, "Variant", Variant.Outlined);
        builder.AddComponentParameter(109, "Margin", Margin.Dense);
        builder.AddComponentParameter(110, "Value", _language);
        builder.AddComponentParameter(111, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _language = value));
        // Options come from GeminiLiveConfig.SpeechLanguages: each option's Code is the stored
        // value and its Label is the shown text.
        builder.AddAttribute(112, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var option in GeminiLiveConfig.SpeechLanguages)
            {
                items.OpenComponent<MudSelectItem<string>>(113);
                items.AddComponentParameter(114, "Value", option.Code);
                items.AddAttribute(115, "ChildContent", (RenderFragment)(label => label.AddContent(116, option.Label)));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
        Switch(builder, 118, "Otomatik başlat", _autoStart, value => _autoStart = value);
        Switch(builder, 124, "Sesli karşılama", _greeting, value => _greeting = value);
        Button(builder, 130, "Kaydet", Icons.Material.Filled.Save, Color.Primary, false, SaveSettingsAsync);
        builder.CloseElement();
    }

    /// <summary>
    /// Alert, Button, Field and Switch each take a block of sequence numbers from seq upward (up to
    /// seq+6 for Button and Field), so callers space their start values to keep the blocks apart.
    /// </summary>
    private void Alert(RenderTreeBuilder builder, int seq, Severity severity, string text)
    {
        builder.OpenComponent<MudAlert>(seq);
        builder.AddComponentParameter(seq + 1, "Severity", severity);
        builder.AddAttribute(seq + 2, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    }

    private void Button(RenderTreeBuilder builder, int seq, string text, string icon, Color color, bool disabled, Func<Task> onClick)
    {
        builder.OpenComponent<MudButton>(seq);
        builder.AddComponentParameter(seq + 1, "Variant", Variant.Filled);
        builder.AddComponentParameter(seq + 2, "Color", color);
        builder.AddComponentParameter(seq + 3, "StartIcon", icon);
        builder.AddComponentParameter(seq + 4, "Disabled", disabled);
        builder.AddComponentParameter(seq + 5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(seq + 6, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    }

    private void Field(RenderTreeBuilder builder, int seq, string label, string value, Action<string> changed, InputType type)
    {
        builder.OpenComponent<MudTextField<string>>(seq);
        builder.AddComponentParameter(seq + 1, "Label", label);
        builder.AddComponentParameter(seq + 2, "Value", value);
        builder.AddComponentParameter(seq + 3, "ValueChanged", EventCallback.Factory.Create(this, changed));
        builder.AddComponentParameter(seq + 4, "InputType", type);
        builder.AddComponentParameter(seq + 5, "Variant", Variant.Outlined);
        builder.AddComponentParameter(seq + 6, "Margin", Margin.Dense);
        builder.CloseComponent();
    }

    private void Switch(RenderTreeBuilder builder, int seq, string label, bool value, Action<bool> changed)
    {
        builder.OpenComponent<MudSwitch<bool>>(seq);
        builder.AddComponentParameter(seq + 1, "Label", label);
        builder.AddComponentParameter(seq + 2, "Value", value);
        builder.AddComponentParameter(seq + 3, "ValueChanged", EventCallback.Factory.Create(this, changed));
        builder.AddComponentParameter(seq + 4, "Color", Color.Primary);
        builder.CloseComponent();
    }

    private Task ToggleAsync()
    {
        // The session's tools navigate in this circuit.
        Live.AttachNavigationManager(Nav);
        return Live.ToggleAsync(JS);
    }

    private async Task SendAsync()
    {
        // Repeats the send button's disabled rule, because the Enter key path reaches this method
        // without going through that button.
        if (!Live.IsConnected || string.IsNullOrWhiteSpace(_text)) return;
        // The text is taken and the box cleared before the await, so a second Enter pressed during
        // sending finds the box empty and returns.
        var text = _text;
        _text = "";
        await Live.SendTextMessageAsync(text, JS);
    }

    private Task TestMicrophoneAsync()
    {
        // Clears the previous result and level first, so the result line hides and the bar starts
        // at zero.
        _micResult = null;
        _micLevel = 0;
        return Live.StartMicrophoneTestAsync(JS);
    }

    private async Task SaveSettingsAsync()
    {
        // This page does not edit SystemInstruction, so the current value is passed back
        // unchanged.
        Live.SaveConfig(_apiKey, _model, _voice, Live.Config.SystemInstruction, _autoStart, _greeting, speechLanguage: _language);
        Snackbar.Add("Melvotro AI ayarları kaydedildi.", Severity.Success);
        // A running session restarts with the new settings.
        await Live.ApplySavedConfigToLiveSessionAsync(JS);
    }

    private void OnMicLevel(float level)
    {
        // Stores the level and re-renders through Refresh, which dispatches to the component.
        _micLevel = level;
        Refresh();
    }

    private void OnMicDone(bool ok, string message)
    {
        // Stores the message that appears once IsMicTesting turns false.
        _micResult = message;
        Refresh();
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, so the service event
    /// handlers can call it from any thread.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removes the same three handlers added in OnInitialized, so the service stops re-rendering or
    /// holding this page once it is disposed.
    /// </summary>
    public void Dispose()
    {
        Live.OnStateChanged -= Refresh;
        Live.OnMicTestLevelUpdated -= OnMicLevel;
        Live.OnMicTestCompleted -= OnMicDone;
    }
}
