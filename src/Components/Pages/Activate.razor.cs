/*
 * Shows the device-activation form: on load it reads the device serial from the license service,
 * and the user either sends the business details to activate or asks to restore a license already
 * issued to this device. Input is checked locally, in a fixed order, before any call. The page
 * keeps one result, which drives an alert: green on success, amber for a connection failure or
 * timeout, red for any other refusal. Both actions share a busy flag that disables the buttons
 * during a call. A restore that resolves to another startup route leaves the page with a full
 * reload.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxveRo.Services.Activation;

namespace IxveRo.Components.Pages;

/// <summary>
/// Cihaz Etkinleştirme Ekranı
/// Lisans kapısı lisansı olmayan cihazı buraya yollar. İşletme bilgileriyle cihaz lisans sunucusunda
/// etkinleştirilir ya da bu cihaza verilmiş lisans geri yüklenir; sunucunun reddi ve bağlantı hatası ayrı gösterilir.
/// </summary>
[Route("/activate")]
public class Activate : ComponentBase
{
    [Inject] private ILicenseService LicenseService { get; set; } = null!;
    [Inject] private NavigationManager NavManager { get; set; } = null!;

    private string _customerName = "";
    private string _companyName = "";
    private string _email = "";
    private string _phone = "";
    private string _address = "";
    private string _deviceSerial = "";
    /// <summary>
    /// True only while a license call runs; every button reads it, so all of them are disabled
    /// together and show the wait text.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Message from the last local check; while it is set it hides the server's answer.
    /// </summary>
    private string? _inputError;
    /// <summary>
    /// The server's last answer; null before any call and cleared at the start of each attempt, so
    /// an old answer never shows beside a new one.
    /// </summary>
    private ActivationResult? _result;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Cihaz Etkinleştirme")));
        builder.CloseComponent();

        builder.OpenElement(3, "main");
        builder.AddAttribute(4, "class", "mud-container mud-container-maxwidth-sm py-6");
        builder.OpenComponent<MudPaper>(5);
        builder.AddComponentParameter(6, "Class", "pa-6 d-flex flex-column gap-3");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(card =>
        {
            card.AddMarkupContent(10, "<h1 class=\"mud-typography mud-typography-h5\">Cihaz Etkinleştirme</h1>");
            card.AddMarkupContent(11, "<p class=\"mud-typography mud-typography-body2\">Bu cihaz için lisans bulunamadı. İşletme bilgilerinizi girip cihazı etkinleştirin ya da bu cihaza verilmiş lisansı geri yükleyin.</p>");
            card.OpenElement(12, "p");
            card.AddAttribute(13, "class", "mud-typography mud-typography-caption");
            // The serial is empty on the first render and appears when the render after
            // OnInitializedAsync runs.
            card.AddContent(14, "Cihaz Seri No: " + _deviceSerial);
            card.CloseElement();

            // Each field writes straight into its backing string; the values are only read when
            // activation is pressed.
            AddField(card, 15, "Ad Soyad", _customerName, v => _customerName = v);
            AddField(card, 16, "İşletme Adı", _companyName, v => _companyName = v);
            AddField(card, 17, "Yönetici E-postası", _email, v => _email = v);
            AddField(card, 18, "Telefon (" + ActivationPhoneDigits.LocalPlaceholder + ")", _phone, v => _phone = v);
            AddField(card, 19, "Adres", _address, v => _address = v);

            // Input errors come before the server's answer; a new attempt clears both.
            if (_inputError != null)
                AddAlert(card, 20, Severity.Warning, _inputError);
            else if (_result != null)
                AddAlert(card, 21,
                    _result.Success ? Severity.Success : _result.ConnectionFailed || _result.TimedOut ? Severity.Warning : Severity.Error,
                    _result.Success
                        ? $"Cihaz etkinleştirildi. Kasiyer girişi: {_result.DefaultCashierUsername} / PIN {_result.DefaultCashierPin}"
                        : _result.HttpStatus > 0 ? $"{_result.Message} (HTTP {_result.HttpStatus}{(_result.ServerCode is { } c ? ", " + c : "")})" : _result.Message);

            // After success only the button to the sales screen remains, so a second activation
            // cannot be sent from this render.
            if (_result?.Success == true)
            {
                // forceLoad makes a full page load instead of client-side routing, so the app
                // starts afresh on the now-licensed device.
                AddButton(card, 22, "SATIŞ EKRANINA GEÇ", Variant.Filled, () => { NavManager.NavigateTo("/", forceLoad: true); return Task.CompletedTask; });
                return;
            }
            AddButton(card, 23, "CİHAZI ETKİNLEŞTİR", Variant.Filled, ActivateAsync);
            AddButton(card, 24, "LİSANSIMI GERİ YÜKLE", Variant.Outlined, RestoreAsync);
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Every field uses sequence 100; SetKey(seq) is what tells the five apart, so each keeps its
    /// own text-field instance across renders.
    /// </summary>
    private void AddField(RenderTreeBuilder b, int seq, string label, string value, Action<string> set)
    {
        b.OpenComponent<MudTextField<string>>(100);
        b.SetKey(seq);
        b.AddComponentParameter(101, "Label", label);
        b.AddComponentParameter(102, "Variant", Variant.Outlined);
        b.AddComponentParameter(103, "Margin", Margin.Dense);
        b.AddComponentParameter(104, "Value", value);
        b.AddComponentParameter(105, "ValueChanged", EventCallback.Factory.Create<string>(this, set));
        b.CloseComponent();
    }

    private static void AddAlert(RenderTreeBuilder b, int seq, Severity severity, string text)
    {
        b.OpenComponent<MudAlert>(110);
        b.SetKey(seq);
        b.AddComponentParameter(111, "Severity", severity);
        b.AddComponentParameter(112, "ChildContent", (RenderFragment)(c => c.AddContent(113, text)));
        b.CloseComponent();
    }

    /// <summary>
    /// Buttons share sequences 120–127 and are told apart by SetKey; the OnClick callback targets
    /// this component, so the page re-renders when the handler's task finishes.
    /// </summary>
    private void AddButton(RenderTreeBuilder b, int seq, string text, Variant variant, Func<Task> onClick)
    {
        b.OpenComponent<MudButton>(120);
        b.SetKey(seq);
        b.AddComponentParameter(121, "Variant", variant);
        b.AddComponentParameter(122, "Color", Color.Primary);
        b.AddComponentParameter(123, "FullWidth", true);
        // Disabled while a call runs, so repeated taps do not send a second request.
        b.AddComponentParameter(124, "Disabled", _busy);
        b.AddComponentParameter(125, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        b.AddComponentParameter(126, "ChildContent", (RenderFragment)(c => c.AddContent(127, _busy ? "Lütfen bekleyin..." : text)));
        b.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Runs once per page instance; the serial is display-only here.
        _deviceSerial = await LicenseService.GetDeviceSerialAsync();
    }

    private async Task ActivateAsync()
    {
        _result = null;
        // Checks stop at the first failure: name and business name, then the admin e-mail, then
        // the phone number. For example, a blank business name with a bad e-mail reports only the
        // name rule. The address is never checked.
        _inputError = string.IsNullOrWhiteSpace(_customerName) || string.IsNullOrWhiteSpace(_companyName)
            ? "Ad soyad ve işletme adı zorunludur."
            : !ActivationAdminEmail.IsValid(_email)
                ? ActivationAdminEmail.InvalidMessage
                : !ActivationPhoneDigits.IsValidTurkishPhone(_phone)
                    ? "Lütfen geçerli bir telefon numarası girin. Örn: " + ActivationPhoneDigits.LocalPlaceholder
                    : null;
        if (_inputError != null)
            return;

        // The explicit render makes the disabled buttons and wait text appear before the network
        // call starts.
        _busy = true;
        StateHasChanged();
        try
        {
            // If this throws, the finally still clears _busy and _result stays null.
            _result = await LicenseService.ActivateAsync(_customerName, _companyName, _email, _phone, _address);
        }
        finally
        {
            // No StateHasChanged is needed here; the event callback renders again when this task
            // completes.
            _busy = false;
        }
    }

    private async Task RestoreAsync()
    {
        // Restore needs no form input, so both messages are cleared and no validation runs.
        _result = null;
        _inputError = null;
        _busy = true;
        StateHasChanged();
        try
        {
            // Only the None-like route keeps the user here; the result is shown only in that case,
            // because the other two routes reload the app.
            var (result, route) = await LicenseService.RestoreAsync();
            // The route comes from LicenseGatePolicy.ResolveRestoreOutcome; only a device that still needs
            // activation stays here and sees the server's answer.
            if (route == LicenseStartupRoute.CashierLogin)
                NavManager.NavigateTo("/", forceLoad: true);
            else if (route == LicenseStartupRoute.LicenseExpired)
                NavManager.NavigateTo("/license-expired", forceLoad: true);
            else
                _result = result;
        }
        finally
        {
            _busy = false;
        }
    }
}
