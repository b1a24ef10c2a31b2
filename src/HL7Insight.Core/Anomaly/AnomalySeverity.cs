/*
 * Severity grades for anomaly findings; Info is 0, Warning 1, Critical 2.
 */
namespace HL7Insight.Core.Anomaly;

public enum AnomalySeverity { Info, Warning, Critical }
