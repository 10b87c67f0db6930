/*
 * Runs an inventory count page. The page builds a cart of counted product lines from text lookups,
 * a camera toggle and a product search dialog, then saves it through a two-step confirmation. The
 * lines, status text, choices and draft id live in the injected CountCartService, and pending
 * commands live in ShopCommandService. The component itself keeps only the text field value and a
 * saving flag. Input flows from the text field into _barcode, then through Enter or the find
 * button into Shop lookups or the search dialog, and ends as new CountLine rows. The event
 * subscriptions made in OnInitialized re-render the page on every cart, shop or camera change, and
 * Dispose removes them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxveRo.Components.Pages.InventoryComponents;
using IxveRo.Services.Shop;

namespace IxveRo.Components.Pages;

/// <summary>
/// The Route attribute on the class makes this hand-built component routable, because the render
/// tree is written in BuildRenderTree rather than generated from markup.
/// </summary>
[Route("/inventory")]
public class Inventory : ComponentBase, IDisposable
{
    /// <summary>
    /// These constants are inner SVG markup strings passed as MudIcon Icon parameters; MudIcon
    /// places them inside its own svg element.
    /// </summary>
    private const string HeaderIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 2H4c-1 0-2 .9-2 2v3.01c0 .72.43 1.34 1 1.69V20c0 1.1 1.1 2 2 2h14c.9 0 2-.9 2-2V8.7c.57-.35 1-.97 1-1.69V4c0-1.1-1-2-2-2zm-5 12H9v-2h6v2zm5-7H4V4l16-.02V7z\"/>";
    private const string InfoIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z\"/>";
    private const string HelpIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11 18h2v-2h-2v2zm1-16C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8zm0-14c-2.21 0-4 1.79-4 4h2c0-1.1.9-2 2-2s2 .9 2 2c0 2-3 1.75-3 5h2c0-2.25 3-2.5 3-5 0-2.21-1.79-4-4-4z\"/>";
    private const string ScanIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M9.5,6.5v3h-3v-3H9.5 M11,5H5v6h6V5L11,5z M9.5,14.5v3h-3v-3H9.5 M11,13H5v6h6V13L11,13z M17.5,6.5v3h-3v-3H17.5 M19,5h-6v6 h6V5L19,5z M13,13h1.5v1.5H13V13z M14.5,14.5H16V16h-1.5V14.5z M16,13h1.5v1.5H16V13z M13,16h1.5v1.5H13V16z M14.5,17.5H16V19h-1.5 V17.5z M16,16h1.5v1.5H16V16z M17.5,14.5H19V16h-1.5V14.5z M17.5,17.5H19V19h-1.5V17.5z M22,7h-2V4h-3V2h5V7z M22,22v-5h-2v3h-3v2 H22z M2,22h5v-2H4v-3H2V22z M2,2v5h2V4h3V2H2z\"/>";
    private const string CameraOffIcon = "<path d=\"M0 0h24v24H0zm0 0h24v24H0z\" fill=\"none\"/><path d=\"M21 6.5l-4 4V7c0-.55-.45-1-1-1H9.82L21 17.18V6.5zM3.27 2L2 3.27 4.73 6H4c-.55 0-1 .45-1 1v10c0 .55.45 1 1 1h12c.21 0 .39-.08.54-.18L19.73 21 21 19.73 3.27 2z\"/>";
    private const string CameraIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><circle cx=\"12\" cy=\"12\" r=\"3.2\"/><path d=\"M9 2L7.17 4H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2h-3.17L15 2H9zm3 15c-2.76 0-5-2.24-5-5s2.24-5 5-5 5 2.24 5 5-2.24 5-5 5z\"/>";
    private const string SearchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
    private const string CloseIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";
    private const string EmptyIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,2H4C3,2,2,2.9,2,4v3.01C2,7.73,2.43,8.35,3,8.7V20c0,1.1,1.1,2,2,2h14c0.9,0,2-0.9,2-2V8.7c0.57-0.35,1-0.97,1-1.69V4 C22,2.9,21,2,20,2z M15,14H9v-2h6V14z M20,7H4V4h16V7z\"/></g>";
    private const string ClearIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 16h4v2h-4zm0-8h7v2h-7zm0 4h6v2h-6zM3 18c0 1.1.9 2 2 2h6c1.1 0 2-.9 2-2V8H3v10zM14 5h-3l-1-1H6L5 5H2v2h12z\"/>";
    private const string SaveIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";

    /// <summary>
    /// Cart is read and mutated directly here (Lines, StatusText, Choices, DraftId,
    /// CurrentProductId). Shop runs lookups, camera and save commands and exposes the pending
    /// confirmation. Camera supplies IsOpen and the StateChanged event.
    /// </summary>
    [Inject] private SalesWarmupService SalesWarmup { get; set; } = default!;
    [Inject] private IBarcodeCamera Camera { get; set; } = default!;
    [Inject] private ShopCommandService Shop { get; set; } = default!;
    [Inject] private CountCartService Cart { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;

    /// <summary>
    /// This holds the text field's value. It is set on each keystroke through ValueChanged, and is
    /// cleared after a successful lookup or after the picker returns a selection.
    /// </summary>
    private string _barcode = string.Empty;

    /// <summary>
    /// Sequence numbers are literal constants, one per call site, so Blazor's diff can match frames
    /// between renders. The choice loop reuses the same numbers for every chip.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Sayım Sepeti | PelvaZa")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "cnt-shell");

        builder.OpenElement(6, "header");
        builder.AddAttribute(7, "class", "cnt-header");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "d-flex align-center gap-2");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "cnt-icon-badge");
        builder.OpenComponent<MudIcon>(12);
        builder.AddComponentParameter(13, "Icon", HeaderIcon);
        builder.AddComponentParameter(14, "Size", Size.Small);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n            ");
        builder.AddMarkupContent(16, "<div><h1 class=\"cnt-title\">Sayım Sepeti</h1>\r\n                <p class=\"cnt-sub\">Stok, onaydan sonra güncellenir.</p></div>");
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n        ");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "cnt-sum-badge");
        // This badge reads Cart.Lines.Count on every render and stays current because Cart.Changed
        // triggers Refresh.
        builder.AddContent(20, Cart.Lines.Count);
        builder.AddMarkupContent(21, " ürün");
        builder.CloseElement();
        builder.CloseElement();

        // The note is hidden when the status is blank or exactly equals the literal compared here.
        // Any other text, including the messages this page writes after adding or removing lines,
        // is shown.
        if (!string.IsNullOrWhiteSpace(Cart.StatusText) && Cart.StatusText != "Sayım sepeti boş.")
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "cnt-note");
            builder.OpenComponent<MudIcon>(24);
            builder.AddComponentParameter(25, "Icon", InfoIcon);
            builder.AddComponentParameter(26, "Size", Size.Small);
            builder.AddComponentParameter(27, "Class", "cnt-note-icon");
            builder.CloseComponent();
            builder.AddMarkupContent(28, "\r\n            ");
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "cnt-note-text");
            builder.AddContent(31, Cart.StatusText);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The inline confirm strip appears only while Shop.PendingKind equals "save-count". Its
        // buttons call the same ConfirmAsync and DeclineAsync used by the message box path in
        // SaveAsync, so a save can be confirmed from either place.
        if (Shop.PendingKind == "save-count")
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "cnt-confirm");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "d-flex align-center gap-2");
            builder.OpenComponent<MudIcon>(36);
            builder.AddComponentParameter(37, "Icon", HelpIcon);
            builder.AddComponentParameter(38, "Size", Size.Small);
            builder.AddComponentParameter(39, "Class", "cnt-confirm-icon");
            builder.CloseComponent();
            builder.AddMarkupContent(40, "\r\n                ");
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "cnt-confirm-text");
            builder.AddContent(43, Shop.PendingMessage);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(44, "\r\n            ");
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "d-flex gap-2");
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "type", "button");
            builder.AddAttribute(49, "class", "cnt-btn cnt-btn-primary cnt-btn-sm");
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
            builder.AddContent(51, "Evet, kaydet");
            builder.CloseElement();
            builder.AddMarkupContent(52, "\r\n                ");
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "type", "button");
            builder.AddAttribute(55, "class", "cnt-btn cnt-btn-danger cnt-btn-sm");
            builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeclineAsync));
            builder.AddMarkupContent(57, "Vazgeç");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // One chip is rendered per entry in Cart.Choices. Each foreach iteration gets its own
        // choice variable, so each chip's lambda sends its own Id to ChooseAsync.
        if (Cart.Choices.Count > 0)
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "cnt-choices");
            builder.AddMarkupContent(60, "<span class=\"cnt-choices-label\">Ürün Seçin:</span>\r\n            ");
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "cnt-choices-list");
            foreach (var choice in Cart.Choices)
            {
                builder.OpenElement(63, "button");
                builder.AddAttribute(64, "type", "button");
                builder.AddAttribute(65, "class", "cnt-choice-chip");
                builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseAsync(choice.Id)));
                builder.AddContent(67, choice.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "cnt-barcode-card");
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "cnt-barcode-input-wrap");
        builder.OpenComponent<MudTextField<string>>(72);
        // With Immediate set, ValueChanged fires on each input rather than on blur. This keeps
        // _barcode current by the time the Enter keydown reaches OnBarcodeKey.
        builder.AddComponentParameter(73, "Immediate", true);
        builder.AddComponentParameter(74, "Label", "Ürün / Barkod");
        builder.AddComponentParameter(75, "Placeholder", "Barkod okutun veya ürün adı / kod yazın...");
        builder.AddComponentParameter(76, "Variant", Variant.Outlined);
        builder.AddComponentParameter(77, "Margin", Margin.Dense);
        builder.AddComponentParameter(78, "Adornment", Adornment.Start);
        builder.AddComponentParameter(79, "AdornmentIcon", ScanIcon);
        builder.AddComponentParameter(80, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnBarcodeKey));
        builder.AddComponentParameter(81, "Class", "cnt-barcode-field");
        builder.AddComponentParameter(82, "Value", _barcode);
        // The callback is created with this component as receiver, so the assignment is followed
        // by a re-render of the page.
        builder.AddComponentParameter(83, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _barcode = value));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(84, "\r\n        ");

        builder.OpenElement(85, "button");
        builder.AddAttribute(86, "type", "button");
        // The class, title, icon and label of the camera button all follow Camera.IsOpen. They
        // update when Camera.StateChanged fires, not when ToggleCamera returns.
        builder.AddAttribute(87, "class", "cnt-btn cnt-btn-cam " + (Camera.IsOpen ? "is-cam-active" : ""));
        builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCamera));
        builder.AddAttribute(89, "title", Camera.IsOpen ? "Kamerayı Kapat" : "Kamera ile Barkod Tara");
        builder.OpenComponent<MudIcon>(90);
        builder.AddComponentParameter(91, "Icon", Camera.IsOpen ? CameraOffIcon : CameraIcon);
        builder.AddComponentParameter(92, "Size", Size.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(93, "\r\n            ");
        builder.OpenElement(94, "span");
        builder.AddContent(95, Camera.IsOpen ? "Kapat" : "Kamera");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(96, "\r\n        ");

        builder.OpenElement(97, "button");
        builder.AddAttribute(98, "type", "button");
        builder.AddAttribute(99, "class", "cnt-btn cnt-btn-find");
        // The find button skips the direct lookup that Enter performs and always opens the search
        // dialog, seeded with the current text.
        builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FindBarcodeAsync));
        builder.AddAttribute(101, "title", "Ürünü Bul");
        builder.OpenComponent<MudIcon>(102);
        builder.AddComponentParameter(103, "Icon", SearchIcon);
        builder.AddComponentParameter(104, "Size", Size.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(105, "\r\n            ");
        builder.AddMarkupContent(106, "<span>Bul</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(107, "\r\n\r\n    \r\n    ");

        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "cnt-table-frame");
        builder.OpenComponent<MudTable<CountLine>>(110);
        // The table is handed the live Cart.Lines list. Rows added or removed by the handlers
        // appear on the next render without copying the list.
        builder.AddComponentParameter(111, "Items", (IEnumerable<CountLine>)Cart.Lines);
        builder.AddComponentParameter(112, "Dense", true);
        builder.AddComponentParameter(113, "Hover", true);
        builder.AddComponentParameter(114, "FixedHeader", true);
        builder.AddComponentParameter(115, "Height", "100%");
        builder.AddComponentParameter(116, "Breakpoint", Breakpoint.None);
        builder.AddComponentParameter(117, "Class", "cnt-table");
        builder.AddComponentParameter(118, "Elevation", 0);
        // There are seven header cells matching the seven row cells; the last one has no label and
        // sits over the per-row remove button.
        builder.AddAttribute(119, "HeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudTh>(120);
            header.AddAttribute(121, "ChildContent", (RenderFragment)(cell => cell.AddMarkupContent(122, "Ürün")));
            header.CloseComponent();
            header.AddMarkupContent(123, "\r\n                ");
            header.OpenComponent<MudTh>(124);
            header.AddComponentParameter(125, "Style", "width: clamp(110px, 14vw, 160px);");
            header.AddAttribute(126, "ChildContent", (RenderFragment)(cell => cell.AddContent(127, "Barkod")));
            header.CloseComponent();
            header.AddMarkupContent(128, "\r\n                ");
            header.OpenComponent<MudTh>(129);
            header.AddComponentParameter(130, "Style", "width: 75px;");
            header.AddAttribute(131, "ChildContent", (RenderFragment)(cell => cell.AddContent(132, "Birim")));
            header.CloseComponent();
            header.AddMarkupContent(133, "\r\n                ");
            header.OpenComponent<MudTh>(134);
            header.AddComponentParameter(135, "Style", "width: 120px; text-align: right;");
            header.AddAttribute(136, "ChildContent", (RenderFragment)(cell => cell.AddContent(137, "Mevcut Stok")));
            header.CloseComponent();
            header.AddMarkupContent(138, "\r\n                ");
            header.OpenComponent<MudTh>(139);
            header.AddComponentParameter(140, "Style", "width: 150px; text-align: right;");
            header.AddAttribute(141, "ChildContent", (RenderFragment)(cell => cell.AddMarkupContent(142, "Sayılan Miktar")));
            header.CloseComponent();
            header.AddMarkupContent(143, "\r\n                ");
            header.OpenComponent<MudTh>(144);
            header.AddComponentParameter(145, "Style", "width: 120px; text-align: right;");
            header.AddAttribute(146, "ChildContent", (RenderFragment)(cell => cell.AddMarkupContent(147, "Stok Farkı")));
            header.CloseComponent();
            header.AddMarkupContent(148, "\r\n                ");
            header.OpenComponent<MudTh>(149);
            header.AddComponentParameter(150, "Style", "width: 52px; text-align: center;");
            header.CloseComponent();
        }));
        // The RowTemplate receives each CountLine as context. Every cell lambda below reads that
        // row's object, and the counted field and remove button write back through it.
        builder.AddAttribute(151, "RowTemplate", (RenderFragment<CountLine>)(context => row =>
        {
            row.OpenComponent<MudTd>(152);
            row.AddComponentParameter(153, "DataLabel", "Ürün");
            row.AddAttribute(154, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenElement(155, "span");
                cell.AddAttribute(156, "class", "cnt-prod-name");
                cell.AddContent(157, context.Name);
                cell.CloseElement();
            }));
            row.CloseComponent();
            row.AddMarkupContent(158, "\r\n                ");

            row.OpenComponent<MudTd>(159);
            row.AddComponentParameter(160, "DataLabel", "Barkod");
            row.AddAttribute(161, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenElement(162, "span");
                cell.AddAttribute(163, "class", "cnt-prod-barcode");
                // A line without a barcode shows a dash instead of an empty cell.
                cell.AddContent(164, context.Barcode ?? "-");
                cell.CloseElement();
            }));
            row.CloseComponent();
            row.AddMarkupContent(165, "\r\n                ");

            row.OpenComponent<MudTd>(166);
            row.AddComponentParameter(167, "DataLabel", "Birim");
            row.AddAttribute(168, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenElement(169, "span");
                cell.AddAttribute(170, "class", "cnt-prod-unit");
                cell.AddContent(171, context.Unit);
                cell.CloseElement();
            }));
            row.CloseComponent();
            row.AddMarkupContent(172, "\r\n                ");

            row.OpenComponent<MudTd>(173);
            row.AddComponentParameter(174, "DataLabel", "Mevcut Stok");
            row.AddComponentParameter(175, "Style", "text-align: right;");
            row.AddAttribute(176, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenElement(177, "span");
                cell.AddAttribute(178, "class", "cnt-prod-stock");
                // SystemQty is the product's StockQuantity as it was when the line was added, and
                // it is not refreshed while the line sits in the cart.
                cell.AddContent(179, ShopVoiceLogic.Qty(context.SystemQty));
                cell.CloseElement();
            }));
            row.CloseComponent();
            row.AddMarkupContent(180, "\r\n                ");

            row.OpenComponent<MudTd>(181);
            row.AddComponentParameter(182, "DataLabel", "Sayılan Miktar");
            row.AddComponentParameter(183, "Style", "text-align: right;");
            row.AddAttribute(184, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenElement(185, "div");
                cell.AddAttribute(186, "class", "cnt-counted-wrap");
                // The field shows CountedQty and sends edits to OnCounted instead of binding
                // directly. This lets every change clamp the value, invalidate the pending command
                // and touch the cart.
                cell.OpenComponent<MudNumericField<decimal>>(187);
                cell.AddComponentParameter(188, "Value", context.CountedQty);
                cell.AddComponentParameter(189, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => OnCounted(context, value)));
                cell.AddComponentParameter(190, "HideSpinButtons", true);
                cell.AddComponentParameter(191, "Variant", Variant.Outlined);
                cell.AddComponentParameter(192, "Margin", Margin.Dense);
                // N3 shows three decimal places; for example 12.5 displays as 12.500, with
                // separators following the current culture.
                cell.AddComponentParameter(193, "Format", "N3");
                // Min keeps the spinner-free field at zero or above, and OnCounted clamps again
                // for any negative value that still reaches it.
                cell.AddComponentParameter(194, "Min", 0m);
                cell.AddComponentParameter(195, "Immediate", true);
                cell.AddComponentParameter(196, "Class", "cnt-counted-input");
                cell.CloseComponent();
                cell.CloseElement();
            }));
            row.CloseComponent();
            row.AddMarkupContent(197, "\r\n                ");

            row.OpenComponent<MudTd>(198);
            row.AddComponentParameter(199, "DataLabel", "Stok Farkı");
            row.AddComponentParameter(200, "Style", "text-align: right;");
            row.AddAttribute(201, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenElement(202, "span");
                // The span's class is picked by the sign of Difference through DifferenceClass;
                // the number itself is formatted by ShopVoiceLogic.Qty.
                cell.AddAttribute(203, "class", DifferenceClass(context));
                cell.AddContent(204, ShopVoiceLogic.Qty(context.Difference));
                cell.CloseElement();
            }));
            row.CloseComponent();
            row.AddMarkupContent(205, "\r\n                ");

            row.OpenComponent<MudTd>(206);
            row.AddComponentParameter(207, "Style", "text-align: center;");
            row.AddAttribute(208, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenElement(209, "button");
                cell.AddAttribute(210, "type", "button");
                cell.AddAttribute(211, "class", "cnt-row-del-btn");
                // The closure captures this row's CountLine, and Remove deletes that exact object
                // from Cart.Lines.
                cell.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(context)));
                cell.AddAttribute(213, "title", "Satırı Çıkar");
                cell.OpenComponent<MudIcon>(214);
                cell.AddComponentParameter(215, "Icon", CloseIcon);
                cell.AddComponentParameter(216, "Size", Size.Small);
                cell.CloseComponent();
                cell.CloseElement();
            }));
            row.CloseComponent();
        }));
        // This empty state is shown by MudTable when Cart.Lines has no items, which is also when
        // both footer buttons are disabled.
        builder.AddAttribute(217, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenElement(218, "div");
            empty.AddAttribute(219, "class", "cnt-empty-state");
            empty.OpenComponent<MudIcon>(220);
            empty.AddComponentParameter(221, "Icon", EmptyIcon);
            empty.AddComponentParameter(222, "Size", Size.Large);
            empty.AddComponentParameter(223, "Class", "cnt-empty-icon");
            empty.CloseComponent();
            empty.AddMarkupContent(224, "\r\n                    ");
            empty.AddMarkupContent(225, "<p class=\"cnt-empty-title\">Sayım sepeti boş</p>\r\n                    ");
            empty.AddMarkupContent(226, "<p class=\"cnt-empty-desc\">Barkod okutun, kamera açın veya ürün adı / kod yazıp Bul’a basın.</p>");
            empty.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(227, "\r\n\r\n    ");

        builder.OpenElement(228, "footer");
        builder.AddAttribute(229, "class", "cnt-footer");
        builder.OpenElement(230, "button");
        builder.AddAttribute(231, "type", "button");
        builder.AddAttribute(232, "class", "cnt-btn cnt-btn-danger");
        builder.AddAttribute(233, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
        // Cancelling an empty cart is blocked here, so CancelAsync only runs with at least one
        // line.
        builder.AddAttribute(234, "disabled", Cart.Lines.Count == 0);
        builder.AddAttribute(235, "title", "Sayımı İptal Et");
        builder.OpenComponent<MudIcon>(236);
        builder.AddComponentParameter(237, "Icon", ClearIcon);
        builder.AddComponentParameter(238, "Size", Size.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(239, "\r\n            ");
        builder.AddMarkupContent(240, "<span>Sayımı İptal Et</span>");
        builder.CloseElement();
        builder.AddMarkupContent(241, "\r\n        ");
        builder.OpenElement(242, "button");
        builder.AddAttribute(243, "type", "button");
        builder.AddAttribute(244, "class", "cnt-btn cnt-btn-primary cnt-btn-save");
        builder.AddAttribute(245, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Save is disabled while the cart is empty or while ConfirmAsync is running. SaveAsync
        // itself does not set _saving, so the button stays enabled while its message box is open.
        builder.AddAttribute(246, "disabled", Cart.Lines.Count == 0 || _saving);
        builder.AddAttribute(247, "title", "Sayımı Kaydet");
        // The spinner replaces the icon only during ConfirmAsync, between setting _saving and its
        // finally block.
        if (_saving)
        {
            builder.OpenComponent<MudProgressCircular>(248);
            builder.AddComponentParameter(249, "Size", Size.Small);
            builder.AddComponentParameter(250, "Indeterminate", true);
            builder.CloseComponent();
            builder.AddMarkupContent(251, "\r\n                ");
            builder.AddMarkupContent(252, "<span>Kaydediliyor...</span>");
        }
        else
        {
            builder.OpenComponent<MudIcon>(253);
            builder.AddComponentParameter(254, "Icon", SaveIcon);
            builder.AddComponentParameter(255, "Size", Size.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(256, "\r\n                ");
            builder.AddMarkupContent(257, "<span>Sayımı Kaydet</span>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// FocusCount is also called at the start of OnBarcodeKey's lookup, ToggleCamera and
    /// OpenProductPickerAsync. SaveAsync, ConfirmAsync, DeclineAsync, CancelAsync and ChooseAsync
    /// do not call it.
    /// </summary>
    protected override void OnInitialized()
    {
        Shop.FocusCount();
        // All three handlers are the same Refresh delegate, and Dispose removes each one. Without
        // that, the services' events would keep a reference to this component.
        Cart.Changed += Refresh;
        Shop.Changed += Refresh;
        Camera.StateChanged += Refresh;
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, so events raised outside it
    /// can still re-render the page. The returned task is not awaited.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Only Enter does anything; every other key just updates the text through ValueChanged.
    /// </summary>
    private async Task OnBarcodeKey(KeyboardEventArgs args)
    {
        if (args.Key != "Enter") return;

        var term = _barcode.Trim();
        // Blank or whitespace-only text opens the picker with no query, so it falls back to
        // _barcode trimmed. For example, "   " becomes "".
        if (term.Length == 0)
        {
            await OpenProductPickerAsync();
            return;
        }

        Shop.FocusCount();

        // The trimmed term is tried first as the second argument and, only if that fails, as the
        // first argument. The second result replaces the first, so its message is the one shown or
        // ignored.
        var result = await Shop.FindProductAsync(null, term);
        if (!result.Success)
            result = await Shop.FindProductAsync(term, null);

        // On success the field is cleared for the next scan. On failure the text is kept and
        // passed to the picker as its initial query.
        if (result.Success)
        {
            Snackbar.Add(result.Message, Severity.Success);
            _barcode = string.Empty;
        }
        else
        {
            await OpenProductPickerAsync(term);
        }
    }

    /// <summary>
    /// The branch depends on Camera.IsOpen at click time. A successful toggle shows an info
    /// snackbar, and a failed one shows a warning carrying Shop's message.
    /// </summary>
    private async Task ToggleCamera()
    {
        Shop.FocusCount();
        var result = Camera.IsOpen
            ? await Shop.CloseCameraAsync()
            : await Shop.OpenCameraAsync();
        Snackbar.Add(result.Message, result.Success ? Severity.Info : Severity.Warning);
    }

    private async Task FindBarcodeAsync() => await OpenProductPickerAsync(_barcode);

    /// <summary>
    /// The dialog returns the products the user picked; this method turns each new one into a
    /// CountLine and reports how many were added.
    /// </summary>
    private async Task OpenProductPickerAsync(string? initialQuery = null)
    {
        Shop.FocusCount();

        var dialogParameters = new DialogParameters<InventoryProductSearchDialog>
        {
            { x => x.InitialQuery, (initialQuery ?? _barcode)?.Trim() }
        };

        // Escape closes the dialog, but a backdrop click does not, so the search cannot be
        // dismissed by an accidental click outside it.
        var options = new DialogOptions
        {
            CloseOnEscapeKey = true,
            MaxWidth = MaxWidth.Large,
            FullWidth = true,
            BackdropClick = false
        };

        var dialog = await DialogService.ShowAsync<InventoryProductSearchDialog>("Sayıma Ürün Seç", dialogParameters, options);
        // This waits until the dialog closes, whether by selection, escape or cancel.
        var result = await dialog.Result;

        // Nothing changes, and _barcode is kept, when the dialog is cancelled or returns anything
        // other than a non-empty List of Models.Product.
        if (result is null || result.Canceled || result.Data is not List<Models.Product> selected || selected.Count == 0) return;

        // The first addition to an empty draft creates a DraftId of 32 hex digits with no dashes
        // (Guid format "N"). Later additions keep the existing id.
        if (string.IsNullOrEmpty(Cart.DraftId))
            Cart.DraftId = Guid.NewGuid().ToString("N");

        var added = 0;
        foreach (var product in selected)
        {
            // Duplicates are detected by ProductId, and each one already in the cart gets its own
            // info snackbar. For example, picking three products of which one is present adds two
            // and shows one info message.
            if (Cart.Lines.Any(line => line.ProductId == product.Id))
            {
                Snackbar.Add($"{product.Name} zaten sayım sepetinde.", Severity.Info);
                continue;
            }

            // CountedQty starts equal to SystemQty, so a freshly added line shows the
            // zero-difference style until the user edits the count.
            Cart.Lines.Add(new CountLine
            {
                ProductId = product.Id,
                Name = product.Name,
                Barcode = product.Barcode,
                Unit = product.Unit,
                SystemQty = product.StockQuantity,
                CountedQty = product.StockQuantity
            });
            // When several products are added, CurrentProductId ends on the last new one in
            // selection order.
            Cart.CurrentProductId = product.Id;
            added++;
        }

        // Status text, Touch and the success snackbar happen only when at least one line was new.
        // If every pick was a duplicate, the cart is left untouched apart from the info messages.
        if (added > 0)
        {
            Cart.StatusText = $"{added} ürün sayım sepetine eklendi. Stok henüz değişmedi.";
            Cart.Touch();
            Snackbar.Add($"{added} ürün eklendi.", Severity.Success);
        }

        // The field is cleared whenever a selection came back, even if all of it was already in
        // the cart.
        _barcode = string.Empty;
    }

    private void OnCounted(CountLine line, decimal value)
    {
        // Negative input is stored as zero, so a value of -3 becomes 0.
        if (value < 0) value = 0;
        line.CountedQty = value;
        // Every count edit calls InvalidatePending before Touch, so each change notifies Shop as
        // well as the cart listeners.
        Shop.InvalidatePending();
        Cart.Touch();
    }

    private void Remove(CountLine line)
    {
        // Removal is by reference, so only the exact row whose button was clicked is taken out,
        // even if other lines share its values.
        Cart.Lines.Remove(line);
        Shop.InvalidatePending();
        Cart.StatusText = "Ürün sayım sepetinden çıkarıldı.";
        Cart.Touch();
    }

    /// <summary>
    /// Saving takes two steps: Shop first prepares a pending save and its message, and only a
    /// confirmation commits it through ConfirmPendingAsync.
    /// </summary>
    private async Task SaveAsync()
    {
        var result = await Shop.RequestSaveCountAsync();
        // When Shop does not ask for confirmation, its message is shown as a warning and nothing
        // is saved.
        if (!result.NeedsConfirmation)
        {
            Snackbar.Add(result.Message, Severity.Warning);
            return;
        }

        // The message box yields a nullable bool; dismissing it without a button gives null.
        var confirmed = await DialogService.ShowMessageBoxAsync("Sayımı kaydet", result.Message, yesText: "Evet, kaydet", cancelText: "Vazgeç");
        // Both null and false count as a refusal, and the prepared pending save is cancelled
        // through Shop.
        if (confirmed != true)
        {
            await Shop.CancelPendingAsync();
            return;
        }

        await ConfirmAsync();
    }

    /// <summary>
    /// This flag is true only while ConfirmPendingAsync is running. It disables the save button and
    /// blocks a second confirm from the inline strip or the message box path.
    /// </summary>
    private bool _saving;

    private async Task ConfirmAsync()
    {
        // A second click that arrives while the first confirm is still awaiting returns
        // immediately instead of confirming twice.
        if (_saving) return;
        _saving = true;
        try
        {
            var result = await Shop.ConfirmPendingAsync();
            // SalesWarmup is notified of a catalog change only after Shop reports a successful
            // save; a failed save only shows its message as a warning.
            if (result.Success)
            {
                try { SalesWarmup.PublishCatalogChanged(false); } catch { }
            }
            Snackbar.Add(result.Message, result.Success ? Severity.Success : Severity.Warning);
        }
        finally
        {
            // The flag is reset in finally, so the save button becomes usable again even if
            // ConfirmPendingAsync throws.
            _saving = false;
        }
    }

    /// <summary>
    /// This is the inline strip's refusal, which cancels the pending command just like declining
    /// the message box in SaveAsync, but shows Shop's reply as info.
    /// </summary>
    private async Task DeclineAsync()
    {
        var result = await Shop.CancelPendingAsync();
        Snackbar.Add(result.Message, Severity.Info);
    }

    /// <summary>
    /// The row's difference sign picks the CSS class: for example, 2 gives cnt-diff-pos, -0.5 gives
    /// cnt-diff-neg and 0 gives cnt-diff-zero.
    /// </summary>
    private static string DifferenceClass(CountLine line) => line.Difference > 0 ? "cnt-diff-pos"
        : line.Difference < 0 ? "cnt-diff-neg"
        : "cnt-diff-zero";

    private static string DifferenceStyle(CountLine line)
    {
        var color = line.Difference < 0
            ? "#dc2626"
            : line.Difference > 0
                ? "#16a34a"
                : "#64748b";
        return "text-align:right;font-weight:800;color:" + color;
    }

    /// <summary>
    /// Clearing the whole count needs an explicit confirm in InventoryConfirmDialog, configured
    /// through the parameters below, before Shop.CancelCountAsync is called.
    /// </summary>
    private async Task CancelAsync()
    {
        var dialogParameters = new DialogParameters<InventoryConfirmDialog>
        {
            { x => x.Title, "Sayımı İptal Et" },
            { x => x.Message, "Sayım sepetindeki tüm ürünler silinecek." },
            { x => x.Hint, "Stok miktarları değişmez." },
            { x => x.ConfirmText, "İptal Et" },
            { x => x.CancelText, "Vazgeç" },
            { x => x.Tone, "danger" },
            { x => x.IconName, "delete" }
        };

        var options = new DialogOptions
        {
            CloseOnEscapeKey = true,
            MaxWidth = MaxWidth.ExtraSmall,
            FullWidth = true,
            BackdropClick = false
        };

        var dialog = await DialogService.ShowAsync<InventoryConfirmDialog>("Sayımı İptal Et", dialogParameters, options);
        var result = await dialog.Result;

        // A cancelled dialog, or a null result, leaves the cart untouched.
        if (result is null || result.Canceled) return;

        // The cart lines are not cleared here directly; clearing is left to Shop.CancelCountAsync,
        // whose message is shown as info.
        var reply = await Shop.CancelCountAsync();
        Snackbar.Add(reply.Message, Severity.Info);
    }

    /// <summary>
    /// The product id comes from the chip clicked in the choices row. Shop's reply is shown as
    /// success or warning depending on its result.
    /// </summary>
    private async Task ChooseAsync(int productId)
    {
        var result = await Shop.AcceptChoiceAsync(productId);
        Snackbar.Add(result.Message, result.Success ? Severity.Success : Severity.Warning);
    }

    /// <summary>
    /// This removes the same Refresh handler that OnInitialized added to each of the three events.
    /// </summary>
    public void Dispose()
    {
        Cart.Changed -= Refresh;
        Shop.Changed -= Refresh;
        Camera.StateChanged -= Refresh;
    }
}
