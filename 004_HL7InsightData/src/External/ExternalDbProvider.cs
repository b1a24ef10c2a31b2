namespace HL7Insight.Data.External;

/// <summary>
/// Every database engine the user can connect to as a source — whether as the main
/// (local) store or as an additional external source.
/// </summary>
public enum ExternalDbProvider
{
    SqlServer,
    MySql,
    PostgreSqlNative,
    PostgreSqlOdbc,
    OracleOdpNet,
    Oracle7OleDb,
    Sqlite,
    MicrosoftAccess,
    Odbc,
    OleDb,
}

/// <summary>Static metadata describing each provider: what it can do and how to display it.</summary>
public sealed record ExternalDbProviderInfo(
    ExternalDbProvider Provider,
    string DisplayName,
    bool SupportsMain,
    bool SupportsExternal,
    /// <summary>
    /// True when the connection target is a single file on disk (picked with a file dialog)
    /// rather than a server / connection string.
    /// </summary>
    bool IsFileBased,
    bool IsServerBased,
    bool SupportsBulkCopy,
    bool IsGeneric,
    string ConnectionPlaceholder);

public static class ExternalDbProviders
{
    public static readonly IReadOnlyList<ExternalDbProviderInfo> All =
    [
        new(ExternalDbProvider.SqlServer,       "SQL Server",                   SupportsMain: true,  SupportsExternal: true,  IsFileBased: false, IsServerBased: true,  SupportsBulkCopy: true,  IsGeneric: false, "Server=sql01;Database=HL7;User ID=svc;Password=…;TrustServerCertificate=True"),
        new(ExternalDbProvider.MySql,           "MySQL",                        SupportsMain: true,  SupportsExternal: true,  IsFileBased: false, IsServerBased: true,  SupportsBulkCopy: false, IsGeneric: false, "Server=mysql01;Database=hl7;User ID=svc;Password=…"),
        new(ExternalDbProvider.PostgreSqlNative, "PostgreSQL — native",         SupportsMain: true,  SupportsExternal: true,  IsFileBased: false, IsServerBased: true,  SupportsBulkCopy: false, IsGeneric: false, "Host=pg01;Database=hl7;Username=svc;Password=…"),
        new(ExternalDbProvider.PostgreSqlOdbc,  "PostgreSQL — ODBC",            SupportsMain: true,  SupportsExternal: true,  IsFileBased: false, IsServerBased: true,  SupportsBulkCopy: false, IsGeneric: false, "Driver={PostgreSQL Unicode};Server=pg01;Database=hl7;Uid=svc;Pwd=…"),
        new(ExternalDbProvider.OracleOdpNet,    "Oracle (ODP.NET)",             SupportsMain: true,  SupportsExternal: false, IsFileBased: false, IsServerBased: true,  SupportsBulkCopy: false, IsGeneric: false, "Data Source=orcl01:1521/HL7PDB;User Id=svc;Password=…"),
        new(ExternalDbProvider.Oracle7OleDb,    "Oracle 7 (OLE DB)",            SupportsMain: true,  SupportsExternal: false, IsFileBased: false, IsServerBased: true,  SupportsBulkCopy: false, IsGeneric: false, "Provider=MSDAORA;Data Source=ORCL;User Id=svc;Password=…"),
        new(ExternalDbProvider.Sqlite,          "SQLite",                       SupportsMain: false, SupportsExternal: false, IsFileBased: true,  IsServerBased: false, SupportsBulkCopy: false, IsGeneric: false, "Data Source=C:\\path\\to\\messages.db"),
        new(ExternalDbProvider.MicrosoftAccess, "Microsoft Access",             SupportsMain: false, SupportsExternal: false, IsFileBased: true,  IsServerBased: false, SupportsBulkCopy: false, IsGeneric: false, "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=C:\\path\\to\\messages.accdb"),
        new(ExternalDbProvider.Odbc,            "ODBC (generic)",               SupportsMain: false, SupportsExternal: false, IsFileBased: false, IsServerBased: false, SupportsBulkCopy: false, IsGeneric: true,  "DSN=MyDataSource;Uid=svc;Pwd=…"),
        new(ExternalDbProvider.OleDb,           "OLE DB (generic)",             SupportsMain: false, SupportsExternal: false, IsFileBased: false, IsServerBased: false, SupportsBulkCopy: false, IsGeneric: true,  "Provider=SQLOLEDB;Data Source=sql01;Initial Catalog=HL7;User Id=svc;Password=…"),
    ];

    public static ExternalDbProviderInfo Info(ExternalDbProvider provider) =>
        All.First(p => p.Provider == provider);

    public static string DisplayName(ExternalDbProvider provider) => Info(provider).DisplayName;
}
