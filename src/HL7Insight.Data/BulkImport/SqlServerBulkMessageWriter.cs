using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace HL7Insight.Data.BulkImport;

/// <summary>
/// High-throughput SQL Server writer using SqlBulkCopy. The whole batch
/// is sent in one SqlBulkCopy run, bypassing the EF change tracker.
///
/// Messages only — every other table is written elsewhere.
/// </summary>
public sealed class SqlServerBulkMessageWriter : IBulkMessageWriter
{
    private readonly string _connectionString;

    public SqlServerBulkMessageWriter(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task WriteBatchAsync(
        System.Collections.Generic.IReadOnlyList<MessageRow> rows,
        CancellationToken ct)
    {
        if (rows.Count == 0) return;

        // Build an in-memory DataTable that mirrors the Messages schema.
        // We deliberately do NOT include the id column — IDENTITY auto-
        // populates server-side.
        var table = new DataTable();
        table.Columns.Add("WorkspaceId", typeof(long));
        table.Columns.Add("ControlId", typeof(string));
        table.Columns.Add("MessageType", typeof(string));
        table.Columns.Add("TriggerEvent", typeof(string));
        table.Columns.Add("SendingApp", typeof(string));
        table.Columns.Add("SendingFacility", typeof(string));
        table.Columns.Add("ReceivingApp", typeof(string));
        table.Columns.Add("ReceivingFacility", typeof(string));
        table.Columns.Add("MessageTimestamp", typeof(DateTime));
        table.Columns.Add("SequenceInSource", typeof(long));
        table.Columns.Add("SourceFile", typeof(string));
        table.Columns.Add("RawText", typeof(string));

        foreach (var m in rows)
        {
            table.Rows.Add(
                m.WorkspaceId,
                m.ControlId,
                m.MessageType,
                m.TriggerEvent,
                m.SendingApp,
                m.SendingFacility,
                m.ReceivingApp,
                m.ReceivingFacility,
                (object?)m.MessageTimestamp ?? DBNull.Value,
                m.Sequence,
                m.Origin,
                m.Raw);
        }

        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(ct);

        using var bulk = new SqlBulkCopy(connection)
        {
            DestinationTableName = "Messages",
            BatchSize = rows.Count,
            BulkCopyTimeout = 300,
        };

        // Explicit column mappings (so the IDENTITY 'Id' column doesn't
        // shift the destination ordinals).
        foreach (DataColumn c in table.Columns)
        {
            bulk.ColumnMappings.Add(c.ColumnName, c.ColumnName);
        }

        await bulk.WriteToServerAsync(table, ct);
    }
}
