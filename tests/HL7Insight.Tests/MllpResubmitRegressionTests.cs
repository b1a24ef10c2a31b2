/*
 * Issue 8's jobs through the services as MauiProgram registers them, every peer on loopback: the
 * MLLP listener answering the app's own sender, a folder and a filtered workspace resubmitted to a
 * listener, and a regression suite run.
 */
using HL7Insight.App.Services;
using HL7Insight.Core.Mllp;
using HL7Insight.Core.Resubmission;
using HL7Insight.Data.Entities;
using HL7Insight.Data.Repositories;

namespace HL7Insight.Tests;

public class MllpResubmitRegressionTests
{
    /// <summary>
    /// Builds a two-segment ADT by default; the control id becomes MSH-10, which is element 9 when
    /// the text is split on pipes, as the workspace test reads it back.
    /// </summary>
    static string Message(string controlId, string type = "ADT^A01") =>
        $"MSH|^~\\&|SND|FAC|RCV|FAC|20260101120000||{type}|{controlId}|P|2.5.1\rPID|1||123^^^MRN||Doe^Jane";

    /// <summary>
    /// One attempt, two-second timeouts and Skip for NACKs; with these settings the folder test
    /// expects all three messages to be sent even though one is rejected.
    /// </summary>
    static ResubmitConfig Target(int port) =>
        new() { Port = port, MaxAttempts = 1, ConnectTimeoutMs = 2000, ResponseTimeoutMs = 2000, NackHandling = NackHandling.Skip };

    [Fact]
    public async Task Listener_answers_the_sender_with_AA_then_a_custom_AE_and_logs_both_sides()
    {
        var mllp = TestApp.Get<MllpService>();
        // Port 0 lets the operating system pick a free port, which is then read back from
        // ListenerPort.
        mllp.StartListener(0);
        try
        {
            var options = new MllpClientOptions("127.0.0.1", mllp.ListenerPort!.Value, false, false, 2000, 2000);
            Assert.Equal("AA", (await mllp.SendOnceAsync(options, Message("C1"))).Ack.Code);

            // From here on the listener replies with this fixed text instead of a generated ACK;
            // the finally block switches it back because the service may be shared with later
            // tests through TestApp's single container.
            mllp.ListenerUseCustomResponse = true;
            // The segments here are separated by \n rather than \r, yet the assertion below still
            // expects the status and text to be read from MSA.
            mllp.ListenerCustomResponse = "MSH|^~\\&|SIM|SIM|APP|FAC|20260101120000||ACK|1|P|2.5.1\nMSA|AE|C2|Bad PID";
            var ae = await mllp.SendOnceAsync(options, Message("C2"));
            Assert.Equal((AckStatus.Error, "Bad PID"), (ae.Ack.Status, ae.Ack.Text));

            // The newest message comes first, so C2 is listed before C1.
            Assert.Equal(["C2", "C1"], mllp.ReceivedMessages.Select(m => m.ControlId));
            // The log holds both sides of the exchange: the listener's outbound reply with its raw
            // text, and the sender's inbound ACK summarised by its code.
            Assert.Contains(mllp.Log, e => e.Direction == MllpLogDirection.Outbound && e.RawMessage!.Contains("MSA|AE|C2"));
            Assert.Contains(mllp.Log, e => e.Direction == MllpLogDirection.Inbound && e.Summary.StartsWith("ACK AE"));
        }
        finally { mllp.StopListener(); mllp.ListenerUseCustomResponse = false; }
    }

    [Fact]
    public async Task Folder_of_three_to_a_listener_that_rejects_one_is_saved_with_the_failure()
    {
        var folder = TestApp.NewFolder();
        foreach (var id in new[] { "C1", "C2", "C3" }) File.WriteAllText(Path.Combine(folder, id + ".hl7"), Message(id));
        // Only the message whose control id is C2 is rejected with AR; the surrounding pipes make
        // the match cover a whole field.
        using var listener = new MllpServer(0, m => AckBuilder.Build(m, m.Contains("|C2|") ? "AR" : "AA"));
        listener.Start();

        var config = Target(listener.Port);
        config.FolderPath = folder;
        // File-name ordering makes the send order C1, C2, C3.
        config.Ordering = FolderOrdering.FileName;
        var outcome = await TestApp.Get<ResubmitService>().RunAsync(config, null, CancellationToken.None);

        Assert.Equal((3L, 2L, 1L), (outcome.Result.Sent, outcome.Result.Acked, outcome.Result.Nacked));
        var history = TestApp.Get<ResubmitHistoryRepository>();
        var run = await history.GetRunAsync(outcome.HistoryRunId!.Value);
        // The run stored in history carries the same three, two and one counts as the returned
        // result.
        Assert.Equal((3L, 2L, 1L), (run!.Sent, run.Acked, run.Nacked));
        // With these arguments the log page holds only the rejected C2 entry, and that entry keeps
        // the bytes that were sent.
        var failure = Assert.Single(await history.GetMessageLogPageAsync(outcome.HistoryRunId.Value, 0, 50, true));
        Assert.Equal(("C2", "AR", true), (failure.ControlId, failure.AckCode, failure.HasSentBytes));
    }

    [Fact]
    public async Task Workspace_source_with_a_filter_sends_only_the_matching_messages()
    {
        var folder = TestApp.NewFolder();
        // One file holds three messages joined by CRLF; W2 is an ORU and the other two are ADTs.
        File.WriteAllText(Path.Combine(folder, "mixed.hl7"),
            string.Join("\r\n", Message("W1"), Message("W2", "ORU^R01"), Message("W3")) + "\r\n");
        var workspace = await TestApp.Get<WorkspaceRepository>().CreateAsync("resubmit", WorkspaceKind.Import);
        await TestApp.Get<ImportService>().ImportFolderAsync(workspace.Id, folder, null, CancellationToken.None);
        var received = new List<string>();
        // The lock guards the list because the responder may run on a listener thread while the
        // test reads the list afterwards.
        using var listener = new MllpServer(0, m => { lock (received) received.Add(m); return AckBuilder.Build(m, "AA"); });
        listener.Start();

        var config = Target(listener.Port);
        config.SourceKind = ResubmitSourceKind.Workspace;
        config.WorkspaceId = workspace.Id;
        // The filter keeps W1 and W3 and drops the ORU, W2.
        config.FilterExpression = "MSH-9 = ADT";
        var outcome = await TestApp.Get<ResubmitService>().RunAsync(config, null, CancellationToken.None);

        Assert.Equal(2, outcome.Result.Acked);
        // Element 9 of the pipe split is MSH-10, the control id, so this checks both which
        // messages were sent and the order they arrived in.
        Assert.Equal(["W1", "W3"], received.Select(m => m.Split('|')[9]));
    }

    [Fact]
    public async Task Suite_run_reports_one_pass_and_one_fail()
    {
        var repository = TestApp.Get<RegressionRepository>();
        var suite = await repository.CreateSuiteAsync("suite");
        // R1 is an ADT, so the first case should pass and the second, which expects ORU, should
        // fail.
        await repository.AddCaseAsync(suite.Id, "is ADT", Message("R1"), "MSH-9 = ADT");
        await repository.AddCaseAsync(suite.Id, "is ORU", Message("R2"), "MSH-9 = ORU");

        var results = await TestApp.Get<RegressionService>().RunSuiteAsync(suite.Id);

        Assert.Equal([("is ADT", true), ("is ORU", false)], results.Select(r => (r.Name, r.Passed)));
        // The run's outcome is also written back to each stored case as LastResult, in the order
        // the cases were added.
        Assert.Equal([true, false], (await repository.GetSuitesAsync()).Single(s => s.Id == suite.Id).Cases.Select(c => c.LastResult));
    }
}
