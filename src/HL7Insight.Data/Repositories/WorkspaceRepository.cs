/*
 * Lists, creates and deletes Workspace rows and refreshes their message counts, each call using
 * its own DbContext from the factory. Counting and deletion run as set-based database statements
 * rather than through tracked entities.
 */
using Microsoft.EntityFrameworkCore;
using HL7Insight.Data.Entities;

namespace HL7Insight.Data.Repositories;

public sealed class WorkspaceRepository
{
    private readonly IDbContextFactory<HL7InsightDbContext> _contextFactory;
    public WorkspaceRepository(IDbContextFactory<HL7InsightDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<List<Workspace>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // Results are newest first and untracked, so changes made to them are not saved.
        return await db.Workspaces.AsNoTracking().OrderByDescending(w => w.CreatedAt).ToListAsync(ct);
    }

    public async Task<Workspace> CreateAsync(string name, WorkspaceKind kind, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        var workspace = new Workspace { Name = name, Kind = kind, CreatedAt = DateTime.UtcNow };
        db.Workspaces.Add(workspace);
        await db.SaveChangesAsync(ct);
        // After SaveChangesAsync the returned entity carries any key the store generated.
        return workspace;
    }

    public async Task UpdateMessageCountAsync(long workspaceId, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // The count comes fresh from the Messages table and is written with a single update,
        // without loading the workspace.
        var count = await db.Messages.LongCountAsync(m => m.WorkspaceId == workspaceId, ct);
        await db.Workspaces.Where(w => w.Id == workspaceId)
            .ExecuteUpdateAsync(s => s.SetProperty(w => w.MessageCount, count), ct);
    }

    public async Task DeleteAsync(long workspaceId, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // Messages and statistics are deleted first and the workspace row last; the three deletes
        // are separate statements with no shared transaction.
        await db.Messages.Where(m => m.WorkspaceId == workspaceId).ExecuteDeleteAsync(ct);
        await db.FieldStatistics.Where(s => s.WorkspaceId == workspaceId).ExecuteDeleteAsync(ct);
        await db.Workspaces.Where(w => w.Id == workspaceId).ExecuteDeleteAsync(ct);
    }
}
