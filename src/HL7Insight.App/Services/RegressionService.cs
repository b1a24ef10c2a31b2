/*
 * Runs one stored regression suite by parsing each case's expected expression as a query and
 * matching it against the case's parsed input message. Each pass or fail is saved through the
 * repository, and the results are returned in case order.
 */
using HL7Insight.Core.Parsing;
using HL7Insight.Core.Search;
using HL7Insight.Data.Repositories;

namespace HL7Insight.App.Services;

public sealed record RegressionCaseResult(long CaseId, string Name, bool Passed, string? Error);

/// <summary>
/// Executes a regression suite: runs each test case's input message through the
/// same query engine the workspace uses, compares against the expected
/// expression, and records the outcome.
/// </summary>
public sealed class RegressionService(RegressionRepository repository)
{
    private readonly QueryEvaluator _evaluator = new();

    public async Task<IReadOnlyList<RegressionCaseResult>> RunSuiteAsync(long suiteId, CancellationToken ct = default)
    {
        // All suites are loaded and then filtered by id, so an unknown id returns an empty list
        // instead of throwing.
        var suite = (await repository.GetSuitesAsync(ct)).FirstOrDefault(s => s.Id == suiteId);
        if (suite is null) return [];

        var results = new List<RegressionCaseResult>();
        foreach (var testCase in suite.Cases)
        {
            // Cancellation is checked between cases, so cases already saved keep their new
            // results.
            ct.ThrowIfCancellationRequested();
            string? error = null;
            bool passed;
            try
            {
                var expected = QueryParser.Parse(testCase.ExpectedExpression);
                passed = _evaluator.Matches(Hl7Parser.Parse(testCase.InputMessage), expected);
            }
            catch (QuerySyntaxException ex)
            {
                passed = false;
                error = "Invalid expectation expression: " + ex.Message;
            }

            await repository.UpdateCaseResultAsync(testCase.Id, passed, ct);
            results.Add(new RegressionCaseResult(testCase.Id, testCase.Name, passed, error));
        }
        return results;
    }
}
