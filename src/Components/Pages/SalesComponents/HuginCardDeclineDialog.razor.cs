/*
 * Closes a MudBlazor dialog with an Ok result carrying either "cancel" or "retry" for the caller
 * to act on.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace IxveRo.Components.Pages.SalesComponents;

public partial class HuginCardDeclineDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    private void CancelSlip()
    {
        // Both choices close as Ok, so the caller must read the string.
        MudDialog.Close(DialogResult.Ok("cancel"));
    }

    private void RetryPay()
    {
        MudDialog.Close(DialogResult.Ok("retry"));
    }
}
