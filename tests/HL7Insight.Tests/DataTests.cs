/*
 * Data layer tests: each runs through the repositories on a temporary SQLite file that
 * DatabaseInitializer migrated (with its MessageFts table and triggers).
 */
using HL7Insight.Core.Analytics;
using HL7Insight.Core.Resubmission;
using HL7Insight.Core.Search;
using HL7Insight.Data;
using HL7Insight.Data.BulkImport;
using HL7Insight.Data.Entities;
using HL7Insight.Data.External;
using HL7Insight.Data.Repositories;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace HL7Insight.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so the constructor and Dispose give every test its
/// own migrated database file.
/// </summary>
public sealed class DataTests : IDisposable
{
    /// <summary>
    /// The Guid in "N" format keeps each instance's file name unique in the temp folder.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"hl7insight-{Guid.NewGuid():N}.db");
    private readonly string _connectionString;
    private readonly IDbContextFactory<HL7InsightDbContext> _factory;
    private readonly DbContextConfigurer _configurer;

    public DataTests()
    {
        // The same connection string feeds both EF Core and SqliteBulkMessageWriter, so the
        // bulk-written rows land in the file the repositories read.
        _connectionString = $"Data Source={_path}";
        _configurer = new DbContextConfigurer(DbProviderKind.Sqlite, _connectionString);
        var options = new DbContextOptionsBuilder<HL7InsightDbContext>();
        _configurer.Configure(options);
        _factory = new PooledDbContextFactory<HL7InsightDbContext>(options.Options);
        // Constructors cannot await, so migration is waited on synchronously; it finishes before
        // any test body runs.
        new DatabaseInitializer(_factory, _configurer).InitializeAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the file open, so the pools are cleared before the
        // files are deleted.
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
        // The second file is the external source that ExternalSourceAsync may have created.
        File.Delete(_path + ".source.db");
    }

    /// <summary>
    /// Metadata is fixed and only the sequence varies: sequence 2 gives control id "C2" and
    /// SequenceInSource 2.
    /// </summary>
    private static MessageRow Row(long workspaceId, long sequence, string raw) =>
        new(workspaceId, $"C{sequence}", "ADT^A01", "A01", "APP", "FAC", "RAPP", "RFAC",
            new DateTime(2026, 6, 1, 12, 0, 0), sequence, "in.hl7", raw);

    private async Task<long> WorkspaceWithAsync(params string[] raws)
    {
        var workspace = await new WorkspaceRepository(_factory).CreateAsync("ws", WorkspaceKind.Import);
        // Sequences start at 1, following the order of the raw texts passed in.
        await new SqliteBulkMessageWriter(_connectionString).WriteBatchAsync(
            raws.Select((raw, i) => Row(workspace.Id, i + 1, raw)).ToList(), CancellationToken.None);
        return workspace.Id;
    }

    [Fact]
    public async Task Bulk_written_messages_are_counted_paged_and_read_back()
    {
        var ws = await WorkspaceWithAsync("MSH|one", "MSH|two", "MSH|three");
        var messages = new MessageRepository(_factory, _configurer);

        Assert.Equal(3, await messages.CountAsync(ws));
        // Three rows with a first argument of 1 return sequences 2 and 3. The call therefore skips
        // one row and takes up to 5, rather than reading a page numbered 1.
        var page = await messages.GetPageAsync(ws, 1, 5);
        Assert.Equal(new long[] { 2, 3 }, page.Select(p => p.SequenceInSource));
        Assert.Equal("MSH|two", (await messages.GetAsync(page[0].Id))!.RawText);
    }

    [Fact]
    public async Task Raw_text_term_is_found_through_MessageFts_and_gone_after_its_workspace_is_deleted()
    {
        var ws = await WorkspaceWithAsync("MSH|x\rPID|1||ZEBRA42", "MSH|y\rPID|1||OTHER");
        var filter = new SqlPrefilter();
        // The literal is lowercase while the stored text is ZEBRA42, so the match found below
        // shows the prefilter ignores case.
        filter.RequiredLiterals.Add("zebra42");

        var found = new List<string>();
        await foreach (var (_, raw) in new MessageRepository(_factory, _configurer).StreamCandidatesAsync(ws, filter))
            found.Add(raw);
        Assert.Equal(["MSH|x\rPID|1||ZEBRA42"], found);

        await new WorkspaceRepository(_factory).DeleteAsync(ws);
        await using var db = await _factory.CreateDbContextAsync();
        // EF Core maps a scalar raw query through a column named Value, hence the alias.
        var left = await db.Database.SqlQueryRaw<long>(
            "SELECT rowid AS Value FROM MessageFts WHERE MessageFts MATCH 'zebra42'").ToListAsync();
        // Deleting the workspace must also clear its full-text rows; otherwise this MATCH would
        // still return a rowid.
        Assert.Empty(left);
    }

    [Fact]
    public async Task Field_statistics_are_replaced_and_read_per_message_type()
    {
        var stats = new StatsRepository(_factory);
        // Stats are stored against workspace id 7 without creating any workspace.
        await stats.ReplaceForWorkspaceAsync(7,
            [new FieldStatSnapshot("ADT^A01", "PID-5", 4, 0, 1, [new ValueCount("OLD", 4)], false)]);
        // The second call replaces the first set entirely, which is why the PID-5 snapshot is gone
        // and the dictionary holds only PID-8.
        await stats.ReplaceForWorkspaceAsync(7,
        [
            new FieldStatSnapshot("ADT^A01", "PID-8", 5, 1, 2, [new ValueCount("M", 3), new ValueCount("F", 1)], true),
            new FieldStatSnapshot("", "PID-8", 9, 1, 2, [new ValueCount("M", 6)], false),
        ]);

        var adt = await stats.GetForTypeAsync(7, "ADT^A01");
        var pid8 = Assert.Single(adt).Value;
        Assert.Equal("PID-8", pid8.FieldPath);
        // Top values come back in the order they were saved, M before F.
        Assert.Equal(["M", "F"], pid8.TopValues.Select(v => v.Value));
        Assert.True(pid8.Overflowed);
        // Snapshots saved under the empty message type are read separately from the ADT^A01 ones:
        // 9 against 5.
        Assert.Equal(9, (await stats.GetForTypeAsync(7, ""))["PID-8"].TotalCount);
    }

    [Fact]
    public async Task Baseline_is_created_and_deleted_with_its_stats()
    {
        var baselines = new BaselineRepository(_factory);
        var baseline = await baselines.CreateAsync(3, "june", null, null,
        [
            new FieldStatSnapshot("ADT^A01", "PID-8", 5, 0, 2, [new ValueCount("M", 3)], false),
            new FieldStatSnapshot("ADT^A01", "PV1-2", 5, 0, 1, [new ValueCount("I", 5)], false),
        ]);
        Assert.Equal(2, (await baselines.GetSnapshotsAsync(baseline.Id)).Count);

        await baselines.DeleteAsync(baseline.Id);
        Assert.Empty(await baselines.GetAllAsync(3));
        // Deleting the baseline also removes its snapshots, not just the baseline row.
        Assert.Empty(await baselines.GetSnapshotsAsync(baseline.Id));
    }

    [Fact]
    public async Task Saved_search_is_replaced_by_name()
    {
        var searches = new SavedSearchRepository(_factory);
        await searches.SaveAsync("admits", "MSH-9.1 = ADT");
        // Saving under an existing name replaces the stored expression instead of adding a second
        // entry.
        await searches.SaveAsync("admits", "MSH-9.2 = A01");

        var saved = Assert.Single(await searches.GetAllAsync());
        Assert.Equal("MSH-9.2 = A01", saved.Expression);
    }

    [Fact]
    public async Task Resubmit_run_is_saved_read_back_and_trimmed_to_the_retained_runs()
    {
        var history = new ResubmitHistoryRepository(_factory);
        var context = new ResubmitRunContext("Workspace", "ws — MSH-9.1 = ADT", "10.0.0.5", 2575, false, 3, 1000,
            true, 0, new DateTime(2026, 6, 1, 8, 0, 0, DateTimeKind.Utc));
        // Each outcome's control id is CTL{seq} and its label is "ws #" plus seq + 40, so seq 3
        // carries 43, the value the log assertion expects.
        ResubmitMessageOutcome Outcome(long seq, ResubmitOutcomeKind kind, string? ack, string? error) =>
            new(seq, $"ws #{seq + 40}", kind, 2, TimeSpan.FromMilliseconds(120), null,
                $"MSH|^~\\&|A|B|C|D|20260601||ADT^A01|CTL{seq}|P|2.5", ack, null, null, null, error, []);
        var result = new ResubmitResult(3, 1, 1, 1, false, "Stopped on NACK",
            ProblemOutcomes: [Outcome(1, ResubmitOutcomeKind.Acked, "AA", null),
                Outcome(2, ResubmitOutcomeKind.Nacked, "AE", null),
                Outcome(3, ResubmitOutcomeKind.Failed, null, "connection reset")]);

        // Runs are saved with a retention of 2.
        var runId = await history.SaveAsync(context, result, 2);

        var run = await history.GetRunAsync(runId);
        Assert.Equal(("10.0.0.5", 2575, 3L, 1L, 1L, 1L, false, "Stopped on NACK"),
            (run!.Host, run.Port, run.Sent, run.Acked, run.Nacked, run.Failed, run.Interrupted, run.StopReason));
        Assert.Equal(3, await history.CountMessageLogAsync(runId, false));
        // With the flag set, the acked outcome is left out of the log, leaving CTL2 and CTL3.
        Assert.Equal(2, await history.CountMessageLogAsync(runId, true));
        var log = await history.GetMessageLogPageAsync(runId, 0, 10, true);
        Assert.Equal(["CTL2", "CTL3"], log.Select(l => l.ControlId));
        Assert.Equal(43, log[1].SourceMessageId);
        Assert.Equal("connection reset", (await history.GetProblemAsync(runId, 3))!.Error);

        // Two more saves make three runs against a retention of 2, so the first run is trimmed
        // along with its problem entries.
        await history.SaveAsync(context, result, 2);
        await history.SaveAsync(context, result, 2);
        Assert.Null(await history.GetRunAsync(runId));
        Assert.Null(await history.GetProblemAsync(runId, 3));
    }

    [Fact]
    public async Task External_sqlite_source_is_read_from_the_named_column()
    {
        // The query returns three columns, and MessageColumn selects which one becomes RawText;
        // rows follow the query's ORDER BY.
        var settings = await ExternalSourceAsync("Msg");
        var rows = new List<string>();
        await foreach (var row in ExternalDbQueryReader.ReadAsync(settings, 0))
            rows.Add(row.RawText);
        Assert.Equal(["MSH|first", "MSH|second"], rows);
    }

    [Fact]
    public async Task External_source_without_the_named_column_is_an_error()
    {
        var settings = await ExternalSourceAsync("Missing");
        // Enumeration happens inside the assertion, so an error raised while iterating is caught,
        // not just one raised by the call itself.
        await Assert.ThrowsAsync<InvalidOperationException>(async () =>
        {
            await foreach (var _ in ExternalDbQueryReader.ReadAsync(settings, 0)) { }
        });
    }

    [Fact]
    public void Settings_the_provider_refuses_redact_to_no_connection_string()
    {
        var settings = new ExternalDbSettings
        {
            Provider = ExternalDbProvider.PostgreSqlNative, Server = "db", Database = "hl7",
            UserId = "u", Password = "secret", ConnectTimeoutSeconds = 15,
        };
        // The redacted form keeps the password out.
        Assert.DoesNotContain("secret", settings.Redact());
        // Only the timeout changes, and that change alone makes Redact return an empty string.
        settings.ConnectTimeoutSeconds = 5000;
        Assert.Equal("", settings.Redact());
    }

    private async Task<ExternalDbSettings> ExternalSourceAsync(string column)
    {
        // The same path that Dispose deletes.
        var file = _path + ".source.db";
        await using (var connection = new SqliteConnection($"Data Source={file}"))
        {
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            // IF NOT EXISTS together with DELETE lets the setup run again on an existing file and
            // still leave exactly two rows.
            command.CommandText = "CREATE TABLE IF NOT EXISTS Archive (Id INTEGER, Note TEXT, Msg TEXT);" +
                                  "DELETE FROM Archive;" +
                                  "INSERT INTO Archive VALUES (1, 'a', 'MSH|first'), (2, 'b', 'MSH|second');";
            await command.ExecuteNonQueryAsync();
        }
        return new ExternalDbSettings
        {
            Provider = ExternalDbProvider.Sqlite,
            FilePath = file,
            Query = "SELECT Id, Note, Msg FROM Archive ORDER BY Id",
            MessageColumn = column,
        };
    }
}
