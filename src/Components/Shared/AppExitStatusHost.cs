/*
 * Relays each message raised on the static AppExitSession.StatusMessage event to an Info snackbar
 * through InvokeAsync; Dispose unsubscribes, so the static event stops calling a removed
 * component.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using IxveRo.Services.Device;

namespace IxveRo.Components.Shared;

/// <summary>
/// AppExitSession.StatusMessage → Blazor thread'ine marshal + snackbar yaz.
/// </summary>
public class AppExitStatusHost : ComponentBase, IDisposable
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    protected override void OnInitialized()
    {
        AppExitSession.StatusMessage += OnStatusMessage;
    }

    private void OnStatusMessage(string message)
    {
        _ = InvokeAsync(() => Snackbar.Add(message, Severity.Info));
    }

    public void Dispose()
    {
        AppExitSession.StatusMessage -= OnStatusMessage;
    }
}
