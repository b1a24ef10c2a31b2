namespace HL7Insight.Data.External;

/// <summary>
/// The external database engines the Query DB feature can connect to.
/// </summary>
public enum ExternalDbProvider
{
    SqlServer = 0,
    MySql = 1,
    PostgreSqlNative = 2,
    PostgreSqlOdbc = 3,
    OracleOdpNet = 4,
    Oracle7OleDb = 5,
    Sqlite = 6,
    MicrosoftAccess = 7,
    Odbc = 8,
    OleDb = 9,
}
