/*
 * Lists the database engines as an enum with fixed numbers and keeps one metadata entry per engine
 * in ExternalDbProviders.All. Each entry pairs a display name with flags telling which connection
 * fields apply (server, database, file, credentials, integrated security), or that only a whole
 * connection string describes the engine, plus a sample connection string. Info finds an entry by
 * scanning All, and DisplayName reads its name through Info, so both depend on every member having
 * an entry.
 */
namespace HL7Insight.Data.External;

/// <summary>
/// Every database engine the user can connect to as a source — whether as the main
/// (local) store or as an additional external source.
/// The external database engines the Query DB feature can connect to.
/// </summary>
public enum ExternalDbProvider
{
    /// <summary>
    /// The explicit numbers keep each member's integer value independent of declaration order, so
    /// inserting or reordering members leaves existing values unchanged.
    /// </summary>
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

/// <summary>Static metadata describing each provider: what it can do and how to display it.</summary>
public static class ExternalDbProviders
{
    /// <summary>
    /// There is one entry per enum member, in enum order. The Oracle entries set UsesDatabase false
    /// because their samples name the service inside Data Source (orcl01:1521/HL7PDB). Odbc and
    /// OleDb set ConnectionStringOnly and clear every field flag. SQLite uses a file without
    /// credentials, while Access uses a file with credentials.
    /// </summary>
    public static readonly IReadOnlyList<ExternalDbProviderInfo> All =
    [
        new(ExternalDbProvider.SqlServer,       "SQL Server",          UsesServer: true,  UsesDatabase: true,  UsesFile: false, UsesCredentials: true,  SupportsIntegratedSecurity: true,  ConnectionStringOnly: false, "Server=sql01;Database=HL7;User ID=svc;Password=…;TrustServerCertificate=True"),
        new(ExternalDbProvider.MySql,           "MySQL",               UsesServer: true,  UsesDatabase: true,  UsesFile: false, UsesCredentials: true,  SupportsIntegratedSecurity: false, ConnectionStringOnly: false, "Server=mysql01;Database=hl7;User ID=svc;Password=…"),
        new(ExternalDbProvider.PostgreSqlNative, "PostgreSQL — native", UsesServer: true,  UsesDatabase: true,  UsesFile: false, UsesCredentials: true,  SupportsIntegratedSecurity: false, ConnectionStringOnly: false, "Host=pg01;Database=hl7;Username=svc;Password=…"),
        new(ExternalDbProvider.PostgreSqlOdbc,  "PostgreSQL — ODBC",   UsesServer: true,  UsesDatabase: true,  UsesFile: false, UsesCredentials: true,  SupportsIntegratedSecurity: false, ConnectionStringOnly: false, "Driver={PostgreSQL Unicode};Server=pg01;Database=hl7;Uid=svc;Pwd=…"),
        new(ExternalDbProvider.OracleOdpNet,    "Oracle (ODP.NET)",    UsesServer: true,  UsesDatabase: false, UsesFile: false, UsesCredentials: true,  SupportsIntegratedSecurity: false, ConnectionStringOnly: false, "Data Source=orcl01:1521/HL7PDB;User Id=svc;Password=…"),
        new(ExternalDbProvider.Oracle7OleDb,    "Oracle 7 (OLE DB)",   UsesServer: true,  UsesDatabase: false, UsesFile: false, UsesCredentials: true,  SupportsIntegratedSecurity: false, ConnectionStringOnly: false, "Provider=MSDAORA;Data Source=ORCL;User Id=svc;Password=…"),
        new(ExternalDbProvider.Sqlite,          "SQLite",              UsesServer: false, UsesDatabase: false, UsesFile: true,  UsesCredentials: false, SupportsIntegratedSecurity: false, ConnectionStringOnly: false, "Data Source=C:\\path\\to\\messages.db"),
        new(ExternalDbProvider.MicrosoftAccess, "Microsoft Access",    UsesServer: false, UsesDatabase: false, UsesFile: true,  UsesCredentials: true,  SupportsIntegratedSecurity: false, ConnectionStringOnly: false, "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=C:\\path\\to\\messages.accdb"),
        new(ExternalDbProvider.Odbc,            "ODBC (generic)",      UsesServer: false, UsesDatabase: false, UsesFile: false, UsesCredentials: false, SupportsIntegratedSecurity: false, ConnectionStringOnly: true,  "DSN=MyDataSource;Uid=svc;Pwd=…"),
        new(ExternalDbProvider.OleDb,           "OLE DB (generic)",    UsesServer: false, UsesDatabase: false, UsesFile: false, UsesCredentials: false, SupportsIntegratedSecurity: false, ConnectionStringOnly: true,  "Provider=SQLOLEDB;Data Source=sql01;Initial Catalog=HL7;User Id=svc;Password=…"),
    ];

    /// <summary>
    /// This is a linear scan over All. First throws InvalidOperationException when no entry
    /// matches, for example for (ExternalDbProvider)42 cast from an int outside 0–9.
    /// </summary>
    public static ExternalDbProviderInfo Info(ExternalDbProvider provider) =>
        All.First(p => p.Provider == provider);

    /// <summary>
    /// This shares Info's lookup and throws in the same cases.
    /// </summary>
    public static string DisplayName(ExternalDbProvider provider) => Info(provider).DisplayName;
}
