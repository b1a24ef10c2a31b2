namespace HL7Insight.Core.Parsing;

using System;
using System.Collections.Generic;

/// <summary>
/// One segment. Holds the ORIGINAL raw text so untouched segments render
/// byte-for-byte as they were received (Clean's fast path).
///
/// A segment becomes "dirty" only through a real mutation.
/// </summary>
public sealed class Segment
{
    private readonly List<string> _tokens;   // tokens[0] is the segment name
    private readonly Hl7Encoding _encoding;

    internal Segment(string name, List<string> tokens, Hl7Encoding encoding, string originalRaw)
    {
        Name = name;
        _tokens = tokens;
        _encoding = encoding;
        OriginalRaw = originalRaw;
    }

    public string Name { get; }
    public string OriginalRaw { get; }
    public bool IsDirty { get; private set; }

    public bool IsMsh => Name == "MSH";

    /// <summary>
    /// Field count. The name token is not a field. MSH is the odd one out — see [GetFieldRaw].
    /// </summary>
    public int FieldCount => IsMsh ? _tokens.Count : _tokens.Count - 1;

    /// <summary>
    /// The raw, unsplit contents of a field. MSH-1 is synthesized (the name token is `MSH` followed by
    /// one field separator); numbering from MSH-2 shifts every token right by one.
    ///
    /// <para><b>When editing a segment, mutate through this — never through a private index.</b> An index
    /// offset without the IsMsh shift reads the wrong column for every field.</para>
    /// </summary>
    public string GetFieldRaw(int field)
    {
        if (field <= 0) return string.Empty;
        if (IsMsh)
        {
            if (field == 1) return _encoding.FieldSeparator.ToString();    // synthesized, not stored
            var mshIdx = field - 1;                      // +1 for slot 0, -1 for synthetic MSH-1
            return mshIdx < _tokens.Count ? _tokens[mshIdx] : string.Empty;
        }
        return field < _tokens.Count ? _tokens[field] : string.Empty;      // tokens[0] is the name
    }

    public void SetFieldRaw(int field, string value)
    {
        if (field <= 0) throw new ArgumentOutOfRangeException(nameof(field));
        if (IsMsh && field == 1) throw new InvalidOperationException("MSH-1 (field separator) cannot be edited.");

        var idx = IsMsh ? field - 1 : field; // +1 for the name token, -1 for the synthetic MSH-1
        while (_tokens.Count <= idx) _tokens.Add(string.Empty);
        if (_tokens[idx] == value) return; // ignore no-op writes so dirty tracking stays accurate
        _tokens[idx] = value;
        IsDirty = true;
    }

    /// <summary>Render this segment. Returns the original raw text untouched if it was never edited.</summary>
    public string Render() =>
        IsDirty || OriginalRaw is null
            ? string.Join(_encoding.FieldSeparator, _tokens)
            : OriginalRaw;
}
