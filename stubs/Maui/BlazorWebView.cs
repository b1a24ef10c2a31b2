/*
 * Stand-in for MAUI's BlazorWebView. It only carries what the page sets (host page, start path, root
 * components); MauiApp.Run() serves them. AddMauiBlazorWebView registers Blazor Server's interactive
 * rendering instead of a web view.
 */
using Microsoft.Maui.Controls;

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class BlazorWebView : View
    {
        public string? HostPage { get; set; }
        public string StartPath { get; set; } = "/";
        public IList<RootComponent> RootComponents { get; } = new List<RootComponent>();
    }

    public class RootComponent
    {
        public string? Selector { get; set; }
        public Type? ComponentType { get; set; }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
        {
            services.AddRazorComponents().AddInteractiveServerComponents();
            return services;
        }
    }
}
