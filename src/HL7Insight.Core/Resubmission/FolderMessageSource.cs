using HL7Insight.Core.Parsing;

namespace HL7Insight.Core.Resubmission;

/// <summary>The ordering modes supported by the file / folder message sources.</summary>
public enum FolderOrdering
{
    /// <summary>Order by file timestamp, with file name as a tiebreaker.</summary>
    FileTimestamp,
    /// <summary>Order by file name (ordinal ignore-case).</summary>
    FileName,
    /// <summary>
    /// Parse each message and order by ascending <c>MSH-7</c> timestamp; messages with no
    /// parseable timestamp sort last, with read order as the tiebreaker.
    /// </summary>
    MshTimestamp,
}

/// <summary>Reads HL7 messages from a single file or every matching file in a folder.</summary>
public sealed class FolderMessageSource : IMessageSource
{
    /// <summary>The extensions <see cref="FolderMessageSource"/> accepts by default.</summary>
    public static readonly string[] Extensions = { ".hl7", ".txt", ".dat", ".msg" };

    private readonly string _path;
    private readonly FolderOrdering _ordering;
    private readonly string? _searchPattern;

    /// <param name="path">A message file, or a directory to enumerate for message files.</param>
    /// <param name="ordering">How to order results when <paramref name="path"/> is a directory.</param>
    /// <param name="searchPattern">Glob filter within a directory; <c>null</c> accepts every <see cref="Extensions"/> member.</param>
    public FolderMessageSource(string path, FolderOrdering ordering = FolderOrdering.FileTimestamp, string? searchPattern = null)
    {
        _path = path;
        _ordering = ordering;
        _searchPattern = searchPattern;
    }

    /// <summary>
    /// Reads the messages, stamping each from one counter across the whole run so
    /// <c>Sequence</c> stays strictly increasing even when ordering sorts messages from many
    /// files. <see cref="FolderOrdering.MshTimestamp"/> parses and sorts the messages
    /// themselves (its whole point is re-ordering across files); the file-level and plain-file
    /// modes stream file by file, so only one file is ever read at a time.
    /// </summary>
    public async IAsyncEnumerable<SourcedMessage> ReadAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        IEnumerable<string> files = EnumerateFiles();
        var ordered = _ordering == FolderOrdering.FileName
            ? files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()
            : files.OrderBy(OrderTimestamp).ThenBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();

        long sequence = 0;

        if (_ordering == FolderOrdering.MshTimestamp)
        {
            var timestamped = new List<(DateTime Time, long ReadOrder, string Text, string Origin)>();
            long readOrder = 0;
            foreach (var path in ordered)
            {
                ct.ThrowIfCancellationRequested();
                var content = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
                foreach (var text in MessageSplitter.Split(content))
                {
                    var keys = KeyFieldExtractor.Extract(Hl7Parser.Parse(text));
                    timestamped.Add((keys.Timestamp ?? DateTime.MaxValue, readOrder++, text, Path.GetFileName(path)));
                }
            }

            foreach (var m in timestamped.OrderBy(m => m.Time).ThenBy(m => m.ReadOrder))
            {
                yield return new SourcedMessage(++sequence, m.Text, m.Origin);
            }

            yield break;
        }

        foreach (var path in ordered)
        {
            ct.ThrowIfCancellationRequested();
            var content = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
            foreach (var text in MessageSplitter.Split(content))
            {
                yield return new SourcedMessage(++sequence, text, Path.GetFileName(path));
            }
        }
    }

    private IEnumerable<string> EnumerateFiles()
    {
        if (File.Exists(_path))
        {
            return new[] { _path };
        }

        if (!Directory.Exists(_path))
        {
            return Array.Empty<string>();
        }

        var all = Directory.EnumerateFiles(_path, _searchPattern ?? "*.*", SearchOption.TopDirectoryOnly);
        return _searchPattern is null
            ? all.Where(f => Extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
            : all;
    }

    private static DateTime OrderTimestamp(string path)
    {
        var write = File.GetLastWriteTimeUtc(path);
        if (write.Year > 1981)
        {
            return write;
        }

        return File.GetCreationTimeUtc(path);
    }
}
