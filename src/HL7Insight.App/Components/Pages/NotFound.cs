using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using HL7Insight.App.Components.Layout;

namespace HL7Insight.App.Components.Pages;

/// <summary>
/// Renders the application's 404 (Not Found) content.
/// </summary>
[Layout(typeof(MainLayout))]
[Route("/not-found")]
public class NotFound : ComponentBase
{
    /// <summary>
    /// Builds the 404 (Not Found) content markup.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<h3>Not Found</h3>\n");
        __builder.AddMarkupContent(1, "<p>Sorry, the content you are looking for does not exist.</p>");
    }
}
