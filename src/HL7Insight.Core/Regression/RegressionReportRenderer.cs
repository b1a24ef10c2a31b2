using System.Globalization;
using System.Text;

namespace HL7Insight.Core.Regression;

/// <summary>
/// Renders a suite run as a Markdown report.
/// </summary>
/// <remarks>
/// The report leads with the <b>verdicts</b>, then the per-case breakdown, then the messages. The
/// message table is the long part and answers "which message failed which case?" for each message;
/// the per-case totals answer the same at a glance for each case.
/// </remarks>
public static class RegressionReportRenderer
{
    /// <summary>
    /// The most detail rows that are written before the report is cut off, so that a case matching
    /// every message of a large import does not produce an enormous Markdown file.
    /// </summary>
    public const int MaxDetailRows = 2000;

    /// <summary>Renders the report for a finished run.</summary>
    /// <param name="outcome">From <see cref="WorkspaceRunOutcome"/>.</param>
    /// <param name="suiteName">The suite's name - the report's heading.</param>
    /// <param name="workspaceName">A label for the run, e.g. "Export (all messages)".</param>
    /// <param name="runAtLocal">When the run was taken, in local time.</param>
    /// <param name="failuresOnly">
    /// Writes only the messages that failed at least one case, instead of every message. The summary
    /// and the per-case totals, which both already count over the whole run, are written exactly
    /// as they are either way.
    /// </param>
    public static string Render(
        WorkspaceRunOutcome outcome,
        string suiteName,
        string workspaceName,
        DateTime runAtLocal,
        bool failuresOnly = false)
    {
        var sb = new StringBuilder();
        var total = outcome.Messages.Count;

        sb.Append("# Regression report — ").AppendLine(suiteName);
        sb.AppendLine();
        sb.Append("**Workspace:** ").Append(workspaceName)
          .Append("  |  **Run:** ").Append(runAtLocal.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
          .Append("  |  **Duration:** ").Append(outcome.Duration.TotalSeconds.ToString("N1", CultureInfo.InvariantCulture)).AppendLine("s");
        sb.AppendLine();

        // Verdicts first - a few lines, no scrolling.
        sb.AppendLine("## Summary");
        sb.AppendLine();
        sb.Append("- **").Append(Count(outcome.PassingMessages)).Append(" of ").Append(Count(total))
          .Append(" messages** passed every case that applied to them.").AppendLine();
        sb.Append("- **").Append(Count(outcome.FailingMessages)).AppendLine("** failed at least one case.");
        if (outcome.NotApplicableMessages > 0)
        {
            // Saying a message "passed" the suite when no case ran on it would be wrong; equally
            // saying it failed would send someone to fix a message that was never judged.
            sb.Append("- **").Append(Count(outcome.NotApplicableMessages))
              .AppendLine("** were not judged by any case, because every precondition excluded them.");
        }
        var broken = outcome.Cases.Count(c => c.SyntaxError != null || c.PreconditionSyntaxError != null);
        if (broken > 0)
        {
            sb.Append("- **").Append(broken)
              .AppendLine(broken == 1
                  ? "** case has an invalid expression and counted as failed."
                  : "** cases have invalid expressions and counted as failed.");
        }
        // The Precondition column shows which cases are conditional. Without it a case whose
        // precondition excluded most messages would be hard to tell apart from one that failed them.
        var anyPrecondition = outcome.Cases.Any(c => c.HasPrecondition);
        sb.AppendLine();
        sb.AppendLine("## Cases");
        sb.AppendLine();
        sb.AppendLine(anyPrecondition
            ? "| Case | Passed | Failed | Not applicable | Pre-condition | Expectation |"
            : "| Case | Passed | Failed | Expectation |");
        sb.AppendLine(anyPrecondition
            ? "|---|---|---|---|---|---|"
            : "|---|---|---|---|");
        var totals = outcome.TotalsByCase();
        for (int i = 0; i < outcome.Cases.Count; i++)
        {
            var expectation = outcome.Cases[i];
            var t = totals[i];
            sb.Append("| ").Append(Escape(expectation.Name))
              .Append(" | ").Append(Count(t.Passed)).Append(" / ").Append(Count(t.Applicable))
              .Append(" | ").Append(Count(t.Failed));
            if (anyPrecondition)
            {
                sb.Append(" | ").Append(Count(t.NotApplicable)).Append(" | ")
                  .Append(Expression(expectation.Precondition, expectation.PreconditionSyntaxError));
            }
            sb.Append(" | ").Append(Expression(expectation.Expression, expectation.SyntaxError)).AppendLine(" |");
        }

        var detail = failuresOnly
            ? outcome.Messages.Where(m => m.Verdict == MessageVerdict.Failed).ToList()
            : outcome.Messages.ToList();
        sb.AppendLine();
        sb.AppendLine(failuresOnly ? "## Failing messages" : "## Messages");
        sb.AppendLine();
        if (detail.Count == 0)
        {
            sb.AppendLine(failuresOnly ? "_No failing messages._" : "_This workspace has no messages._");
            return sb.ToString();
        }
        if (failuresOnly)
        {
            sb.AppendLine("_Messages that passed every case that applied to them are omitted._");
            sb.AppendLine();
        }

        sb.AppendLine("| # | Control Id | Type | Result | Cases passed | Failed cases |");
        sb.AppendLine("|---|---|---|---|---|---|");
        foreach (var message in detail.Take(MaxDetailRows))
        {
            // The failed cases by NAME, in suite order - the same order Cases are printed above.
            var failed = string.Join(", ", outcome.Cases
                .Where((_, i) => i < message.Results.Length && message.Results[i] == CaseOutcome.Failed)
                .Select(c => Escape(c.Name)));
            var verdict = message.Verdict switch
            {
                MessageVerdict.Passed => "PASS",
                MessageVerdict.Failed => "**FAIL**",
                _ => "n/a",
            };
            sb.Append("| ").Append(message.Sequence.ToString(CultureInfo.InvariantCulture))
              .Append(" | ").Append(Escape(message.ControlId))
              .Append(" | ").Append(Escape(message.MessageType))
              .Append(" | ").Append(verdict)
              .Append(" | ").Append(message.PassedCount).Append('/').Append(message.ApplicableCount)
              .Append(" | ").Append(failed.Length == 0 ? "—" : failed)
              .AppendLine(" |");
        }

        if (detail.Count > MaxDetailRows)
        {
            sb.AppendLine();
            sb.Append("_Showing the first ").Append(Count(MaxDetailRows))
              .Append(" of ").Append(Count(detail.Count))
              .AppendLine(" rows. The summary and per-case totals above cover the whole run._");
        }

        return sb.ToString();
    }

    private static string Count(int value) => value.ToString("N0", CultureInfo.InvariantCulture);

    private static string Expression(string expression, string? syntaxError)
    {
        if (string.IsNullOrWhiteSpace(expression)) return "—";
        var text = "`" + Escape(expression) + "`";
        if (syntaxError != null)
        {
            // The expression did not parse, so the case counted as failed.
            return text + " — **invalid:** " + Escape(syntaxError);
        }
        return text;
    }

    private static string Escape(string text) => text.Replace("|", "\\|");
}
