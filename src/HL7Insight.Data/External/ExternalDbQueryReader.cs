/*
 * Runs an external source's query and yields the message text of each row, read from the
 * configured message column (or the first text column when none is named). A named column the
 * query does not return is an error.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;

namespace HL7Insight.Data.External;

/// <summary>One result row's message text (it may hold several messages).</summary>
public sealed record ExternalDbRow(string RawText);

public static class ExternalDbQueryReader
{
    /// <param name="maxRows">Rows to read at most; 0 reads them all.</param>
    public static async IAsyncEnumerable<ExternalDbRow> ReadAsync(
        ExternalDbSettings settings, int maxRows, [EnumeratorCancellation] CancellationToken ct = default)
    {
        await using var connection = ExternalDbConnections.CreateConnection(settings);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = settings.Query;
        command.CommandTimeout = settings.QueryTimeoutSeconds;
        await using var reader = await command.ExecuteReaderAsync(ct);

        var column = FindColumn(reader, settings.MessageColumn.Trim());
        long read = 0;
        while ((maxRows <= 0 || read < maxRows) && await reader.ReadAsync(ct))
        {
            read++;
            if (!reader.IsDBNull(column))
                yield return new ExternalDbRow(Convert.ToString(reader.GetValue(column)) ?? "");
        }
    }

    private static int FindColumn(DbDataReader reader, string name)
    {
        var columns = Enumerable.Range(0, reader.FieldCount);
        if (name.Length == 0)
            return columns.FirstOrDefault(i => reader.GetFieldType(i) == typeof(string));
        foreach (var i in columns)
            if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase)) return i;
        throw new InvalidOperationException(
            $"The query returned no column named '{name}'. Columns: {string.Join(", ", columns.Select(reader.GetName))}.");
    }
}
