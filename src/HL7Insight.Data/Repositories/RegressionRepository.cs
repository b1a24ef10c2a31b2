/*
 * Stores and edits regression suites and their cases through Entity Framework Core. Every method
 * opens its own short-lived context from the injected factory and disposes it on return, so calls
 * share no tracked state. Reads return untracked entities. Result stamping and deletes run as
 * set-based statements that never load the rows into memory.
 */
using HL7Insight.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace HL7Insight.Data.Repositories;

/// <summary>
/// CRUD over the regression test suites and their cases.
/// </summary>
public sealed class RegressionRepository
{
    public async Task<List<RegressionSuite>> GetSuitesAsync(CancellationToken ct = default)
    {
        // Each suite comes back with its cases loaded in the same query. Because the rows are
        // untracked, edits made to the returned objects are never saved by this context.
        await using var db = await Factory.CreateDbContextAsync(ct);
        return await db.RegressionSuites
            .AsNoTracking()
            .Include(s => s.Cases)
            .OrderBy(s => s.Name)
            .ToListAsync(ct);
    }

    public async Task<RegressionSuite> CreateSuiteAsync(string name, CancellationToken ct = default)
    {
        await using var db = await Factory.CreateDbContextAsync(ct);
        // Creation time is recorded in UTC, like every other timestamp this class writes.
        var suite = new RegressionSuite { Name = name, CreatedAt = DateTime.UtcNow };
        db.RegressionSuites.Add(suite);
        await db.SaveChangesAsync(ct);
        // Returns the same instance that was just saved, carrying whatever values the save wrote
        // back to it.
        return suite;
    }

    public async Task AddCaseAsync(
        long suiteId, string name, string inputMessage, string expectedExpression,
        CancellationToken ct = default)
    {
        await using var db = await Factory.CreateDbContextAsync(ct);
        // LastResult and LastRunAt are left unset, so a new case reads as never run.
        db.RegressionCases.Add(new RegressionCase
        {
            SuiteId = suiteId,
            Name = name,
            InputMessage = inputMessage,
            ExpectedExpression = expectedExpression,
        });
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateCaseResultAsync(long caseId, bool passed, CancellationToken ct = default)
    {
        await using var db = await Factory.CreateDbContextAsync(ct);
        // A single UPDATE stamps the pass/fail flag and the current UTC time. An unknown id
        // changes no rows and raises nothing.
        await db.RegressionCases.Where(c => c.Id == caseId).ExecuteUpdateAsync(s =>
            s.SetProperty(c => c.LastResult, passed)
             .SetProperty(c => c.LastRunAt, DateTime.UtcNow), ct);
    }

    /// <summary>
    /// Edits a case's metadata. Also clears its last run result if the test itself
    /// (message or expected expression) changed. Returns true when the test changed.
    /// </summary>
    public async Task<bool> UpdateCaseAsync(
        long caseId, string name, string inputMessage, string expectedExpression,
        CancellationToken ct = default)
    {
        await using var db = await Factory.CreateDbContextAsync(ct);
        var c = await db.RegressionCases.FirstOrDefaultAsync(c => c.Id == caseId, ct);
        // A missing case returns false, the same value as an edit that only renamed the case.
        if (c is null) return false;

        // For example, renaming a case while keeping its message and expression gives false, so
        // its last result survives. Changing either text gives true and clears the stale result.
        var testChanged = c.InputMessage != inputMessage
                          || c.ExpectedExpression != expectedExpression;
        c.Name = name;
        c.InputMessage = inputMessage;
        c.ExpectedExpression = expectedExpression;
        if (testChanged)
        {
            c.LastResult = null;
            c.LastRunAt = null;
        }
        await db.SaveChangesAsync(ct);
        return testChanged;
    }

    public async Task DeleteSuiteAsync(long suiteId, CancellationToken ct = default)
    {
        await using var db = await Factory.CreateDbContextAsync(ct);
        // Cases are deleted first so no case row is left pointing at a suite that is gone. The two
        // deletes run as separate statements.
        await db.RegressionCases.Where(c => c.SuiteId == suiteId).ExecuteDeleteAsync(ct);
        await db.RegressionSuites.Where(s => s.Id == suiteId).ExecuteDeleteAsync(ct);
    }

    public async Task DeleteCaseAsync(long caseId, CancellationToken ct = default)
    {
        await using var db = await Factory.CreateDbContextAsync(ct);
        await db.RegressionCases.Where(c => c.Id == caseId).ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Source of the fresh context that each method creates and disposes.
    /// </summary>
    private readonly IDbContextFactory<HL7InsightDbContext> Factory;
    public RegressionRepository(IDbContextFactory<HL7InsightDbContext> contextFactory)
        => Factory = contextFactory;
}
