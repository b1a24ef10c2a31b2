namespace HL7Insight.Core.Parsing;

public static class Hl7Serializer
{
    /// <summary>
    /// Serialize back to wire format. HL7 uses carriage returns between segments;
    /// display code may want to substitute these for newlines.
    /// </summary>
    public static string Serialize(ParsedMessage message, string segmentSeparator = "\r")
        => string.Join(segmentSeparator, message.Segments.Select(s => s.Render()));

    /// <summary>Converts wire-format (\r separated) text into human readable lines.</summary>
    public static string ToDisplayText(string hl7Text)
        => hl7Text.Replace("\r\n", "\n").Replace('\r', '\n');
}
