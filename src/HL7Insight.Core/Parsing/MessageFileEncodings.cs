using System.Text;

namespace HL7Insight.Core.Parsing;

/// <summary>
/// An encoding a message file may be read as. The names in <see cref="MessageFileEncodings.All"/> are the
/// ones MSH-18 itself can name, so picking one here and reading it by hand always agree.
/// </summary>
public sealed record MessageFileEncoding(string Id, string Name, string Description);

/// <summary>
/// The text that was read out of a message file, and how it was read. The provenance travels with the
/// text deliberately: the database records the encoding a capture was decoded with, and that record is
/// what makes a re-render byte-identical instead of "probably right".
/// </summary>
public sealed record DecodedMessageFile(
    string Text,
    string EncodingName,
    bool FromByteOrderMark,
    string EncodingId);

/// <summary>
/// A file could not be read strictly in an encoding. Carries the offset and 1-based line of the first byte
/// the encoding could not decode, because "invalid UTF-8 on line 14" is a fact a user can act on and
/// "invalid UTF-8" is not.
/// </summary>
public sealed class MessageFileDecodingException : Exception
{
    public MessageFileDecodingException(
        string decodedFrom, long byteOffset, int line, byte badByte, Exception? inner)
        : base($"These bytes are not valid {decodedFrom} (byte 0x{badByte:X2} at byte {byteOffset}, line {line}).", inner)
    {
        DecodedFrom = decodedFrom;
        EncodingName = decodedFrom;
        ByteOffset = byteOffset;
        Line = line;
        BadByte = badByte;
    }

    /// <summary>Display name of the encoding the bytes failed to decode with.</summary>
    public string DecodedFrom { get; }

    /// <summary>Display name of the encoding the bytes failed to decode with.</summary>
    public string EncodingName { get; }

    /// <summary>The byte offset of the first byte that could not be decoded.</summary>
    public long ByteOffset { get; }

    /// <summary>1-based line the offending byte is on.</summary>
    public int Line { get; }

    /// <summary>The byte that could not be decoded.</summary>
    public byte BadByte { get; }
}

/// <summary>
/// Reads a file on disk as the text an engine intended, under an encoding the user chose.
/// Built on <see cref="Hl7CharacterSets"/>, so the encoding the file is opened with, the one MSH-18
/// declares, and the one an outbound socket encodes with are the same.
/// </summary>
public static class MessageFileEncodings
{
    /// <summary>
    /// Decide from the bytes alone. MSH-18 is not consulted: auto-detect is for files whose encoding is
    /// unknown, and a file that declares one is what the picker exists to override.
    /// </summary>
    public const string Auto = "auto";

    static MessageFileEncodings()
    {
        // A code page Encoding is what makes a Windows-1252 or ISO-8859-1 file readable at all on
        // .NET, and its names are the MSH-18 spellings, so an encoding picked here and one declared by
        // the file are the same Encoding.GetEncoding(name) either way. Idempotent.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// The encodings offered for a file with no byte-order mark. First is the default.
    /// </summary>
    public static IReadOnlyList<MessageFileEncoding> All { get; } =
    [
        new(Auto, "Detect automatically",
            "Judged from the bytes alone — MSH-18 is not read: a byte-order mark if present; otherwise UTF-8 "
            + "when the file is valid UTF-8, else Windows-1252. Right for most feeds."),
        new("utf-8", "UTF-8",
            "The modern default — current engine versions and API exports. MSH-18 \"UNICODE UTF-8\"."),
        new("windows-1252", "Windows-1252 (Western European)",
            "What Windows calls \"ANSI\". Typical of file drops from Windows-hosted engines and interfaces "
            + "left on Windows defaults."),
        new("iso-8859-1", "ISO-8859-1 (Latin-1)",
            "HL7's own MSH-18 \"8859/1\". Typical of Unix- and Linux-hosted engines. Identical to "
            + "Windows-1252 except bytes 0x80–0x9F."),
        new("iso-8859-15", "ISO-8859-15 (Latin-9)",
            "MSH-18 \"8859/15\". Latin-1 plus the euro sign and Œ, œ, Ÿ."),
        new("us-ascii", "US-ASCII (7-bit)",
            "HL7's default when MSH-18 is empty. Strict: any byte above 0x7F is rejected."),
        new("utf-16le", "UTF-16 LE",
            "Windows \"Unicode\" exports, usually with a byte-order mark. MSH-18 \"UNICODE UTF-16\"."),
        new("utf-16be", "UTF-16 BE",
            "Big-endian Unicode, occasionally from Java- or mainframe-adjacent exports."),
    ];

    /// <summary>The encoding with this id, or the first entry (automatic detection) when the id is not one of those above.</summary>
    public static MessageFileEncoding Find(string id) =>
        All.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase)) ?? All[0];

    /// <summary>
    /// Reads a file's bytes as text. <paramref name="encodingId"/> is one of <see cref="All"/>, or
    /// <see cref="Auto"/>.
    /// <para>
    /// A byte-order mark always wins: it is what the file says about itself. Only when there is none does
    /// the choice matter.
    /// </para>
    /// <para>
    /// Strict: an ASCII-labelled file that carries accented text fails instead of shipping replacement
    /// characters, and the database's <c>captures.encoding</c> one-wire rule already assumes every
    /// capture has exactly one true encoding. The exception carries the byte and line so the user can
    /// find the fault; choosing the file's real encoding re-opens it faithfully.
    /// </para>
    /// </summary>
    public static DecodedMessageFile Decode(byte[] bytes, string encodingId)
    {
        if (DetectByteOrderMark(bytes) is var (skip, id, name))
            return Strict(bytes, skip, id, name, true);

        if (!string.IsNullOrWhiteSpace(encodingId) && encodingId != Auto)
        {
            var chosen = All.FirstOrDefault(e => string.Equals(e.Id, encodingId, StringComparison.OrdinalIgnoreCase));
            if (chosen is not null || Hl7CharacterSets.IsKnown(encodingId))
                return Strict(bytes, 0, chosen?.Id ?? encodingId.ToLowerInvariant(),
                    chosen?.Name ?? Hl7CharacterSets.DisplayName(encodingId), false);
        }

        // No mark, no setting: decide from the bytes. NUL bytes are HL7 nowhere, so their presence and
        // position is the UTF-16 fingerprint.
        if (Array.IndexOf(bytes, (byte)0) >= 0)
        {
            var utf16Id = LooksBigEndian(bytes) ? "utf-16be" : "utf-16le";
            var info = Find(utf16Id)!;
            return Strict(bytes, 0, utf16Id, info.Name, false);
        }

        try
        {
            var info = Find("utf-8")!;
            return Strict(bytes, 0, "utf-8", info.Name, false);
        }
        catch (MessageFileDecodingException)
        {
            var info = Find("windows-1252")!;
            return Strict(bytes, 0, "windows-1252", info.Name, false);
        }
    }

    static DecodedMessageFile Strict(byte[] bytes, int skip, string id, string name, bool fromBom)
    {
        try
        {
            return new DecodedMessageFile(
                Hl7CharacterSets.CreateStrict(id).GetString(bytes, skip, bytes.Length - skip), name, fromBom, id);
        }
        catch (DecoderFallbackException ex)
        {
            var offset = skip + Math.Max(ex.Index, 0);
            var bad = offset < bytes.Length ? bytes[offset] : (byte)0;
            throw new MessageFileDecodingException(name, offset, LineOf(bytes, offset), bad, null);
        }
    }

    static (int skip, string id, string name)? DetectByteOrderMark(byte[] b)
    {
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return (3, "utf-8", "UTF-8 (byte-order mark)");
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return (2, "utf-16le", "UTF-16 LE (byte-order mark)");
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return (2, "utf-16be", "UTF-16 BE (byte-order mark)");
        return null;
    }

    /// <summary>
    /// Whether, within a leading sample, more of the zero octets fall on even-numbered positions.
    /// UTF-16BE puts the NUL of every ASCII code unit first, so its NULs are on even offsets.
    /// </summary>
    static bool LooksBigEndian(byte[] bytes)
    {
        var sample = Math.Min(bytes.Length, 4096);
        int even = 0, odd = 0;
        for (var i = 0; i < sample; i++)
            if (bytes[i] == 0)
                if (i % 2 == 0) even++; else odd++;
        return even > odd;
    }

    static int LineOf(byte[] bytes, long offset)
    {
        var line = 1;
        for (var i = 0; i < offset && i < bytes.Length; i++)
            if (bytes[i] == (byte)'\r') { line++; if (i + 1 < offset && bytes[i + 1] == (byte)'\n') i++; }
            else if (bytes[i] == (byte)'\n') line++;
        return line;
    }
}
