namespace HL7Insight.Core.Resubmission;

/// <summary>What the replay loop should do when the destination NACKs a message (Application-level error).</summary>
public enum NackHandling { Stop, Skip, Retry }

public enum ResubmitOutcomeKind { Acked, Nacked, Failed }

/// <summary>Where the engine is in a connect→send→ack cycle, so the UI can show a live status instead of a silent pause.</summary>
public enum ResubmitPhase { Connecting, Sending, Retrying }
