/*
 * Keeps named search expressions, treating the name as the key a caller saves under. Each method
 * opens and disposes its own context from the factory. Listing returns untracked rows sorted by
 * name, saving updates or inserts by name, and deleting works by id.
 */
using HL7Insight.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace HL7Insight.Data.Repositories;

/// <summary>
/// CRUD over expressions saved as named searches.
/// </summary>
public sealed class SavedSearchRepository
{
    public async Task<List<SavedSearch>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await Factory.CreateDbContextAsync(ct);
        return await db.SavedSearches.AsNoTracking().OrderBy(s => s.Name).ToListAsync(ct);
    }

    /// <summary>
    /// Saves a search under a name, replacing an existing search with that name.
    /// </summary>
    public async Task SaveAsync(string name, string expression, CancellationToken ct = default)
    {
        await using var db = await Factory.CreateDbContextAsync(ct);
        // Looking up by name makes a second save under the same name overwrite the expression
        // instead of adding another row.
        var existing = await db.SavedSearches.FirstOrDefaultAsync(s => s.Name == name, ct);
        if (existing is not null)
        {
            // Only the expression changes, so the original CreatedAt is kept.
            existing.Expression = expression;
        }
        else
        {
            db.SavedSearches.Add(new SavedSearch
            {
                Name = name,
                Expression = expression,
                CreatedAt = DateTime.UtcNow,
            });
        }

        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(long id, CancellationToken ct = default)
    {
        await using var db = await Factory.CreateDbContextAsync(ct);
        // Runs one DELETE without loading the row. An unknown id removes nothing and raises no
        // error.
        await db.SavedSearches.Where(s => s.Id == id).ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Each method asks this factory for its own context.
    /// </summary>
    private readonly IDbContextFactory<HL7InsightDbContext> Factory;
    public SavedSearchRepository(IDbContextFactory<HL7InsightDbContext> contextFactory)
        => Factory = contextFactory;
}
