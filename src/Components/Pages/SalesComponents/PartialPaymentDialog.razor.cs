/*
 * Renders a MudBlazor dialog that splits a fixed total between cash and credit card, building its
 * whole render tree by hand rather than from markup. The user types an amount on an on-screen
 * numpad into a text buffer. Pressing the cash or card button parses that buffer, caps it at what
 * is still unpaid and adds it to that method's running total. The remaining amount is derived from
 * the total and both running totals each time it is read, and it drives the banner colour, the
 * banner icon and whether the completion button is enabled. Completing closes the dialog with a
 * two-element decimal array, cash first and card second, while cancelling closes it without data.
 * A shared closed flag lets only the first of these two take effect.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System.Globalization;

namespace IxveRo.Components.Pages.SalesComponents
{
    /// <summary>
    /// All state lives in private fields changed by event handlers. Every callback is created with
    /// this component as its receiver, so Blazor re-renders the component after each handler
    /// returns. That is how the banner, the totals and the buffer display stay in step without
    /// explicit StateHasChanged calls.
    /// </summary>
    public class PartialPaymentDialog : ComponentBase
    {
        /// <summary>
        /// Filled by the cascade from the enclosing MudBlazor dialog when the component is opened
        /// through the dialog service. Submit and Cancel both close through it, so the component
        /// relies on that cascade being present.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
        /// <summary>
        /// The amount to be split, set by the caller. Nothing here checks its sign or scale. With a
        /// total of 0 the remaining amount starts at 0, and the completion button is enabled
        /// immediately.
        /// </summary>
        [Parameter] public decimal TotalAmount { get; set; }

        /// <summary>
        /// Recomputed on every read, so it always reflects the current totals. Both assign handlers
        /// cap each addition at this value, which keeps it from going below zero while TotalAmount
        /// is not negative. Example: a total of 250 with 100 in cash and 150 on card gives exactly
        /// 0. Decimal subtraction is exact, so the zero tests in the banner, the completion button
        /// and Submit hold exactly.
        /// </summary>
        private decimal _remainingAmount => TotalAmount - _cashAssigned - _creditAssigned;

        /// <summary>
        /// Running cash total. Only AssignCash increases it and nothing decreases it, so an
        /// assignment can be undone only by cancelling the whole dialog. It is returned first in
        /// the result array.
        /// </summary>
        private decimal _cashAssigned;
        /// <summary>
        /// Running card total, changed only by AssignCredit. It is returned second in the result
        /// array.
        /// </summary>
        private decimal _creditAssigned;
        /// <summary>
        /// Set by whichever of Submit or Cancel runs first. Later clicks, such as a fast double
        /// click or close after complete, then return early instead of closing the dialog again. It
        /// also disables the completion button on the next render.
        /// </summary>
        private bool _closed;

        /// <summary>
        /// Text typed on the numpad. The literal "0" doubles as the empty state: AppendNumber
        /// overwrites it instead of appending, the inline clear button is hidden while it holds,
        /// and ClearInput resets to it. Besides digits, the buffer can hold the comma decimal
        /// written by SetAll.
        /// </summary>
        private string _inputBuffer = "0";
        /// <summary>
        /// Turkish culture, used both to format SetAll's value and to parse the buffer. In it the
        /// comma is the decimal separator and the dot is the group separator, which is why
        /// TryReadAmount turns dots into commas first.
        /// </summary>
        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>
        /// Inline style for the remaining-amount banner. It uses the red palette while any amount
        /// is unassigned, including a negative remainder, and the green one only when the remainder
        /// is exactly zero.
        /// </summary>
        private string KalanStyle => _remainingAmount != 0 
            ? "background-color: rgba(239, 68, 68, 0.1); color: #dc2626; border: 1px solid rgba(239, 68, 68, 0.3);" 
            : "background-color: rgba(34, 197, 94, 0.1); color: #16a34a; border: 1px solid rgba(34, 197, 94, 0.3);";

        /// <summary>
        /// Digits are listed in calculator order, so the three-column grid shows 7-8-9 on top and
        /// 1-2-3 at the bottom. The zero key, the fill-all key and the clear key are added
        /// separately and form a fourth row.
        /// </summary>
        private static readonly string[] NumpadDigits = { "7", "8", "9", "4", "5", "6", "1", "2", "3" };

        /// <summary>
        /// SVG path markup passed as the Icon parameter of MudIcon and MudIconButton, which render
        /// it inside an svg element. Several of these constants are reused by more than one
        /// element, such as the cash and card icons in both the summary cards and the assign
        /// buttons.
        /// </summary>
        private const string WalletIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M21 18v1c0 1.1-.9 2-2 2H5c-1.11 0-2-.9-2-2V5c0-1.1.89-2 2-2h14c1.1 0 2 .9 2 2v1h-9c-1.11 0-2 .9-2 2v8c0 1.1.89 2 2 2h9zm-9-2h10V8H12v8zm4-2.5c-.83 0-1.5-.67-1.5-1.5s.67-1.5 1.5-1.5 1.5.67 1.5 1.5-.67 1.5-1.5 1.5z\"/>";
        private const string CloseIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";
        private const string CheckCircleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
        private const string PieChartIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 2v20c-5.07-.5-9-4.79-9-10s3.93-9.5 9-10zm2.03 0v8.99H22c-.47-4.74-4.24-8.52-8.97-8.99zm0 11.01V22c4.74-.47 8.5-4.25 8.97-8.99h-8.97z\"/>";
        private const string ClearCircleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.47 2 2 6.47 2 12s4.47 10 10 10 10-4.47 10-10S17.53 2 12 2zm5 13.59L15.59 17 12 13.41 8.41 17 7 15.59 10.59 12 7 8.41 8.41 7 12 10.59 15.59 7 17 8.41 13.41 12 17 15.59z\"/>";
        private const string CashIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 14V6c0-1.1-.9-2-2-2H3c-1.1 0-2 .9-2 2v8c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2zm-9-1c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm13-6v11c0 1.1-.9 2-2 2H4v-2h17V7h2z\"/>";
        private const string CreditCardIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 4H4c-1.11 0-1.99.89-1.99 2L2 18c0 1.11.89 2 2 2h16c1.11 0 2-.89 2-2V6c0-1.11-.89-2-2-2zm0 14H4v-6h16v6zm0-10H4V6h16v2z\"/>";
        private const string BackspaceIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M22 3H7c-.69 0-1.23.35-1.59.88L0 12l5.41 8.11c.36.53.9.89 1.59.89h15c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-3 12.59L17.59 17 14 13.41 10.41 17 9 15.59 12.59 12 9 8.41 10.41 7 14 10.59 17.59 7 19 8.41 15.41 12 19 15.59z\"/>";
        private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";

        /// <summary>
        /// Stylesheet emitted as raw markup at the top of every render. Its class rules are global,
        /// so other markup on the page using the same class names, such as numpad-btn or
        /// summary-card, would also pick them up. The dialog content is capped at the viewport
        /// height minus 140px and scrolls beyond that. On viewports up to 800px tall, the media
        /// query lowers the heights of the numpad, assign and footer buttons.
        /// </summary>
        private const string Styles = """
            <style>
                .premium-payment-modal {
                    border-radius: 16px !important;
                    background-color: var(--mud-palette-surface);
                    box-shadow: 0 16px 40px rgba(0, 0, 0, 0.2);
                    max-width: 520px !important;
                    width: 100%;
                    overflow: hidden;
                    animation: scaleIn 0.25s cubic-bezier(0.175, 0.885, 0.32, 1.275) forwards;
                }
                @keyframes scaleIn {
                    0% { transform: scale(0.95); opacity: 0; }
                    100% { transform: scale(1); opacity: 1; }
                }
                .premium-payment-modal .mud-dialog-content {
                    padding: 0 !important;
                    max-height: calc(100dvh - 140px);
                    overflow-y: auto;
                }
                .premium-payment-modal .mud-dialog-actions {
                    padding: 0 !important;
                }

                .toplam-badge {
                    background-color: rgba(14, 165, 233, 0.1);
                    border-radius: 12px;
                    padding: 6px 12px;
                    display: flex;
                    flex-direction: column;
                    align-items: flex-end;
                }

                .input-wrapper {
                    border: 2px solid var(--mud-palette-lines-default);
                    border-radius: 12px;
                    background-color: var(--mud-palette-background);
                    position: relative;
                    display: flex;
                    align-items: center;
                    transition: border-color 0.2s;
                }
                .input-wrapper:focus-within {
                    border-color: #0ea5e9;
                }

                .clear-icon-btn {
                    background: none;
                    border: none;
                    color: var(--mud-palette-text-secondary);
                    cursor: pointer;
                    padding: 4px;
                    display: flex;
                    align-items: center;
                    justify-content: center;
                }
                .clear-icon-btn:hover {
                    color: var(--mud-palette-error);
                }

                .kalan-alert {
                    border-radius: 12px;
                    display: flex;
                    align-items: center;
                    font-weight: 700;
                    transition: all 0.3s ease;
                }

                .summary-card {
                    border-radius: 12px;
                    display: flex;
                    align-items: center;
                    padding: 10px 12px;
                }
                .summary-card.nakit {
                    background-color: rgba(34, 197, 94, 0.1);
                }
                .summary-card.kredi {
                    background-color: rgba(14, 165, 233, 0.1);
                }

                .action-btn-main {
                    border-radius: 12px !important;
                    font-weight: 700 !important;
                    height: 52px;
                    box-shadow: 0 4px 6px -1px rgba(0,0,0,0.1) !important;
                    transition: transform 0.1s ease !important;
                    white-space: nowrap !important;
                }
                .action-btn-main:active {
                    transform: scale(0.96);
                }
                .action-btn-main.nakit {
                    background-color: #16a34a !important;
                    color: white !important;
                }
                .action-btn-main.kredi {
                    background-color: #0ea5e9 !important;
                    color: white !important;
                }

                .numpad-btn {
                    border-radius: 12px !important;
                    font-weight: 600 !important;
                    height: 52px;
                    background-color: var(--mud-palette-surface) !important;
                    border: 1px solid var(--mud-palette-lines-default) !important;
                    box-shadow: 0 1px 3px rgba(0,0,0,0.05) !important;
                    color: var(--mud-palette-text-primary) !important;
                    transition: all 0.1s ease !important;
                }
                .numpad-btn:hover {
                    background-color: var(--mud-palette-background-grey) !important;
                }
                .numpad-btn:active {
                    transform: scale(0.95);
                    box-shadow: none !important;
                }
                .numpad-btn.tumu {
                    color: #0ea5e9 !important;
                }
                .numpad-btn.sil {
                    color: #ef4444 !important;
                    border-color: rgba(239, 68, 68, 0.3) !important;
                    background-color: rgba(239, 68, 68, 0.05) !important;
                }

                .bottom-action-btn {
                    border-radius: 12px !important;
                    font-weight: 700 !important;
                    height: 54px;
                    letter-spacing: 0.5px !important;
                    white-space: nowrap !important;
                    display: flex !important;
                    flex-direction: row !important;
                    justify-content: center !important;
                    align-items: center !important;
                }

                @media (max-height: 800px) {
                    .numpad-btn { height: 44px; }
                    .action-btn-main { height: 46px; }
                    .bottom-action-btn { height: 48px; }
                }
            </style>

            """;

        /// <summary>
        /// Builds the dialog by hand. Blazor's diff matches frames across renders by sequence
        /// number, so each literal must stay fixed for its place in the code and rise in order
        /// within a builder. The jumps from 5 to 26 to 204 leave room for the numbers used inside
        /// the title, content and actions fragments, which continue from each starting point.
        /// Reusing or reordering these numbers during an edit can make the diff rebuild or mismatch
        /// parts of the tree.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Emitted as the first frame on every render. Because the string is constant, the diff
            // finds nothing to change after the first render.
            builder.AddMarkupContent(0, Styles);
            builder.OpenComponent<MudDialog>(1);
            // The class hooks the premium-payment-modal rules from Styles onto the dialog. Turning
            // gutters off, together with the zero-padding rules for the content and actions areas,
            // leaves spacing to the inner sections' own utility classes.
            builder.AddComponentParameter(2, "Class", "premium-payment-modal");
            builder.AddComponentParameter(3, "DisableSidePadding", "true");
            builder.AddComponentParameter(4, "Gutters", false);
            // The three slots are passed as RenderFragment delegates over the methods below. Each
            // slot is therefore rebuilt from the current field values whenever this component
            // re-renders.
            builder.AddAttribute(5, "TitleContent", new RenderFragment(BuildTitle));
            builder.AddAttribute(26, "DialogContent", new RenderFragment(BuildContent));
            builder.AddAttribute(204, "DialogActions", new RenderFragment(BuildActions));
            builder.CloseComponent();
        }

        /// <summary>
        /// Header row with the icon and heading on the left and a small close button on the right.
        /// The close button goes through Cancel, so it follows the same closed-flag guard as the
        /// footer cancel button.
        /// </summary>
        private void BuildTitle(RenderTreeBuilder builder)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "d-flex justify-space-between align-center px-4 pt-4 pb-2");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "d-flex align-center");
            builder.OpenComponent<MudIcon>(10);
            builder.AddComponentParameter(11, "Icon", WalletIcon);
            builder.AddComponentParameter(12, "Color", Color.Info);
            builder.AddComponentParameter(13, "Size", Size.Large);
            builder.AddComponentParameter(14, "Class", "mr-2");
            builder.CloseComponent();
            builder.AddMarkupContent(15, " ");
            builder.OpenComponent<MudText>(16);
            builder.AddComponentParameter(17, "Typo", Typo.h5);
            builder.AddComponentParameter(18, "Style", "font-weight: 800;");
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(b => b.AddContent(20, "Parçalı Ödeme")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(21, " ");
            builder.OpenComponent<MudIconButton>(22);
            builder.AddComponentParameter(23, "Icon", CloseIcon);
            builder.AddComponentParameter(24, "Size", Size.Small);
            builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Body of the dialog, top to bottom: total badge, remaining banner, buffer display, the
        /// two running totals, the two assign buttons and the numpad. Every value read here
        /// (TotalAmount, _remainingAmount, _inputBuffer and both totals) is read at render time, so
        /// the whole section reflects each handler's changes after the automatic re-render.
        /// </summary>
        private void BuildContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "px-4 pb-2 pt-2");

            // Total amount
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "d-flex justify-space-between align-center mb-3");
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "toplam-badge w-100");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "d-flex w-100 justify-space-between align-center");
            builder.OpenComponent<MudText>(35);
            builder.AddComponentParameter(36, "Typo", Typo.button);
            builder.AddComponentParameter(37, "Style", "color: #64748b; font-weight: 700; font-size: 0.75rem;");
            builder.AddAttribute(38, "ChildContent", (RenderFragment)(b => b.AddContent(39, "TOPLAM TUTAR")));
            builder.CloseComponent();
            builder.AddMarkupContent(40, " ");
            builder.OpenComponent<MudText>(41);
            builder.AddComponentParameter(42, "Typo", Typo.h5);
            builder.AddComponentParameter(43, "Style", "color: #0ea5e9; font-weight: 800; line-height: 1;");
            builder.AddAttribute(44, "ChildContent", (RenderFragment)(b =>
            {
                // Formatted with "N2" under the current thread culture, unlike SetAll, which
                // always uses Tr. The separators shown here can therefore differ from those in the
                // buffer text.
                b.AddContent(45, TotalAmount.ToString("N2"));
                b.AddContent(46, " ₺");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Remaining amount
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "kalan-alert px-3 py-3 mb-3");
            // KalanStyle and the icon choice below use the same zero test on _remainingAmount, so
            // the banner colour and icon always change together.
            builder.AddAttribute(50, "style", KalanStyle);
            builder.OpenComponent<MudIcon>(51);
            builder.AddComponentParameter(52, "Icon", _remainingAmount == 0 ? CheckCircleIcon : PieChartIcon);
            builder.AddComponentParameter(53, "Size", Size.Small);
            builder.AddComponentParameter(54, "Class", "mr-2");
            builder.CloseComponent();
            builder.AddMarkupContent(55, " ");
            builder.OpenComponent<MudText>(56);
            builder.AddComponentParameter(57, "Typo", Typo.h6);
            builder.AddComponentParameter(58, "Style", "font-weight: 800; margin: 0;");
            builder.AddAttribute(59, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(60, "KALAN: ");
                b.AddContent(61, _remainingAmount.ToString("N2"));
                b.AddContent(62, " ₺");
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // Amount input
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "mb-3");
            builder.OpenComponent<MudText>(66);
            builder.AddComponentParameter(67, "Typo", Typo.button);
            builder.AddComponentParameter(68, "Style", "font-weight: 600; color: var(--mud-palette-text-secondary); margin-bottom: 4px; display: block;");
            builder.AddAttribute(69, "ChildContent", (RenderFragment)(b => b.AddContent(70, "Ödenecek Tutar")));
            builder.CloseComponent();
            builder.AddMarkupContent(71, " ");
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "input-wrapper px-3");
            builder.AddAttribute(74, "style", "height: 52px;");
            builder.OpenComponent<MudText>(75);
            builder.AddComponentParameter(76, "Typo", Typo.h5);
            builder.AddComponentParameter(77, "Style", "font-weight: 600; flex: 1;");
            // Shows the raw buffer text rather than a parsed number. Digits typed after SetAll
            // therefore appear exactly as entered, for example "1234,505".
            builder.AddAttribute(78, "ChildContent", (RenderFragment)(b => b.AddContent(79, _inputBuffer)));
            builder.CloseComponent();
            // The inline clear button appears only when the buffer differs from the "0" sentinel.
            // The "0,00" that SetAll writes when nothing remains counts as different, so the
            // button shows then too.
            if (_inputBuffer != "0")
            {
                builder.OpenElement(80, "button");
                builder.AddAttribute(81, "class", "clear-icon-btn");
                // A plain button element rather than MudButton, so the handler is attached through
                // the lowercase onclick attribute. Like the numpad's clear key, it calls
                // ClearInput.
                builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearInput));
                builder.OpenComponent<MudIcon>(83);
                builder.AddComponentParameter(84, "Icon", ClearCircleIcon);
                builder.AddComponentParameter(85, "Size", Size.Small);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Assigned amounts
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "d-flex gap-2 mb-3");

            // Cash and card summary cards mirror the two running totals, each shown with two
            // decimals and the lira sign.
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "summary-card nakit flex-1");
            builder.OpenComponent<MudIcon>(91);
            builder.AddComponentParameter(92, "Icon", CashIcon);
            builder.AddComponentParameter(93, "Style", "color: #22c55e;");
            builder.AddComponentParameter(94, "Class", "mr-2");
            builder.CloseComponent();
            builder.AddMarkupContent(95, " ");
            builder.OpenElement(96, "div");
            builder.OpenComponent<MudText>(97);
            builder.AddComponentParameter(98, "Typo", Typo.button);
            builder.AddComponentParameter(99, "Style", "font-weight: 700; color: #16a34a; font-size: 0.65rem; line-height: 1;");
            builder.AddAttribute(100, "ChildContent", (RenderFragment)(b => b.AddContent(101, "NAKİT")));
            builder.CloseComponent();
            builder.AddMarkupContent(102, " ");
            builder.OpenComponent<MudText>(103);
            builder.AddComponentParameter(104, "Typo", Typo.subtitle1);
            builder.AddComponentParameter(105, "Style", "font-weight: 800; color: #16a34a; line-height: 1.2;");
            builder.AddAttribute(106, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(107, _cashAssigned.ToString("N2"));
                b.AddContent(108, " ₺");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(109, " ");
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "summary-card kredi flex-1");
            builder.OpenComponent<MudIcon>(112);
            builder.AddComponentParameter(113, "Icon", CreditCardIcon);
            builder.AddComponentParameter(114, "Style", "color: #0ea5e9;");
            builder.AddComponentParameter(115, "Class", "mr-2");
            builder.CloseComponent();
            builder.AddMarkupContent(116, " ");
            builder.OpenElement(117, "div");
            builder.OpenComponent<MudText>(118);
            builder.AddComponentParameter(119, "Typo", Typo.button);
            builder.AddComponentParameter(120, "Style", "font-weight: 700; color: #0284c7; font-size: 0.65rem; line-height: 1;");
            builder.AddAttribute(121, "ChildContent", (RenderFragment)(b => b.AddContent(122, "KREDİ KARTI")));
            builder.CloseComponent();
            builder.AddMarkupContent(123, " ");
            builder.OpenComponent<MudText>(124);
            builder.AddComponentParameter(125, "Typo", Typo.subtitle1);
            builder.AddComponentParameter(126, "Style", "font-weight: 800; color: #0284c7; line-height: 1.2;");
            builder.AddAttribute(127, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(128, _creditAssigned.ToString("N2"));
                b.AddContent(129, " ₺");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // Assign buttons
            builder.OpenElement(131, "div");
            builder.AddAttribute(132, "class", "d-flex gap-2 mb-4");

            // Both assign buttons act on the current buffer. The buffer decides the amount, and
            // the button pressed decides which running total receives it.
            builder.OpenComponent<MudButton>(133);
            builder.AddComponentParameter(134, "Class", "action-btn-main nakit");
            builder.AddComponentParameter(135, "Style", "flex: 1;");
            builder.AddComponentParameter(136, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AssignCash));
            builder.AddAttribute(137, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudIcon>(138);
                b.AddComponentParameter(139, "Icon", CashIcon);
                b.AddComponentParameter(140, "Class", "mr-2");
                b.AddComponentParameter(141, "Size", Size.Small);
                b.AddComponentParameter(142, "Style", "flex-shrink: 0;");
                b.CloseComponent();
                b.AddMarkupContent(143, " ");
                b.AddMarkupContent(144, "<span>NAKİT</span>");
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(145, " ");
            builder.OpenComponent<MudButton>(146);
            builder.AddComponentParameter(147, "Class", "action-btn-main kredi");
            builder.AddComponentParameter(148, "Style", "flex: 1;");
            builder.AddComponentParameter(149, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AssignCredit));
            builder.AddAttribute(150, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudIcon>(151);
                b.AddComponentParameter(152, "Icon", CreditCardIcon);
                b.AddComponentParameter(153, "Class", "mr-2");
                b.AddComponentParameter(154, "Size", Size.Small);
                b.AddComponentParameter(155, "Style", "flex-shrink: 0;");
                b.CloseComponent();
                b.AddMarkupContent(156, " ");
                b.AddMarkupContent(157, "<span>KREDİ KARTI</span>");
            }));
            builder.CloseComponent();

            builder.CloseElement();

            // Numpad
            builder.OpenElement(159, "div");
            builder.AddAttribute(160, "style", "display: grid; grid-template-columns: repeat(3, 1fr); gap: 8px;");
            // One button per digit. The foreach variable is a fresh copy on each iteration, so
            // every lambda appends its own digit. All nine iterations share sequence numbers 161
            // to 169, which the diff handles because the loop always emits the same buttons in the
            // same order.
            foreach (var num in NumpadDigits)
            {
                builder.OpenComponent<MudButton>(161);
                builder.AddComponentParameter(162, "Class", "numpad-btn");
                builder.AddComponentParameter(163, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AppendNumber(num)));
                builder.AddAttribute(164, "ChildContent", (RenderFragment)(b =>
                {
                    b.OpenComponent<MudText>(165);
                    b.AddComponentParameter(166, "Typo", Typo.h6);
                    b.AddComponentParameter(167, "Style", "font-weight: 700;");
                    b.AddAttribute(168, "ChildContent", (RenderFragment)(t => t.AddContent(169, num)));
                    b.CloseComponent();
                }));
                builder.CloseComponent();
            }

            builder.OpenComponent<MudButton>(170);
            builder.AddComponentParameter(171, "Class", "numpad-btn");
            // Zero goes through the same path as the other digits. On an empty buffer it leaves
            // "0" unchanged, so leading zeros cannot build up.
            builder.AddComponentParameter(172, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AppendNumber("0")));
            builder.AddAttribute(173, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudText>(174);
                b.AddComponentParameter(175, "Typo", Typo.h6);
                b.AddComponentParameter(176, "Style", "font-weight: 700;");
                b.AddAttribute(177, "ChildContent", (RenderFragment)(t => t.AddContent(178, "0")));
                b.CloseComponent();
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(179, " ");
            builder.OpenComponent<MudButton>(180);
            builder.AddComponentParameter(181, "Class", "numpad-btn tumu");
            // Fills the buffer with the whole remaining amount, so a single assign press after it
            // settles the rest.
            builder.AddComponentParameter(182, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SetAll));
            builder.AddAttribute(183, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudText>(184);
                b.AddComponentParameter(185, "Typo", Typo.body1);
                b.AddComponentParameter(186, "Style", "font-weight: 800;");
                b.AddAttribute(187, "ChildContent", (RenderFragment)(t => t.AddContent(188, "TÜMÜ")));
                b.CloseComponent();
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(189, " ");
            builder.OpenComponent<MudButton>(190);
            builder.AddComponentParameter(191, "Class", "numpad-btn sil");
            // This key calls ClearInput, so it resets the entire buffer to "0" rather than
            // removing the last character.
            builder.AddComponentParameter(192, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearInput));
            builder.AddAttribute(193, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudIcon>(194);
                b.AddComponentParameter(195, "Icon", BackspaceIcon);
                b.AddComponentParameter(196, "Size", Size.Small);
                b.AddComponentParameter(197, "Class", "mr-1");
                b.CloseComponent();
                b.AddMarkupContent(198, " ");
                b.OpenComponent<MudText>(199);
                b.AddComponentParameter(200, "Typo", Typo.body1);
                b.AddComponentParameter(201, "Style", "font-weight: 800;");
                b.AddAttribute(202, "ChildContent", (RenderFragment)(t => t.AddContent(203, "SİL")));
                b.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Footer row with the outlined cancel button and the filled completion button, which takes
        /// one and a half times the width.
        /// </summary>
        private void BuildActions(RenderTreeBuilder builder)
        {
            builder.OpenElement(205, "div");
            builder.AddAttribute(206, "class", "pa-4 pt-0 w-100 d-flex gap-3");

            builder.OpenComponent<MudButton>(207);
            builder.AddComponentParameter(208, "Class", "bottom-action-btn");
            builder.AddComponentParameter(209, "Variant", Variant.Outlined);
            builder.AddComponentParameter(210, "Style", "color: var(--mud-palette-text-secondary); border-color: var(--mud-palette-lines-default); flex: 1;");
            builder.AddComponentParameter(211, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(212, "ChildContent", (RenderFragment)(b => b.AddContent(213, "İPTAL")));
            builder.CloseComponent();

            builder.AddMarkupContent(214, " ");
            builder.OpenComponent<MudButton>(215);
            builder.AddComponentParameter(216, "Class", "bottom-action-btn");
            builder.AddComponentParameter(217, "Variant", Variant.Filled);
            builder.AddComponentParameter(218, "Color", Color.Success);
            builder.AddComponentParameter(219, "Style", "flex: 1.5; background-color: #22c55e;");
            builder.AddComponentParameter(220, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            // The completion button is enabled only while nothing remains and the dialog is still
            // open. Submit repeats the same test, so the rule holds even if a click arrives before
            // the disabled state has rendered.
            builder.AddComponentParameter(221, "Disabled", _closed || _remainingAmount != 0);
            builder.AddAttribute(222, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudIcon>(223);
                b.AddComponentParameter(224, "Icon", CheckIcon);
                b.AddComponentParameter(225, "Class", "mr-2");
                b.AddComponentParameter(226, "Style", "flex-shrink: 0;");
                b.CloseComponent();
                b.AddMarkupContent(227, " ");
                b.AddMarkupContent(228, "<span>ÖDEMEYİ TAMAMLA</span>");
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        // Numpad actions
        private void AppendNumber(string num)
        {
            // Treats "0" as empty: the first digit replaces it, so pressing 5 then 0 gives "50",
            // not "050". Later digits are appended as text with no length limit. An amount too
            // large for decimal fails to parse, and the assign handlers then leave everything
            // unchanged.
            if (_inputBuffer == "0")
            {
                _inputBuffer = num;
            }
            else
            {
                // After SetAll the buffer already holds a comma decimal, so further digits extend
                // its fractional part. For example, "12,50" followed by 3 becomes "12,503", which
                // parses as 12.503.
                _inputBuffer += num;
            }
        }

        private void ClearInput()
        {
            // Resets to the empty sentinel. It is called by both clear controls and after every
            // successful assignment, so each new amount starts from an empty buffer.
            _inputBuffer = "0";
        }

        private void SetAll()
        {
            // Writes the remaining amount with exactly two decimals and a comma separator, so
            // 1234.5 becomes "1234,50". When nothing remains it writes "0,00", which parses to
            // zero, so the assign buttons then ignore it.
            _inputBuffer = _remainingAmount.ToString("0.00", Tr);
        }

        private bool TryReadAmount(out decimal amount)
        {
            // Dots are turned into commas because tr-TR reads a comma as the decimal separator and
            // a dot as a group separator. The numpad itself adds only digits, so the one comma
            // written by SetAll is the only separator it produces. A parse failure returns false
            // and leaves the totals untouched.
            return decimal.TryParse(_inputBuffer.Replace('.', ','), NumberStyles.Number, Tr, out amount);
        }

        private void AssignCash()
        {
            // Zero, negative and unparsable amounts are ignored. The buffer is also left as it is
            // in those cases, so the rejected text stays visible.
            if (TryReadAmount(out var amount) && amount > 0)
            {
                // Caps the amount at what is unpaid. Example: total 100 with 30 already in cash;
                // typing 90 and pressing the cash button adds only 70, leaving 0 remaining. If
                // nothing remains, the amount becomes 0, so the press adds nothing and just clears
                // the buffer.
                if (amount > _remainingAmount) amount = _remainingAmount;
                _cashAssigned += amount;
                // The buffer is cleared only after a successful addition. The next press then
                // needs a new amount and cannot add the same value twice.
                ClearInput();
            }
        }

        private void AssignCredit()
        {
            // Same rules as AssignCash: only a positive parsed amount counts, it is capped at the
            // unpaid remainder, and the buffer is cleared afterwards. Only the target total
            // differs.
            if (TryReadAmount(out var amount) && amount > 0)
            {
                if (amount > _remainingAmount) amount = _remainingAmount;
                _creditAssigned += amount;
                ClearInput();
            }
        }

        private void Submit()
        {
            // Repeats the completion button's disabled test, because a click can be handled before
            // the re-render that disables the button. An unbalanced split or a second call returns
            // without closing.
            if (_closed || _remainingAmount != 0)
                return;

            // Set before closing, so any click handled afterwards, including the close or cancel
            // buttons, sees the dialog as already closed.
            _closed = true;

            // The result data is a decimal array with cash at index 0 and card at index 1, and
            // callers depend on that order. Because the remaining amount is zero here, the two
            // entries add up to TotalAmount.
            MudDialog.Close(DialogResult.Ok(new[]
            {
                _cashAssigned,
                _creditAssigned
            }));
        }

        private void Cancel()
        {
            // Ignored once Submit or an earlier Cancel has run, so only the first close reaches
            // MudBlazor.
            if (_closed)
                return;

            _closed = true;
            // Closes with a cancelled result and no data, so amounts assigned up to this point are
            // not returned to the caller.
            MudDialog.Cancel();
        }
    }
}
