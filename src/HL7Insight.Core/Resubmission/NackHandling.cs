namespace HL7Insight.Core.Resubmission;

/// <summary>What the replay loop should do when the destination NACKs a message (Application-level error).</summary>
public enum NackHandling { Stop, Skip, Retry }
