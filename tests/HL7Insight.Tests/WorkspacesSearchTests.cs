/*
 * Issue 5's jobs through the services as MauiProgram registers them: importing into a workspace (folder, external
 * SQLite query), searching it (query language, plain text), saved searches, deleting a workspace.
 */
using HL7Insight.App.Services;
using HL7Insight.Core.Search;
using HL7Insight.Data.Entities;
using HL7Insight.Data.External;
using HL7Insight.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace HL7Insight.Tests;

public sealed class WorkspacesSearchTests
{
    /// <summary>
    /// The three messages have control ids MSG001 to MSG003: Adt and Adt2 are male ADTs, and Oru is
    /// a female ORU that carries a glucose OBX.
    /// </summary>
    private const string Adt = "MSH|^~\\&|LAB|HOSP|EHR|CLINIC|20240101120000||ADT^A01|MSG001|P|2.5\rPID|1||123^^^H^MR||DOE^JOHN||19800101|M\r";
    private const string Oru = "MSH|^~\\&|LIS|LAB|EHR|CLINIC|20240102080000||ORU^R01|MSG002|P|2.5\rPID|1||456^^^H^MR||ROE^ANN||19900202|F\rOBX|1|NM|GLU^Glucose||105\r";
    private const string Adt2 = "MSH|^~\\&|LAB|HOSP|EHR|CLINIC|20240103090000||ADT^A08|MSG003|P|2.5\rPID|1||789^^^H^MR||POE^EDGAR||19700303|M\r";

    /// <summary>
    /// These static fields read from TestApp's single container, so all tests here share one
    /// database and keep apart through new workspaces or unique names.
    /// </summary>
    private static readonly ImportService Importer = TestApp.Get<ImportService>();
    private static readonly MessageRepository Messages = TestApp.Get<MessageRepository>();

    /// <summary>A new workspace holding the three messages, imported from a folder of two files.</summary>
    private static async Task<(Workspace Workspace, ImportSummary Summary)> ImportedAsync()
    {
        var folder = TestApp.NewFolder();
        // Adt and Oru share one file, split by \n, so a.hl7 holds two messages and b.hl7 holds
        // one.
        File.WriteAllText(Path.Combine(folder, "a.hl7"), Adt + "\n" + Oru);
        File.WriteAllText(Path.Combine(folder, "b.hl7"), Adt2);
        // The random suffix keeps workspace names apart across tests that share the database.
        var ws = await TestApp.Get<WorkspaceRepository>().CreateAsync("ws-" + Guid.NewGuid().ToString("N"), WorkspaceKind.Import);
        return (ws, await Importer.ImportFolderAsync(ws.Id, folder, null, CancellationToken.None));
    }

    [Fact]
    public async Task A_folder_of_two_files_imports_three_messages_with_keys_and_statistics()
    {
        var (ws, summary) = await ImportedAsync();

        Assert.Equal((2, 3), (summary.FilesProcessed, summary.MessagesImported));
        var page = await Messages.GetPageAsync(ws.Id, 0, 50);
        // Order() makes the check independent of how the page is ordered.
        Assert.Equal(["MSG001", "MSG002", "MSG003"], page.Select(m => m.ControlId).Order());
        Assert.Contains(page, m => m.MessageType == "ORU^R01" && m.SendingApp == "LIS" && m.SourceFile == "a.hl7");
        Assert.Equal(3, (await TestApp.Get<WorkspaceRepository>().GetAllAsync()).Single(w => w.Id == ws.Id).MessageCount);
        Assert.True(await TestApp.Get<StatsRepository>().HasStatsAsync(ws.Id));
    }

    [Fact]
    public async Task An_external_sqlite_query_imports_its_rows_and_a_bad_query_fails()
    {
        var db = Path.Combine(TestApp.NewFolder(), "source.db");
        using (var connection = new SqliteConnection($"Data Source={db}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // The parameters $a and $b keep the message text, with its pipes and carets, out of
            // the SQL text.
            command.CommandText = "CREATE TABLE Archive(Id INTEGER, Msg TEXT); INSERT INTO Archive VALUES (1, $a), (2, $b);";
            command.Parameters.AddWithValue("$a", Adt);
            command.Parameters.AddWithValue("$b", Oru);
            command.ExecuteNonQuery();
        }
        // Clears the pooled connection left by the using block, so that connection no longer holds
        // the database file open.
        SqliteConnection.ClearAllPools();
        var ws = await TestApp.Get<WorkspaceRepository>().CreateAsync("db-" + Guid.NewGuid().ToString("N"), WorkspaceKind.Import);
        var source = new ExternalDbSettings { Provider = ExternalDbProvider.Sqlite, FilePath = db, Query = "SELECT Msg FROM Archive ORDER BY Id" };

        // The test takes a null result from TestAsync as a successful connection and query.
        Assert.Null(await ExternalDbConnections.TestAsync(source));
        var summary = await Importer.ImportFromDatabaseAsync(ws.Id, source, null, CancellationToken.None);

        // Each row counts as one processed source and one message, which gives two and two.
        Assert.Equal((2, 2), (summary.FilesProcessed, summary.MessagesImported));
        // ORDER BY Id fixes the import order, so the types are checked without sorting.
        Assert.Equal(["ADT^A01", "ORU^R01"], (await Messages.GetPageAsync(ws.Id, 0, 50)).Select(m => m.MessageType));
        source.Query = "SELECT Msg FROM Nowhere";
        // A query on a missing table surfaces as the SqliteException itself, with the table name
        // in its message.
        var error = await Assert.ThrowsAsync<SqliteException>(() => Importer.ImportFromDatabaseAsync(ws.Id, source, null, CancellationToken.None));
        Assert.Contains("Nowhere", error.Message);
    }

    [Fact]
    public async Task A_query_language_search_finds_its_hits_and_a_syntax_error_has_a_position()
    {
        var (ws, _) = await ImportedAsync();
        var search = TestApp.Get<SearchService>();

        // Only MSG001 and MSG003 are male ADTs; MSG002 is an ORU.
        var outcome = await search.RunAsync(ws.Id, "MSH-9.1 = ADT AND PID-8 = M", null, CancellationToken.None);

        Assert.Equal(["MSG001", "MSG003"], outcome.Hits.Select(h => h.ControlId).Order());
        var error = await Assert.ThrowsAsync<QuerySyntaxException>(() => search.RunAsync(ws.Id, "PID-8 = M AND (PID-5 = X", null, CancellationToken.None));
        // 14 is the offset of the opening parenthesis, whose group is never closed.
        Assert.Equal(14, error.Position);
    }

    [Fact]
    public async Task A_plain_text_search_finds_the_messages_containing_it()
    {
        var (ws, _) = await ImportedAsync();

        // Lower-case glucose still finds MSG002, whose OBX holds Glucose, and is returned as the
        // term to highlight.
        var outcome = await TestApp.Get<SearchService>().RunRawTextAsync(ws.Id, "glucose", null, CancellationToken.None);

        Assert.Equal("MSG002", Assert.Single(outcome.Hits).ControlId);
        Assert.Equal(["glucose"], outcome.HighlightTerms);
    }

    [Fact]
    public async Task A_saved_search_is_saved_listed_and_deleted()
    {
        var saved = TestApp.Get<SavedSearchRepository>();
        // The name is made unique because saved searches take no workspace id, so other entries
        // may already exist in the shared database.
        var name = "females-" + Guid.NewGuid().ToString("N");

        await saved.SaveAsync(name, "PID-8 = F");
        var listed = Assert.Single(await saved.GetAllAsync(), s => s.Name == name);
        Assert.Equal("PID-8 = F", listed.Expression);
        await saved.DeleteAsync(listed.Id);

        Assert.DoesNotContain(await saved.GetAllAsync(), s => s.Name == name);
    }

    [Fact]
    public async Task A_deleted_workspace_takes_its_messages_with_it()
    {
        var (ws, _) = await ImportedAsync();

        await TestApp.Get<WorkspaceRepository>().DeleteAsync(ws.Id);

        Assert.DoesNotContain(await TestApp.Get<WorkspaceRepository>().GetAllAsync(), w => w.Id == ws.Id);
        // Both the message count and the statistics for the deleted id come back empty, showing
        // they went with the workspace.
        Assert.Equal(0, await Messages.CountAsync(ws.Id));
        Assert.False(await TestApp.Get<StatsRepository>().HasStatsAsync(ws.Id));
    }
}
