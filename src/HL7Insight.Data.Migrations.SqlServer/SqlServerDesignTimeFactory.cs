/*
 * Supplies EF Core design-time tools with a context configured for SQL Server against a fixed
 * LocalDB connection string.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace HL7Insight.Data.Migrations.SqlServer;

public sealed class SqlServerDesignTimeFactory : IDesignTimeDbContextFactory<HL7InsightDbContext>
{
    public HL7InsightDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<HL7InsightDbContext>();
        // The command-line args are not read, so the provider and connection string cannot be
        // changed from the tools.
        new DbContextConfigurer(DbProviderKind.SqlServer, "Server=(localdb)\\MSSQLLocalDB;Database=HL7InsightDesign;Trusted_Connection=True;TrustServerCertificate=True")
            .Configure(optionsBuilder);

        return new HL7InsightDbContext(optionsBuilder.Options);
    }
}
