namespace HL7Insight.Data.Entities;

/// <summary>
/// One message of a resubmit run that did not end in a clean accept,
/// together with its ACK details and attempt log.
/// </summary>
public class ResubmitProblem
{
    public long Id { get; set; }
    public long RunId { get; set; }
    public long Sequence { get; set; }
    public required string Origin { get; set; }
    public int Kind { get; set; }
    public required string MessageType { get; set; }
    public required string ControlId { get; set; }
    public required string Snippet { get; set; }
    public int Attempts { get; set; }
    public long ElapsedMs { get; set; }
    public long? AckRoundTripMs { get; set; }
    public string? AckCode { get; set; }
    public string? AckControlId { get; set; }
    public string? AckText { get; set; }
    public string? Error { get; set; }
    public string? AttemptLogJson { get; set; }
}
