/*
 * Parses a raw HL7 message, loads per-path field statistics for its message type in the workspace,
 * and falls back to the empty-type rollup when none exist. It runs the analyzer over those
 * statistics and asks the AI service to explain the findings. The analyzer's thresholds are
 * returned with the findings so callers can judge sample size.
 */
using HL7Insight.Core.Ai;
using HL7Insight.Core.Diagnosis;
using HL7Insight.Core.Parsing;
using HL7Insight.Data.Repositories;

namespace HL7Insight.App.Services;

public sealed record DiagnosisOutcome(
    IReadOnlyList<DiagnosisFinding> Findings,
    string MessageType,
    bool HadStats,
    AiResult? Explanation,
    long BestSampleSize = 0,
    long MinSampleSize = 0,
    double DominantThreshold = 0,
    double RareThreshold = 0)
{
    /// <summary>
    /// True only when statistics were found but the largest non-null count, for example 80 against
    /// a minimum of 100, is below the minimum.
    /// </summary>
    public bool SampleTooSmall => HadStats && BestSampleSize < MinSampleSize;
}
public sealed class DiagnosisService
{
    private readonly StatsRepository _statsRepository;
    private readonly IAiService _aiService;
    private readonly DiagnosisAnalyzer _analyzer = new(0.02, 0.9, 100);

    public DiagnosisService(StatsRepository statsRepository, IAiService aiService)
    {
        _statsRepository = statsRepository;
        _aiService = aiService;
    }

    public async Task<DiagnosisOutcome> AnalyzeAsync(long workspaceId, string rawMessage, CancellationToken ct = default)
    {
        var parsed = Hl7Parser.Parse(rawMessage);
        var keys = KeyFieldExtractor.Extract(parsed);

        var stats = await _statsRepository.GetForTypeAsync(workspaceId, keys.MessageType, ct);
        if (stats.Count == 0)
        {
            stats = await _statsRepository.GetForTypeAsync(workspaceId, "", ct); // fall back to the ALL rollup
        }

        // Paths that are missing from the dictionary yield the default value instead of throwing.
        var findings = _analyzer.Analyze(parsed, path => stats.GetValueOrDefault(path));
        var explanation = await _aiService.ExplainDiagnosisAsync(findings, rawMessage, ct);

        // This is the largest non-null count across paths; for example, a TotalCount of 500 and a
        // NullCount of 20 give 480.
        var bestSample = stats.Count == 0 ? 0L : stats.Values.Max(s => s.TotalCount - s.NullCount);

        return new DiagnosisOutcome(findings, keys.MessageType, stats.Count > 0, explanation,
            bestSample, _analyzer.MinSampleSize, _analyzer.DominantThreshold, _analyzer.RareThreshold);
    }
}
