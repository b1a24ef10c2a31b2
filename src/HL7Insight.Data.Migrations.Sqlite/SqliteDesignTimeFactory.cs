using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace HL7Insight.Data.Migrations.Sqlite;

/// <summary>
/// Design-time DbContext factory used exclusively by the EF Core tools (dotnet ef migrations add / update).
/// Not used at runtime.
/// </summary>
public sealed class SqliteDesignTimeFactory : IDesignTimeDbContextFactory<HL7InsightDbContext>
{
    public HL7InsightDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<HL7InsightDbContext>();
        new DbContextConfigurer(DbProviderKind.Sqlite, "Data Source=hl7insight-design.db")
            .Configure(optionsBuilder);
        return new HL7InsightDbContext(optionsBuilder.Options);
    }
}
