/*
 * Loads AppSettings from settings.json in the app data folder once, at construction. A missing
 * file is written with the defaults; a file holding a secret in plain text (typed in by hand) is
 * written back so the secret is encrypted at rest. Gives the active connection string and the
 * database configurer the context factory uses.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using HL7Insight.Core.Security;
using HL7Insight.Data;

namespace HL7Insight.App.Services;

public sealed class AppSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _path = Path.Combine(FileSystem.AppDataDirectory, "settings.json");

    public AppSettingsService()
    {
        Current = Load();
    }

    public AppSettings Current { get; }

    /// <summary>The configured connection string, or the SQLite database file in the app data folder.</summary>
    public string ActiveConnectionString => string.IsNullOrWhiteSpace(Current.ConnectionString)
        ? "Data Source=" + Path.Combine(FileSystem.AppDataDirectory, "hl7insight.db")
        : Current.ConnectionString;

    public DbContextConfigurer CreateConfigurer() => new(Current.Provider, ActiveConnectionString);

    private AppSettings Load()
    {
        if (!File.Exists(_path))
        {
            var defaults = new AppSettings();
            Write(defaults);
            return defaults;
        }

        SecretProtector.SawUnprotectedValue = false;
        SecretProtector.SawUndecryptableValue = false;
        AppSettings settings;
        try
        {
            settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), JsonOptions) ?? new AppSettings();
        }
        catch (JsonException)
        {
            // An unreadable file is left as it is for the user to mend; the defaults run meanwhile.
            return new AppSettings();
        }

        // A plain-text secret is encrypted by writing the file back, unless another secret failed to
        // decrypt: writing then would lose it.
        if (SecretProtector.SawUnprotectedValue && !SecretProtector.SawUndecryptableValue)
            Write(settings);
        return settings;
    }

    private void Write(AppSettings settings) =>
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, JsonOptions));
}
