/*
 * The IDbContextConfigurer for a provider kind and connection string: points EF Core at SQLite
 * or SQL Server and at the migrations assembly built for that provider.
 */
using Microsoft.EntityFrameworkCore;

namespace HL7Insight.Data;

public sealed class DbContextConfigurer : IDbContextConfigurer
{
    public DbContextConfigurer(DbProviderKind kind, string connectionString)
    {
        Kind = kind;
        ConnectionString = connectionString;
    }

    public DbProviderKind Kind { get; }
    public string ConnectionString { get; }

    public void Configure(DbContextOptionsBuilder builder)
    {
        if (Kind == DbProviderKind.Sqlite)
            builder.UseSqlite(ConnectionString, o => o.MigrationsAssembly("HL7Insight.Data.Migrations.Sqlite"));
        else
            builder.UseSqlServer(ConnectionString, o => o.MigrationsAssembly("HL7Insight.Data.Migrations.SqlServer"));
    }
}
