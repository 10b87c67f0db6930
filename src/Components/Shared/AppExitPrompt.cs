/*
 * Runs the exit flow: it shows AppCloseConfirmDialog with a flag for a pending cart, and only on a
 * confirmed result asks the tablet exit service to leave the app, reporting two of its outcomes by
 * snackbar.
 */
using System.Threading.Tasks;
using MudBlazor;
using IxveRo.Components.Pages.SalesComponents;
using IxveRo.Services.Device;

namespace IxveRo.Components.Shared;

/// <summary>
/// Uygulamadan çıkış akışı.
/// </summary>
public static class AppExitPrompt
{
    /// <summary>
    /// Çıkış onayı ister; onaylanırsa ITabletExitService.ExitAppAsync çağrılır ve sonuç snackbar ile bildirilir.
    /// </summary>
    public static async Task ConfirmAndExitAsync(IDialogService dialogService, ITabletExitService tabletExit, ISnackbar snackbar, bool hasPendingCart = false)
    {
        // Escape and backdrop clicks are disabled, so the dialog closes only through its own
        // buttons.
        var dialogOptions = new DialogOptions
        {
            CloseOnEscapeKey = false,
            MaxWidth = MaxWidth.Small,
            BackdropClick = false,
            NoHeader = true
        };
        var parameters = new DialogParameters { { "HasPendingCart", hasPendingCart } };

        var dialog = await dialogService.ShowAsync<AppCloseConfirmDialog>("Uygulamadan Çıkış", parameters, dialogOptions);
        var result = await dialog.Result;
        // A null or cancelled result ends the flow without calling ExitAppAsync.
        if (result is null || result.Canceled) return;

        var exitResult = await tabletExit.ExitAppAsync();
        // Any result other than AwaitingHomeChange or Failed shows no message.
        if (exitResult == AppExitResult.AwaitingHomeChange)
        {
            snackbar.Add("PelvaZa varsayılan ana ekran. Çıkış için Android ayarından Blackview Launcher’ı seçin. Seçimi iptal ederseniz uygulama açık kalır.", Severity.Info);
        }
        else if (exitResult == AppExitResult.Failed)
        {
            snackbar.Add("Uygulama kapatılamadı.", Severity.Warning);
        }
    }
}
