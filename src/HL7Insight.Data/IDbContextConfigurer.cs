namespace HL7Insight.Data;

public enum DbProviderKind
{
    Sqlite = 0,
    SqlServer = 1,
}

/// <summary>
/// Abstraction over the database provider: its kind, its connection
/// string, and how it configures the EF Core options.
/// </summary>
public interface IDbContextConfigurer
{
    DbProviderKind Kind { get; }
    string ConnectionString { get; }
    void Configure(Microsoft.EntityFrameworkCore.DbContextOptionsBuilder builder);
}
