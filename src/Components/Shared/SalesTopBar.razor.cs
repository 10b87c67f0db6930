using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxveRo.Services;

namespace IxveRo.Components.Shared;

/// <summary>
/// Üst çubuk: menü düğmesi ve arama alanı. Yazılan metin SalesSearchBridge.SearchQuery'ye,
/// Enter ile gönderilen metin barkod olarak SubmitBarcode'a gider.
/// </summary>
public class SalesTopBar : ComponentBase
{
    [Inject] private SalesSearchBridge SearchBridge { get; set; } = default!;

    [Parameter] public EventCallback OnMenuClick { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nx-topbar");
        builder.OpenComponent<MudIconButton>(2);
        builder.AddComponentParameter(3, "Icon", Icons.Material.Filled.Menu);
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnMenuClick.InvokeAsync()));
        builder.AddComponentParameter(5, "UserAttributes", new Dictionary<string, object> { ["aria-label"] = "Menü" });
        builder.CloseComponent();
        builder.OpenComponent<MudTextField<string>>(6);
        builder.AddComponentParameter(7, "Value", SearchBridge.SearchQuery);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SearchBridge.SearchQuery = value));
        builder.AddComponentParameter(9, "Immediate", true);
        builder.AddComponentParameter(10, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddComponentParameter(11, "Placeholder", "Ürün ara veya barkod okutun...");
        builder.AddComponentParameter(12, "Adornment", Adornment.Start);
        builder.AddComponentParameter(13, "AdornmentIcon", Icons.Material.Filled.Search);
        builder.AddComponentParameter(14, "Variant", Variant.Outlined);
        builder.AddComponentParameter(15, "Margin", Margin.Dense);
        builder.AddComponentParameter(16, "Class", "nx-topbar-search");
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key != "Enter" || string.IsNullOrWhiteSpace(SearchBridge.SearchQuery)) return;
        var code = SearchBridge.SearchQuery.Trim();
        // The field is emptied so the next scan does not append to this one.
        SearchBridge.SearchQuery = "";
        SearchBridge.SubmitBarcode(code);
    }
}
