using HL7Insight.Core.Parsing;
using HL7Insight.Core.Search;
using HL7Insight.Data.Repositories;

namespace HL7Insight.App.Services;

/// <summary>Progress of a running search.</summary>
/// <param name="Scanned">Messages parsed and evaluated so far.</param>
/// <param name="Matched">Messages that matched the expression so far.</param>
public sealed record SearchProgress(long Scanned, long Matched);

/// <param name="Hits">The retained matches — capped at <see cref="SearchService.MaxHits"/>.</param>
/// <param name="Scanned"><see cref="SearchProgress.Scanned"/>.</param>
/// <param name="Matched"><see cref="SearchProgress.Matched"/>.</param>
/// <param name="Truncated"><see langword="true"/> when the cap was reached and later matches
/// were counted but not retained.</param>
/// <param name="HighlightTerms">Literal terms for highlighting the hits.</param>
public sealed record SearchOutcome(
    IReadOnlyList<SearchHit> Hits,
    long Scanned,
    long Matched,
    bool Truncated,
    IReadOnlyList<string> HighlightTerms);

/// <summary>
/// Evaluates a Message Search expression over a workspace's messages, with a bounded memory
/// footprint regardless of how many millions of messages the workspace holds: candidates stream
/// through the <see cref="HL7Insight.Data.Repositories.MessageRepository.StreamCandidatesAsync"/>
/// cursor (never materialised as a list), matches are retained up to <see cref="MaxHits"/> and
/// counted beyond it, and only one message's text is alive at a time.
/// </summary>
public sealed class SearchService
{
    /// <summary>Hard cap on retained hits. A search broad enough to exceed this is too broad to
    /// read as a list.
    /// </summary>
    public const int MaxHits = 50_000;

    private readonly HL7Insight.Data.Repositories.MessageRepository _messageRepository;
    private readonly QueryEvaluator _evaluator;

    /// <summary>Creates a search service over <paramref name="messageRepository"/> with no
    /// dictionary.</summary>
    /// <param name="messageRepository">Repository supplying workspace messages.</param>
    public SearchService(HL7Insight.Data.Repositories.MessageRepository messageRepository)
    {
        _messageRepository = messageRepository;
        _evaluator = new QueryEvaluator(null);
    }

    /// <summary>
    /// Runs <paramref name="expression"/> over every message in the workspace.
    /// </summary>
    /// <param name="workspaceId">Workspace to search.</param>
    /// <param name="expression">An expression that <see cref="QueryParser.Parse"/> accepts.</param>
    /// <param name="progress">Optional progress sink.</param>
    /// <param name="ct">Cancellation token for this search.</param>
    /// <returns>The hits, capped at <see cref="MaxHits"/> with the true match count beside them.</returns>
    public async Task<SearchOutcome> RunAsync(long workspaceId, string expression,
        IProgress<SearchProgress>? progress, CancellationToken ct)
    {
        var ast = QueryParser.Parse(expression);
        var prefilter = PrefilterExtractor.Extract(ast);
        var terms = SearchHighlighter.ExtractTerms(ast);

        var hits = new List<SearchHit>();
        long scanned = 0, matched = 0;

        await foreach (var (messageId, rawText) in _messageRepository.StreamCandidatesAsync(workspaceId, prefilter, ct))
        {
            scanned++;
            var parsed = Hl7Parser.Parse(rawText);
            if (_evaluator.Matches(parsed, ast))
            {
                matched++;
                if (hits.Count < MaxHits)
                {
                    var keys = KeyFieldExtractor.Extract(parsed);
                    hits.Add(new SearchHit(
                        messageId,
                        keys.MessageType,
                        keys.ControlId,
                        keys.Timestamp,
                        SearchHighlighter.FirstMatchingLine(rawText, terms, 120),
                        SearchHighlighter.CountOccurrences(rawText, terms)));
                }
            }

            if (scanned % 2000 == 0)
                progress?.Report(new SearchProgress(scanned, matched));
        }

        progress?.Report(new SearchProgress(scanned, matched));
        return new SearchOutcome(hits, scanned, matched, matched > hits.Count, terms);
    }

    /// <summary>
    /// Runs a plain case-insensitive substring search over every message's raw text — no
    /// expression language. Like <see cref="RunAsync"/>, progress lands every 2000 scanned
    /// messages and at most <see cref="MaxHits"/> hits are retained.
    /// </summary>
    /// <param name="workspaceId">Workspace to search.</param>
    /// <param name="text">The literal text to find.</param>
    /// <param name="progress">Optional progress sink.</param>
    /// <param name="ct">Cancellation token for this search.</param>
    /// <returns>The hits, capped with the true match count beside them.</returns>
    public async Task<SearchOutcome> RunRawTextAsync(long workspaceId, string text,
        IProgress<SearchProgress>? progress, CancellationToken ct)
    {
        string[] terms = { text };
        var hits = new List<SearchHit>();
        long scanned = 0, matched = 0;

        await foreach (var (messageId, rawText) in _messageRepository.StreamCandidatesAsync(workspaceId, new SqlPrefilter(), ct))
        {
            scanned++;
            if (rawText.Contains(text, StringComparison.OrdinalIgnoreCase))
            {
                matched++;
                if (hits.Count < MaxHits)
                {
                    var keys = KeyFieldExtractor.Extract(Hl7Parser.Parse(rawText));
                    hits.Add(new SearchHit(
                        messageId,
                        keys.MessageType,
                        keys.ControlId,
                        keys.Timestamp,
                        SearchHighlighter.FirstMatchingLine(rawText, terms, 120),
                        SearchHighlighter.CountOccurrences(rawText, terms)));
                }
            }

            if (scanned % 2000 == 0)
                progress?.Report(new SearchProgress(scanned, matched));
        }

        progress?.Report(new SearchProgress(scanned, matched));
        return new SearchOutcome(hits, scanned, matched, matched > hits.Count, terms);
    }
}
