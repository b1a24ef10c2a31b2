/*
 * Reads an HL7 timestamp into a DateTime of unspecified kind. It first strips a trailing ±HHMM or
 * ±HH suffix, then strips and keeps any fractional seconds after '.'. It then reads two-digit
 * parts at fixed positions after the four-digit year. Any input that fails these checks returns
 * false rather than throwing.
 */
using System.Globalization;

namespace HL7Insight.Core.Parsing;

/// <summary>
/// Parses HL7 timestamps of the form YYYY[MM[DD[HH[MM[SS[.SSSS]]]]]][±ZZZZ].
/// Missing components are defaulted to the start of the range.
/// </summary>
public static class Hl7Timestamp
{
    public static bool TryParse(string? value, out DateTime result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(value)) return false;

        string ts = value.Trim();

        // Strip a timezone suffix if present (+/-HHMM)
        TimeSpan? offset = null;
        int sign = ts.LastIndexOfAny(['+', '-']);
        // The sign must sit at index 8 or later, after a full date part. This keeps a '-' in a
        // short value from being read as an offset.
        if (sign > 7)
        {
            string tz = ts[sign..];
            // Only 3- or 5-character suffixes count. Any other suffix stays in ts and makes the
            // all-digit check below fail.
            if (tz.Length == 5 || tz.Length == 3)
            {
                if (tz[1..].All(char.IsDigit))
                {
                    int hh = int.Parse(tz[1..3]);
                    int mm = tz.Length == 5 ? int.Parse(tz[3..5]) : 0;
                    offset = new TimeSpan(hh, mm, 0);
                    if (tz[0] == '-') offset = -offset;
                    ts = ts[..sign];
                }
            }
        }

        double fractionalSeconds = 0;
        int dotIndex = ts.IndexOf('.');
        if (dotIndex >= 0)
        {
            // Prefixing "0" turns ".1234" into 0.1234 seconds. If parsing fails, the value stays
            // 0.
            double.TryParse("0" + ts[dotIndex..], NumberStyles.Float, CultureInfo.InvariantCulture, out fractionalSeconds);
            ts = ts[..dotIndex];
        }

        // Odd lengths are accepted. With 5 digits only the year is read, because the month needs
        // at least 6.
        if (ts.Length < 4 || !ts.All(char.IsDigit)) return false;

        // An out-of-range value such as month 13 or hour 25 makes DateTime throw, which the catch
        // turns into false.
        try
        {
            int year = int.Parse(ts[..4]);
            int month = ts.Length >= 6 ? int.Parse(ts[4..6]) : 1;
            int day = ts.Length >= 8 ? int.Parse(ts[6..8]) : 1;
            int hour = ts.Length >= 10 ? int.Parse(ts[8..10]) : 0;
            int minute = ts.Length >= 12 ? int.Parse(ts[10..12]) : 0;
            int second = ts.Length >= 14 ? int.Parse(ts[12..14]) : 0;

            result = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified)
                .AddMilliseconds(fractionalSeconds * 1000);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }
}
