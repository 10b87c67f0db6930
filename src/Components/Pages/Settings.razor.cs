/*
 * Settings page where the user can switch the theme, edit the name the Live service uses for the
 * cashier, open three setup pages, read license and add-on status, and edit the remote gateway
 * address and key. OnInitializedAsync copies the stored gateway values, the Live configuration's
 * user name and the activation flag into private fields. The text boxes edit only those copies.
 * Nothing is written back until a Save button runs SaveUserName or SaveGateway. The theme choice
 * is the exception: it goes straight to the cascaded AppLayout. BuildRenderTree wraps each section
 * builder in an outlined MudPaper.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxveRo.Components.Layout;
using IxveRo.Services.Activation;
using IxveRo.Services.Gateway;
using IxveRo.Services.Gemini;

namespace IxveRo.Components.Pages;

/// <summary>
/// Ayarlar: tema (AppLayout.SetThemeMode), kasiyer hitap adı (Melvotro AI'nın kullandığı ad), Yazarkasa / Terazi / Bulut kısayolları,
/// lisans ve eklenti durumu, Uzak Cihaz Bağlantısı bölümü (gateway adresi ve erişim anahtarı, GatewaySettingsStore).
/// </summary>
[Route("/settings")]
public class Settings : ComponentBase
{
    /// <summary>
    /// Gateway is read for its Status while the gateway section renders, and it is told to
    /// reconnect after the gateway settings are saved.
    /// </summary>
    [Inject] private GatewayConnectionService Gateway { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    /// <summary>
    /// Live holds the assistant configuration. Its Config supplies the initial user name, and on
    /// save it supplies every other setting, which is passed back unchanged.
    /// </summary>
    [Inject] private GeminiLiveService Live { get; set; } = default!;
    [Inject] private ILicenseService License { get; set; } = default!;
    [Inject] private IDeviceAddonService Addons { get; set; } = default!;

    /// <summary>
    /// The theme radio group reads and writes theme state on this cascaded layout, so the page
    /// expects to be rendered inside AppLayout.
    /// </summary>
    [CascadingParameter] private AppLayout Layout { get; set; } = default!;

    /// <summary>
    /// These are edit buffers for the form fields. They start from the stored values in
    /// OnInitializedAsync and are persisted only by the save handlers.
    /// </summary>
    private string _gatewayUrl = "";
    private string _gatewayToken = "";
    private string _userName = "";
    /// <summary>
    /// This is an activation snapshot taken once at initialization. The license section shows this
    /// value instead of asking the service again on each render.
    /// </summary>
    private bool _activated;

    protected override async Task OnInitializedAsync()
    {
        _gatewayUrl = GatewaySettingsStore.GetUrl();
        _gatewayToken = GatewaySettingsStore.GetToken();
        _userName = Live.Config.UserName;
        // Blazor renders once while this await is pending. If the check does not complete
        // synchronously, the license section briefly shows the not-activated text.
        _activated = await License.IsActivatedAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Ayarlar")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-shell pa-4");
        builder.AddMarkupContent(4, "<div class=\"page-heading mb-3\"><h5 class=\"mud-typography mud-typography-h5 fw-bold\">Ayarlar</h5></div>");
        // The three upper sections share the same paper settings and bottom margin. The gateway
        // section is added after them separately, without the margin, so it closes the page.
        foreach (var section in new RenderFragment[] { BuildGeneralSection, BuildShortcutSection, BuildLicenseSection })
        {
            builder.OpenComponent<MudPaper>(9);
            builder.AddComponentParameter(10, "Class", "pa-4 mb-3");
            builder.AddComponentParameter(11, "Outlined", true);
            builder.AddComponentParameter(12, "ChildContent", section);
            builder.CloseComponent();
        }
        builder.OpenComponent<MudPaper>(5);
        builder.AddComponentParameter(6, "Class", "pa-4");
        builder.AddComponentParameter(7, "Outlined", true);
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)BuildGatewaySection);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildGeneralSection(RenderTreeBuilder b)
    {
        b.AddMarkupContent(0, "<h6 class=\"mud-typography mud-typography-h6\">Genel</h6>");
        b.OpenComponent<MudRadioGroup<string>>(1);
        // Value comes from the layout on every render, and ValueChanged forwards the pick to
        // SetThemeMode without storing it here. On each render, the selected radio therefore
        // reflects the layout's current mode.
        b.AddComponentParameter(2, "Value", Layout.CurrentThemeMode);
        b.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, mode => Layout.SetThemeMode(mode)));
        b.AddComponentParameter(4, "ChildContent", (RenderFragment)(g =>
        {
            // The first item of each pair is the mode string handed to SetThemeMode; the second is
            // only the visible caption.
            foreach (var (mode, text) in new[] { ("Light", "Açık"), ("Dark", "Koyu"), ("Auto", "Otomatik") })
            {
                g.OpenComponent<MudRadio<string>>(0);
                g.AddComponentParameter(1, "Value", mode);
                g.AddComponentParameter(2, "Color", Color.Primary);
                g.AddComponentParameter(3, "ChildContent", (RenderFragment)(t => t.AddContent(0, text)));
                g.CloseComponent();
            }
        }));
        b.CloseComponent();

        b.OpenComponent<MudTextField<string>>(5);
        b.AddComponentParameter(6, "Label", "Kasiyer hitap adı");
        b.AddComponentParameter(7, "HelperText", "Melvotro AI sizi bu adla çağırır; boşsa oturum açan kasiyerin adı kullanılır.");
        b.AddComponentParameter(8, "Variant", Variant.Outlined);
        // Immediate makes the field push each keystroke into _userName, so a click on Save sees
        // the latest text even if the field never lost focus.
        b.AddComponentParameter(9, "Immediate", true);
        b.AddComponentParameter(10, "Class", "my-2");
        b.AddComponentParameter(11, "Value", _userName);
        b.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _userName = value));
        b.CloseComponent();

        b.OpenComponent<MudButton>(13);
        b.AddComponentParameter(14, "Variant", Variant.Filled);
        b.AddComponentParameter(15, "Color", Color.Primary);
        b.AddComponentParameter(16, "StartIcon", Icons.Material.Filled.Save);
        b.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveUserName));
        b.AddComponentParameter(18, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Kaydet")));
        b.CloseComponent();
    }

    private void BuildShortcutSection(RenderTreeBuilder b)
    {
        b.AddMarkupContent(0, "<h6 class=\"mud-typography mud-typography-h6 mb-2\">Kısayollar</h6>");
        foreach (var (href, text, icon) in new[]
        {
            ("/cash-register", "Yazarkasa POS", Icons.Material.Filled.Print),
            ("/scale-settings", "Terazi Ayarları", Icons.Material.Filled.Scale),
            ("/cloud-connection", "Bulut Bağlantısı", Icons.Material.Filled.Cloud)
        })
        {
            b.OpenComponent<MudButton>(1);
            b.AddComponentParameter(2, "Href", href);
            b.AddComponentParameter(3, "Variant", Variant.Outlined);
            b.AddComponentParameter(4, "StartIcon", icon);
            b.AddComponentParameter(5, "Class", "mr-2 mb-2");
            b.AddComponentParameter(6, "ChildContent", (RenderFragment)(t => t.AddContent(0, text)));
            b.CloseComponent();
        }
    }

    private void BuildLicenseSection(RenderTreeBuilder b)
    {
        b.AddMarkupContent(0, "<h6 class=\"mud-typography mud-typography-h6 mb-2\">Paketler ve Lisans</h6>");
        // Apart from the activation flag, every value is read from the license and add-on services
        // when the section renders. A missing key, expiry date or sync time shows a dash. The sync
        // time is converted to local time before formatting; for example, UTC 10:00 on a UTC+3
        // device reads 13:00.
        foreach (var (label, value) in new[]
        {
            ("Lisans durumu", _activated ? "Etkin" : "Etkin değil"),
            ("Lisans Anahtarı", License.GetLicenseKey() ?? "-"),
            ("İşletme", License.GetCompanyName()),
            ("Geçerlilik", License.GetLicenseExpirationDate()?.ToString("dd.MM.yyyy") ?? "-"),
            ("Melvotro AI eklentisi", Addons.IsMelvotroAiEnabled ? "Açık" : "Kapalı"),
            ("WhatsApp eklentisi", Addons.IsWhatsAppEnabled ? "Açık" : "Kapalı"),
            ("Son eklenti eşitlemesi", Addons.LastSyncedUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "-")
        })
        {
            b.OpenElement(1, "p");
            b.AddAttribute(2, "class", "mud-typography mud-typography-body2");
            // Each row is the plain text "label: value" in its own paragraph, so values are
            // rendered as text, not as markup.
            b.AddContent(3, label + ": " + value);
            b.CloseElement();
        }
    }

    private void BuildGatewaySection(RenderTreeBuilder b)
    {
        b.AddMarkupContent(0, "<h6 class=\"mud-typography mud-typography-h6\">Uzak Cihaz Bağlantısı</h6><p class=\"mud-typography mud-typography-body2 mud-text-secondary mb-2\">Bulut senkronizasyonu kapalıyken cihaz bu sunucudan gelen ürün, stok ve müşteri komutlarını yerel veride çalıştırır.</p>");

        b.OpenComponent<MudTextField<string>>(1);
        b.AddComponentParameter(2, "Label", "Sunucu adresi");
        b.AddComponentParameter(3, "Placeholder", "https://sunucu:port");
        b.AddComponentParameter(4, "Variant", Variant.Outlined);
        b.AddComponentParameter(5, "Immediate", true);
        b.AddComponentParameter(6, "Class", "mb-2");
        b.AddComponentParameter(7, "Value", _gatewayUrl);
        b.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _gatewayUrl = value));
        b.CloseComponent();

        b.OpenComponent<MudTextField<string>>(10);
        b.AddComponentParameter(11, "Label", "Erişim anahtarı");
        // Password input masks the access key on screen, but the value is still held in
        // _gatewayToken exactly as typed.
        b.AddComponentParameter(12, "InputType", InputType.Password);
        b.AddComponentParameter(13, "Variant", Variant.Outlined);
        b.AddComponentParameter(14, "Immediate", true);
        b.AddComponentParameter(15, "Class", "mb-2");
        b.AddComponentParameter(16, "Value", _gatewayToken);
        b.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _gatewayToken = value));
        b.CloseComponent();

        b.OpenElement(20, "p");
        b.AddAttribute(21, "class", "mud-typography mud-typography-body2 mb-2");
        // Status is read only when this section renders. The page does not subscribe to status
        // changes, so it shows the state as of the last render.
        b.AddContent(22, "Durum: " + Gateway.Status);
        b.CloseElement();

        b.OpenComponent<MudButton>(23);
        b.AddComponentParameter(24, "Variant", Variant.Filled);
        b.AddComponentParameter(25, "Color", Color.Primary);
        b.AddComponentParameter(26, "StartIcon", Icons.Material.Filled.Save);
        b.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveGateway));
        b.AddComponentParameter(28, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Kaydet")));
        b.CloseComponent();
    }

    /// <summary>Yeni adres ve anahtar ancak yeni oturumda kullanılır; bu yüzden kayıttan sonra yeniden bağlanılır.</summary>
    private void SaveGateway()
    {
        // The address and key are stored exactly as typed, with no trimming or format check, and
        // the success message follows unconditionally.
        GatewaySettingsStore.Save(_gatewayUrl, _gatewayToken);
        Gateway.RequestReconnect();
        Snackbar.Add("Bağlantı ayarları kaydedildi.", Severity.Success);
    }

    private void SaveUserName()
    {
        // SaveConfig takes the full configuration, so the current key, model, voice and
        // instruction are passed back unchanged and only the user name changes. An empty name is
        // saved as empty.
        Live.SaveConfig(Live.Config.ApiKey, Live.Config.Model, Live.Config.Voice, Live.Config.SystemInstruction, userName: _userName);
        Snackbar.Add("Hitap adı kaydedildi.", Severity.Success);
    }
}
