/*
 * Runs the comparison, baseline, anomaly, diagnosis and statistics services resolved from TestApp
 * against workspaces that each test builds itself. Helpers generate synthetic ADT messages that
 * vary only in control id, date, sex and patient class. Those messages are written to one file in
 * a fresh folder and imported through ImportService, so stored messages and field statistics exist
 * before any analysis runs. Every workspace gets a unique name, so tests share nothing beyond the
 * TestApp container.
 */
using HL7Insight.App.Services;
using HL7Insight.Core.Anomaly;
using HL7Insight.Core.Comparison;
using HL7Insight.Data.Entities;
using HL7Insight.Data.Repositories;

namespace HL7Insight.Tests;

/// <summary>Issue 6: Analytics, Compare, Anomalies and Diagnosis through the app's services.</summary>
public class AnalysisPagesTests
{
    /// <summary>
    /// The MSH-7 day is 1 + i % 9, so days cycle through 1 to 9 January 2024; for example i = 10
    /// gives 20240102. MSH-10 is C{i}, PID-3 is i, PID-8 is sex and PV1-2 is the patient class.
    /// </summary>
    static string Msg(int i, string sex = "F", string cls = "I") =>
        $"MSH|^~\\&|APP|FAC|RCV|RFAC|2024010{1 + i % 9}120000||ADT^A01^ADT_A01|C{i}|P|2.5\r" +
        $"PID|1||{i}^^^H^MR||DOE^JANE||19800101|{sex}\rPV1|1|{cls}\r";

    /// <summary>
    /// A Guid is appended to the name so repeated or parallel runs never collide on workspace
    /// names.
    /// </summary>
    static async Task<long> Workspace(params string[] messages)
    {
        var ws = await TestApp.Get<WorkspaceRepository>().CreateAsync("ws" + Guid.NewGuid(), WorkspaceKind.Import);
        await Import(ws.Id, messages);
        return ws.Id;
    }

    static async Task Import(long workspaceId, string[] messages)
    {
        // Messages are joined with "\n" into a single file, while segments inside each message
        // stay separated by "\r".
        var folder = TestApp.NewFolder();
        await File.WriteAllTextAsync(Path.Combine(folder, "m.hl7"), string.Join("\n", messages));
        await TestApp.Get<ImportService>().ImportFolderAsync(workspaceId, folder, null, default);
    }

    static string[] Many(int n, Func<int, string> make) => Enumerable.Range(0, n).Select(make).ToArray();

    [Fact]
    public async Task Two_workspaces_compare_by_control_id_and_the_run_is_saved()
    {
        // Left holds C1, C2 and C3; right holds C2 with sex X, plus C1.
        var left = await Workspace(Msg(1), Msg(2), Msg(3));
        var right = await Workspace(Msg(2, sex: "X"), Msg(1)); // out of order: paired by control id, not position

        // Pairing by control id gives two pairs (C1, C2). C1 is identical and C3 has no partner,
        // so the result is (2, 1, 1, 0), and the only diff is PID-8 changing from F to X.
        var (result, run) = await TestApp.Get<CompareService>().CompareWorkspacesAsync(left, right, PairingMode.ByControlId);

        Assert.Equal((2L, 1L, 1, 0), (result.PairedCount, result.IdenticalCount, result.UnpairedLeftKeys.Count, result.UnpairedRightKeys.Count));
        var diff = Assert.Single(Assert.Single(result.Diffs).Differences);
        Assert.Equal(("PID-8", DifferenceKind.ValueChanged, DiffSeverity.Warning), (diff.Location, diff.Kind, diff.Severity));
        Assert.Contains(await TestApp.Get<ComparisonRepository>().GetRunsAsync(), r => r.Id == run.Id && r.UnpairedLeftCount == 1);
    }

    [Fact]
    public async Task A_baseline_is_captured_over_a_window_and_deleted()
    {
        // i = 0..8 lands on days 1 to 9. The window 2 January to 4 January 23:59:59 keeps i = 1, 2
        // and 3, so the MSH-9 snapshot counts 3.
        var ws = await Workspace(Many(9, i => Msg(i)));
        var baselines = TestApp.Get<BaselineRepository>();

        var baseline = await TestApp.Get<AnomalyService>().CreateBaselineAsync(ws, "good", new DateTime(2024, 1, 2), new DateTime(2024, 1, 4, 23, 59, 59));
        Assert.Equal(3, (await baselines.GetSnapshotsAsync(baseline.Id)).Single(s => s.MessageType == "" && s.FieldPath == "MSH-9").TotalCount);

        await baselines.DeleteAsync(baseline.Id);
        Assert.DoesNotContain(await baselines.GetAllAsync(ws), b => b.Id == baseline.Id);
    }

    [Fact]
    public async Task Detection_flags_a_jumped_share_and_nothing_on_an_unchanged_workspace()
    {
        var anomalies = TestApp.Get<AnomalyService>();
        // 100 messages, all with class I, and the baseline is taken with no window bounds.
        var good = await Workspace(Many(100, i => Msg(i)));
        var baseline = await anomalies.CreateBaselineAsync(good, "good", null, null);

        // i < 50 gives class O, so O goes from 0% in the baseline to 0.5 of the current workspace.
        var shifted = await Workspace(Many(100, i => Msg(i, cls: i < 50 ? "O" : "I")));
        var finding = (await anomalies.DetectAsync(baseline.Id, shifted, null, null))
            .Single(f => f.MessageType == "ADT^A01" && f.FieldPath == "PV1-2" && f.Value == "O");
        Assert.Equal((AnomalySeverity.Critical, 0.0, 0.5), (finding.Severity, finding.BaselinePct, finding.CurrentPct));

        // A workspace built the same way as the baseline source must produce no findings at all.
        Assert.Empty(await anomalies.DetectAsync(baseline.Id, await Workspace(Many(100, i => Msg(i))), null, null));
    }

    [Fact]
    public async Task Diagnosis_flags_a_field_off_the_dominant_value()
    {
        var ws = await Workspace(Many(120, i => Msg(i)));

        var outcome = await TestApp.Get<DiagnosisService>().AnalyzeAsync(ws, Msg(999, cls: "E"));

        var finding = Assert.Single(outcome.Findings, f => f.FieldPath == "PV1-2");
        Assert.Equal(("E", "I"), (finding.ActualValue, finding.DominantValue));
        Assert.NotNull(outcome.Explanation);
    }

    [Fact]
    public async Task Statistics_are_recomputed_over_the_whole_workspace_after_an_import()
    {
        var ws = await Workspace(Msg(1), Msg(2));
        await Import(ws, [Msg(3, sex: "M")]);
        // Stored statistics are cleared first, so the assertions can only pass if
        // RecomputeStatsAsync rebuilds them from every stored message. That includes the two
        // first-import F messages and the later M message: a total of 3, with F (2) ahead of M
        // (1).
        await TestApp.Get<StatsRepository>().ReplaceForWorkspaceAsync(ws, []);

        await TestApp.Get<ImportService>().RecomputeStatsAsync(ws);

        var sex = (await TestApp.Get<StatsRepository>().GetForTypeAsync(ws, ""))["PID-8"];
        Assert.Equal(3, sex.TotalCount);
        Assert.Equal(["F", "M"], sex.TopValues.Select(v => v.Value));
    }
}
