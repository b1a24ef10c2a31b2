using System.Linq;
using System.Text;

namespace HL7Insight.Core.Parsing;

/// <summary>One decode unit: the bytes that produced <see cref="Text"/> at <see cref="Start"/> for <see cref="Length"/> bytes.</summary>
public sealed record ByteRun(int Start, int Length, string Text, ByteRunKind Kind)
{
    public int End => Start + Length;
}

/// <summary>The strict-decode byte→character alignment behind the message view.</summary>
/// <remarks>
/// One decode pass with the encoding the record itself uses, so a multi-byte character comes back
/// as one character over its true byte span. A byte the encoding cannot decode is a run of its own.
/// </remarks>
public static class ByteCharacterMap
{
    /// <summary>Maps each byte of a record, up to <paramref name="maxBytes"/>, to the character it decodes to.</summary>
    public static IReadOnlyList<ByteRun> Build(byte[] bytes, string encodingId, int maxBytes = int.MaxValue)
    {
        int covered = Math.Min(bytes.Length, maxBytes);
        // MLLP framing is mapped as runs of its own, so the bytes the wire added do not shift the
        // characters between them.
        bool framed = bytes.Length >= 3 && bytes[0] == 0x0B && bytes[^2] == 0x1C && bytes[^1] == 0x0D;
        int contentStart = framed ? 1 : 0; // skip the leading VT
        int limit = Math.Min(framed ? bytes.Length - 2 : bytes.Length, covered);

        List<ByteRun> map = new(covered);
        if (framed) map.Add(new ByteRun(0, 1, "\u000B", ByteRunKind.Framing));

        Decoder decoder = Hl7CharacterSets.CreateStrict(Hl7CharacterSets.IsKnown(encodingId) ? encodingId : Hl7CharacterSets.Utf8).GetDecoder();
        char[] buffer = new char[8];
        int runStart = contentStart;
        int at = contentStart;

        while (at < limit)
        {
            int produced;
            try
            {
                // One byte at a time, so each character's byte span is known.
                produced = decoder.GetChars(bytes, at, 1, buffer, 0, flush: false);
            }
            catch (DecoderFallbackException)
            {
                decoder.Reset(); // discard the partial sequence so the NEXT byte decodes from a clean slate
                if (runStart < at) { map.Add(Invalid(runStart, at - runStart)); runStart = at; continue; }
                map.Add(Invalid(at, 1));
                runStart = ++at;
                continue;
            }
            at++;
            if (produced <= 0) continue; // mid-sequence: the bytes so far belong to the next character

            string text = new(buffer, 0, produced);
            map.Add(new ByteRun(runStart, at - runStart, text, Classify(text)));
            runStart = at;
        }

        if (runStart < limit) map.Add(Invalid(runStart, limit - runStart));
        if (framed && covered >= bytes.Length) map.Add(new ByteRun(bytes.Length - 2, 2, "\u001C\r", ByteRunKind.Framing));
        return map;
    }

    /// <summary>One decode unit as the inline annotation: bytes, value, and what it should be.</summary>
    public static string Describe(ByteRun run, byte[] bytes, string? encodingId)
    {
        string raw = string.Join(' ', bytes.Skip(run.Start).Take(run.Length).Select(b => b.ToString("X2")));
        string where = run.Length == 1 ? $"byte {run.Start:N0}" : $"bytes {run.Start:N0}–{run.End - 1:N0}";
        string what = run.Kind switch
        {
            ByteRunKind.Framing => run.Start == 0 ? "start of MLLP frame" : "end of MLLP frame",
            ByteRunKind.Invalid => "not valid " + Hl7CharacterSets.DisplayName(encodingId ?? Hl7CharacterSets.Utf8),
            ByteRunKind.Control => run.Text switch
            {
                "\r" => "carriage return — segment terminator",
                "\n" => "line feed",
                "\t" => "tab",
                _ => "control character " + CodePoints(run.Text),
            },
            _ => $"'{run.Text}' {CodePoints(run.Text)}",
        };
        return $"{where} · {raw} · {what}";
    }

    private static ByteRun Invalid(int start, int length) => new(start, length, "\uFFFD", ByteRunKind.Invalid);

    private static ByteRunKind Classify(string text) =>
        text.Length == 1 && char.IsControl(text[0]) ? ByteRunKind.Control : ByteRunKind.Printable;

    private static string CodePoints(string text)
    {
        List<string> parts = [];
        for (int i = 0; i < text.Length; i += char.IsSurrogatePair(text, i) ? 2 : 1) parts.Add($"U+{char.ConvertToUtf32(text, i):X4}");
        return string.Join(' ', parts);
    }
}
