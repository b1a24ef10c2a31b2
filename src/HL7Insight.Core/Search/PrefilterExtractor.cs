namespace HL7Insight.Core.Search;

/// <summary>
/// Pulls SQL-translatable hints out of a hand-authored query so the engine can push them into the
/// LIKE prefilter.
///
/// <para>Comparisons rooted under an <see cref="AndNode"/> are safe to cede to SQL; comparisons
/// under an OR or NOT branch are not, and we leave them out — the resulting prefilter is less
/// selective and costs a bit of speed, never correctness.</para>
/// </summary>
public static class PrefilterExtractor
{
    public static SqlPrefilter Extract(QueryNode root)
    {
        var filter = new SqlPrefilter();
        Walk(root, filter);
        return filter;
    }

    private static void Walk(QueryNode node, SqlPrefilter filter)
    {
        switch (node)
        {
            case AndNode and:
                foreach (var child in and.Children) Walk(child, filter);
                break;
            case ComparisonNode cmp:
                Promote(cmp, filter);
                break;
            default:
                // OR/NOT subtrees can't safely contribute — leave their hints behind so the
                // prefilter stays a superset of the matching set.
                break;
        }
    }

    private static void Promote(ComparisonNode cmp, SqlPrefilter f)
    {
        var path = cmp.Path;

        // MSH field-specific promotions. We deliberately keep the value-shape cheap: no rewriting
        // for case folding, regex hints, or component slicing. Each branch only fires when we can
        // emit a straightforward LIKE prefix or equality literal.
        bool isMsh = path.SegmentName == "MSH";

        // Date-range hints on MSH-7 — the tightest bound seen wins.
        if (isMsh && path.Field == 7 && cmp.Op is ComparisonOp.GreaterThan or ComparisonOp.GreaterOrEqual
            && QueryEvaluator.TryParseDateLiteral(cmp.Value, out var minUtc))
        {
            if (f.TimestampMin is null || minUtc > f.TimestampMin.Value)
            {
                f.TimestampMin = minUtc;
                f.TimestampMinInclusive = cmp.Op == ComparisonOp.GreaterOrEqual;
            }
            return;
        }

        if (isMsh && path.Field == 7 && cmp.Op is ComparisonOp.LessThan or ComparisonOp.LessOrEqual
            && QueryEvaluator.TryParseDateLiteral(cmp.Value, out var maxUtc))
        {
            if (f.TimestampMax is null || maxUtc < f.TimestampMax.Value)
            {
                f.TimestampMax = maxUtc;
                f.TimestampMaxInclusive = cmp.Op == ComparisonOp.LessOrEqual;
            }
            return;
        }

        if (cmp.Op != ComparisonOp.Equals) return;

        if (isMsh)
        {
            switch (path.Field, path.Component)
            {
                // MSH-9.1 / MSH-9.2 — message code / trigger event.
                case (9, 0):
                    // Values without a "^" are bare MessageCode hints and prefix-match; values
                    // with a "^" are full trigger combos and need an exact match.
                    if (cmp.Value.Contains('^'))
                        f.MessageTypeEquals = cmp.Value;
                    else
                        f.MessageTypePrefix = cmp.Value;
                    return;
                case (9, 1):
                    f.MessageTypePrefix = cmp.Value;
                    return;
                case (9, 2):
                    f.TriggerEventEquals = cmp.Value;
                    return;
                // MSH-10 / MSH-3 / MSH-4 / MSH-5 / MSH-6 — control id + apps + facilities.
                case (10, 0):
                case (10, 1):
                    f.ControlIdEquals = cmp.Value;
                    return;
                case (3, 0):
                case (3, 1):
                    f.SendingAppEquals = cmp.Value;
                    return;
                case (4, 0):
                case (4, 1):
                    f.SendingFacilityEquals = cmp.Value;
                    return;
                case (5, 0):
                case (5, 1):
                    f.ReceivingAppEquals = cmp.Value;
                    return;
                case (6, 0):
                case (6, 1):
                    f.ReceivingFacilityEquals = cmp.Value;
                    return;
            }
        }

        // Generic equal string literal — safe to widen into a literal LIKE substring check.
        if (cmp.Value.Length >= 3 && !cmp.Value.Contains('"'))
        {
            f.RequiredLiterals.Add(cmp.Value);
        }
    }
}
