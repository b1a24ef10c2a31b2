/*
 * Flags values in a parsed HL7 message that are rare in a field otherwise dominated by one value,
 * and suggests that dominant value as the correction. Analyze walks each segment's fields,
 * skipping empty ones and MSH-1, 2, 7 and 10. It splits each field into repetitions and, where a
 * component separator appears, into components, then passes each to Check under paths such as
 * "PID-8" or "PID-5.1". Check looks up that path's statistics through the caller's function and
 * records a finding only when the sample is large enough, one value is dominant and this value is
 * rare.
 */
using HL7Insight.Core.Analytics;
using HL7Insight.Core.Parsing;

namespace HL7Insight.Core.Diagnosis;

public sealed record DiagnosisFinding(
    string FieldPath,
    string ActualValue,
    double ActualPct,
    string DominantValue,
    double DominantPct,
    long SampleSize,
    string SuggestedCorrection);

public sealed class DiagnosisAnalyzer
{
    private readonly double _rareThreshold;
    private readonly double _dominantThreshold;
    private readonly long _minSampleSize;

    /// <summary>
    /// With the defaults, a value is flagged when it makes up under 2% of at least 100 non-null
    /// samples while one value holds at least 90%.
    /// </summary>
    public DiagnosisAnalyzer(double rareThreshold = 0.02, double dominantThreshold = 0.9, long minSampleSize = 100)
    {
        _rareThreshold = rareThreshold;
        _dominantThreshold = dominantThreshold;
        _minSampleSize = minSampleSize;
    }

    public double RareThreshold => _rareThreshold;
    public double DominantThreshold => _dominantThreshold;
    public long MinSampleSize => _minSampleSize;

    public IReadOnlyList<DiagnosisFinding> Analyze(ParsedMessage message, Func<string, FieldStatSnapshot?> statsByFieldPath)
    {
        var findings = new List<DiagnosisFinding>();

        foreach (var segment in message.Segments)
        {
            for (var fieldPos = 1; fieldPos <= segment.FieldCount; fieldPos++)
            {
                // MSH-1/2 are delimiters, not data; MSH-7/10 differ on every message.
                if (segment.IsMsh && fieldPos is 1 or 2 or 7 or 10)
                {
                    continue;
                }

                var rawValue = segment.GetFieldRaw(fieldPos);

                if (rawValue.Length == 0)
                {
                    continue;
                }

                var path = $"{segment.Name}-{fieldPos}";

                // Each whole repetition is checked first and then each of its components, so one
                // repetition can produce both a field-level and a component-level finding.
                foreach (var repetition in Hl7Value.SplitRepetitions(rawValue, message.Encoding))
                {
                    Check(path, repetition, statsByFieldPath, findings);

                    if (repetition.Contains(message.Encoding.ComponentSeparator))
                    {
                        var components = Hl7Value.SplitComponents(repetition, message.Encoding);
                        for (var compIndex = 0; compIndex < components.Length; compIndex++)
                        {
                            Check($"{path}.{compIndex + 1}", components[compIndex], statsByFieldPath, findings);
                        }
                    }
                }
            }
        }

        return findings;
    }

    private void Check(string fieldPath, string value, Func<string, FieldStatSnapshot?> statsByFieldPath, List<DiagnosisFinding> findings)
    {
        if (value.Length == 0)
        {
            return;
        }

        var snapshot = statsByFieldPath(fieldPath);

        if (snapshot is null)
        {
            return;
        }

        // Nulls are excluded, so both percentages are shares of populated values.
        var nonNullCount = snapshot.TotalCount - snapshot.NullCount;

        if (nonNullCount < _minSampleSize || snapshot.TopValues.Count == 0)
        {
            return;
        }

        var dominant = snapshot.TopValues[0];
        var dominantPct = (double)dominant.Count / nonNullCount;

        if (dominantPct < _dominantThreshold)
        {
            return;
        }

        // The value already is the dominant one; nothing to flag.
        if (string.Equals(value, dominant.Value, StringComparison.Ordinal))
        {
            return;
        }

        // A value missing from TopValues counts as zero. With 1000 samples and 950 dominant, a
        // value seen 10 times (1%) is flagged, but one seen 30 times (3%) is not.
        var actualCount = snapshot.TopValues.FirstOrDefault(v => v.Value == value)?.Count ?? 0;
        var actualPct = (double)actualCount / nonNullCount;

        if (actualPct >= _rareThreshold)
        {
            return;
        }

        findings.Add(new DiagnosisFinding(
            fieldPath,
            value,
            actualPct,
            dominant.Value,
            dominantPct,
            nonNullCount,
            dominant.Value));
    }
}
