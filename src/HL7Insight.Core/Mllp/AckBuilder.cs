namespace HL7Insight.Core.Mllp;

using System;
using HL7Insight.Core.Parsing;

/// <summary>
/// Builds a minimal HL7 ACK reply for the HL7 Server. Echoes the inbound MSH routing onto a
/// new ACK (sender↔receiver swapped), with MSA carrying the acknowledgment code (AA/AE/AR).
/// </summary>
public static class AckBuilder
{
    /// <summary>
    /// Builds a complete ACK message for an inbound HL7 message.
    /// </summary>
    /// <param name="inboundRaw">The raw inbound HL7 message text.</param>
    /// <param name="ackCode">Acknowledgment code: AA (Accept), AE (Application Error), or AR (Reject).</param>
    /// <param name="textMessage">Optional error/info text placed in MSA-3.</param>
    /// <returns>Complete HL7 ACK message with CR line terminator.</returns>
    public static string Build(string inboundRaw, string ackCode = "AA", string? textMessage = null)
    {
        var parsed = Hl7Parser.Parse(inboundRaw);
        var msh = parsed.GetSegment("MSH");
        var enc = parsed.Encoding;
        var controlId = Field(10);
        var now = DateTime.Now.ToString("yyyyMMddHHmmss");
        var messageType = Hl7Value.Extract(
            Hl7Value.SplitRepetitions(Field(9), enc)[0], enc, 2); // MSH-9.2

        // MSH field separators from this environment's encoding chars (never hardcoded).
        var mshMessageType = messageType.Length > 0
            ? $"ACK{enc.ComponentSeparator}{messageType}{enc.ComponentSeparator}ACK" // MSH-9
            : "ACK";

        var msh1 = $"MSH{enc.FieldSeparator}";
        var mshRest = string.Join(enc.FieldSeparator, [
            enc.EncodingCharacters,       // MSH-2 (unchanged)
            Field(5),                         // MSH-3 ack sends out from inbound receiver
            Field(6),                         // MSH-4
            Field(3),                         // MSH-5 inbound sender → now receiving app
            Field(4),                         // MSH-6
            now,                          // MSH-7
            "",                           // MSH-8 (none)
            mshMessageType,               // MSH-9
            "ACK" + Guid.NewGuid().ToString("N")[..12], // MSH-10 unique ack control id
            Field(11).Length > 0 ? Field(11) : "P",   // MSH-11 processing id
            Field(12).Length > 0 ? Field(12) : "2.5.1", // MSH-12 version id
        ]);

        var msa = string.Join(enc.FieldSeparator, ["MSA", ackCode, controlId, textMessage ?? ""]);
        return msh1 + mshRest + "\r" + msa;

        string Field(int field) => msh?.GetFieldRaw(field) ?? "";
    }
}
