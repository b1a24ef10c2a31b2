/*
 * Stand-in piece of the BlazorWebView host: the server-rendered page. It writes the host page (index.html) as
 * markup, puts each root component where its selector points ("#id": inside that element; "head::after": at
 * the end of head) with interactive server rendering, and swaps the web view's Blazor script for blazor.web.js.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView.Maui;

namespace Microsoft.Maui.Hosting
{
    internal sealed class HostPageRoot : ComponentBase
    {
        // Markup pieces with the component to render after each piece but the last.
        private static readonly List<(string Markup, Type? Component)> Pieces = new();

        internal static void Setup(string html, IEnumerable<RootComponent> roots)
        {
            var script = new Regex("<script[^>]*_framework/blazor\\.webview\\.js[^>]*>\\s*</script>");
            html = script.IsMatch(html)
                ? script.Replace(html, "<script src=\"_framework/blazor.web.js\"></script>")
                : html.Replace("</body>", "<script src=\"_framework/blazor.web.js\"></script>\n</body>");
            foreach (var root in roots.Where(r => r.Selector != "head::after"))
            {
                // The element's placeholder content (e.g. "Loading...") is dropped.
                var open = Opening(html, root.Selector!);
                var close = html.IndexOf($"</{open.Groups[1].Value}>", open.Index + open.Length);
                html = html.Remove(open.Index + open.Length, close - open.Index - open.Length);
            }
            var slots = roots.Select(r => (At: Slot(html, r.Selector!), Component: r.ComponentType!)).ToList();
            var from = 0;
            foreach (var (at, component) in slots.OrderBy(s => s.At))
            {
                Pieces.Add((html[from..at], component));
                from = at;
            }
            Pieces.Add((html[from..], null));
        }

        private static int Slot(string html, string selector)
        {
            if (selector == "head::after") return html.IndexOf("</head>");
            var open = Opening(html, selector);
            return open.Index + open.Length;
        }

        private static Match Opening(string html, string selector) =>
            Regex.Match(html, $"<(\\w+)[^>]*\\sid=\"{Regex.Escape(selector.TrimStart('#'))}\"[^>]*>");

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            foreach (var (markup, component) in Pieces)
            {
                builder.OpenRegion(0);
                builder.AddMarkupContent(1, markup);
                if (component is not null)
                {
                    builder.OpenComponent(2, component);
                    // No prerendering: as in the web view, components start once, in the live circuit.
                    builder.AddComponentRenderMode(new InteractiveServerRenderMode(prerender: false));
                    builder.CloseComponent();
                }
                builder.CloseRegion();
            }
        }
    }
}
