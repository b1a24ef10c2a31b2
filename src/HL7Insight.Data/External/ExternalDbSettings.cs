/*
 * The connection and query settings for an external source database, as the database source
 * dialog edits them: either structured fields (server, database, file, credentials) or a manual
 * connection string, plus the query and the column that holds the message text.
 */
namespace HL7Insight.Data.External;

public sealed class ExternalDbSettings
{
    public ExternalDbProvider Provider { get; set; }
    public bool UseManualConnectionString { get; set; }
    public string ManualConnectionString { get; set; } = "";
    public string Server { get; set; } = "";
    public string Database { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Password { get; set; } = "";
    public bool IntegratedSecurity { get; set; }
    public bool Encrypt { get; set; } = true;
    public int ConnectTimeoutSeconds { get; set; } = 15;
    public int QueryTimeoutSeconds { get; set; } = 300;
    public string Query { get; set; } = "";
    /// <summary>The column holding the message text; blank means the first text column.</summary>
    public string MessageColumn { get; set; } = "";

    public ExternalDbSettings Clone() => (ExternalDbSettings)MemberwiseClone();

    /// <summary>
    /// The connection string these settings build, with the password masked; "" when none can be
    /// built (a value the provider refuses, such as Npgsql's timeout over 1024 s).
    /// </summary>
    public string Redact()
    {
        string text;
        try { text = ExternalDbConnections.BuildConnectionString(this); }
        catch { return ""; }
        return Password.Length > 0 ? text.Replace(Password, "***") : text;
    }
}
