/*
 * Shows a modal telling the operator that the receipt printer is out of paper and asks whether to
 * continue or wait. It has no state of its own. The body is a warning icon with a bold heading,
 * followed by two fixed lines of explanatory text. The two footer buttons resolve the dialog
 * differently: "İşleme Devam Et" closes it with an Ok(true) result, and "Bekle" cancels it.
 * Whoever opened the dialog reads the result's Canceled flag to choose what to do next.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace IxveRo.Components.Pages.SalesComponents
{
    public class HuginPaperOutDialog : ComponentBase
    {
        /// <summary>
        /// Cascaded by the MudBlazor dialog provider when the dialog is opened through the dialog
        /// service. Outside a dialog it stays null, despite the default!, and both button handlers
        /// would then throw NullReferenceException.
        /// </summary>
        [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = default!;

        /// <summary>
        /// Sequence numbers are fixed per source position and rise within each fragment. Blazor's
        /// diff matches frames between renders by these numbers, so reusing or reordering them
        /// would make it treat existing elements as new ones.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<MudBlazor.MudDialog>(0);
// Turns off the dialog's built-in padding. All spacing comes from the px-6 / py-3 / pb-4 classes
// on the inner divs instead.
__builder.AddComponentParameter(1, "Gutters", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(
false));
__builder.AddComponentParameter(2, "Class", (object)"rounded-lg");
// Content is a heading row (icon plus title) followed by two paragraphs. None of the text depends
// on any parameter.
__builder.AddAttribute(3, "DialogContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
    __builder2.OpenElement(4, "div");
    __builder2.AddAttribute(5, "class", "px-6 py-3");
    __builder2.OpenElement(6, "div");
    __builder2.AddAttribute(7, "class", "d-flex align-center mb-3");
    __builder2.OpenComponent<MudBlazor.MudIcon>(8);
    // The icon is passed as raw SVG path markup rather than a named icon constant. MudIcon renders
    // this string inside its svg element.
    __builder2.AddComponentParameter(9, "Icon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19.1 17H22v-6c0-1.7-1.3-3-3-3h-9l9.1 9zm-.1-7c.55 0 1 .45 1 1s-.45 1-1 1-1-.45-1-1 .45-1 1-1zm-1-3V3H6v1.1L9 7zM1.2 1.8L0 3l4.9 5C3.3 8.1 2 9.4 2 11v6h4v4h11.9l3 3 1.3-1.3-21-20.9zM8 19v-5h2.9l5 5H8z\"/>"));
    // Warning colour plus the mr-2 margin keeps the icon visually tied to the title beside it in
    // the d-flex row.
    __builder2.AddComponentParameter(10, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>((MudBlazor.Color)MudBlazor.Color.Warning));
    __builder2.AddComponentParameter(11, "Class", (object)
    "mr-2");
    __builder2.CloseComponent();
    // These whitespace markup frames only preserve the spacing between the inline elements.
    __builder2.AddMarkupContent(12, "\n                ");
    __builder2.OpenComponent<MudBlazor.MudText>(13);
    __builder2.AddComponentParameter(14, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>((MudBlazor.Typo)MudBlazor.Typo.h6));
    __builder2.AddComponentParameter(15, "Class", (object)
    "fw-bold");
    __builder2.AddAttribute(16, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
        __builder3.AddMarkupContent(17, "Yazarkasa Kâğıdı Bitti");
    }
    ));
    __builder2.CloseComponent();
    __builder2.CloseElement();
    __builder2.AddMarkupContent(18, "\n            ");
    __builder2.OpenComponent<MudBlazor.MudText>(19);
    // Secondary colour and a 1.6 line height separate the explanatory text from the bold heading
    // above it.
    __builder2.AddComponentParameter(20, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>((MudBlazor.Typo)MudBlazor.Typo.body1));
    __builder2.AddComponentParameter(21, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>((MudBlazor.Color)MudBlazor.Color.Secondary));
    __builder2.AddComponentParameter(22, "Style", (object)
    "line-height: 1.6;");
    __builder2.AddAttribute(23, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
        __builder3.AddMarkupContent(24, "\n                Lütfen yazarkasaya yeni kâğıt takın. İşlem kaldığı yerden devam edecektir.\n            ");
    }
    ));
    __builder2.CloseComponent();
    __builder2.AddMarkupContent(25, "\n            ");
    // Caption-sized note beneath the main message, offset by mt-2.
    __builder2.OpenComponent<MudBlazor.MudText>(26);
    __builder2.AddComponentParameter(27, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>((MudBlazor.Typo)MudBlazor.Typo.caption));
    __builder2.AddComponentParameter(28, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>((MudBlazor.Color)MudBlazor.Color.Secondary));
    __builder2.AddComponentParameter(29, "Class", (object)
    "mt-2");
    __builder2.AddAttribute(30, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
        __builder3.AddMarkupContent(31, "\n                Aynı satış yeniden gönderilmez. Sepet korunur.\n            ");
    }
    ));
    __builder2.CloseComponent();
    __builder2.CloseElement();
}
));
// The footer is a flex row aligned to the end with a gap. flex-wrap lets the two buttons stack
// when the dialog is narrow.
__builder.AddAttribute(32, "DialogActions", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
    __builder2.OpenElement(33, "div");
    __builder2.AddAttribute(34, "class", "px-6 pb-4 w-100 d-flex justify-end gap-2 flex-wrap");
    __builder2.OpenComponent<MudBlazor.MudButton>(35);
    __builder2.AddComponentParameter(36, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>((MudBlazor.Variant)MudBlazor.Variant.Text));
    __builder2.AddComponentParameter(37, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>((MudBlazor.Color)MudBlazor.Color.Default));
    // The EventCallback is created with this component as receiver, so Blazor re-renders the
    // component after the click handler runs.
    __builder2.AddComponentParameter(38, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ((System.Action)(() => Wait())))));
    __builder2.AddComponentParameter(39, "Style", (object)
    "text-transform: none; font-weight: 500;");
    __builder2.AddAttribute(40, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
        __builder3.AddMarkupContent(41, "\n                Bekle\n            ");
    }
    ));
    __builder2.CloseComponent();
    __builder2.AddMarkupContent(42, "\n            ");
    __builder2.OpenComponent<MudBlazor.MudButton>(43);
    // Filled primary styling marks continuing as the main action. Waiting is the plain text button
    // beside it.
    __builder2.AddComponentParameter(44, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>((MudBlazor.Variant)MudBlazor.Variant.Filled));
    __builder2.AddComponentParameter(45, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>((MudBlazor.Color)MudBlazor.Color.Primary));
    __builder2.AddComponentParameter(46, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ((System.Action)(() => Continue())))));
    __builder2.AddComponentParameter(47, "Style", (object)
    "text-transform: none; font-weight: 600;");
    __builder2.AddAttribute(48, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
        __builder3.AddMarkupContent(49, "\n                İşleme Devam Et\n            ");
    }
    ));
    __builder2.CloseComponent();
    __builder2.CloseElement();
}
));
__builder.CloseComponent();
        }

        /// <summary>
        /// The caller receives a result with Canceled false and Data true.
        /// </summary>
        void Continue() => MudDialog.Close(DialogResult.Ok(true));
        /// <summary>
        /// The caller receives a result with Canceled true and no data.
        /// </summary>
        void Wait() => MudDialog.Cancel();
    }
}
