/*
 * Reads and deletes stored messages for one workspace, and each method opens its own short-lived
 * context from the factory. Counting, paging, grouping by type and single lookup are untracked EF
 * queries, and deletion is one set-based statement. Candidate search builds parameterized SQL by
 * hand. On SQLite it uses NOCASE collation, text timestamps and a full-text MATCH, and on other
 * providers it uses LIKE scans. It then streams id and raw-text pairs in id order so the caller
 * can run exact matching in memory.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using HL7Insight.Core.Search;
using Microsoft.EntityFrameworkCore;
using HL7Insight.Data.Entities;

namespace HL7Insight.Data.Repositories;

public sealed class MessageRepository
{
    private readonly IDbContextFactory<HL7InsightDbContext> _contextFactory;
    /// <summary>
    /// Only its Kind is read, and that choice switches the SQL dialect in BuildCandidateSql.
    /// </summary>
    private readonly IDbContextConfigurer _configurer;

    public MessageRepository(IDbContextFactory<HL7InsightDbContext> contextFactory, IDbContextConfigurer configurer)
    {
        _contextFactory = contextFactory;
        _configurer = configurer;
    }

    public async Task<long> CountAsync(long workspaceId, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        return await db.Messages.LongCountAsync(m => m.WorkspaceId == workspaceId, ct);
    }

    public async Task<List<MessageSummary>> GetPageAsync(long workspaceId, int skip, int take, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // Ordering by Id before Skip and Take keeps pages stable; for example, skip 50 and take 25
        // return the 51st to 75th messages by id.
        return await db.Messages
            .AsNoTracking()
            .Where(m => m.WorkspaceId == workspaceId)
            .OrderBy(m => m.Id)
            .Skip(skip)
            .Take(take)
            .Select(m => new MessageSummary(
                m.Id, m.SequenceInSource, m.ControlId, m.MessageType,
                m.SendingApp, m.ReceivingApp, m.MessageTimestamp, m.SourceFile))
            .ToListAsync(ct);
    }

    public async Task<Dictionary<string, long>> GetTypeCountsAsync(long workspaceId, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        var groups = await db.Messages
            .AsNoTracking()
            .Where(m => m.WorkspaceId == workspaceId)
            .GroupBy(m => m.MessageType)
            .Select(g => new { Type = g.Key, Count = g.LongCount() })
            .ToListAsync(ct);

        return groups.ToDictionary(g => g.Type, g => g.Count);
    }

    public async Task<Message?> GetAsync(long id, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        return await db.Messages.AsNoTracking().FirstOrDefaultAsync(m => m.Id == id, ct);
    }

    public async Task DeleteWorkspaceMessagesAsync(long workspaceId, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // Issues a single DELETE in the database without loading the entities into the context.
        await db.Messages.Where(m => m.WorkspaceId == workspaceId).ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Streams (id, RawText) for candidate messages. FTS/MessageType
    /// constraints are applied in SQL; the caller hydrates and runs exact
    /// match validation in memory.
    /// </summary>
    public async IAsyncEnumerable<(long Id, string RawText)> StreamCandidatesAsync(
        long workspaceId,
        SqlPrefilter filter,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // The context, and the connection opened below, stay alive across each yield until the
        // caller finishes or disposes the enumeration.
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        var connection = db.Database.GetDbConnection();

        await db.Database.OpenConnectionAsync(ct);
        await using var command = connection.CreateCommand();
        BuildCandidateSql(command, workspaceId, filter);

        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Ordinals 0 and 1 follow the SELECT m.Id, m.RawText column order set in
            // BuildCandidateSql.
            yield return (reader.GetInt64(0), reader.GetString(1));
        }
    }

    private void BuildCandidateSql(DbCommand command, long workspaceId, SqlPrefilter f)
    {
        var isSqlite = _configurer.Kind == DbProviderKind.Sqlite;
        // Every clause is joined with AND, and the workspace clause is always present, so the
        // WHERE is never empty.
        var where = new List<string> { "m.WorkspaceId = @ws" };
        AddParam(command, "@ws", workspaceId);

        // A null value adds no constraint; on SQLite, COLLATE NOCASE makes the equality
        // case-insensitive.
        void AddEquals(string column, string? value, string name)
        {
            if (value == null) return;
            where.Add(isSqlite ? $"m.{column} = @{name} COLLATE NOCASE" : $"m.{column} = @{name}");
            AddParam(command, "@" + name, value);
        }

        AddEquals("MessageType", f.MessageTypeEquals, "mt");
        AddEquals("TriggerEvent", f.TriggerEventEquals, "te");
        AddEquals("ControlId", f.ControlIdEquals, "cid");
        AddEquals("SendingApp", f.SendingAppEquals, "sa");
        AddEquals("SendingFacility", f.SendingFacilityEquals, "sf");
        AddEquals("ReceivingApp", f.ReceivingAppEquals, "ra");
        AddEquals("ReceivingFacility", f.ReceivingFacilityEquals, "rf");

        // Matches the bare type or the type followed by a caret and any trigger; prefix "ADT"
        // matches "ADT" through @mtp and "ADT^A01" through @mtpl = "ADT^%".
        if (f.MessageTypePrefix != null)
        {
            where.Add(isSqlite
                ? "(m.MessageType = @mtp COLLATE NOCASE OR m.MessageType LIKE @mtpl)"
                : "(m.MessageType = @mtp OR m.MessageType LIKE @mtpl)");
            AddParam(command, "@mtp", f.MessageTypePrefix);
            AddParam(command, "@mtpl", f.MessageTypePrefix + "^%");
        }

        if (f.TimestampMin.HasValue)
        {
            // The inclusive flag picks between >= and >, and the max bound below does the same
            // with <= and <.
            var op = f.TimestampMinInclusive ? ">=" : ">";
            where.Add("m.MessageTimestamp " + op + " @tsmin");
            // SQLite stores DateTime via the EF converter (yyyy-MM-dd HH:mm:ss);
            // raw string comparison matches the stored text form.
            AddParam(command, "@tsmin", isSqlite ? f.TimestampMin.Value.ToString("yyyy-MM-dd HH:mm:ss") : (object)f.TimestampMin.Value);
        }

        if (f.TimestampMax.HasValue)
        {
            var op = f.TimestampMaxInclusive ? "<=" : "<";
            where.Add("m.MessageTimestamp " + op + " @tsmax");
            AddParam(command, "@tsmax", isSqlite ? f.TimestampMax.Value.ToString("yyyy-MM-dd HH:mm:ss") : (object)f.TimestampMax.Value);
        }

        if (f.RequiredLiterals.Count > 0)
        {
            if (isSqlite)
            {
                // Each literal becomes a quoted phrase and empty phrases are dropped; AND requires
                // all phrases, so "PID|3" and "ADT^A01" give "PID 3" AND "ADT A01".
                var matchExpr = string.Join(" AND ",
                    f.RequiredLiterals.Select(ToFtsPhrase).Where(p => p.Length > 0));
                // When every literal reduces to no tokens, no FTS clause is added, so the
                // candidate set stays wider and only the in-memory check narrows it.
                if (matchExpr.Length > 0)
                {
                    where.Add("m.Id IN (SELECT rowid FROM MessageFts WHERE MessageFts MATCH @fts)");
                    AddParam(command, "@fts", matchExpr);
                }
            }
            else
            {
                // Adds one LIKE clause per literal, each with its own numbered parameter; the
                // literal "50%" becomes the pattern "%50\%%".
                for (var i = 0; i < f.RequiredLiterals.Count; i++)
                {
                    where.Add($"m.RawText LIKE @lit{i} ESCAPE '\\'");
                    AddParam(command, $"@lit{i}", "%" + EscapeLike(f.RequiredLiterals[i]) + "%");
                }
            }
        }

        // ORDER BY m.Id makes the streamed order match the order used by GetPageAsync.
        command.CommandText =
            "SELECT m.Id, m.RawText FROM Messages m WHERE " +
            string.Join(" AND ", where) +
            " ORDER BY m.Id";
    }

    /// <summary>
    /// SQLite FTS5 MATCH has its own query grammar (`^` and `~` are boundary and
    /// proximity operators, `%`/`.`/`-` are tokenizer breaks), so a raw literal
    /// yields `fts5: syntax error`. Tokenize the literal the same way the unicode61
    /// tokenizer splits the indexed text and emit a quoted phrase — an exact sequence
    /// match derived from the literal, with no query-grammar injection (all operators
    /// become delimiters here).
    /// </summary>
    private static string ToFtsPhrase(string literal)
    {
        // Every listed character becomes a token break, so "MSH|^~\&" yields no tokens and returns
        // an empty string, which the caller filters out.
        var tokens = literal.Split(
            new[] { ' ', '^', '~', '|', '&', '\\', '/', '-', '.', ':', ';', ',', '(', ')', '[', ']', '<', '>', '=', '"' },
            StringSplitOptions.RemoveEmptyEntries).Where(t => t.Length > 0).ToArray();
        return tokens.Length == 0 ? "" : "\"" + string.Join(' ', tokens) + "\"";
    }

    /// <summary>
    /// Backslash is escaped first so the backslashes added for %, _ and [ are not doubled, which
    /// matches the ESCAPE '\' used in the LIKE clause.
    /// </summary>
    private static string EscapeLike(string value)
        => value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[");

    /// <summary>
    /// All filter values travel as parameters, so the SQL text holds only fixed column names,
    /// operators and parameter names.
    /// </summary>
    private static void AddParam(DbCommand command, string name, object value)
    {
        var p = command.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        command.Parameters.Add(p);
    }
}
