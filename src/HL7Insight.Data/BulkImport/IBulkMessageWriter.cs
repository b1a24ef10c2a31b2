using System.Threading;
using System.Threading.Tasks;

namespace HL7Insight.Data.BulkImport;

/// <summary>
/// Writes a batch of rows into the Messages table via the database
/// engine's native bulk path (SqlBulkCopy on SQL Server). Each row is a
/// flat DTO with control id, message type, parties and raw text.
/// </summary>
public interface IBulkMessageWriter
{
    Task WriteBatchAsync(System.Collections.Generic.IReadOnlyList<MessageRow> rows, CancellationToken ct);
}
