using System.Globalization;
using HL7Insight.Core.Dictionary;
using HL7Insight.Core.Parsing;

namespace HL7Insight.Core.Search;

/// <summary>Evaluates a <see cref="QueryNode"/> tree against a parsed message.</summary>
/// <remarks>
/// <para>
/// Every comparison uses HL7 <b>existence semantics</b>, familiar from querying a
/// message set: a path that matches more than once - such as PID-3 across repetitions -
/// is true when <i>any</i> occurrence satisfies the comparison. So
/// <c>PID-3 ~ "123456"</c> matches a message whose third repetition contains it,
/// even when an earlier repetition differs.
/// </para>
/// <para>
/// An ordering operator (<c>&gt; &lt; &gt;= &lt;=</c>) applied to a field typed as an HL7
/// date/time (<c>TS</c>, <c>DT</c>, <c>DTM</c>), or to a value that looks like a date,
/// compares instants rather than text, so <c>MSH-7 &gt; 2026-05-27</c> does what a person
/// expects instead of comparing strings character by character. When either side cannot
/// be read as a date, an ordering comparison does not match. Otherwise two numbers compare
/// numerically and everything else compares as a case-insensitive ordinal string.
/// </para>
/// </remarks>
public sealed class QueryEvaluator
{
    private readonly Hl7Dictionary _dict;

    public QueryEvaluator(Hl7Dictionary? dictionary = null)
    {
        _dict = dictionary ?? Hl7Dictionary.Instance;
    }

    public bool Matches(ParsedMessage message, QueryNode node) => node switch
    {
        AndNode a => a.Children.All(c => Matches(message, c)),
        OrNode o => o.Children.Any(c => Matches(message, c)),
        NotNode n => !Matches(message, n.Child),
        ComparisonNode c => MatchesComparison(message, c),
        _ => throw new ArgumentOutOfRangeException(nameof(node))
    };

    private bool MatchesComparison(ParsedMessage message, ComparisonNode cmp)
    {
        var matched = false;
        foreach (var value in message.GetValues(cmp.Path))
        {
            matched = true;
            if (Satisfies(value, cmp, message.Encoding))
                return true;
        }

        // A path that resolves to nothing matches only an equality test against an
        // empty value.
        return !matched && cmp.Op == ComparisonOp.Equals && cmp.Value.Length == 0;
    }

    private bool Satisfies(string value, ComparisonNode cmp, Hl7Encoding encoding)
    {
        // CONTAINS does not compare ordering, so the date and components rules do not
        // apply - it stays a plain case-insensitive substring test.
        if (cmp.Op == ComparisonOp.Contains)
            return value.Contains(cmp.Value, StringComparison.OrdinalIgnoreCase);
        if (cmp.Op == ComparisonOp.NotContains)
            return !value.Contains(cmp.Value, StringComparison.OrdinalIgnoreCase);

        // An equality test on a whole field may name just its leading components.
        if ((cmp.Op == ComparisonOp.Equals
            || cmp.Op == ComparisonOp.NotEquals) && LeadingComponentsMatch(value, cmp, encoding))
            return cmp.Op == ComparisonOp.Equals;

        var comparison = Compare(value, cmp);

        return cmp.Op switch
        {
            ComparisonOp.Equals => comparison == 0,
            ComparisonOp.NotEquals => comparison != 0,
            ComparisonOp.GreaterThan => comparison > 0,
            ComparisonOp.LessThan => comparison < 0 && comparison > int.MinValue,
            ComparisonOp.GreaterOrEqual => comparison >= 0,
            ComparisonOp.LessOrEqual => comparison <= 0 && comparison > int.MinValue,
            _ => false
        };
    }

    /// <summary>
    /// True when a clause on a whole field - one whose path names no component - gives
    /// only the <i>leading</i> components of a multi-component value, and those components
    /// equal the value's, ignoring case. So <c>MSH-9 = ORU</c> matches <c>ORU^R01</c>.
    /// When the clause names at least as many components as the value holds, or the value
    /// has a single component, this is false and the whole value is compared instead.
    /// </summary>
    private static bool LeadingComponentsMatch(string value, ComparisonNode cmp, Hl7Encoding encoding)
    {
        if (cmp.Path.Component > 0 || cmp.Value.Length == 0) return false;
        if (!value.Contains(encoding.ComponentSeparator)) return false;

        var needed = Hl7Value.SplitComponents(cmp.Value, encoding);
        var actual = Hl7Value.SplitComponents(value, encoding);
        if (needed.Length >= actual.Length) return false;

        for (var i = 0; i < needed.Length; i++)
        {
            if (!string.Equals(actual[i], needed[i], StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Three-way comparison of a field <paramref name="value"/> against the clause,
    /// choosing an instant comparison when the field is a date and the string otherwise.
    /// </summary>
    private int Compare(string value, ComparisonNode cmp)
    {
        var field = _dict.GetField(cmp.Path.SegmentName, cmp.Path.Field);
        if (field?.DataType is "TS" or "DTM" or "DT" || LooksLikeDateLiteral(cmp.Value))
        {
            // Compare as instants when both sides read as dates.
            if (Hl7Timestamp.TryParse(value, out var fieldDate)
                && TryParseDateLiteral(cmp.Value, out var queryDate))
                return fieldDate.CompareTo(queryDate);

            // A date comparison that could not read one side has no meaningful answer;
            // the sentinel makes every ordering operator fail.
            if (cmp.Op is ComparisonOp.LessThan or ComparisonOp.LessOrEqual
                    or ComparisonOp.GreaterThan or ComparisonOp.GreaterOrEqual)
                return int.MinValue;
        }

        // Numbers compare numerically so 10 > 9 holds.
        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var left)
            && decimal.TryParse(cmp.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var right))
            return left.CompareTo(right);

        return string.Compare(value, cmp.Value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when the literal reads as an HL7 date, so date comparison can be attempted.</summary>
    private static bool LooksLikeDateLiteral(string literal) =>
        literal.Length >= 8
        && ((literal.Contains('-') && literal.Count(char.IsDigit) >= 8) || literal.All(char.IsDigit));

    /// <summary>
    /// Reads a query literal as a date or timestamp. Literals take several shapes - an
    /// ISO date (<c>2026-05-27</c>), an HL7 date (<c>20260527</c>) or a full timestamp
    /// (<c>20260527143000</c>) - and the parser accepts all of them rather than making the
    /// reader remember which is which.
    /// </summary>
    internal static bool TryParseDateLiteral(string literal, out DateTime result)
    {
        if (DateTime.TryParse(literal, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            return true;
        return Hl7Timestamp.TryParse(literal, out result);
    }
}
