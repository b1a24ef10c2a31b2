/*
 * Validate turns parse warnings into issues and reports an error when MSH is absent. It then walks
 * the segments in order, counting occurrences per name so that locations can tell repeats apart.
 * For each segment with a dictionary definition, ValidateSegment checks required fields, then each
 * repetition's data type and coded-table membership. Every finding goes into one shared list, in
 * message order.
 */
using System.Collections.Generic;
using HL7Insight.Core.Dictionary;
using HL7Insight.Core.Parsing;

namespace HL7Insight.Core.Validation;

/// <summary>
/// Validates a parsed message for HL7 conformance: required fields, primitive data types, table-bound
/// coded values, and unknown segments. Undeclared (site Z*) segments/fields are tolerated.
/// </summary>
public sealed class Hl7Validator
{
    private readonly Hl7Dictionary _dict;

    public Hl7Validator(Hl7Dictionary? dictionary = null)
    {
        // With no dictionary passed, the shared Hl7Dictionary.Instance is used.
        _dict = dictionary ?? Hl7Dictionary.Instance;
    }

    public IReadOnlyList<ValidationIssue> Validate(ParsedMessage message)
    {
        var issues = new List<ValidationIssue>();
        foreach (var warning in message.Warnings)
            issues.Add(new ValidationIssue(IssueSeverity.Warning, "message", "PARSE_WARNING", warning));

        if (message.GetSegment("MSH") is null)
            issues.Add(new ValidationIssue(IssueSeverity.Error, "MSH", "MSH_MISSING", "Message has no MSH segment."));

        var counts = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var segment in message.Segments)
        {
            // A name not yet seen leaves occurrence at 0, so the first occurrence becomes 1;
            // counting ignores case, so "obx" and "OBX" share one counter.
            counts.TryGetValue(segment.Name, out var occurrence);
            counts[segment.Name] = ++occurrence;
            ValidateSegment(message, segment, occurrence, issues);
        }
        return issues;
    }

    private void ValidateSegment(ParsedMessage message, Segment segment, int occurrence, List<ValidationIssue> issues)
    {
        // The first occurrence omits the index, giving "PID-3", while the third OBX gives
        // "OBX[3]-5".
        string Loc(int field) => occurrence <= 1 ? $"{segment.Name}-{field}" : $"{segment.Name}[{occurrence}]-{field}";

        var def = _dict.GetSegment(segment.Name);
        if (def is null)
        {
            // Site/custom Z-segments are expected; flag everything else as unknown.
            if (!segment.Name.StartsWith('Z'))
                issues.Add(new ValidationIssue(IssueSeverity.Info, segment.Name, "UNKNOWN_SEGMENT", $"Segment '{segment.Name}' is not in the dictionary."));
            // Segments without a definition, Z segments included, get no field checks at all.
            return;
        }

        foreach (var field in def.Fields)
        {
            var raw = segment.GetFieldRaw(field.Number);
            var empty = raw.Length == 0;

            // Only "R" optionality raises the error, and continue skips data-type and table checks
            // for that field.
            if (field.Optionality == "R" && empty)
            {
                issues.Add(new ValidationIssue(IssueSeverity.Error, Loc(field.Number), "REQ_FIELD_MISSING",
                    $"{field.Name} ({segment.Name}-{field.Number}) is required but empty."));
                continue;
            }
            if (empty) continue;

            // MSH-1/2 are the encoding characters and are not checked; everything else may repeat (~).
            if (segment.IsMsh && field.Number is 1 or 2) continue;
            var reps = Hl7Value.SplitRepetitions(raw, message.Encoding);

            foreach (var rep in reps)
            {
                // Validate the first component of a repetition (covers CWE-1, HD-1, PT etc.).
                var component = Hl7Value.Extract(rep, message.Encoding, 0, 0);
                // If the index-0 extract still holds a component separator, the index-1 extract is
                // checked; otherwise the whole repetition is the probe for both the type and table
                // checks.
                var probe = component.Contains(message.Encoding.ComponentSeparator) ? Hl7Value.Extract(rep, message.Encoding, 1, 0) : rep;
                var problem = DataTypeValidators.Check(field.DataType, probe);
                // Data-type problems are reported once per repetition, so a field with two bad
                // repetitions yields two warnings.
                if (problem is not null)
                    issues.Add(new ValidationIssue(IssueSeverity.Warning, Loc(field.Number), "DATATYPE_MISMATCH", $"{field.Name}: {problem}"));

                // Table checks apply only to ID and IS fields that name a table.
                if (field.TableId is not null && field.DataType is "ID" or "IS")
                {
                    var table = _dict.GetTable(field.TableId);
                    // A missing table or one with no defined values skips the check, so no issue
                    // is raised for it.
                    if (table is not null && table.Values.Count > 0 && !table.Values.ContainsKey(probe))
                    {
                        issues.Add(new ValidationIssue(
                            field.DataType == "ID" ? IssueSeverity.Warning : IssueSeverity.Info,
                            Loc(field.Number), "TABLE_VALUE_UNKNOWN",
                            $"{field.Name}: '{probe}' is not in table {field.TableId}."));
                    }
                }
            }
        }
    }
}
