/*
 * Brings the database up to date once per process: applies the migrations and, on SQLite,
 * creates the MessageFts full-text table (rowid = Messages.Id, unicode61 tokenizer) with the
 * triggers that keep it in step with every insert, update and delete on Messages. The work runs
 * on the thread pool; InitializeAsync returns the same task on every call, so code that must not
 * query before the schema exists awaits it.
 */
using Microsoft.EntityFrameworkCore;

namespace HL7Insight.Data;

public sealed class DatabaseInitializer
{
    private const string FtsSql = """
        CREATE VIRTUAL TABLE IF NOT EXISTS MessageFts USING fts5(
            RawText, content='Messages', content_rowid='Id', tokenize='unicode61');
        CREATE TRIGGER IF NOT EXISTS Messages_FtsInsert AFTER INSERT ON Messages BEGIN
            INSERT INTO MessageFts(rowid, RawText) VALUES (new.Id, new.RawText);
        END;
        CREATE TRIGGER IF NOT EXISTS Messages_FtsDelete AFTER DELETE ON Messages BEGIN
            INSERT INTO MessageFts(MessageFts, rowid, RawText) VALUES ('delete', old.Id, old.RawText);
        END;
        CREATE TRIGGER IF NOT EXISTS Messages_FtsUpdate AFTER UPDATE OF RawText ON Messages BEGIN
            INSERT INTO MessageFts(MessageFts, rowid, RawText) VALUES ('delete', old.Id, old.RawText);
            INSERT INTO MessageFts(rowid, RawText) VALUES (new.Id, new.RawText);
        END;
        """;

    private readonly IDbContextFactory<HL7InsightDbContext> _contextFactory;
    private readonly IDbContextConfigurer _configurer;
    private readonly Lazy<Task> _ready;

    public DatabaseInitializer(IDbContextFactory<HL7InsightDbContext> contextFactory, IDbContextConfigurer configurer)
    {
        _contextFactory = contextFactory;
        _configurer = configurer;
        _ready = new Lazy<Task>(() => Task.Run(RunAsync));
    }

    /// <summary>Starts the initialization on the first call; every call returns the same task.</summary>
    public Task InitializeAsync() => _ready.Value;

    private async Task RunAsync()
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        await db.Database.MigrateAsync();
        if (_configurer.Kind == DbProviderKind.Sqlite)
            await db.Database.ExecuteSqlRawAsync(FtsSql);
    }
}
