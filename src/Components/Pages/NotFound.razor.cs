/*
 * Page served at /not-found inside MainLayout, rendering a fixed heading and paragraph as static
 * markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using IxveRo.Components.Layout;

namespace IxveRo.Components.Pages
{
    [Route("/not-found")]
    [Layout(typeof(MainLayout))]
    public class NotFound : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The constant sequence numbers 0 and 1 let Blazor's diffing match these frames across
            // renders.
            builder.AddMarkupContent(0, "<h3>Not Found</h3>\r\n");
            builder.AddMarkupContent(1, "<p>Sorry, the content you are looking for does not exist.</p>");
        }
    }
}
