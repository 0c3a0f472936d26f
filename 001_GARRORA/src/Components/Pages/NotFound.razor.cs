/*
 * Static page at /not-found, rendered inside `MainLayout`, that writes a fixed heading and apology
 * as raw markup with no parameters, injected services or state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using GARRORA.Components.Layout;

namespace GARRORA.Components.Pages;

[Layout(typeof(MainLayout))]
[Route("/not-found")]
public class NotFound : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h3>Not Found</h3>\r\n");
        builder.AddMarkupContent(1, "<p>Sorry, the content you are looking for does not exist.</p>");
    }
}
