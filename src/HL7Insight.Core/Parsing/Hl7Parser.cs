/*
 * Splits raw text into lines and takes the delimiters from the first line when it is an MSH
 * segment. Each line is then split on the field separator into a Segment. Problems such as an
 * empty message, a missing MSH or an odd segment name become warning strings instead of
 * exceptions. The raw text, the encoding, the segments and the warnings are returned together in a
 * ParsedMessage.
 */
namespace HL7Insight.Core.Parsing;

/// <summary>
/// Parses an HL7 v2 message (or batch of messages) by splitting the text on the
/// delimiters declared in MSH-1/MSH-2. Segment order and empty fields are
/// preserved exactly so the message round-trips.
/// </summary>
public static class Hl7Parser
{
    private static readonly char[] LineSeparators = ['\r', '\n'];

    public static ParsedMessage Parse(string rawText)
    {
        var warnings = new List<string>();
        // With RemoveEmptyEntries, CR/LF pairs and blank lines produce no empty lines, and null
        // input is treated as empty.
        string[] lines = (rawText ?? string.Empty)
            .Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);

        Hl7Encoding encoding = Hl7Encoding.Default;

        if (lines.Length == 0)
        {
            warnings.Add("Message is empty.");
            return new ParsedMessage(rawText ?? string.Empty, encoding, [], warnings);
        }

        string first = lines[0];
        if (first.StartsWith("MSH", StringComparison.OrdinalIgnoreCase) && first.Length > 3)
        {
            // The field separator is the character right after "MSH". The encoding characters are
            // read up to the next separator, so "MSH|^~\&|APP" yields '|' and "^~\&".
            char fieldSeparator = first[3];
            char[] encodingChars = first.Length > 4
                ? first[4..].TakeWhile(c => c != fieldSeparator).ToArray()
                : [];

            // Each missing encoding character falls back to its default on its own. "MSH|^~|"
            // gives '^' and '~' plus the default escape and subcomponent characters, and adds a
            // warning.
            encoding = new Hl7Encoding(
                FieldSeparator: fieldSeparator,
                ComponentSeparator: encodingChars.Length > 0 ? encodingChars[0] : '^',
                RepetitionSeparator: encodingChars.Length > 1 ? encodingChars[1] : '~',
                EscapeCharacter: encodingChars.Length > 2 ? encodingChars[2] : '\\',
                SubcomponentSeparator: encodingChars.Length > 3 ? encodingChars[3] : '&');

            if (encodingChars.Length < 4)
                warnings.Add($"MSH-2 has {encodingChars.Length} encoding characters (expected 4); defaults substituted.");
        }
        else
        {
            warnings.Add("Message does not start with an MSH segment; default delimiters assumed.");
        }

        var segments = new List<Segment>(lines.Length);
        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            string raw = lines[lineIndex].TrimEnd();
            if (raw.Length == 0) continue;

            // For MSH, fields[1] holds the encoding characters, because the separator itself
            // (MSH-1) is consumed by the split.
            List<string> fields = raw.Split(encoding.FieldSeparator).ToList();
            string name = fields[0];

            if (name.Length != 3 || !name.All(char.IsLetterOrDigit))
                warnings.Add($"Line {lineIndex + 1}: unexpected segment name '{Truncate(name)}'.");

            segments.Add(new Segment(name.ToUpperInvariant(), fields, encoding, raw));
        }

        return new ParsedMessage(rawText, encoding, segments, warnings);
    }

    private static string Truncate(string s) => s.Length > 12 ? s[..12] + "…" : s;
}
