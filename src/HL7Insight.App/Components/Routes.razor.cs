/*
 * Sets up routing for the app. The Router looks for routable components in the assembly that holds
 * MauiProgram and shows NotFound when no route matches. A matched page renders inside MainLayout
 * unless it names its own layout, and after each navigation focus moves to the page's first h1.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using HL7Insight.App.Components.Layout;
using HL7Insight.App.Components.Pages;

namespace HL7Insight.App.Components
{
    public class Routes : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The sequence numbers are fixed literals so the renderer can match frames from one
            // render to the next when it diffs them.
            builder.OpenComponent<Router>(0);
            builder.AddComponentParameter(1, "AppAssembly", typeof(MauiProgram).Assembly);
            builder.AddComponentParameter(2, "NotFoundPage", typeof(NotFound));
            // Found is a template that runs for each matched route and receives that route's
            // RouteData.
            builder.AddAttribute(3, "Found", (RenderFragment<RouteData>)(routeData => content =>
            {
                content.OpenComponent<RouteView>(4);
                content.AddComponentParameter(5, "RouteData", routeData);
                content.AddComponentParameter(6, "DefaultLayout", typeof(MainLayout));
                content.CloseComponent();
                content.AddMarkupContent(7, "\r\n        ");
                // FocusOnNavigate focuses the first element that matches the selector once
                // navigation finishes.
                content.OpenComponent<FocusOnNavigate>(8);
                content.AddComponentParameter(9, "RouteData", routeData);
                content.AddComponentParameter(10, "Selector", "h1");
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
