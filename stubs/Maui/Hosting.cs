/*
 * Stand-in for MAUI's app host. MauiAppBuilder wraps an ASP.NET Core WebApplicationBuilder, so Services is
 * the web host's own service collection; Build() makes the WebApplication. Run() serves the window's
 * BlazorWebView through Blazor Server on ASPNETCORE_URLS or --urls (default http://127.0.0.1:5000) and
 * prints the address. Fonts are ignored.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.Hosting
{
    public sealed class MauiApp
    {
        private readonly WebApplication _web;
        internal MauiApp(WebApplication web) { _web = web; }

        public IServiceProvider Services => _web.Services;

        public static MauiAppBuilder CreateBuilder() => new();

        /// <summary>Serves the app's window until the process is stopped.</summary>
        public void Run()
        {
            var application = Services.GetRequiredService<Application>();
            var window = application.CreateWindow(null);
            var view = (BlazorWebView)((ContentPage)window.Page!).Content!;
            var hostPage = (view.HostPage ?? "wwwroot/index.html").Replace('\\', '/');
            if (hostPage.StartsWith("wwwroot/")) hostPage = hostPage["wwwroot/".Length..];
            HostPageRoot.Setup(ReadAll(_web.Environment.WebRootFileProvider.GetFileInfo(hostPage)), view.RootComponents);

            _web.UseStaticFiles();
            _web.UseAntiforgery();
            if (view.StartPath != "/") _web.MapGet("/", () => Results.Redirect(view.StartPath));
            // The app's pages (its assembly) get server endpoints; its Router then routes in the browser.
            _web.MapRazorComponents<HostPageRoot>().AddInteractiveServerRenderMode()
                .AddAdditionalAssemblies(application.GetType().Assembly);

            _web.Start();
            foreach (var address in _web.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses)
                Console.WriteLine($"Open {address.TrimEnd('/')}{view.StartPath} in a browser.");
            _web.WaitForShutdown();
        }

        private static string ReadAll(IFileInfo file)
        {
            using var reader = new StreamReader(file.CreateReadStream());
            return reader.ReadToEnd();
        }
    }

    public sealed class MauiAppBuilder
    {
        private readonly WebApplicationBuilder _web;

        internal MauiAppBuilder()
        {
            _web = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = Environment.GetCommandLineArgs().Skip(1).ToArray(),
                ContentRootPath = AppContext.BaseDirectory,
            });
            // Packages' _content files and the project's wwwroot, in every environment.
            _web.WebHost.UseStaticWebAssets();
            if (string.IsNullOrEmpty(_web.Configuration["urls"])) _web.WebHost.UseUrls("http://127.0.0.1:5000");
        }

        public IServiceCollection Services => _web.Services;

        public MauiApp Build() => new(_web.Build());
    }

    public interface IFontCollection
    {
        IFontCollection AddFont(string filename, string? alias = null);
    }

    public static class FontsMauiAppBuilderExtensions
    {
        public static MauiAppBuilder ConfigureFonts(this MauiAppBuilder builder, Action<IFontCollection>? configureDelegate)
        {
            configureDelegate?.Invoke(new IgnoredFonts());
            return builder;
        }

        private sealed class IgnoredFonts : IFontCollection
        {
            public IFontCollection AddFont(string filename, string? alias = null) => this;
        }
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    using Microsoft.Maui.Hosting;

    public static class AppHostBuilderExtensions
    {
        /// <summary>Registers the app's Application; Run() asks it for its window.</summary>
        public static MauiAppBuilder UseMauiApp<TApp>(this MauiAppBuilder builder) where TApp : Application
        {
            builder.Services.AddSingleton<Application, TApp>();
            return builder;
        }
    }
}
