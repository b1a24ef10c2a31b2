/*
 * One value whose share of a field moved away from the baseline: the two shares (fractions), the
 * z-score of the change, its severity and the non-empty sample sizes on each side.
 */
namespace HL7Insight.Core.Anomaly;

public sealed record AnomalyFinding(string MessageType, string FieldPath, string Value, double BaselinePct,
    double CurrentPct, double ZScore, AnomalySeverity Severity, long BaselineSample, long CurrentSample);
