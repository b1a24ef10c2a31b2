/*
 * The help topic of each page, opened from the page header's help button: what the page does and
 * how to use it, kept short and true to the page.
 */
using MudBlazor;

namespace HL7Insight.App.Help;

/// <summary>
/// Holds one read-only HelpTopic per page. Each one is built once, when the class is first used,
/// from positional arguments in HelpTopic's order: title, MudBlazor icon, summary, sections, then
/// the see-also links. A section is either a title with its text, or a title with null text
/// followed by a list. That list mixes HelpBullet items (a bold lead and its text) with plain
/// strings, so its element type must accept both.
/// </summary>
public static class HelpTopics
{
    /// <summary>
    /// The see-also links are shared, one instance each, across the topics. The second argument is
    /// the page's route, so if a page's route changes, its link here must change with it. Compare,
    /// De-identify, Documentation and Resubmit have no shared link; Analytics builds its
    /// Documentation link inline.
    /// </summary>
    private static readonly HelpLink WorkspacesLink = new("Workspaces", "/workspaces");
    private static readonly HelpLink ViewerLink = new("Viewer", "/viewer");
    private static readonly HelpLink SearchLink = new("Search", "/search");
    private static readonly HelpLink AnalyticsLink = new("Analytics", "/analytics");
    private static readonly HelpLink DiagnosisLink = new("Diagnosis", "/diagnosis");
    private static readonly HelpLink AnomaliesLink = new("Anomalies", "/anomalies");
    private static readonly HelpLink RegressionLink = new("Regression", "/regression");
    /// <summary>
    /// The MLLP link is used by Resubmit's topic, which sends over MLLP, and is the only other link
    /// Resubmit lists besides Workspaces.
    /// </summary>
    private static readonly HelpLink MllpLink = new("MLLP", "/mllp");

    /// <summary>
    /// The "active workspace" described here is AppState.CurrentWorkspace; selecting a workspace
    /// sets it and raises Changed so the shell re-renders.
    /// </summary>
    public static HelpTopic Workspaces { get; } = new(
        "Workspaces", Icons.Material.Filled.Folder,
        "A workspace holds a set of imported messages; every other page works on the active one.",
        [
            new("Create and select",
                "Type a name and press Create: the new workspace becomes the active one. Click a row (or Select) to make another workspace active."),
            new("Import", null,
            [
                new HelpBullet("Import folder", "every message file in a folder (.hl7, .txt, .dat, .msg)."),
                new HelpBullet("Import files", "the HL7 files you pick."),
                new HelpBullet("Import from database", "the rows a query returns from an external database, one message per row."),
                "Imports run in the job bar, can be cancelled there, and end with a summary that counts parse warnings.",
            ]),
            new("Messages",
                "The active workspace's messages are listed page by page with their type, control id, sender, receiver and timestamp. Click one to open it in the Viewer."),
            new("Delete", "Delete removes a workspace and its messages."),
        ],
        [ViewerLink, SearchLink, AnalyticsLink]);

    /// <summary>
    /// The return behaviour rests on AppState: the calling page puts the text in
    /// PendingViewerMessage and its own route in ViewerReturnRoute, and the Viewer clears the
    /// pending text once it has opened it.
    /// </summary>
    public static HelpTopic Viewer { get; } = new(
        "Viewer", Icons.Material.Filled.Visibility,
        "Opens, checks and edits HL7 v2 messages field by field.",
        [
            new("Open a message",
                "Drag a file onto the page, use Open file…, or paste text and press Load pasted text. A file with several messages lets you step between them; messages opened from Workspaces or Search return there when closed."),
            new("Read and edit", null,
            [
                "Each segment is a panel listing its fields with their HL7 names; Expand all and Collapse all open or close them.",
                "Edit a field's value in place. Undo and Redo step through the edits.",
                new HelpBullet("Validation", "the message is checked again after every change and the issues are listed."),
                new HelpBullet("Original vs Modified", "shows what the edits changed."),
                new HelpBullet("Copy message", "copies the current text to the clipboard."),
            ]),
        ],
        [WorkspacesLink, DiagnosisLink]);

    /// <summary>
    /// The field examples use dashes or dots between segment, field and component. The statistics
    /// paths that StreamingStatsAggregator builds use the dotted form SEG-F.C. Keeping the last
    /// search relies on AppState's LastSearchWorkspaceId, LastSearchExpression and
    /// LastSearchOutcome, which live for the app's lifetime.
    /// </summary>
    public static HelpTopic Search { get; } = new(
        "Search", Icons.Material.Filled.Search,
        "Finds the messages of the active workspace that match an expression or contain a text.",
        [
            new("Expressions", "A comparison is FIELD op VALUE, combined with AND, OR, NOT and parentheses.",
            [
                new HelpBullet("Fields", "MSH-9, PID-5, OBX-3-1 or OBX-3.1 (segment-field-component)."),
                new HelpBullet("Operators", "= != > < >= <=, ~ contains, !~ does not contain."),
                "A field without a component matches the whole field; dates such as 2026-08-01 compare with timestamps.",
                "Example: MSH-9 = ORU^R01 AND OBX-2 != NM",
            ]),
            new("Plain text",
                "Text without an operator (a bare MRN, say) searches every message for it; expand a hit to see each match highlighted."),
            new("More", null,
            [
                new HelpBullet("Saved searches", "store an expression under a name and load it again later."),
                new HelpBullet("Ask in plain English", "turns a question into an expression through the AI provider."),
                "Open a hit in the Viewer; the last search is kept while you are away from the page.",
            ]),
        ],
        [WorkspacesLink, ViewerLink, RegressionLink]);

    /// <summary>
    /// CompareService keys each message by the MSH-10 that KeyFieldExtractor reads, or an empty
    /// string when there is none. Each side is loaded in stored order, which is the order that By
    /// position pairing follows. The chosen PairingMode is saved with the run through
    /// ComparisonRepository.
    /// </summary>
    public static HelpTopic Compare { get; } = new(
        "Compare", Icons.Material.Filled.CompareArrows,
        "Compares the messages of two workspaces, for example the output of an old and a new interface engine.",
        [
            new("Pairing", null,
            [
                new HelpBullet("By control id (MSH-10)", "messages with the same control id are compared."),
                new HelpBullet("By position", "the first message of each side is compared with the other's first, and so on."),
                "Messages without a partner are counted as unpaired.",
            ]),
            new("Results",
                "Counts of paired, identical, changed and unpaired messages, the differences by kind with their severity (critical, warning, info), and a table of the differences that a kind filter narrows. Each run is saved."),
            new("Explain significance", "Asks the AI provider which kinds of difference matter before go-live."),
        ],
        [WorkspacesLink]);

    /// <summary>
    /// "Only the most frequent are kept" summarises StreamingStatsAggregator. Once a field holds
    /// maxDistinctValues distinct values, any new value still adds to Total but is not counted, and
    /// the field is marked Overflowed. Each snapshot then keeps the topValueCount most frequent
    /// values, with ties ordered by value.
    /// </summary>
    public static HelpTopic Analytics { get; } = new(
        "Analytics", Icons.Material.Filled.BarChart,
        "Shows what the active workspace's traffic looks like, field by field.",
        [
            new("Statistics",
                "The message type distribution and, for each field, how often it is filled, how many distinct values it has and its most frequent values. Choose a message type and a segment to narrow the table."),
            new("Recompute statistics",
                "Builds the statistics again from all messages in the workspace. When a field has too many distinct values, only the most frequent are kept."),
        ],
        [DiagnosisLink, AnomaliesLink, new("Documentation", "/documentation")]);

    /// <summary>
    /// The numbers here repeat AnomalyService's constants and must change with them: 30 is
    /// MinSample, and 3, 4 and 6 are InfoZ, WarningZ and CriticalZ. "Filled occurrences" means
    /// TotalCount minus NullCount. For example, with n1 = 100 and x1 = 50 (p1 = 0.5) against n2 =
    /// 100 and x2 = 80 (p2 = 0.8), pooled is 0.65 and se is about 0.0675. That gives z of about
    /// 4.4, a Warning.
    /// </summary>
    public static HelpTopic Anomalies { get; } = new(
        "Anomalies", Icons.Material.Filled.NotificationsActive,
        "Finds field values whose share of the traffic has shifted against a known-good baseline.",
        [
            new("Baselines",
                "A baseline is a named capture of the field statistics of a workspace, over an optional time window (by MSH-7). It can come from any workspace, so a production capture can be the yardstick for a test feed."),
            new("Detect",
                "Choose a baseline, the workspace to measure and an optional window. For each message type, field and value (and for the mix of message types), the share in the window is compared with the baseline's.",
            [
                new HelpBullet("z", "a two-proportion z-score: how far the share moved, given both sample sizes."),
                new HelpBullet("Severity", "Info from |z| 3, Warning from 4, Critical from 6; smaller moves are not reported."),
                "Fields with fewer than 30 filled occurrences on either side are skipped. The findings are saved with the baseline.",
            ]),
        ],
        [AnalyticsLink, WorkspacesLink]);

    /// <summary>
    /// The same-value-same-pseudonym rule is scoped to one run. Messages scrubbed in separate runs
    /// are not said to share pseudonyms.
    /// </summary>
    public static HelpTopic Deidentify { get; } = new(
        "De-identify", Icons.Material.Filled.Security,
        "Scrubs protected health information from HL7 messages before they are shared.",
        [
            new("Source", "Pasted text, picked files, or every message of the active workspace."),
            new("What is scrubbed", null,
            [
                "Names, identifiers, addresses and contact details are replaced with pseudonyms; dates of birth keep the year only.",
                "Untick a category to leave it as it is.",
                new HelpBullet("Additional HL7 positions", "site-specific places such as PID-19 (the whole field) or PID-18-2 (one component)."),
                "Within one run the same value always gets the same pseudonym, so the messages of one patient stay linked.",
            ]),
            new("Result",
                "A preview of original and scrubbed messages, the mapping table, Copy all scrubbed, and Export to folder with the file type you choose."),
        ],
        [WorkspacesLink, ViewerLink]);

    /// <summary>
    /// No thresholds are given for "highly consistent", "rare" or "enough samples". The text only
    /// states that a small workspace yields no judgement.
    /// </summary>
    public static HelpTopic Diagnosis { get; } = new(
        "Diagnosis", Icons.Material.Filled.Troubleshoot,
        "Checks one message against the statistics of the active workspace and reports the fields that stand out.",
        [
            new("How it judges",
                "A field is flagged when the workspace is highly consistent about it, this message carries a value that is rare there, and enough samples back the judgement. A small workspace cannot judge anything."),
            new("Use",
                "Paste a message and press Analyze. The findings list each field's value against the usual one, with an explanation from the AI provider."),
        ],
        [AnalyticsLink, ViewerLink]);

    /// <summary>
    /// The detail levels named here (fields, components, subcomponents) match the three path depths
    /// the statistics record: SEG-F, SEG-F.C and SEG-F.C.S.
    /// </summary>
    public static HelpTopic Documentation { get; } = new(
        "Documentation", Icons.Material.Filled.MenuBook,
        "Writes interface documentation for the active workspace from its real traffic.",
        [
            new("Generate",
                "Produces an overview, an executive summary, the discovered specification, known variations and potential problems. Choose the detail level (fields, components, subcomponents) and whether to add the full segment reference."),
            new("Export", null,
            [
                new HelpBullet("Copy Markdown", "copies the document to the clipboard."),
                new HelpBullet("Save as", "a Markdown, Word or PDF file."),
            ]),
        ],
        [AnalyticsLink]);

    /// <summary>
    /// Because the input message is stored with its case, a run checks the expectation against that
    /// stored text rather than any workspace's current messages, so editing a case changes what the
    /// next run sees.
    /// </summary>
    public static HelpTopic Regression { get; } = new(
        "Regression", Icons.Material.Filled.Rule,
        "Keeps test cases for HL7 messages and checks them in one run.",
        [
            new("Suites and cases",
                "Create a suite, then add cases: a name, an input message and an expectation expression in Search syntax, such as OBX-2 = NM AND OBX-6 = mg/dL. The message is stored with the case."),
            new("Run suite",
                "Each case passes when its expectation matches its stored message; results show PASS or FAIL. Cases can be edited afterwards; run the suite again for a fresh result."),
        ],
        [SearchLink]);

    /// <summary>
    /// View sent shows the bytes through SentMessageDialog, which decodes them with WireDecoding
    /// using the recorded encoding, or Auto when none was recorded. Its line breaks come from
    /// Hl7Serializer.ToDisplayText. The history limit comes from
    /// AppSettings.ResubmitHistoryRetainedRuns, which defaults to 50.
    /// </summary>
    public static HelpTopic Resubmit { get; } = new(
        "Resubmit", Icons.Material.Filled.Replay,
        "Sends stored messages again to an MLLP endpoint and keeps a history of each run.",
        [
            new("Runs",
                "Messages come from a folder, a workspace (optionally filtered by an expression) or a database query, and are sent in order with retries; a NACK stops, skips or retries as chosen."),
            new("Message log", null,
            [
                "One row per message in send order, with its origin, type, control id, attempts, the encoding it was sent as and the result.",
                new HelpBullet("Failures only", "hides the messages that were delivered."),
                new HelpBullet("View sent", "the exact bytes and encoding that went out."),
                new HelpBullet("View source", "the message as it is stored in its workspace."),
            ]),
        ],
        [MllpLink, WorkspacesLink]);

    public static HelpTopic Mllp { get; } = new(
        "MLLP", Icons.Material.Filled.Router,
        "Receives and sends HL7 messages over MLLP, the framing HL7 v2 uses on TCP.",
        [
            new("Listener",
                "Start it on a port. Each inbound message is answered with an ACK of the chosen code (AA, AE, AR, CA, CE, CR) or with a hard-coded response, and is listed under Received messages, newest first."),
            new("Sender",
                "Set host, port, TLS and the timeouts, paste a message and press Send; the ACK code and the round trip are shown. The connection log records what went in and out."),
        ],
        [ViewerLink]);
}
