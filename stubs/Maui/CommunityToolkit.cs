/*
 * Stand-in for CommunityToolkit.Maui: the builder hook (nothing to configure), and the folder picker and file
 * saver as zenity dialogs on $DISPLAY. A closed dialog gives an unsuccessful result; the saver writes the
 * stream to the chosen path.
 */
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Returns the builder unchanged; the real CommunityToolkit.Maui extension registers the
        /// toolkit's services and handlers, so nothing from the toolkit is configured here.
        /// </summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Storage
{
    public record Folder(string Path, string Name);

    public record FolderPickerResult(Folder? Folder, Exception? Exception)
    {
        public bool IsSuccessful => Exception is null;
    }

    public record FileSaverResult(string? FilePath, Exception? Exception)
    {
        public bool IsSuccessful => Exception is null;
    }

    public sealed class FolderPicker
    {
        public static FolderPicker Default { get; } = new();

        public async Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var picked = await Zenity.RunAsync(["--file-selection", "--directory"], cancellationToken);
                return picked is [var path, ..]
                    ? new(new Folder(path, System.IO.Path.GetFileName(path)), null)
                    : new(null, new OperationCanceledException("The folder picker was closed."));
            }
            catch (Exception ex) { return new(null, ex); }
        }
    }

    public sealed class FileSaver
    {
        public static FileSaver Default { get; } = new();

        public async Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
        {
            try
            {
                var picked = await Zenity.RunAsync(
                    ["--file-selection", "--save", "--confirm-overwrite", "--filename=" + fileName], cancellationToken);
                if (picked is not [var path, ..])
                    return new(null, new OperationCanceledException("The save dialog was closed."));
                await using (var file = File.Create(path)) await stream.CopyToAsync(file, cancellationToken);
                return new(path, null);
            }
            catch (Exception ex) { return new(null, ex); }
        }
    }
}
