/*
 * Stand-in for MAUI's clipboard (xclip, the desktop's clipboard selection) and launcher (xdg-open, the
 * desktop's default browser or handler).
 */
using System.Diagnostics;

namespace Microsoft.Maui.ApplicationModel
{
    public sealed class Launcher
    {
        public static Launcher Default { get; } = new();

        public Task<bool> OpenAsync(Uri uri)
        {
            Process.Start("xdg-open", uri.AbsoluteUri).Dispose();
            // This stub returns true without waiting for xdg-open or checking whether it
            // succeeded, whereas MAUI's Launcher.OpenAsync reports whether the URI could be
            // launched.
            return Task.FromResult(true);
        }
    }
}

namespace Microsoft.Maui.ApplicationModel.DataTransfer
{
    public sealed class Clipboard
    {
        public static Clipboard Default { get; } = new();

        public async Task SetTextAsync(string? text)
        {
            using var process = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard") { RedirectStandardInput = true })!;
            await process.StandardInput.WriteAsync(text ?? "");
            process.StandardInput.Close();
            await process.WaitForExitAsync();
        }
    }
}
