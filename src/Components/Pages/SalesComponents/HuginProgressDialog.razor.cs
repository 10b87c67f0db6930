/*
 * Shows a printing progress modal that mirrors a shared HuginProgressState object passed in as a
 * parameter. The dialog never changes State itself. It subscribes to State.Changed once in
 * OnInitialized, so the caller must update the same instance and raise Changed. Each change
 * re-renders the dialog and re-evaluates auto-close: a finished successful print closes the dialog
 * after 1.8 seconds, while a failure stays open until the operator presses the button. The printer
 * illustration switches between busy, done and fail animations through a CSS class. Dispose
 * unsubscribes and cancels any pending auto-close.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using IxveRo.Services.Payment.Hugin;

namespace IxveRo.Components.Pages.SalesComponents
{
    public class HuginProgressDialog : ComponentBase, IDisposable
    {
        [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = default!;
        /// <summary>
        /// Changed is subscribed only once, on the instance present at initialization. The same
        /// object must therefore stay in place for the dialog's whole lifetime. The new() default
        /// applies only when no State is passed.
        /// </summary>
        [Parameter] public HuginProgressState State { get; set; } = new();

        /// <summary>
        /// Holds the pending auto-close delay. Every state change cancels the previous one, so only
        /// the most recent successful completion can close the dialog.
        /// </summary>
        private CancellationTokenSource? _autoCloseCts;

        /// <summary>Yazıcı modelinin süreç durumu.</summary>
        private string PhaseClass => State.IsBusy ? "is-busy" : State.Success ? "is-done" : "is-fail";

        /// <summary>
        /// Each state change triggers a full re-render. The printer class, title, message, receipt
        /// number and busy bar / OK button are all read from State during that render.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<MudBlazor.MudDialog>(0);
__builder.AddComponentParameter(1, "Gutters", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(
false));
__builder.AddComponentParameter(2, "Class", (object)"hugin-progress-modal");
__builder.AddAttribute(3, "DialogContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
    __builder2.OpenElement(4, "div");
    __builder2.AddAttribute(5, "class", "hugin-progress-body");
    __builder2.OpenElement(6, "div");
    // IsBusy is checked first, so a state that is both busy and successful still animates as busy.
    // For example, IsBusy false with Success true gives "hugin-printer is-done", and both false
    // gives "hugin-printer is-fail".
    __builder2.AddAttribute(7, "class", "hugin-printer " + (
                                                              PhaseClass
    ));
    // The lid, print head and paper slot are static decoration. Only the parent div's phase class
    // changes their animation.
    __builder2.AddMarkupContent(8, "<div class=\"hugin-printer-lid\"><span class=\"hugin-led\"></span>\n                    <span class=\"hugin-brand\">HUGIN</span>\n                    <span class=\"hugin-led\"></span></div>\n                <div class=\"hugin-head\"></div>\n                ");
    // The receipt sheet holds the same block twice. The huginReceiptFeed animation slides it from
    // -48% to 0% of its height inside the fixed 132px slot.
    __builder2.AddMarkupContent(9, "<div class=\"hugin-slot\"><div class=\"hugin-receipt-roll\"><div class=\"hugin-receipt-sheet\"><div class=\"hugin-rx-title\">PELVAZA</div>\n                            <div class=\"hugin-rx-sub\">MALİ FİŞ</div>\n                            <div class=\"hugin-rx-dash\"></div>\n                            <span class=\"hugin-rx-line w80\"></span>\n                            <span class=\"hugin-rx-line w62\"></span>\n                            <span class=\"hugin-rx-line w90\"></span>\n                            <span class=\"hugin-rx-line w55\"></span>\n                            <span class=\"hugin-rx-line w74\"></span>\n                            <div class=\"hugin-rx-dash\"></div>\n                            <span class=\"hugin-rx-line w88 accent\"></span>\n                            <div class=\"hugin-rx-title\">PELVAZA</div>\n                            <div class=\"hugin-rx-sub\">MALİ FİŞ</div>\n                            <div class=\"hugin-rx-dash\"></div>\n                            <span class=\"hugin-rx-line w80\"></span>\n                            <span class=\"hugin-rx-line w62\"></span>\n                            <span class=\"hugin-rx-line w90\"></span>\n                            <span class=\"hugin-rx-line w55\"></span>\n                            <span class=\"hugin-rx-line w74\"></span>\n                            <div class=\"hugin-rx-dash\"></div>\n                            <span class=\"hugin-rx-line w88 accent\"></span></div></div></div>\n                <div class=\"hugin-printer-base\"></div>");
    __builder2.CloseElement();
    __builder2.AddMarkupContent(10, "\n\n            ");
    __builder2.OpenComponent<MudBlazor.MudText>(11);
    __builder2.AddComponentParameter(12, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>((MudBlazor.Typo)MudBlazor.Typo.h6));
    __builder2.AddComponentParameter(13, "Class", (object)"hugin-progress-title");
    __builder2.AddAttribute(14, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
        __builder3.AddContent(15, 
             State.Title
        );
    }
    ));
    __builder2.CloseComponent();
    __builder2.AddMarkupContent(16, "\n            ");
    __builder2.OpenComponent<MudBlazor.MudText>(17);
    __builder2.AddComponentParameter(18, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>((MudBlazor.Typo)MudBlazor.Typo.body2));
    __builder2.AddComponentParameter(19, "Class", (object)"hugin-progress-msg");
    __builder2.AddAttribute(20, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
        __builder3.AddContent(21, 
             State.Message
        );
    }
    ));
    __builder2.CloseComponent();
    // The receipt number appears only on success. A null, empty or whitespace-only ReceiptNo hides
    // it.
    if (!string.IsNullOrWhiteSpace(State.ReceiptNo) && State.Success)
    {
        __builder2.OpenElement(22, "div");
        __builder2.AddAttribute(23, "class", "hugin-receipt-no");
        __builder2.AddMarkupContent(24, "Fiş No: ");
        __builder2.AddContent(25, 
                               State.ReceiptNo
        );
        __builder2.CloseElement();
    }
    // While busy there is an indeterminate bar and no button. The operator cannot dismiss the
    // dialog during printing; the button appears once IsBusy turns false.
    if (State.IsBusy)
    {
        __builder2.OpenComponent<MudBlazor.MudProgressLinear>(26);
        __builder2.AddComponentParameter(27, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>((MudBlazor.Color)MudBlazor.Color.Primary));
        __builder2.AddComponentParameter(28, "Indeterminate", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
        __builder2.AddComponentParameter(29, "Class", (object)"hugin-progress-bar mt-3");
        __builder2.CloseComponent();
    }
    else
    {
        __builder2.OpenComponent<MudBlazor.MudButton>(30);
        __builder2.AddComponentParameter(31, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>((MudBlazor.Variant)MudBlazor.Variant.Filled));
        // The button turns green on success and red on failure. It calls Close either way.
        __builder2.AddComponentParameter(32, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(State.Success ? MudBlazor.Color.Success : MudBlazor.Color.Error));
        __builder2.AddComponentParameter(33, "Class", (object)"hugin-progress-ok mt-3");
        __builder2.AddComponentParameter(34, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ((System.Action)(() => Close())))));
        __builder2.AddComponentParameter(35, "Style", (object)
        "text-transform: none; font-weight: 700;");
        __builder2.AddAttribute(36, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
            __builder3.AddMarkupContent(37, "\n                    Tamam\n                ");
        }
        ));
        __builder2.CloseComponent();
    }
    __builder2.CloseElement();
}
));
__builder.CloseComponent();
__builder.AddMarkupContent(38, "\n\n");
// No rule targets .is-busy. The busy look is simply the base animations (blinking LED, moving
// head, feeding paper), and the .is-done and .is-fail rules override them: done stops the LED and
// head and eases the sheet to -8%, while fail turns the LED red and halts the sheet at -22% with
// reduced opacity.
__builder.AddMarkupContent(39, "<style>\n    .hugin-progress-modal {\n        border-radius: 22px !important;\n        background: var(--mud-palette-surface) !important;\n        border: 1px solid var(--mud-palette-lines-default);\n        box-shadow: 0 28px 64px rgba(0, 0, 0, 0.32);\n        max-width: 380px !important;\n        width: min(92vw, 380px);\n        overflow: hidden;\n        animation: huginModalIn 0.4s cubic-bezier(0.16, 1, 0.3, 1) both;\n    }\n    .hugin-progress-modal .mud-dialog-content { padding: 0 !important; }\n\n    @keyframes huginModalIn {\n        from { opacity: 0; transform: translateY(22px) scale(0.94); }\n        to { opacity: 1; transform: translateY(0) scale(1); }\n    }\n\n    .hugin-progress-body {\n        padding: 24px 22px 20px;\n        display: flex;\n        flex-direction: column;\n        align-items: center;\n        text-align: center;\n    }\n\n    .hugin-printer {\n        width: 176px;\n        margin-bottom: 18px;\n        filter: drop-shadow(0 12px 20px rgba(0, 0, 0, 0.2));\n    }\n\n    .hugin-printer-lid {\n        height: 38px;\n        border-radius: 14px 14px 4px 4px;\n        background: linear-gradient(180deg, #4a5160 0%, #232830 100%);\n        display: flex;\n        align-items: center;\n        justify-content: space-between;\n        padding: 0 16px;\n    }\n\n    .hugin-brand {\n        color: #f8fafc;\n        font-size: 0.7rem;\n        font-weight: 800;\n        letter-spacing: 0.22em;\n    }\n\n    .hugin-led {\n        width: 8px;\n        height: 8px;\n        border-radius: 50%;\n        background: #22c55e;\n        box-shadow: 0 0 10px #22c55e;\n        animation: huginLed 1s ease-in-out infinite;\n    }\n    .is-fail .hugin-led {\n        background: #ef4444;\n        box-shadow: 0 0 10px #ef4444;\n        animation: none;\n    }\n    .is-done .hugin-led { animation: none; }\n\n    @keyframes huginLed {\n        0%, 100% { opacity: 0.35; }\n        50% { opacity: 1; }\n    }\n\n    .hugin-head {\n        height: 6px;\n        margin: 0 12px;\n        border-radius: 2px;\n        background: linear-gradient(90deg, transparent, #38bdf8, transparent);\n        opacity: 0.85;\n        animation: huginHead 0.9s linear infinite;\n    }\n    .is-done .hugin-head,\n    .is-fail .hugin-head { animation: none; opacity: 0.25; }\n\n    @keyframes huginHead {\n        0% { transform: translateX(-18px); opacity: 0.25; }\n        50% { opacity: 1; }\n        100% { transform: translateX(18px); opacity: 0.25; }\n    }\n\n    .hugin-slot {\n        height: 132px;\n        margin: 0 10px;\n        overflow: hidden;\n        background: linear-gradient(180deg, #151920 0%, #0b0e13 100%);\n        position: relative;\n    }\n    .hugin-slot::before {\n        content: \"\";\n        position: absolute;\n        left: 0; right: 0; top: 0;\n        height: 16px;\n        background: linear-gradient(180deg, rgba(0,0,0,0.55), transparent);\n        z-index: 2;\n        pointer-events: none;\n    }\n\n    .hugin-receipt-roll {\n        width: 122px;\n        margin: 0 auto;\n        overflow: hidden;\n        height: 100%;\n    }\n\n    .hugin-receipt-sheet {\n        width: 122px;\n        padding: 10px 12px 16px;\n        background:\n            repeating-linear-gradient(180deg, #fffaf0 0 22px, #fff6e4 22px 23px);\n        box-shadow: 0 10px 18px rgba(0, 0, 0, 0.28);\n        animation: huginReceiptFeed 2.4s linear infinite;\n        transform: translateY(-40%);\n    }\n    .is-done .hugin-receipt-sheet {\n        animation: huginReceiptStop 0.55s ease-out forwards;\n    }\n    .is-fail .hugin-receipt-sheet {\n        animation: huginReceiptHalt 0.4s ease-out forwards;\n    }\n\n    @keyframes huginReceiptFeed {\n        from { transform: translateY(-48%); }\n        to { transform: translateY(0%); }\n    }\n    @keyframes huginReceiptStop {\n        to { transform: translateY(-8%); }\n    }\n    @keyframes huginReceiptHalt {\n        to { transform: translateY(-22%); opacity: 0.7; }\n    }\n\n    .hugin-rx-title {\n        font-size: 0.68rem;\n        font-weight: 800;\n        letter-spacing: 0.14em;\n        color: #0f172a;\n        margin-top: 6px;\n    }\n    .hugin-rx-sub {\n        font-size: 0.58rem;\n        color: #64748b;\n        margin-bottom: 4px;\n    }\n    .hugin-rx-dash {\n        height: 1px;\n        margin: 6px 0;\n        background: repeating-linear-gradient(90deg, #94a3b8 0 4px, transparent 4px 8px);\n    }\n    .hugin-rx-line {\n        display: block;\n        height: 5px;\n        border-radius: 99px;\n        background: #cbd5e1;\n        margin: 6px 0;\n    }\n    .hugin-rx-line.w80 { width: 80%; }\n    .hugin-rx-line.w62 { width: 62%; }\n    .hugin-rx-line.w90 { width: 90%; }\n    .hugin-rx-line.w55 { width: 55%; }\n    .hugin-rx-line.w74 { width: 74%; }\n    .hugin-rx-line.w88 { width: 88%; }\n    .hugin-rx-line.accent { background: #0ea5e9; opacity: 0.55; }\n\n    .hugin-printer-base {\n        height: 18px;\n        border-radius: 0 0 14px 14px;\n        background: linear-gradient(180deg, #2d333e 0%, #15181e 100%);\n    }\n\n    .hugin-progress-title {\n        font-weight: 800 !important;\n        color: var(--mud-palette-text-primary);\n    }\n    .hugin-progress-msg {\n        color: var(--mud-palette-text-secondary);\n        line-height: 1.45;\n        margin-top: 4px;\n        min-height: 2.4em;\n    }\n    .hugin-receipt-no {\n        margin-top: 8px;\n        padding: 6px 12px;\n        border-radius: 999px;\n        background: rgba(14, 165, 233, 0.12);\n        color: var(--mud-palette-text-primary);\n        font-weight: 800;\n        font-size: 0.86rem;\n    }\n    .hugin-progress-bar { width: 100%; border-radius: 99px; }\n    .hugin-progress-ok { min-width: 140px; border-radius: 10px; }\n</style>");
        }

        protected override void OnInitialized()
        {
            // Must be undone in Dispose, or the shared State keeps calling into this component
            // after the dialog is gone.
            State.Changed += OnStateChanged;
        }

        /// <summary>
        /// This is async void because it is an event handler. Nothing awaits it, so both expected
        /// exceptions are caught here rather than left to escape. Changed may be raised outside the
        /// renderer's context, so the re-render is marshalled through InvokeAsync.
        /// </summary>
        private async void OnStateChanged()
        {
            try
            {
                await InvokeAsync(StateHasChanged);

                // The previous timer is cancelled before deciding anything. Example: success at
                // t=0 schedules a close at 1800 ms. If a change to failure arrives at 1000 ms, it
                // cancels that timer, and the earlier call's Task.Delay throws
                // TaskCanceledException, which is swallowed.
                _autoCloseCts?.Cancel();
                // Busy or failed states schedule nothing. A failure therefore stays visible until
                // the operator presses the button.
                if (State.IsBusy || !State.Success)
                    return;

                _autoCloseCts = new CancellationTokenSource();
                // The operator sees the success state and receipt number for 1800 ms before the
                // dialog closes itself.
                await Task.Delay(1800, _autoCloseCts.Token);
                MudDialog.Close();
            }
            catch (TaskCanceledException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Does nothing while busy. This matches the render, which shows no button in that state.
        /// </summary>
        private void Close()
        {
            if (State.IsBusy)
                return;

            // Cancelling the pending auto-close prevents a second MudDialog.Close call after the
            // operator has already closed the dialog.
            _autoCloseCts?.Cancel();
            MudDialog.Close();
        }

        /// <summary>
        /// Cancelling before disposing wakes any pending Task.Delay. The waiting handler then ends
        /// through its TaskCanceledException catch instead of closing a dialog that is already
        /// being torn down.
        /// </summary>
        public void Dispose()
        {
            State.Changed -= OnStateChanged;
            _autoCloseCts?.Cancel();
            _autoCloseCts?.Dispose();
        }
    }
}
