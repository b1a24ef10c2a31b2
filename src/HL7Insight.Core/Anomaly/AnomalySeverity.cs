using HL7Insight.Core.Statistics;

namespace HL7Insight.Core.Anomaly;

public enum AnomalySeverity { Info, Warning, Critical }
