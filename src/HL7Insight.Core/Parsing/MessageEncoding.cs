using System.Text;

namespace HL7Insight.Core.Parsing;

/// <summary>Outbound encoding refused a character the chosen character set cannot represent.</summary>
/// <remarks>
/// Thrown instead of writing a silent `?`: HL7 is a clinical record, and quietly replacing a
/// patient name's character is corruption the recipient cannot detect.
/// </remarks>
public sealed class MessageEncodingException(string character, string location, string encodingName)
    : Exception($"Cannot send {CodePoints(character)} ('{character}') in {location}: {encodingName} has no such character.")
{
    /// <summary>The unrepresentable character.</summary>
    public string Character { get; } = character;

    /// <summary>Where it is — the segment and field that hold it.</summary>
    public string Location { get; } = location;

    public string EncodingName { get; } = encodingName;

    private static string CodePoints(string s) => string.Join(" ", s.EnumerateRunes().Select(r => $"U+{r.Value:X4}"));
}

/// <summary>
/// The character sets an HL7 message can travel in, resolved to one place so the engine, the file
/// reader and the machine interfaces agree on what a name means and what bytes it becomes.
/// </summary>
/// <remarks>
/// UTF-16 and UTF-32 are not outbound candidates: their bytes are not MLLP-safe.
/// </remarks>
public static class Hl7CharacterSets
{
    public const string Utf8 = "utf-8";
    public const string Ascii = "us-ascii";

    static Hl7CharacterSets()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>The encodings a message may be sent in.</summary>
    public static IReadOnlyList<string> Outbound { get; } = [Utf8, "windows-1252", "iso-8859-1", "iso-8859-15", Ascii];

    /// <summary>Whether the encoding's bytes are MLLP-safe: UTF-16, UTF-32 and "unicode" are not.</summary>
    public static bool IsMllpSafe(string id)
    {
        return id is not null
            && !id.StartsWith("utf-16", StringComparison.OrdinalIgnoreCase)
            && !id.StartsWith("utf-32", StringComparison.OrdinalIgnoreCase)
            && !id.Equals("unicode", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Resolve an MSH-18 value to a known encoding id, or null when it names none we can decode.</summary>
    /// <remarks>The HL7 v2 table names ISO-8859-N as `8859/N`.</remarks>
    public static string? FromMsh18(string? value)
    {
        string? v = value?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(v)) return null;
        if (v.StartsWith("8859/") && int.TryParse(v[5..], out int n) && n is >= 1 and <= 9 or 15)
            return "iso-8859-" + n;
        return v switch
        {
            "ASCII" or "ISO IR6" => Ascii,
            "ISO IR100" => "iso-8859-1",
            "ISO IR192" or "UNICODE UTF-8" => Utf8,
            "UNICODE" or "UNICODE UTF-16" => "utf-16",
            "UNICODE UTF-32" => "utf-32",
            // Chinese and Korean character sets decode correctly only when MSH-18 declares them.
            "GB 18030-2000" => "gb18030",
            "BIG-5" => "big5",
            "KS X 1001" => "ks_c_5601-1987",
            _ => null,
        };
    }

    /// <summary>The first repetition of MSH-18 in the message's header line, or null.</summary>
    /// <remarks>The header line ends at the first CR or LF.</remarks>
    /// <param name="message">The message's leading text.</param>
    public static string? Msh18Of(string message)
    {
        if (message.Length < 8 || !message.StartsWith("MSH", StringComparison.Ordinal)) return null;

        int end = message.IndexOfAny(['\r', '\n']);
        string header = end < 0 ? message : message[..end];
        char separator = header[3];
        string[] fields = header.Split(separator);
        if (fields.Length < 18) return null;
        char repetition = fields[1].Length > 1 ? fields[1][1] : '~';
        return fields[17].Split(repetition)[0];
    }

    /// <summary>Resolve a .NET code page number (65001, 1252, 28591…) to a known encoding id, or null.</summary>
    public static string? FromCodePage(int codePage)
    {
        if (codePage <= 0) return null;
        try
        {
            // WebName: the id the other members resolve an encoding by.
            return Encoding.GetEncoding(codePage).WebName.ToLowerInvariant();
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    public static bool IsPlainAscii(string text)
    {
        foreach (char c in text)
            if (c > 127) return false;
        return true;
    }

    /// <summary>A strict encoding: throws instead of substituting, so an unrepresentable character is never silent.</summary>
    public static Encoding CreateStrict(string id) => id.ToLowerInvariant() switch
    {
        Utf8 => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true),
        "utf-16" or "utf-16le" => new UnicodeEncoding(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true),
        "utf-16be" => new UnicodeEncoding(bigEndian: true, byteOrderMark: false, throwOnInvalidBytes: true),
        _ => Encoding.GetEncoding(id, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback),
    };

    /// <summary>The encoding a received message is decoded with. </summary>
    public static Encoding CreateLenient(string id) => id.ToLowerInvariant() switch
    {
        Utf8 => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
        "utf-16" or "utf-16le" => new UnicodeEncoding(bigEndian: false, byteOrderMark: false),
        "utf-16be" => new UnicodeEncoding(bigEndian: true, byteOrderMark: false),
        _ => Encoding.GetEncoding(id),
    };

    public static bool IsKnown(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;
        try { CreateStrict(id); return true; }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return false; }
    }

    /// <summary>A readable name for an encoding id.</summary>
    public static string DisplayName(string? id) => id?.ToLowerInvariant() switch
    {
        Utf8 => "UTF-8",
        Ascii => "US-ASCII",
        "windows-1252" => "Windows-1252",
        "iso-8859-1" => "ISO-8859-1",
        "iso-8859-15" => "ISO-8859-15",
        "utf-16le" or "utf-16" => "UTF-16 LE",
        "utf-16be" => "UTF-16 BE",
        { } other when other.StartsWith("windows-") => "Windows-" + other[8..],
        { } other when other.StartsWith("iso-") => other.ToUpperInvariant(),
        { } other => other,
        _ => "unknown",
    };

    /// <summary>Encode outbound text, refusing characters the target cannot hold rather than writing `?` for them.</summary>
    public static byte[] Encode(string message, string id)
    {
        try { return CreateStrict(id).GetBytes(message); }
        catch (EncoderFallbackException ex)
        {
            string character = ex.IsUnknownSurrogate()
                ? new string([ex.CharUnknownHigh, ex.CharUnknownLow])
                : ex.CharUnknown.ToString();
            throw new MessageEncodingException(character, LocationOf(message, ex.Index), DisplayName(id));
        }
    }

    /// <summary>Name the HL7 location of a character the sending encoding cannot represent.</summary>
    public static string LocationOf(string message, int index)
    {
        if (index < 0 || index >= message.Length) return "the message";

        int lineStart = message.LastIndexOfAny(['\r', '\n'], Math.Max(index - 1, 0)) + 1;
        if (lineStart < 0 || lineStart > index) lineStart = 0;
        if (index - lineStart < 3) return "a segment name";

        string line = message[lineStart..];
        string segment = line[..3];
        char fieldSeparator = message.Length > 3 && message.StartsWith("MSH", StringComparison.Ordinal) ? message[3] : '|';
        int field = 0;
        for (int i = lineStart + 3; i < index; i++) if (message[i] == fieldSeparator) field++;

        // MSH-1 is the separator itself, so MSH fields count one higher.
        int fieldNumber = segment == "MSH" ? field + 1 : field;
        return fieldNumber > 0 ? $"{segment}-{fieldNumber}" : segment;
    }
}
