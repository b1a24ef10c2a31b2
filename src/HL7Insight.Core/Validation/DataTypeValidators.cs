/*
 * Check picks a checker by the primitive type code, and each checker returns null when the value
 * is well-formed or a message quoting the value. DT and TS/DTM both rely on Hl7Timestamp.TryParse,
 * with DT first limited to 4, 6 or 8 digits.
 */
using System;
using System.Globalization;
using System.Linq;

namespace HL7Insight.Core.Validation;

/// <summary>
/// Lightweight syntactic validators for the common primitive HL7 data types. An empty value never
/// triggers a data-type issue (required-ness is handled separately by the message validator).
/// </summary>
public static class DataTypeValidators
{
    /// <summary>
    /// Validates a raw (unescaped) field value against the named primitive data type.
    /// </summary>
    /// <returns>An explanation of the problem, or null when the value looks well-formed.</returns>
    public static string? Check(string dataType, string value)
    {
        // Empty values stop here, so an empty field never produces a data-type message from any
        // checker.
        if (value.Length == 0) return null;
        return dataType switch
        {
            "NM" => CheckNumeric(value),
            "SI" => CheckSequenceId(value),
            "DT" => CheckDate(value),
            "TS" or "DTM" => CheckTimestamp(value),
            "TM" => CheckTime(value),
            _ => null, // ST/TX/FT/ID/IS and friends have no syntactic constraint we can verify cheaply
        };
    }

    private static string? CheckNumeric(string value)
    {
        // One leading sign and a decimal point are allowed, so "-12.5" passes and "1,000" or "--5" don't;
        // invariant culture makes '.' the decimal point on any machine.
        return decimal.TryParse(value, NumberStyles.Number & ~(NumberStyles.AllowThousands | NumberStyles.AllowTrailingSign),
                CultureInfo.InvariantCulture, out _)
            ? null
            : $"'{Truncate(value)}' is not a valid NM (numeric) value.";
    }

    /// <summary>
    /// Only digit characters pass, so "01" is accepted and "1.0" or "-1" are rejected.
    /// </summary>
    private static string? CheckSequenceId(string value)
        => value.All(char.IsDigit) ? null : $"'{Truncate(value)}' is not a valid SI (sequence id).";

    private static string? CheckDate(string value)
    {
        // yyyy, yyyyMM or yyyyMMdd.
        var ok = value.Length is 4 or 6 or 8 && value.All(char.IsDigit) && Parsing.Hl7Timestamp.TryParse(value, out _);
        // The shape test runs before the parse, so a five-digit value like "20241" fails without
        // reaching Hl7Timestamp.
        return ok ? null : $"'{Truncate(value)}' is not a valid DT (yyyy[MM[dd]]).";
    }

    private static string? CheckTimestamp(string value)
    {
        return Parsing.Hl7Timestamp.TryParse(value, out _) ? null : $"'{Truncate(value)}' is not a valid TS/DTM timestamp.";
    }

    private static string? CheckTime(string value)
    {
        // HHmm[ss][.S...][+|-ZZZZ]; precision forms: HH, HHmm, HHmmss, HHmmss.SSSS.
        var core = value.Split('+', '-')[0].Split('.')[0];
        // Only the part before the first sign and the first '.' is checked, so "1230.5+0100"
        // reduces to "1230", which has length 4 and passes; fractions and offsets are never
        // inspected.
        var ok = core.Length is 2 or 4 or 6 && core.All(char.IsDigit);
        return ok ? null : $"'{Truncate(value)}' is not a valid TM (HH[mm[ss]]).";
    }

    /// <summary>
    /// Keeps the first 30 characters and appends an ellipsis, so quoted values stay short in
    /// messages.
    /// </summary>
    private static string Truncate(string s) => s.Length <= 30 ? s : s[..30] + "…";
}
