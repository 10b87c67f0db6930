/*
 * Renders a full-screen splash block: one root element with a status role, a decorative stage of
 * four small SVG item icons and a cart icon, and a brand title with a pulse line underneath. The
 * only input is IsFading, which adds a fade-out class to the root element so styling keyed on that
 * class can fade the screen. Apart from that parameter the component keeps no state, and it
 * renders the same markup every time.
 */
using Microsoft.AspNetCore.Components;

namespace IxveRo.Components.Shared;

/// <summary>
/// Builds its render tree directly rather than holding fields, so nothing survives between renders
/// except the parameter value the parent supplies.
/// </summary>
public class MelvotroSplashScreen : ComponentBase
{
    /// <summary>
    /// Set by the parent component. It is only read when the root element's class attribute is
    /// built, so changing it swaps that one attribute and leaves the rest of the output unchanged.
    /// </summary>
    [Parameter]
    public bool IsFading { get; set; }

    /// <summary>
    /// Writes one root div, its three attributes, and two static markup blocks under fixed sequence
    /// numbers 0 to 5. Because the numbers never change, the renderer's diff matches the same
    /// frames on every render, so only the class value can differ between renders.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // With IsFading true the class is "nx-premium-splash-screen fade-out". With IsFading false
        // it is "nx-premium-splash-screen " with a trailing space, which browsers ignore when
        // splitting class names.
        __builder.AddAttribute(1, "class", "nx-premium-splash-screen " + (IsFading ? "fade-out" : ""));
        // The status role together with the fixed aria-label gives assistive technology one short
        // announcement. The inner SVGs carry aria-hidden, so their shapes are not read out.
        __builder.AddAttribute(2, "role", "status");
        __builder.AddAttribute(3, "aria-label", "PelvaZa POS");
        // Inserted as raw markup, so the renderer treats it as one opaque block and never diffs
        // inside it. The gradient and filter ids are document-wide and referenced through
        // url(#...), so another element on the page with the same id can change which definition
        // these fills resolve to.
        __builder.AddMarkupContent(4, "<div class=\"nx-splash-stage\"><div class=\"nx-splash-ambient-glow\"></div>\n\n        \n        <svg class=\"nx-flying-item nx-item-fruit\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><defs><linearGradient id=\"fruitGrad\" x1=\"0%\" y1=\"0%\" x2=\"100%\" y2=\"100%\"><stop offset=\"0%\" stop-color=\"#ff6b6b\"></stop>\n                    <stop offset=\"100%\" stop-color=\"#ee5253\"></stop></linearGradient></defs>\n            <path fill=\"#10b981\" d=\"M12 3c1-1.5 2.5-2 3.5-2 .2 1-.3 2.2-1 3-1 .8-2.2 1-2.5 1-.1-.7-.1-1.3 0-2z\"></path>\n            <path fill=\"url(#fruitGrad)\" d=\"M12 5.5c-1.3-1.2-3.3-1.5-4.8-.7C5.3 5.9 4.4 8 4.7 10.5c.6 4.3 3.6 8.5 7.3 8.5s6.7-4.2 7.3-8.5c.3-2.5-.6-4.6-2.5-5.7-1.5-.8-3.5-.5-4.8.7z\"></path></svg>\n\n        \n        <svg class=\"nx-flying-item nx-item-drink\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><defs><linearGradient id=\"drinkGrad\" x1=\"0%\" y1=\"0%\" x2=\"100%\" y2=\"100%\"><stop offset=\"0%\" stop-color=\"#38bdf8\"></stop>\n                    <stop offset=\"100%\" stop-color=\"#0284c7\"></stop></linearGradient></defs>\n            <path fill=\"#facc15\" d=\"M13 2l2-1 1 2-1.5.8L13.5 7h-2l1.5-5z\"></path>\n            <path fill=\"url(#drinkGrad)\" d=\"M6 7l1.5 12.5c.2 1.4 1.4 2.5 2.8 2.5h3.4c1.4 0 2.6-1.1 2.8-2.5L18 7H6z\"></path>\n            <rect x=\"5\" y=\"6\" width=\"14\" height=\"2\" rx=\"1\" fill=\"#e0f2fe\"></rect></svg>\n\n        \n        <svg class=\"nx-flying-item nx-item-milk\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><defs><linearGradient id=\"milkGrad\" x1=\"0%\" y1=\"0%\" x2=\"100%\" y2=\"100%\"><stop offset=\"0%\" stop-color=\"#ffffff\"></stop>\n                    <stop offset=\"100%\" stop-color=\"#cbd5e1\"></stop></linearGradient></defs>\n            <path fill=\"#38bdf8\" d=\"M9 3h6v2H9z\"></path>\n            <path fill=\"url(#milkGrad)\" d=\"M8 8l2-3h4l2 3v11c0 1.1-.9 2-2 2h-4c-1.1 0-2-.9-2-2V8z\"></path>\n            <rect x=\"9.5\" y=\"11\" width=\"5\" height=\"5\" rx=\"1\" fill=\"#0284c7\"></rect></svg>\n\n        \n        <svg class=\"nx-flying-item nx-item-pack\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><defs><linearGradient id=\"packGrad\" x1=\"0%\" y1=\"0%\" x2=\"100%\" y2=\"100%\"><stop offset=\"0%\" stop-color=\"#fbbf24\"></stop>\n                    <stop offset=\"100%\" stop-color=\"#d97706\"></stop></linearGradient></defs>\n            <rect x=\"5\" y=\"7\" width=\"14\" height=\"13\" rx=\"2\" fill=\"url(#packGrad)\"></rect>\n            <path fill=\"#f59e0b\" d=\"M4 6h16v3H4z\"></path>\n            <rect x=\"11\" y=\"6\" width=\"2\" height=\"14\" fill=\"#fef3c7\"></rect>\n            <path fill=\"#fef3c7\" d=\"M9 4.5c0-.8.7-1.5 1.5-1.5.8 0 1.5.7 1.5 1.5V6h-3v-1.5zm3 0c0-.8.7-1.5 1.5-1.5.8 0 1.5.7 1.5 1.5V6h-3v-1.5z\"></path></svg>\n\n        \n        <div class=\"nx-splash-cart-wrapper\"><svg class=\"nx-splash-cart-icon\" viewBox=\"0 0 64 64\" fill=\"none\" aria-hidden=\"true\"><defs><linearGradient id=\"cartGrad\" x1=\"0%\" y1=\"0%\" x2=\"100%\" y2=\"100%\"><stop offset=\"0%\" stop-color=\"#00c6ff\"></stop>\n                        <stop offset=\"100%\" stop-color=\"#0072ff\"></stop></linearGradient>\n                    <linearGradient id=\"wheelGrad\" x1=\"0%\" y1=\"0%\" x2=\"100%\" y2=\"100%\"><stop offset=\"0%\" stop-color=\"#38bdf8\"></stop>\n                        <stop offset=\"100%\" stop-color=\"#0284c7\"></stop></linearGradient>\n                    <filter id=\"cartGlowFilter\" x=\"-20%\" y=\"-20%\" width=\"140%\" height=\"140%\"><feDropShadow dx=\"0\" dy=\"4\" stdDeviation=\"5\" flood-color=\"#00c6ff\" flood-opacity=\"0.5\"></feDropShadow></filter></defs>\n                <path d=\"M6 10h8l6.4 28.5c.4 1.8 2 3.1 3.8 3.1h25.6c1.8 0 3.4-1.3 3.8-3.1L57 18H16.8\" stroke=\"url(#cartGrad)\" stroke-width=\"4.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\" filter=\"url(#cartGlowFilter)\"></path>\n                <path d=\"M21 26h31M23 33h26\" stroke=\"#38bdf8\" stroke-width=\"2\" stroke-linecap=\"round\" opacity=\"0.6\"></path>\n                <circle cx=\"26\" cy=\"51\" r=\"5\" fill=\"url(#wheelGrad)\"></circle>\n                <circle cx=\"48\" cy=\"51\" r=\"5\" fill=\"url(#wheelGrad)\"></circle>\n                <circle cx=\"26\" cy=\"51\" r=\"2\" fill=\"#ffffff\"></circle>\n                <circle cx=\"48\" cy=\"51\" r=\"2\" fill=\"#ffffff\"></circle></svg></div></div>\n\n    \n    ");
        // The brand block is a sibling placed after the stage, inside the same root div, so it
        // stacks under the animated items.
        __builder.AddMarkupContent(5, "<div class=\"nx-splash-brand\"><div class=\"nx-splash-title\">PelvaZa POS</div>\n        <div class=\"nx-splash-pulse-line\"></div></div>");
        // Closes the root div opened at sequence 0. Every Open needs a matching Close, or the
        // render tree is left unbalanced.
        __builder.CloseElement();
    }
}
