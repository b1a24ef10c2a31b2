namespace HL7Insight.Core.Parsing;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Splits a text file or MLLP stream into individual messages, taking the
/// FIRST THREE CHARACTERS (MSH) as the message start, not the filename.
/// A new message begins at each MSH line.
/// </summary>
public static class MessageSplitter
{
    public static IEnumerable<string> Split(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) yield break;

        var lines = content
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim(MllpFramingChars))
            .ToList();

        List<string>? current = null;
        foreach (var line in lines)
        {
            if (line.Length == 0) continue;

            if (line.StartsWith("MSH", StringComparison.OrdinalIgnoreCase) &&
                line.Length > 3 && !char.IsLetterOrDigit(line[3]))
            {
                if (current is { Count: > 0 })
                    yield return string.Join('\r', current);

                current = [];
            }

            (current ??= []).Add(line);
        }

        if (current is { Count: > 0 })
            yield return string.Join('\r', current);
    }

    // TCP sources often frame single messages with MLLP control characters and, on some
    // gear, a trailing LF alone as a record terminator instead of CR. Staying generic:
    // no hospital- or product-specific handling, just transport framing.
    private static readonly char[] MllpFramingChars = ['\x0B', '\x1C'];
}
