using System.Text.RegularExpressions;
using HL7Insight.Core.Parsing;

namespace HL7Insight.Core.Deidentification;

/// <summary>
/// PHI scrubbing that preserves message structure: the message is parsed once and
/// re-serialized at the end, so the delimiters and field positions stay exactly as authored
/// (MSH-2 included).
/// </summary>
/// <remarks>
/// Scrubbing is what an HL7 user expects of a de-identified extract: a shifted or missing
/// field separator, a renamed escape char or a trimmed component would make the file
/// unusable downstream. So the pass builds on <see cref="Hl7Parser"/> and
/// <see cref="Hl7Serializer"/>, overwrites one <see cref="Hl7Value"/> component at a time,
/// and serializes once at the end. Characters the message did not author (such as auto-
/// detected delimiters) are canonicalised by that one serialization — documented rather than
/// silent.
/// <para/>
/// Identifier pseudonyms are stable within a run: the same original always maps to the same
/// <c>PATIENT_NNN</c>/<c>MRN_NNN</c>, so repeated references stay linkable. Free-text fields
/// (NTE-3, OBX-5-ST/TX/FT) are not parseable field-by-field and get regex screening for
/// emails, SSNs and phone numbers instead.
/// </remarks>
public sealed class DeidentificationEngine
{
    /// <summary>Fields we know carry an identifier, by category.</summary>
    private static readonly Dictionary<(string Segment, int Field), PhiCategory> IdFields = new()
    {
        [("PID", 2)] = PhiCategory.Mrn,
        [("PID", 3)] = PhiCategory.Mrn,
        [("PID", 4)] = PhiCategory.Mrn,
        [("PID", 18)] = PhiCategory.AccountNumber,
        [("PID", 19)] = PhiCategory.Ssn,
        [("PID", 20)] = PhiCategory.OtherId,
        [("NK1", 33)] = PhiCategory.OtherId,
        [("GT1", 2)] = PhiCategory.OtherId,
        [("GT1", 12)] = PhiCategory.Ssn,
        [("IN1", 36)] = PhiCategory.OtherId,
        [("IN2", 2)] = PhiCategory.Ssn,
        [("IN2", 61)] = PhiCategory.OtherId,
    };

    private static readonly HashSet<(string Segment, int Field)> NameFields =
    [
        ("PID", 5), ("PID", 6), ("PID", 9),
        ("NK1", 2),
        ("GT1", 3),
        ("IN1", 16),
        ("IN2", 3),
    ];

    private static readonly HashSet<(string Segment, int Field)> AddressFields =
    [
        ("PID", 11), ("NK1", 4), ("GT1", 5), ("IN1", 19),
    ];

    private static readonly HashSet<(string Segment, int Field)> PhoneFields =
    [
        ("PID", 13), ("PID", 14),
        ("NK1", 5), ("NK1", 6),
        ("GT1", 6), ("GT1", 7),
    ];

    private static readonly HashSet<(string Segment, int Field)> DobFields =
    [
        ("PID", 7),
        ("NK1", 16),
        ("GT1", 8),
        ("IN1", 18),
    ];

    private static readonly Regex SsnPattern = new(@"\b\d{3}-\d{2}-\d{4}\b", RegexOptions.Compiled);
    private static readonly Regex EmailPattern = new(@"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}\b", RegexOptions.Compiled);
    private static readonly Regex PhonePattern = new(@"\(?\b\d{3}\)?[-. ]\d{3}[-. ]\d{4}\b", RegexOptions.Compiled);

    private readonly IReadOnlySet<PhiCategory> _enabled;
    private readonly ILookup<(string Segment, int Field), FieldPath> _extra;

    // Stable pseudonyms per run, plus tracker bookkeeping.
    private readonly Dictionary<(PhiCategory Category, string Original), string> _map = new();
    private readonly Dictionary<PhiCategory, int> _counters = new();
    private readonly List<PhiMapping> _mappings = new();
    private readonly Dictionary<(PhiCategory Category, string Original), int> _mappingIndex = new();

    /// <param name="enabledCategories">Which categories to scrub (null = all).</param>
    /// <param name="extraFields">Explicit fields to treat as identifiers regardless of
    /// category — the user-selectable tail of the field map.</param>
    public DeidentificationEngine(
        IReadOnlySet<PhiCategory>? enabledCategories = null,
        IReadOnlyCollection<FieldPath>? extraFields = null)
    {
        _enabled = enabledCategories ?? new HashSet<PhiCategory>(Enum.GetValues<PhiCategory>());
        _extra = (extraFields ?? []).ToLookup(p => (p.SegmentName, p.Field));
    }

    /// <summary>
    /// Every replacement made so far, with the positions where each original value was seen.
    /// </summary>
    public IReadOnlyList<PhiMapping> Mappings => _mappings;

    /// <summary>Scrubs one message, preserving its structure.</summary>
    /// <param name="rawMessage">The message as received.</param>
    /// <returns>The scrubbed message, serialized with the original structure.</returns>
    public string Deidentify(string rawMessage)
    {
        var message = Hl7Parser.Parse(rawMessage);
        var encoding = message.Encoding;

        foreach (var segment in message.Segments)
        {
            for (var fieldNo = 1; fieldNo <= segment.FieldCount; fieldNo++)
            {
                var at = $"{segment.Name}-{fieldNo}";
                var key = (segment.Name, fieldNo);
                var explicitPaths = _extra[key].ToList();

                // MSH fields are only scrubbed when explicitly selected; MSH-1 and MSH-2 are
                // structure, never data.
                if (segment.IsMsh && (explicitPaths.Count == 0 || fieldNo <= 2))
                {
                    continue;
                }

                var raw = segment.GetFieldRaw(fieldNo);
                if (raw.Length == 0 || raw == "\"\"")
                {
                    continue;
                }

                string? scrubbed = null;
                if (explicitPaths.Count > 0)
                {
                    // A user-chosen field — scrub one repetition per component.
                    scrubbed = ScrubRepetitions(raw, encoding, rep => ScrubExplicit(rep, encoding, explicitPaths, at));
                }
                else if (IdFields.TryGetValue(key, out var idCategory))
                {
                    scrubbed = ScrubRepetitions(raw, encoding, rep => ScrubIdentifier(rep, encoding, idCategory, at));
                }
                else if (NameFields.Contains(key))
                {
                    scrubbed = ScrubRepetitions(raw, encoding, rep => ScrubName(rep, encoding, at));
                }
                else if (AddressFields.Contains(key))
                {
                    scrubbed = ScrubRepetitions(raw, encoding, rep => ScrubAddress(rep, encoding, at));
                }
                else if (PhoneFields.Contains(key))
                {
                    scrubbed = ScrubRepetitions(raw, encoding, rep => ScrubPhone(rep, encoding, at));
                }
                else if (DobFields.Contains(key))
                {
                    scrubbed = ScrubDob(raw, at);
                }
                else if (IsFreeText(segment, fieldNo))
                {
                    scrubbed = ScrubFreeText(raw, at);
                }

                if (scrubbed != null && scrubbed != raw)
                {
                    segment.SetFieldRaw(fieldNo, scrubbed);
                }
            }
        }

        return Hl7Serializer.Serialize(message, "\r");
    }

    private static bool IsFreeText(Segment segment, int field)
        => (segment.Name == "NTE" && field == 3)
           || (segment.Name == "OBX" && field == 5
               && segment.GetFieldRaw(2).ToUpperInvariant() is "ST" or "TX" or "FT");

    private static string ScrubRepetitions(string raw, Hl7Encoding e, Func<string, string> scrubOne)
    {
        var parts = Hl7Value.SplitRepetitions(raw, e);
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length > 0)
            {
                parts[i] = scrubOne(parts[i]);
            }
        }
        return string.Join(e.RepetitionSeparator, parts);
    }

    /// <summary>Scrubs the fields the user named exactly, one repetition at a time, each
    /// value under its own component path. Whole-field named (component 0) is treated as
    /// an identifier. Pseudonyms stay stable across repetitions.</summary>
    private string ScrubExplicit(string repetition, Hl7Encoding e, IReadOnlyList<FieldPath> paths, string at)
    {
        var result = repetition;
        foreach (var path in paths)
        {
            if (path.Component <= 0)
            {
                if (result.Length > 0)
                {
                    result = Pseudonym(PhiCategory.OtherId, result, at);
                }

                continue;
            }

            var value = Hl7Value.Extract(result, e, path.Component, path.Subcomponent);
            if (value.Length == 0)
            {
                continue;
            }

            var position = path.Subcomponent > 0 ? $"{at}-{path.Component}-{path.Subcomponent}" : $"{at}-{path.Component}";
            result = Hl7Value.WithComponent(result, e, path.Component, path.Subcomponent,
                Pseudonym(PhiCategory.OtherId, value, position));
        }

        return result;
    }

    private string ScrubIdentifier(string repetition, Hl7Encoding e, PhiCategory category, string at)
    {
        if (!_enabled.Contains(category))
        {
            return repetition;
        }

        // Component 1 is the ID number in every identifier form HL7 allows (CX) and in the
        // older CM-typed ID fields; replacing just it keeps assigning-authority context.
        var id = Hl7Value.Extract(repetition, e, 1);
        if (id.Length == 0)
        {
            return repetition;
        }

        return Hl7Value.WithComponent(repetition, e, 1, 0, Pseudonym(category, id, at + "-1"));
    }

    private string ScrubName(string repetition, Hl7Encoding e, string at)
    {
        if (!_enabled.Contains(PhiCategory.PatientName))
        {
            return repetition;
        }

        // Pseudonym from the original surname+given — deterministic per person, so two
        // notifications about the same patient still link to one pseudonym. The name's own
        // structure (suffix, prefix, degrees) is blanked whole: splitting it is never safer
        // than removing it.
        var family = Hl7Value.Extract(repetition, e, 1);
        var given = Hl7Value.Extract(repetition, e, 2);
        if (family.Length == 0 && given.Length == 0)
        {
            return repetition;
        }

        var pseudonym = Pseudonym(PhiCategory.PatientName, $"{family}^{given}".ToUpperInvariant(), at);
        var outRep = Hl7Value.WithComponent(repetition, e, 1, 0, pseudonym);
        var parts = Hl7Value.SplitComponents(outRep, e);
        for (var c = 2; c <= Math.Min(6, parts.Length); c++)
        {
            outRep = Hl7Value.WithComponent(outRep, e, c, 0, "");
        }

        return outRep;
    }

    private string ScrubAddress(string repetition, Hl7Encoding e, string at)
    {
        if (!_enabled.Contains(PhiCategory.Address))
        {
            return repetition;
        }

        var street = Hl7Value.Extract(repetition, e, 1);
        var city = Hl7Value.Extract(repetition, e, 3);
        if (street.Length == 0 && city.Length == 0)
        {
            return repetition;
        }

        var pseudonym = Pseudonym(PhiCategory.Address, repetition.ToUpperInvariant(), at);
        var outRep = Hl7Value.WithComponent(repetition, e, 1, 0, pseudonym);
        // Blank the rest of the structured address so no street/city/zip survives.
        var parts = Hl7Value.SplitComponents(outRep, e);
        foreach (var c in new[] { 2, 3, 5 })
        {
            if (c <= parts.Length)
            {
                outRep = Hl7Value.WithComponent(outRep, e, c, 0, "");
            }
        }

        return outRep;
    }

    private string ScrubPhone(string repetition, Hl7Encoding e, string at)
    {
        // XTN: component 1 is the phone number, which later versions also split into area code (6),
        // local number (7) and extension (8), or carry unformatted (12); component 4 is the email address.
        var outRep = repetition;
        var parts = Hl7Value.SplitComponents(repetition, e);
        foreach (var c in new[] { 1, 6, 7, 8, 12 })
        {
            if (_enabled.Contains(PhiCategory.Phone) && c <= parts.Length && parts[c - 1].Length > 0 && parts[c - 1] != "\"\"")
            {
                outRep = Hl7Value.WithComponent(outRep, e, c, 0, Pseudonym(PhiCategory.Phone, parts[c - 1], at + "-" + c));
            }
        }

        if (_enabled.Contains(PhiCategory.Email) && parts.Length >= 4 && parts[3].Length > 0)
        {
            outRep = Hl7Value.WithComponent(outRep, e, 4, 0, Pseudonym(PhiCategory.Email, parts[3], at + "-4"));
        }

        return outRep;
    }

    private string? ScrubDob(string raw, string at)
    {
        if (!_enabled.Contains(PhiCategory.Dob))
        {
            return null;
        }

        // Keep the century-and-year: the full date is PHI under HIPAA, the year alone is
        // what HL7 flowsheets actually need for age calculations.
        var digits = new string(raw.TakeWhile(char.IsDigit).ToArray());
        if (digits.Length < 4)
        {
            return null;
        }

        var year = digits[..4];
        Record(PhiCategory.Dob, raw, year, at);
        return year;
    }

    private string ScrubFreeText(string raw, string at)
    {
        var result = raw;
        if (_enabled.Contains(PhiCategory.Ssn))
        {
            result = SsnPattern.Replace(result, m => Pseudonym(PhiCategory.Ssn, m.Value, at));
        }

        if (_enabled.Contains(PhiCategory.Email))
        {
            result = EmailPattern.Replace(result, m => Pseudonym(PhiCategory.Email, m.Value, at));
        }

        if (_enabled.Contains(PhiCategory.Phone))
        {
            result = PhonePattern.Replace(result, m => Pseudonym(PhiCategory.Phone, m.Value, at));
        }

        return result;
    }

    private string Pseudonym(PhiCategory category, string original, string? position = null)
    {
        var key = (category, original.Trim());
        if (_map.TryGetValue(key, out var existing))
        {
            AddPosition(key, position);
            return existing;
        }

        _counters[category] = _counters.GetValueOrDefault(category) + 1;
        var prefix = category switch
        {
            PhiCategory.PatientName => "PATIENT",
            PhiCategory.Mrn => "MRN",
            PhiCategory.Address => "ADDR",
            PhiCategory.Phone => "PHONE",
            PhiCategory.Email => "EMAIL",
            PhiCategory.Ssn => "SSN",
            PhiCategory.AccountNumber => "ACCT",
            _ => "ID",
        };

        var pseudonym = $"{prefix}_{_counters[category]:D3}";
        _map[key] = pseudonym;
        _mappingIndex[key] = _mappings.Count;
        _mappings.Add(new PhiMapping(category, original, pseudonym, NewPositions(position)));
        return pseudonym;
    }

    /// <summary>Records a literal replacement (pseudonym chosen by the scrubber).</summary>
    private void Record(PhiCategory category, string original, string pseudonym, string? position = null)
    {
        var key = (category, original.Trim());
        if (_map.TryAdd(key, pseudonym))
        {
            _mappingIndex[key] = _mappings.Count;
            _mappings.Add(new PhiMapping(category, original, pseudonym, NewPositions(position)));
        }
        else
        {
            AddPosition(key, position);
        }
    }

    /// <summary>A one-element list when <paramref name="position"/> is present, otherwise
    /// an empty list. <see cref="AddPosition"/> mutates this list in place to dedupe, which
    /// requires a real <see cref="List{String}"/> rather than an array.</summary>
    private static List<string> NewPositions(string? position)
        => position is null ? [] : [position];

    /// <summary>Adds a position to an existing mapping's list, skipping null/duplicates.</summary>
    private void AddPosition((PhiCategory Category, string Original) key, string? position)
    {
        if (position is null || !_mappingIndex.TryGetValue(key, out var index))
        {
            return;
        }

        if (_mappings[index].Positions is not List<string> positions || positions.Contains(position))
        {
            return;
        }

        positions.Add(position);
    }
}
