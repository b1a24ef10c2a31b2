namespace HL7Insight.Core.Mllp;

using HL7Insight.Core.Parsing;

/// <summary>
/// Parses an HL7 ACK message into a structured <see cref="AckResult"/>.
/// </summary>
public static class AckParser
{
    /// <summary>
    /// Parses a raw HL7 ACK and extracts status from the MSA segment.
    /// </summary>
    /// <param name="rawAck">The raw HL7 ACK message text.</param>
    /// <returns>Parsed <see cref="AckResult"/> with status and codes.</returns>
    public static AckResult Parse(string rawAck)
    {
        var parsed = Hl7Parser.Parse(rawAck);
        var msa = parsed.GetSegment("MSA");
        if (msa is null)
            return new AckResult(AckStatus.Unknown, "", "", "No MSA segment in response.", rawAck);

        var code = msa.GetFieldRaw(1).ToUpperInvariant();
        var status = code switch
        {
            "AA" or "CA" => AckStatus.Accept,
            "AE" or "CE" => AckStatus.Error,
            "AR" or "CR" => AckStatus.Reject,
            _ => AckStatus.Unknown,
        };
        return new AckResult(status, code, msa.GetFieldRaw(2), msa.GetFieldRaw(3), rawAck);
    }
}
