/*
 * Turns the plain settings of an external source database into a connection string, then into a
 * DbConnection for the chosen provider, and checks whether that connection works.
 * BuildConnectionString either returns the manual string or hands the fields to a per-provider
 * builder. CreateConnection calls it and picks the matching ADO.NET connection class. TestAsync
 * opens that connection and turns any failure into text through Describe, which masks passwords.
 * The class is marked Windows-only, as the System.Data.OleDb classes it uses run only on Windows.
 */
using System.Runtime.Versioning;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.Odbc;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;

namespace HL7Insight.Data.External;

/// <summary>
/// Builds connection strings / connections for the external Source databases from
/// plain settings fields.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ExternalDbConnections
{
    /// <summary>
    /// Returns the trimmed manual string when the user asked for it or the provider's info marks it
    /// as connection-string only; otherwise it builds one from the fields. Providers with no case
    /// below fall back to the manual string too. Server, database and file fields are trimmed,
    /// while user id and password are passed as typed.
    /// </summary>
    public static string BuildConnectionString(ExternalDbSettings settings)
    {
        var info = ExternalDbProviders.Info(settings.Provider);
        if (settings.UseManualConnectionString || info.ConnectionStringOnly)
            return settings.ManualConnectionString.Trim();

        return settings.Provider switch
        {
            ExternalDbProvider.SqlServer => SqlServer(settings),
            ExternalDbProvider.MySql => MySql(settings),
            ExternalDbProvider.PostgreSqlNative => PostgresNative(settings),
            ExternalDbProvider.PostgreSqlOdbc => PostgresOdbc(settings),
            ExternalDbProvider.OracleOdpNet => OracleOdp(settings),
            ExternalDbProvider.Oracle7OleDb => Oracle7(settings),
            ExternalDbProvider.Sqlite => $"Data Source={settings.FilePath.Trim()}",
            ExternalDbProvider.MicrosoftAccess => Access(settings),
            _ => settings.ManualConnectionString.Trim()
        };
    }

    /// <summary>
    /// The provider is matched twice, once to build the string and once here to choose the class,
    /// so a new provider needs a case in both switches. A blank string throws before any connection
    /// object is made.
    /// </summary>
    public static DbConnection CreateConnection(ExternalDbSettings settings)
    {
        var cs = BuildConnectionString(settings);
        if (string.IsNullOrWhiteSpace(cs))
            throw new InvalidOperationException(
                $"No connection details for {ExternalDbProviders.DisplayName(settings.Provider)}.");
        return settings.Provider switch
        {
            ExternalDbProvider.SqlServer => new SqlConnection(cs),
            ExternalDbProvider.MySql => new MySqlConnection(cs),
            ExternalDbProvider.PostgreSqlNative => new NpgsqlConnection(cs),
            ExternalDbProvider.OracleOdpNet => new OracleConnection(cs),
            ExternalDbProvider.Sqlite => new SqliteConnection(cs),
            ExternalDbProvider.PostgreSqlOdbc or ExternalDbProvider.Odbc => new OdbcConnection(cs),
            ExternalDbProvider.Oracle7OleDb or ExternalDbProvider.MicrosoftAccess or ExternalDbProvider.OleDb
                => new OleDbConnection(cs),
            _ => throw new NotSupportedException($"Unsupported provider {settings.Provider}.")
        };
    }

    /// <summary>
    /// Returns null when the connection opens, or a readable error with passwords masked.
    /// Cancellation is not caught, so it reaches the caller as an exception rather than as an error
    /// string.
    /// </summary>
    public static async Task<string?> TestAsync(ExternalDbSettings settings, CancellationToken ct = default)
    {
        try
        {
            await using var connection = CreateConnection(settings);
            await connection.OpenAsync(ct).ConfigureAwait(false);
            // Reading ServerVersion is inside the try, so a failure there is also reported as an
            // error.
            _ = connection.ServerVersion;
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Describe(ex);
        }
    }

    /// <summary>
    /// Masks the value after every Password= or Pwd= key, matched case-insensitively, up to the
    /// next ';' or the end of the text. For example, "login failed Password=abc;Server=x" becomes
    /// "login failed Password=***;Server=x".
    /// </summary>
    public static string Describe(Exception ex)
    {
        var text = ex.Message;
        foreach (var key in new[] { "Password=", "Pwd=" })
        {
            var at = text.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            while (at >= 0)
            {
                var stop = text.IndexOf(';', at);
                if (stop < 0) stop = text.Length;
                text = text[..(at + key.Length)] + "***" + text[stop..];
                // The next search starts just past the inserted "***", so the mask itself is not
                // scanned again.
                at = text.IndexOf(key, at + key.Length + 3, StringComparison.OrdinalIgnoreCase);
            }
        }
        return text;
    }

    private static string SqlServer(ExternalDbSettings s)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = s.Server.Trim(),
            InitialCatalog = s.Database.Trim(),
            ConnectTimeout = s.ConnectTimeoutSeconds,
            Encrypt = s.Encrypt
        };
        // With integrated security on, user id and password are left unset even if they are filled
        // in.
        if (s.IntegratedSecurity) builder.IntegratedSecurity = true;
        else { builder.UserID = s.UserId; builder.Password = s.Password; }
        return builder.ConnectionString;
    }

    private static string MySql(ExternalDbSettings s)
    {
        var builder = new MySqlConnectionStringBuilder
        {
            Server = s.Server.Trim(), Database = s.Database.Trim(),
            UserID = s.UserId, Password = s.Password,
            ConnectionTimeout = (uint)s.ConnectTimeoutSeconds
        };
        return builder.ConnectionString;
    }

    private static string PostgresNative(ExternalDbSettings s)
    {
        // Encrypt selects SslMode.Require; otherwise Prefer is used, which takes SSL when the
        // server offers it.
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = s.Server.Trim(), Database = s.Database.Trim(),
            Username = s.UserId, Password = s.Password,
            Timeout = s.ConnectTimeoutSeconds,
            SslMode = s.Encrypt ? SslMode.Require : SslMode.Prefer
        };
        return builder.ConnectionString;
    }

    /// <summary>
    /// These pairs are quoted by ODBC rules, unlike the OLE DB pairs below.
    /// </summary>
    private static string PostgresOdbc(ExternalDbSettings s) => Join(
        "Driver={PostgreSQL Unicode}",
        Pair("Server", s.Server.Trim(), true), Pair("Database", s.Database.Trim(), true),
        Pair("Uid", s.UserId, true), Pair("Pwd", s.Password, true));

    private static string OracleOdp(ExternalDbSettings s)
    {
        var builder = new OracleConnectionStringBuilder
        {
            DataSource = s.Server.Trim(), UserID = s.UserId, Password = s.Password,
            ConnectionTimeout = s.ConnectTimeoutSeconds
        };
        return builder.ConnectionString;
    }

    private static string Oracle7(ExternalDbSettings s) => Join(
        "Provider=MSDAORA", Pair("Data Source", s.Server.Trim()),
        Pair("User Id", s.UserId), Pair("Password", s.Password));

    private static string Access(ExternalDbSettings s)
    {
        var path = s.FilePath.Trim();
        // A .mdb file gets the Jet 4.0 provider; any other extension, such as .accdb, gets ACE
        // 12.0.
        var provider = path.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase)
            ? "Microsoft.Jet.OLEDB.4.0" : "Microsoft.ACE.OLEDB.12.0";
        var parts = new List<string> { $"Provider={provider}", Pair("Data Source", path) };
        // User id and database password are added only when not empty.
        if (s.UserId.Length > 0) parts.Add(Pair("User Id", s.UserId));
        if (s.Password.Length > 0) parts.Add(Pair("Jet OLEDB:Database Password", s.Password));
        return Join(parts.ToArray());
    }

    // Leaves out the parts whose value is empty; a value may itself end in '='.
    private static string Join(params string[] parts) =>
        string.Join(";", parts.Where(p => p.IndexOf('=') < p.Length - 1));

    // "key=value", the value quoted as the driver's parser reads it back, so a ';' stays inside it.
    private static string Pair(string key, string value, bool odbc = false)
    {
        var builder = new System.Text.StringBuilder();
        DbConnectionStringBuilder.AppendKeyValuePair(builder, key, value, odbc);
        return builder.ToString();
    }
}

/// <summary>
/// Describes what a provider needs: which of the server, database, file and credential fields
/// apply, whether integrated security is offered, whether only a typed connection string is
/// accepted, and an example string. BuildConnectionString reads ConnectionStringOnly from it.
/// </summary>
public sealed record ExternalDbProviderInfo(
    ExternalDbProvider Provider, string DisplayName,
    bool UsesServer, bool UsesDatabase, bool UsesFile, bool UsesCredentials,
    bool SupportsIntegratedSecurity, bool ConnectionStringOnly, string Example);
