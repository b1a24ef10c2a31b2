using System.Text;

namespace HL7Insight.Core.Parsing;

/// <summary>
/// Helpers for working with encoded HL7 field values. These work on the *raw*
/// (still encoded) strings; splitting is done first, then escapes are resolved
/// per-component when human readable text is required.
/// </summary>
public static class Hl7Value
{
    public static string[] SplitRepetitions(string fieldRaw, Hl7Encoding e)
        => fieldRaw.Length == 0 ? [string.Empty] : fieldRaw.Split(e.RepetitionSeparator);

    public static string[] SplitComponents(string repetitionRaw, Hl7Encoding e)
        => repetitionRaw.Length == 0 ? [string.Empty] : repetitionRaw.Split(e.ComponentSeparator);

    public static string[] SplitSubcomponents(string componentRaw, Hl7Encoding e)
        => componentRaw.Length == 0 ? [string.Empty] : componentRaw.Split(e.SubcomponentSeparator);

    /// <summary>Raw value of a component (1-based); 0 returns the whole field.</summary>
    public static string Extract(string repetitionRaw, Hl7Encoding e, int component, int subcomponent = 0)
    {
        if (component <= 0) return repetitionRaw;

        string[] parts = SplitComponents(repetitionRaw, e);
        string part = component <= parts.Length ? parts[component - 1] : string.Empty;
        if (subcomponent <= 0) return part;

        string[] subs = SplitSubcomponents(part, e);
        return subcomponent <= subs.Length ? subs[subcomponent - 1] : string.Empty;
    }

    /// <summary>Replaces a component value, growing the component list as needed.</summary>
    public static string WithComponent(string repetitionRaw, Hl7Encoding e, int component, int subcomponent, string value)
    {
        if (component <= 0) return value;

        List<string> parts = SplitComponents(repetitionRaw, e).ToList();
        while (parts.Count < component) parts.Add(string.Empty);

        if (subcomponent <= 0)
        {
            parts[component - 1] = value;
        }
        else
        {
            List<string> subs = SplitSubcomponents(parts[component - 1], e).ToList();
            while (subs.Count < subcomponent) subs.Add(string.Empty);
            subs[subcomponent - 1] = value;
            parts[component - 1] = string.Join(e.SubcomponentSeparator, subs);
        }

        return string.Join(e.ComponentSeparator, parts);
    }

    /// <summary>
    /// Resolve HL7 escape sequences for display: \F\ \S\ \R\ \T\ \E\ and the
    /// hex / highlight forms \Xnn\ and H/N don't need resolving but are kept legible.
    /// </summary>
    public static string DecodeEscapes(string value, Hl7Encoding e)
    {
        if (!value.Contains(e.EscapeCharacter)) return value;

        var sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c != e.EscapeCharacter) { sb.Append(c); continue; }

            int close = value.IndexOf(e.EscapeCharacter, i + 1);
            if (close < 0) { sb.Append(c); continue; }

            string token = value[(i + 1)..close];
            sb.Append(token switch
            {
                "F"   => e.FieldSeparator.ToString(),
                "S"   => e.ComponentSeparator.ToString(),
                "R"   => e.RepetitionSeparator.ToString(),
                "T"   => e.SubcomponentSeparator.ToString(),
                "E"   => e.EscapeCharacter.ToString(),
                ".br" => "\n",
                _     => $"{e.EscapeCharacter}{token}{e.EscapeCharacter}"
            });
            i = close;
        }
        return sb.ToString();
    }
}
