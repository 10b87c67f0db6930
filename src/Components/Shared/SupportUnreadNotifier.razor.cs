using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using IxveRo.Services.Cloud;

namespace IxveRo.Components.Shared;

/// <summary>
/// Destek taleplerine gelen okunmamış yanıt sayısını Destek Taleplerim'e bağlantı olarak gösterir; sayı sıfırken
/// hiçbir şey çizilmez.
/// </summary>
public class SupportUnreadNotifier : ComponentBase, IDisposable
{
    [Inject] private SupportUnreadMonitorService Monitor { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Monitor.UnreadCount <= 0)
            return;

        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", "nx-support-unread");
        builder.AddAttribute(2, "role", "status");
        builder.AddAttribute(3, "href", "/support");
        builder.OpenComponent<MudIcon>(4);
        builder.AddComponentParameter(5, "Icon", Icons.Material.Filled.SupportAgent);
        builder.AddComponentParameter(6, "Size", Size.Small);
        builder.CloseComponent();
        builder.AddContent(7, $"Destek: {Monitor.UnreadCount} okunmamış yanıt");
        builder.CloseElement();
    }

    protected override void OnInitialized() => Monitor.Changed += OnChanged;

    // Changed is raised from the polling loop, off the renderer's thread.
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);

    public void Dispose() => Monitor.Changed -= OnChanged;
}
