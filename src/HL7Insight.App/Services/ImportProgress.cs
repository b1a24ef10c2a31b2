/*
 * Immutable snapshot of import progress, with file counts, imported messages and the current file.
 */
namespace HL7Insight.App.Services;

public sealed record ImportProgress(long FilesProcessed, long TotalFiles, long MessagesImported, string CurrentFile);
