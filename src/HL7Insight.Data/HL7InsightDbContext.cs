/*
 * The EF Core context over the local store: workspaces and their messages, field statistics,
 * anomaly baselines and findings, comparison runs, regression suites, saved searches and the
 * resubmit history. Messages keep EF's default table and column names because raw SQL and the
 * bulk writers name them. Only indexed string columns are bounded (SQL Server cannot index
 * nvarchar(max)); baselines and comparison runs carry workspace ids without a foreign key so
 * they outlive their workspaces.
 */
using HL7Insight.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace HL7Insight.Data;

public sealed class HL7InsightDbContext : DbContext
{
    public HL7InsightDbContext(DbContextOptions<HL7InsightDbContext> options) : base(options) { }

    public DbSet<Workspace> Workspaces => Set<Workspace>();
    public DbSet<Message> Messages => Set<Message>();
    public DbSet<FieldStatistic> FieldStatistics => Set<FieldStatistic>();
    public DbSet<AnomalyBaseline> AnomalyBaselines => Set<AnomalyBaseline>();
    public DbSet<AnomalyBaselineStat> AnomalyBaselineStats => Set<AnomalyBaselineStat>();
    public DbSet<AnomalyRunFinding> AnomalyRunFindings => Set<AnomalyRunFinding>();
    public DbSet<ComparisonRun> ComparisonRuns => Set<ComparisonRun>();
    public DbSet<ComparisonDifferenceRow> ComparisonDifferences => Set<ComparisonDifferenceRow>();
    public DbSet<RegressionSuite> RegressionSuites => Set<RegressionSuite>();
    public DbSet<RegressionCase> RegressionCases => Set<RegressionCase>();
    public DbSet<SavedSearch> SavedSearches => Set<SavedSearch>();
    public DbSet<ResubmitRun> ResubmitRuns => Set<ResubmitRun>();
    public DbSet<ResubmitMessageLog> ResubmitMessageLogs => Set<ResubmitMessageLog>();
    public DbSet<ResubmitProblem> ResubmitProblems => Set<ResubmitProblem>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Message>().HasIndex(m => m.WorkspaceId);
        modelBuilder.Entity<FieldStatistic>().HasIndex(s => s.WorkspaceId);
        modelBuilder.Entity<AnomalyBaseline>().HasIndex(b => b.WorkspaceId);
        modelBuilder.Entity<AnomalyBaseline>().HasMany(b => b.Stats).WithOne()
            .HasForeignKey(s => s.BaselineId).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<AnomalyRunFinding>().HasIndex(f => f.BaselineId);
        modelBuilder.Entity<ComparisonDifferenceRow>().HasIndex(d => new { d.RunId, d.Kind });
        modelBuilder.Entity<RegressionSuite>().HasMany(s => s.Cases).WithOne()
            .HasForeignKey(c => c.SuiteId).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<SavedSearch>().Property(s => s.Name).HasMaxLength(256);
        modelBuilder.Entity<SavedSearch>().HasIndex(s => s.Name).IsUnique();
        modelBuilder.Entity<ResubmitMessageLog>().HasOne<ResubmitRun>().WithMany()
            .HasForeignKey(l => l.RunId).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<ResubmitMessageLog>().HasIndex(l => new { l.RunId, l.Sequence });
        modelBuilder.Entity<ResubmitProblem>().HasOne<ResubmitRun>().WithMany()
            .HasForeignKey(p => p.RunId).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<ResubmitProblem>().HasIndex(p => new { p.RunId, p.Sequence });
    }
}
