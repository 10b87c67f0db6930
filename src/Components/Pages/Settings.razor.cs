using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxveRo.Services.Gateway;

namespace IxveRo.Components.Pages;

/// <summary>
/// Ayarlar: şimdilik yalnızca Uzak Cihaz Bağlantısı bölümü (gateway adresi ve erişim anahtarı, GatewaySettingsStore).
/// </summary>
[Route("/settings")]
public class Settings : ComponentBase
{
    [Inject] private GatewayConnectionService Gateway { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    private string _gatewayUrl = "";
    private string _gatewayToken = "";

    protected override void OnInitialized()
    {
        _gatewayUrl = GatewaySettingsStore.GetUrl();
        _gatewayToken = GatewaySettingsStore.GetToken();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Ayarlar")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-shell pa-4");
        builder.AddMarkupContent(4, "<div class=\"page-heading mb-3\"><h5 class=\"mud-typography mud-typography-h5 fw-bold\">Ayarlar</h5></div>");
        builder.OpenComponent<MudPaper>(5);
        builder.AddComponentParameter(6, "Class", "pa-4");
        builder.AddComponentParameter(7, "Outlined", true);
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)BuildGatewaySection);
        builder.CloseComponent();
        builder.CloseElement();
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
        b.AddComponentParameter(12, "InputType", InputType.Password);
        b.AddComponentParameter(13, "Variant", Variant.Outlined);
        b.AddComponentParameter(14, "Immediate", true);
        b.AddComponentParameter(15, "Class", "mb-2");
        b.AddComponentParameter(16, "Value", _gatewayToken);
        b.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _gatewayToken = value));
        b.CloseComponent();

        b.OpenElement(20, "p");
        b.AddAttribute(21, "class", "mud-typography mud-typography-body2 mb-2");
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
        GatewaySettingsStore.Save(_gatewayUrl, _gatewayToken);
        Gateway.RequestReconnect();
        Snackbar.Add("Bağlantı ayarları kaydedildi.", Severity.Success);
    }
}
