using HL7Insight.App;
using HL7Insight.Data;
using Microsoft.Extensions.DependencyInjection;

namespace HL7Insight.Tests;

/// <summary>
/// The app's container as MauiProgram builds it, once per test run, over a temporary data folder
/// (settings, SQLite database) so that tests leave the user's own data alone.
/// </summary>
public static class TestApp
{
    private static readonly Lazy<IServiceProvider> _services = new(() =>
    {
        var dir = Path.Combine(Path.GetTempPath(), "hl7insight-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        LicenceState.SaveAndRestoreAtExit();
        var services = MauiProgram.CreateMauiApp().Services;
        services.GetRequiredService<DatabaseInitializer>().InitializeAsync().GetAwaiter().GetResult();
        return services;
    });

    public static IServiceProvider Services => _services.Value;

    public static T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// LicenseService keeps machine-wide state under CommonApplicationData (/usr/share when run as
    /// root); the tests put it back as they found it when the run ends.
    /// </summary>
    public static class LicenceState
    {
        private static readonly string Root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvdaVio");
        private static readonly string File = Path.Combine(Root, "HealthFlow7", "license.json");
        private static int _saved;

        public static void SaveAndRestoreAtExit()
        {
            if (Interlocked.Exchange(ref _saved, 1) == 1) return;
            var rootExisted = Directory.Exists(Root);
            var before = System.IO.File.Exists(File) ? System.IO.File.ReadAllBytes(File) : null;
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Restore(rootExisted, before);
        }

        private static void Restore(bool rootExisted, byte[]? before)
        {
            if (before is not null) System.IO.File.WriteAllBytes(File, before);
            else if (!rootExisted) { if (Directory.Exists(Root)) Directory.Delete(Root, true); }
            else if (System.IO.File.Exists(File)) System.IO.File.Delete(File);
        }
    }

    /// <summary>A folder of its own for one test's files.</summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "hl7insight-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
