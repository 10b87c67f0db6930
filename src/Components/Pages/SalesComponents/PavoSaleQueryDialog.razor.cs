/*
 * Shows the results of a PAVO sale lookup in a read-only modal. It renders a fixed heading and
 * note, then a warning carrying ApiMessage when one is given. After that comes either a table of
 * Rows or a notice that nothing was found. Each row fills five columns, and any row with a
 * non-blank Message adds a line below the table, prefixed by its Source. The single button calls
 * Close on the hosting MudBlazor dialog instance with no result argument.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxveRo.Services.Payment.Pavo;
using System.Collections.Generic;

namespace IxveRo.Components.Pages.SalesComponents
{
    public class PavoSaleQueryDialog : ComponentBase
    {
        /// <summary>
        /// Supplied by the enclosing MudDialog; Close acts through it.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

        /// <summary>
        /// Read on every render; an empty list replaces the table with a not-found notice.
        /// </summary>
        [Parameter] public List<PavoSaleQueryRow> Rows { get; set; } = new();
        /// <summary>
        /// Shown as a warning only when it holds non-whitespace text; null, empty and blank values
        /// produce no alert.
        /// </summary>
        [Parameter] public string? ApiMessage { get; set; }

        /// <summary>
        /// Passes no result data, since the dialog only displays information.
        /// </summary>
        private void Close() => MudDialog.Close();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddComponentParameter(1, "Gutters", false);
            builder.AddComponentParameter(2, "Class", "rounded-lg");
            builder.AddComponentParameter(3, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenElement(4, "div");
                content.AddAttribute(5, "class", "px-6 py-3");
                // The content can grow no taller than 70% of the viewport and scrolls past that.
                // Its minimum width is the smaller of 640px and 92% of the viewport width, so on a
                // 500px-wide screen it asks for 460px instead of 640px.
                content.AddAttribute(6, "style", "min-width: min(640px, 92vw); max-height: 70vh; overflow-y: auto;");

                content.OpenComponent<MudText>(7);
                content.AddComponentParameter(8, "Typo", Typo.h6);
                content.AddComponentParameter(9, "Class", "fw-bold mb-1");
                content.AddComponentParameter(10, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(11, "PAVO Satış Sorgula")));
                content.CloseComponent();

                content.OpenComponent<MudText>(13);
                content.AddComponentParameter(14, "Typo", Typo.button);
                content.AddComponentParameter(15, "Color", Color.Secondary);
                content.AddComponentParameter(16, "Class", "mb-3");
                // A fixed note about which lookups can supply rows; it is added as markup because
                // the text is constant.
                content.AddComponentParameter(17, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(18, "PAVO REST geçmiş satışları toplu listelemez. LastProcessedSale son işlenmiş satışı, GetSaleResult ise bilinen SaleNumber / OrderNo kaydını döner.")));
                content.CloseComponent();

                if (!string.IsNullOrWhiteSpace(ApiMessage))
                {
                    content.OpenComponent<MudAlert>(19);
                    content.AddComponentParameter(20, "Severity", Severity.Warning);
                    content.AddComponentParameter(21, "Dense", true);
                    content.AddComponentParameter(22, "Class", "mb-3");
                    // ApiMessage is added with AddContent, which encodes it, so its text is shown
                    // literally and never parsed as HTML.
                    content.AddComponentParameter(23, "ChildContent", (RenderFragment)(text => text.AddContent(24, ApiMessage)));
                    content.CloseComponent();
                }

                // When there are no rows, both the table and the per-row messages below it are
                // skipped.
                if (Rows.Count == 0)
                {
                    content.OpenComponent<MudText>(25);
                    content.AddComponentParameter(26, "Typo", Typo.body2);
                    content.AddComponentParameter(27, "Color", Color.Secondary);
                    content.AddComponentParameter(28, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(29, "Sorgulanacak kayıt bulunamadı.")));
                    content.CloseComponent();
                }
                else
                {
                    content.OpenComponent<MudSimpleTable>(30);
                    content.AddComponentParameter(31, "Dense", true);
                    content.AddComponentParameter(32, "Hover", true);
                    content.AddComponentParameter(33, "Bordered", true);
                    content.AddComponentParameter(34, "Style", "background: transparent;");
                    content.AddComponentParameter(35, "ChildContent", (RenderFragment)(table =>
                    {
                        // The header is one fixed markup block, and its five columns line up with
                        // the five td cells each row adds below.
                        table.AddMarkupContent(36, "<thead><tr><th>Kaynak</th><th>Durum</th><th>Fiş / Fatura</th><th>Satış No</th><th>Sipariş No</th></tr></thead>");
                        table.OpenElement(37, "tbody");
                        // Sequence numbers repeat on each pass through this loop, which is what
                        // Blazor expects for code inside a loop.
                        foreach (var row in Rows)
                        {
                            table.OpenElement(38, "tr");
                            table.OpenElement(39, "td");
                            table.AddContent(40, row.Source);
                            table.CloseElement();
                            table.OpenElement(42, "td");
                            table.AddContent(43, row.Status);
                            table.CloseElement();
                            table.OpenElement(45, "td");
                            // The third column prefers the receipt number and falls back to the
                            // invoice number when ReceiptNo is null, empty or whitespace. For
                            // example, ReceiptNo " " with InvoiceNo "F-7" shows "F-7".
                            table.AddContent(46, string.IsNullOrWhiteSpace(row.ReceiptNo) ? row.InvoiceNo : row.ReceiptNo);
                            table.CloseElement();
                            table.OpenElement(48, "td");
                            table.AddContent(49, row.SaleNumber);
                            table.CloseElement();
                            table.OpenElement(51, "td");
                            table.AddContent(52, row.OrderNo);
                            table.CloseElement();
                            table.CloseElement();
                        }
                        table.CloseElement();
                    }));
                    content.CloseComponent();

                    // A second pass over Rows puts the messages under the table instead of in a
                    // column; rows with a blank Message add nothing.
                    foreach (var row in Rows)
                    {
                        if (string.IsNullOrWhiteSpace(row.Message)) continue;
                        content.OpenComponent<MudText>(53);
                        content.AddComponentParameter(54, "Typo", Typo.button);
                        content.AddComponentParameter(55, "Color", Color.Secondary);
                        content.AddComponentParameter(56, "Class", "mt-2");
                        // Renders as "Source: Message", so Source "GetSaleResult" with Message
                        // "Not found" gives "GetSaleResult: Not found".
                        content.AddComponentParameter(57, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(58, row.Source);
                            text.AddContent(59, ": ");
                            text.AddContent(60, row.Message);
                        }));
                        content.CloseComponent();
                    }
                }

                content.CloseElement();
            }));
            builder.AddComponentParameter(61, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenElement(62, "div");
                actions.AddAttribute(63, "class", "px-6 pb-4 w-100 d-flex justify-end");

                actions.OpenComponent<MudButton>(64);
                actions.AddComponentParameter(65, "Variant", Variant.Filled);
                actions.AddComponentParameter(66, "Color", Color.Primary);
                // Close is the only action, and it is available whether or not any rows were
                // found.
                actions.AddComponentParameter(67, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                actions.AddComponentParameter(68, "Style", "text-transform: none; font-weight: 600;");
                actions.AddComponentParameter(69, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(70, "Tamam")));
                actions.CloseComponent();

                actions.CloseElement();
            }));
            builder.CloseComponent();
        }
    }
}
