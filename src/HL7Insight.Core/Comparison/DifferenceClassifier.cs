/*
 * Turns one field's left and right raw values into a single FieldDifference, or null when they
 * match exactly. Checks run in a fixed order and the first match wins: timestamp, formatting only,
 * OBX-2, coded value, then plain value change. Field definitions and code tables come from the
 * supplied dictionary or the shared instance.
 */
using System.Globalization;
using HL7Insight.Core.Dictionary;
using HL7Insight.Core.Parsing;

namespace HL7Insight.Core.Comparison;

/// <summary>
/// Classifies a single field delta into a <see cref="DifferenceKind"/> and assigns an advisory severity.
/// Equal pairs produce no difference.
/// </summary>
public sealed class DifferenceClassifier
{
    private readonly Hl7Dictionary _dict;

    public DifferenceClassifier(Hl7Dictionary? dictionary = null)
    {
        _dict = dictionary ?? Hl7Dictionary.Instance;
    }

    public FieldDifference? Classify(string segmentName, int field, string location, string left, string right)
    {
        if (string.Equals(left, right, StringComparison.Ordinal)) return null;

        var def = _dict.GetField(segmentName, field);
        // This runs before the formatting check, so on a timestamp-typed field two parseable
        // values are TimestampOnly even when the times differ.
        if (def?.DataType is "TS" or "DTM" or "DT" && Hl7Timestamp.TryParse(left, out _) && Hl7Timestamp.TryParse(right, out _))
            return new FieldDifference(location, DifferenceKind.TimestampOnly, DiffSeverity.Info, left, right);
        // For example, " abc" against "ABC", or "1.50" against "1.5", counts as formatting only.
        if (NormalizedEquals(left, right))
            return new FieldDifference(location, DifferenceKind.FieldFormatting, DiffSeverity.Info, left, right);
        if (segmentName == "OBX" && field == 2)
            return new FieldDifference(location, DifferenceKind.DataTypeChanged, DiffSeverity.Critical, left, right);
        if (def?.TableId != null)
        {
            var table = _dict.GetTable(def.TableId);
            // CodeChanged needs both values to be in the table; otherwise the change falls through
            // to ValueChanged.
            if (table != null && table.Values.ContainsKey(left) && table.Values.ContainsKey(right))
                return new FieldDifference(location, DifferenceKind.CodeChanged, DiffSeverity.Warning, left, right);
        }
        return new FieldDifference(location, DifferenceKind.ValueChanged, DiffSeverity.Warning, left, right);
    }

    private static bool NormalizedEquals(string left, string right)
    {
        var l = left.Trim();
        var r = right.Trim();
        if (string.Equals(l, r, StringComparison.OrdinalIgnoreCase)) return true;
        // NumberStyles.Number with the invariant culture accepts thousands separators, so "1,000"
        // equals "1000".
        return decimal.TryParse(l, NumberStyles.Number, CultureInfo.InvariantCulture, out var dl)
            && decimal.TryParse(r, NumberStyles.Number, CultureInfo.InvariantCulture, out var dr)
            && dl == dr;
    }
}
