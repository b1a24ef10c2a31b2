/*
 * SQLite writer for imported messages: one prepared, parameterized INSERT run for every row of
 * the batch inside a single transaction. The MessageFts triggers index each row as it lands.
 */
using Microsoft.Data.Sqlite;

namespace HL7Insight.Data.BulkImport;

/// <summary>
/// Each WriteBatchAsync call opens its own connection from the stored connection string and
/// disposes it on return, so an instance holds no open connection between batches.
/// </summary>
public sealed class SqliteBulkMessageWriter : IBulkMessageWriter
{
    /// <summary>
    /// Order matters: the parameters are built from this array and filled by position from the
    /// values array below, so both must list the columns in the same order.
    /// </summary>
    private static readonly string[] Columns =
    [
        "WorkspaceId", "ControlId", "MessageType", "TriggerEvent", "SendingApp", "SendingFacility",
        "ReceivingApp", "ReceivingFacility", "MessageTimestamp", "SequenceInSource", "SourceFile", "RawText",
    ];

    private readonly string _connectionString;

    public SqliteBulkMessageWriter(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task WriteBatchAsync(IReadOnlyList<MessageRow> rows, CancellationToken ct)
    {
        // An empty batch returns before any connection or transaction is opened.
        if (rows.Count == 0) return;

        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(ct);
        // One transaction per batch: if an insert throws or ct is cancelled, the transaction is
        // disposed without a commit and none of the batch's rows persist.
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"INSERT INTO Messages ({string.Join(", ", Columns)}) " +
                              $"VALUES ({string.Join(", ", Columns.Select(c => "@" + c))})";
        var parameters = Columns.Select(c => command.Parameters.Add(new SqliteParameter { ParameterName = "@" + c })).ToArray();

        foreach (var m in rows)
        {
            // A null timestamp becomes DBNull.Value so the column receives SQL NULL.
            object[] values =
            [
                m.WorkspaceId, m.ControlId, m.MessageType, m.TriggerEvent, m.SendingApp, m.SendingFacility,
                m.ReceivingApp, m.ReceivingFacility, (object?)m.MessageTimestamp ?? DBNull.Value,
                m.Sequence, m.Origin, m.Raw,
            ];
            for (var i = 0; i < values.Length; i++) parameters[i].Value = values[i];
            await command.ExecuteNonQueryAsync(ct);
        }

        await transaction.CommitAsync(ct);
    }
}
