/*
 * Stand-in for MAUI storage: the app data folder ($XDG_DATA_HOME/HL7Insight, else ~/.local/share/HL7Insight)
 * and the file picker, a real zenity dialog on $DISPLAY; a closed dialog is a cancel (null).
 */
using System.Diagnostics;

namespace Microsoft.Maui.Storage
{
    public static class FileSystem
    {
        public static string AppDataDirectory
        {
            get
            {
                var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                if (string.IsNullOrEmpty(data))
                    data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
                return Directory.CreateDirectory(Path.Combine(data, "HL7Insight")).FullName;
            }
        }
    }

    /// <summary>
    /// Only a picker title can be set; MAUI's PickOptions also has FileTypes to limit what may be
    /// chosen, so this stub cannot filter by type.
    /// </summary>
    public class PickOptions
    {
        public string? PickerTitle { get; set; }
    }

    /// <summary>
    /// Holds only a path; MAUI's FileResult can also open the file as a stream and report its
    /// content type, which this stub cannot do.
    /// </summary>
    public class FileResult
    {
        public FileResult(string fullPath) { FullPath = fullPath; }
        public string FullPath { get; }
        public string FileName => Path.GetFileName(FullPath);
    }

    public sealed class FilePicker
    {
        public static FilePicker Default { get; } = new();

        public async Task<FileResult?> PickAsync(PickOptions? options = null) =>
            (await PickMultipleAsync(options, false))?.FirstOrDefault();

        public Task<IEnumerable<FileResult?>?> PickMultipleAsync(PickOptions? options = null) =>
            PickMultipleAsync(options, true);

        private static async Task<IEnumerable<FileResult?>?> PickMultipleAsync(PickOptions? options, bool multiple)
        {
            var args = new List<string> { "--file-selection", "--separator=\n" };
            if (multiple) args.Add("--multiple");
            if (options?.PickerTitle is { } title) args.Add("--title=" + title);
            var paths = await Zenity.RunAsync(args, CancellationToken.None);
            return paths?.Select(p => (FileResult?)new FileResult(p)).ToList();
        }
    }

    /// <summary>Runs zenity; the chosen paths, one a line, or null when the dialog was closed.</summary>
    internal static class Zenity
    {
        internal static async Task<string[]?> RunAsync(IEnumerable<string> args, CancellationToken ct)
        {
            var start = new ProcessStartInfo("zenity") { RedirectStandardOutput = true };
            foreach (var arg in args) start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            var output = await process.StandardOutput.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);
            return process.ExitCode == 0 ? output.Split('\n', StringSplitOptions.RemoveEmptyEntries) : null;
        }
    }
}
