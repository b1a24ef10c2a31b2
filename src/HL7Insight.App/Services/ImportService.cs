/*
 * Reads HL7 text from files found under a folder, from an explicit file list, or from rows
 * returned by an external database query, splits each source into individual messages, parses
 * them, extracts key fields and buffers one MessageRow per message. Both import paths share one
 * pattern: numbering starts from the workspace's existing message count, the buffer is written
 * through a bulk writer whenever it reaches the batch size, and any leftover rows are flushed at
 * the end. Workspace statistics are then recomputed and the stored message count refreshed. The
 * writer is chosen from the current provider setting at the start of each import.
 */
using System.Diagnostics;
using HL7Insight.Core.Parsing;
using HL7Insight.Data;
using HL7Insight.Data.BulkImport;
using HL7Insight.Data.External;
using HL7Insight.Data.Repositories;

namespace HL7Insight.App.Services;

/// <summary>
/// Imports HL7 messages from disk folders and batch uploads into a workspace,
/// parsing as it goes and bulk-inserting in fixed-size batches.
/// </summary>
public sealed class ImportService
{
    /// <summary>
    /// Caps how many rows are held in memory before a bulk write, and sets how often progress is
    /// reported mid-file.
    /// </summary>
    private const int BatchSize = 5000;
    private static readonly string[] DefaultExtensions = [".hl7", ".txt", ".dat", ".msg"];

    private readonly AppSettingsService _settings;
    private readonly WorkspaceRepository _workspaceRepository;
    private readonly MessageRepository _messageRepository;
    private readonly WorkspaceStatsService _workspaceStats;

    public ImportService(AppSettingsService settings, WorkspaceRepository workspaceRepository, MessageRepository messageRepository, WorkspaceStatsService workspaceStats)
    {
        _settings = settings;
        _workspaceRepository = workspaceRepository;
        _messageRepository = messageRepository;
        _workspaceStats = workspaceStats;
    }

    public Task<ImportSummary> ImportFolderAsync(
        long workspaceId, string folder, IProgress<ImportProgress>? progress, CancellationToken ct)
    {
        // Enumeration is recursive and matches extensions case-insensitively, so ".HL7" passes.
        // Files are ordered by timestamp, with the path as a case-insensitive tie-break so files
        // with equal times still get a stable order. Sequence numbers follow this order.
        var files = Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories)
            .Where(f => DefaultExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
            .OrderBy(FileOrderTimestamp)
            .ThenBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return ImportFilesAsync(workspaceId, files, progress, ct);
    }

    /// <summary>
    /// The time a file's messages are ordered by: the last-write time, or the
    /// creation time when the last-write time is not credible.
    /// </summary>
    internal static DateTime FileOrderTimestamp(string path)
    {
        // Both times are UTC so files compare consistently; for example, a file whose last-write
        // year is 1980 is ordered by its creation time instead.
        DateTime lastWrite = File.GetLastWriteTimeUtc(path);
        // 1601-1981 is the extraction-artifact band; real data is not dated there.
        return lastWrite.Year <= 1981 ? File.GetCreationTimeUtc(path) : lastWrite;
    }

    public async Task<ImportSummary> ImportFilesAsync(
        long workspaceId, IReadOnlyList<string> files, IProgress<ImportProgress>? progress, CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        IBulkMessageWriter writer = CreateWriter();
        var batch = new List<MessageRow>(BatchSize);
        long filesProcessed = 0;
        long messagesImported = 0;
        long parseWarnings = 0;

        // New rows continue numbering after existing ones: with 120 messages already stored, the
        // first imported message gets Sequence 121 through the pre-increment below.
        long sequence = await _messageRepository.CountAsync(workspaceId, ct);

        foreach (string file in files)
        {
            // Cancellation is checked once per file and also passed to the file read and batch
            // writes. Batches already written stay in place, and the statistics and count updates
            // at the end are skipped.
            ct.ThrowIfCancellationRequested();
            string content = await File.ReadAllTextAsync(file, ct);
            string fileName = Path.GetFileName(file);

            foreach (string raw in MessageSplitter.Split(content))
            {
                ParsedMessage parsed = Hl7Parser.Parse(raw);
                // Counts messages that have at least one warning, not the total number of
                // warnings.
                if (parsed.Warnings.Count > 0) parseWarnings++;
                MessageKeys keys = KeyFieldExtractor.Extract(parsed);

                batch.Add(new MessageRow(
                    workspaceId,
                    ControlId: keys.ControlId,
                    MessageType: keys.MessageType,
                    TriggerEvent: keys.TriggerEvent,
                    SendingApp: keys.SendingApp,
                    SendingFacility: keys.SendingFacility,
                    ReceivingApp: keys.ReceivingApp,
                    ReceivingFacility: keys.ReceivingFacility,
                    MessageTimestamp: keys.Timestamp,
                    Sequence: ++sequence,
                    Origin: fileName,
                    Raw: raw));
                messagesImported++;

                // For example, 12,000 messages produce two mid-loop writes of 5,000, and the
                // remaining 2,000 are written after the loop. Clearing the list lets it be reused
                // with its capacity intact.
                if (batch.Count >= BatchSize)
                {
                    await writer.WriteBatchAsync(batch, ct);
                    batch.Clear();
                    // filesProcessed does not yet include the file currently being read.
                    progress?.Report(new ImportProgress(filesProcessed, files.Count, messagesImported, fileName));
                }
            }

            filesProcessed++;
            progress?.Report(new ImportProgress(filesProcessed, files.Count, messagesImported, fileName));
        }

        // Writes the final partial batch, which is smaller than BatchSize.
        if (batch.Count > 0)
            await writer.WriteBatchAsync(batch, ct);

        progress?.Report(new ImportProgress(filesProcessed, files.Count, messagesImported, "computing statistics…"));
        // This runs only after every batch is written, so the recomputed statistics and the
        // message count include the new rows.
        await RecomputeStatsAsync(workspaceId, ct);
        await _workspaceRepository.UpdateMessageCountAsync(workspaceId, ct);

        return new ImportSummary(filesProcessed, messagesImported, parseWarnings, stopwatch.Elapsed);
    }

    /// <summary>
    /// Imports messages returned by a query against an external relational
    /// database (see <see cref="ExternalDbQueryReader"/>). Each result row is one
    /// message; a cell holding several messages is split the same way file imports
    /// are. Reuses the same batched bulk-write path as file imports.
    /// </summary>
    public async Task<ImportSummary> ImportFromDatabaseAsync(
        long workspaceId, ExternalDbSettings source, IProgress<ImportProgress>? progress, CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        IBulkMessageWriter writer = CreateWriter();
        var batch = new List<MessageRow>(BatchSize);
        long rowsRead = 0;
        long messagesImported = 0;
        long parseWarnings = 0;

        long sequence = await _messageRepository.CountAsync(workspaceId, ct);
        // Every row from a database import gets this same origin label, whereas file imports
        // record each file's name.
        string origin = ExternalDbProviders.DisplayName(source.Provider) + " query";

        await foreach (ExternalDbRow row in ExternalDbQueryReader.ReadAsync(source, 0, ct))
        {
            ct.ThrowIfCancellationRequested();
            rowsRead++;

            foreach (string raw in MessageSplitter.Split(row.RawText))
            {
                ParsedMessage parsed = Hl7Parser.Parse(raw);
                if (parsed.Warnings.Count > 0) parseWarnings++;
                MessageKeys keys = KeyFieldExtractor.Extract(parsed);

                batch.Add(new MessageRow(
                    workspaceId,
                    ControlId: keys.ControlId,
                    MessageType: keys.MessageType,
                    TriggerEvent: keys.TriggerEvent,
                    SendingApp: keys.SendingApp,
                    SendingFacility: keys.SendingFacility,
                    ReceivingApp: keys.ReceivingApp,
                    ReceivingFacility: keys.ReceivingFacility,
                    MessageTimestamp: keys.Timestamp,
                    Sequence: ++sequence,
                    Origin: origin,
                    Raw: raw));
                messagesImported++;

                if (batch.Count >= BatchSize)
                {
                    await writer.WriteBatchAsync(batch, ct);
                    batch.Clear();
                    // The total is passed as 0 because the number of rows is not known before the
                    // query is read.
                    progress?.Report(new ImportProgress(rowsRead, 0, messagesImported, $"{rowsRead:N0} rows read"));
                }
            }

            // Reports progress on every 500th row, for example at rows 500 and 1,000, so a long
            // query still shows progress before any batch is full.
            if (rowsRead % 500 == 0)
                progress?.Report(new ImportProgress(rowsRead, 0, messagesImported, $"{rowsRead:N0} rows read"));
        }

        if (batch.Count > 0)
            await writer.WriteBatchAsync(batch, ct);

        progress?.Report(new ImportProgress(rowsRead, 0, messagesImported, "computing statistics…"));
        await RecomputeStatsAsync(workspaceId, ct);
        await _workspaceRepository.UpdateMessageCountAsync(workspaceId, ct);

        // The FilesProcessed slot carries the number of rows read.
        return new ImportSummary(rowsRead, messagesImported, parseWarnings, stopwatch.Elapsed);
    }

    /// <summary>
    /// Public so callers can refresh statistics without running an import.
    /// </summary>
    public Task RecomputeStatsAsync(long workspaceId, CancellationToken ct = default)
        => _workspaceStats.RecomputeAsync(workspaceId, ct);

    private IBulkMessageWriter CreateWriter()
    {
        // Any provider other than Sqlite gets the SQL Server writer. Both writers receive the
        // active connection string.
        return _settings.Current.Provider != DbProviderKind.Sqlite
            ? new SqlServerBulkMessageWriter(_settings.ActiveConnectionString)
            : new SqliteBulkMessageWriter(_settings.ActiveConnectionString);
    }
}

/// <summary>Summary of an import operation.</summary>
public sealed record ImportSummary(long FilesProcessed, long MessagesImported, long ParseWarnings, TimeSpan Elapsed);
