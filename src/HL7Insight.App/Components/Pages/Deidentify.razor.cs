/*
 * Scrubs PHI from HL7 messages that come from pasted text, picked files or the current workspace,
 * then lets the user copy the output, write one file per message, or save a CSV table of originals
 * and pseudonyms. The form's inputs are restored from AppState on init and written back on
 * Dispose, so they survive page switches. A run captures the enabled categories and parsed extra
 * fields, drives one DeidentificationEngine over every message inside a JobRunner job, and stores
 * a DeidentifyResult. The copy and export methods return early until a run has stored that result.
 */
using HL7Insight.App.Services;
using CommunityToolkit.Maui.Storage;
using HL7Insight.Core.Deidentification;
using HL7Insight.Core.Parsing;
using HL7Insight.Core.Search;
using HL7Insight.Data.Repositories;
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using MudBlazor;

namespace HL7Insight.App.Components.Pages;

[Route("/deidentify")]
public partial class Deidentify : IDisposable
{
    /// <summary>
    /// Caps only the before/after preview pairs; every scrubbed message is still kept for copy and
    /// export.
    /// </summary>
    private const int PreviewLimit = 200;

    private enum SourceKind { Paste, Files, Workspace }

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private JobRunner Jobs { get; set; } = default!;
    [Inject] private MessageRepository MessageRepo { get; set; } = default!;
    [Inject] private AppState AppState { get; set; } = default!;

    private SourceKind _source = SourceKind.Paste;
    private string? _pastedText;
    private List<string> _pickedFiles = new();
    /// <summary>
    /// Starts with a key for each PhiCategory value, all enabled.
    /// </summary>
    private Dictionary<PhiCategory, bool> _categories =
        Enum.GetValues<PhiCategory>().ToDictionary(c => c, _ => true);
    private string _extraFieldsInput = "";
    private string? _extraFieldsError;
    private string _exportExtension = ".hl7";
    private DeidentifyResult? _result;

    private const string StateKey = "deidentify";

    protected override void OnInitialized()
    {
        // Restore the paste box / picked files / toggles so switching pages and coming
        // back isn't lossy.
        if (AppState.GetPageState<PageState>(StateKey) is not { } state) return;
        _source = state.Source;
        _pastedText = state.PastedText;
        _pickedFiles = state.PickedFiles;
        _categories = state.Categories;
        _extraFieldsInput = state.ExtraFieldsInput;
        _exportExtension = state.ExportExtension;
    }

    public void Dispose()
    {
        // Only the form inputs are saved, not _result, so a finished run is gone after navigating
        // away. The same list and dictionary objects held by the page are passed into the record.
        AppState.SetPageState(StateKey, new PageState(
            _source, _pastedText, _pickedFiles, _categories, _extraFieldsInput, _exportExtension));
    }

    /// <summary>
    /// Splits on commas, spaces and semicolons, keeps each piece that FieldPath.TryParse accepts,
    /// and resets the error first. If several pieces fail, only the last failing piece's message
    /// remains.
    /// </summary>
    private List<FieldPath> ParseExtraFields()
    {
        _extraFieldsError = null;
        var fields = new List<FieldPath>();
        foreach (var piece in (_extraFieldsInput ?? "").Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (FieldPath.TryParse(piece, out var fp)) fields.Add(fp);
            else _extraFieldsError = $"'{piece}' is not an HL7 position — use forms like PID-19 or PID-18-2.";
        }
        return fields;
    }

    /// <summary>
    /// Looks only at the raw text, so CanRun can be true for input that fails to parse; the run
    /// then stops at the error check.
    /// </summary>
    private bool HasExtraFields => !string.IsNullOrWhiteSpace(_extraFieldsInput);

    /// <summary>
    /// Needs no running job, at least one enabled category or some extra-field text, and non-empty
    /// input for the chosen source.
    /// </summary>
    private bool CanRun =>
        !Jobs.IsRunning && (_categories.Values.Any(v => v) || HasExtraFields) &&
        (_source == SourceKind.Paste && !string.IsNullOrWhiteSpace(_pastedText)
         || _source == SourceKind.Files && _pickedFiles.Count > 0
         || _source == SourceKind.Workspace && AppState.CurrentWorkspace is not null);

    /// <summary>
    /// Shows at most three positions, e.g. five positions a..e give "a, b, c +2 more".
    /// </summary>
    private static string PositionLabel(IReadOnlyList<string> positions) => positions.Count switch
    {
        0 => "—",
        <= 3 => string.Join(", ", positions),
        _ => $"{string.Join(", ", positions.Take(3))} +{positions.Count - 3} more",
    };

    private static string CategoryLabel(PhiCategory category) => category switch
    {
        PhiCategory.PatientName => "Patient / person names",
        PhiCategory.Mrn => "MRN / patient IDs",
        PhiCategory.Dob => "Dates of birth",
        PhiCategory.Address => "Addresses",
        PhiCategory.Phone => "Phone numbers",
        PhiCategory.Email => "Email addresses",
        PhiCategory.Ssn => "SSNs",
        PhiCategory.AccountNumber => "Account numbers",
        PhiCategory.OtherId => "Other identifiers",
        _ => category.ToString(),
    };

    private async Task PickFilesAsync()
    {
        var picked = await FilePicker.Default.PickMultipleAsync(new PickOptions { PickerTitle = "Pick HL7 files to de-identify" });
        var paths = picked?.Select(f => f.FullPath).ToList();
        // A cancelled or empty pick keeps the earlier selection.
        if (paths is { Count: > 0 }) _pickedFiles = paths;
    }

    private async Task RunDeidentifyAsync()
    {
        // The source and workspace are read once before the job starts; the paste text and file
        // list are read later inside the job.
        var source = _source;
        var workspace = AppState.CurrentWorkspace;
        if (source == SourceKind.Workspace && workspace is null) return;
        var enabled = _categories.Where(kv => kv.Value).Select(kv => kv.Key).ToHashSet();
        var extraFields = ParseExtraFields();
        // Invalid extra fields abort before any job is started.
        if (_extraFieldsError is not null) return;
        try
        {
            var result = await Jobs.RunAsync("De-identify", async ct =>
            {
                // One engine serves the whole run, so its Mappings collect entries from all
                // messages.
                var engine = new DeidentificationEngine(enabled, extraFields);
                var preview = new List<(string Before, string After)>();
                var scrubbed = new List<string>();
                var count = 0;

                void ProcessMessage(string raw)
                {
                    var deidentified = engine.Deidentify(raw);
                    scrubbed.Add(deidentified);
                    if (preview.Count < PreviewLimit) preview.Add((raw, deidentified));
                    // Progress is reported every 500 messages, e.g. at 500, 1,000, 1,500.
                    if (++count % 500 == 0) Jobs.ReportProgress($"{count:N0} messages de-identified…");
                }

                switch (source)
                {
                    case SourceKind.Paste:
                        foreach (var message in MessageSplitter.Split(_pastedText ?? ""))
                        {
                            // Cancellation is checked before each message; the workspace branch
                            // instead passes the token to the stream.
                            ct.ThrowIfCancellationRequested();
                            ProcessMessage(message);
                        }
                        break;

                    case SourceKind.Files:
                        foreach (var path in _pickedFiles)
                        {
                            // Each file is read whole into memory before being split into
                            // messages.
                            var fileText = await File.ReadAllTextAsync(path, ct);
                            foreach (var message in MessageSplitter.Split(fileText))
                            {
                                ct.ThrowIfCancellationRequested();
                                ProcessMessage(message);
                            }
                        }
                        break;

                    case SourceKind.Workspace:
                        await foreach (var (_, raw) in MessageRepo.StreamCandidatesAsync(
                            workspace!.Id, new SqlPrefilter(), ct))
                        {
                            ProcessMessage(raw);
                        }
                        break;
                }

                return new DeidentifyResult(count, preview, scrubbed, engine.Mappings);
            });
            // A null result leaves any previous result on screen.
            if (result is not null) _result = result;
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task CopyScrubbedAsync()
    {
        if (_result is null) return;
        // Messages are separated by a blank line.
        await Clipboard.Default.SetTextAsync(string.Join("\n\n", _result.AllScrubbed));
        Snackbar.Add($"{_result.AllScrubbed.Count:N0} scrubbed message(s) copied to clipboard.", Severity.Success);
    }

    private async Task ExportFolderAsync()
    {
        if (_result is not { } result) return;
        var picked = await FolderPicker.Default.PickAsync();
        // A cancelled pick or a folder with no path ends without starting a job.
        if (!picked.IsSuccessful || picked.Folder?.Path is not { } folder) return;
        try
        {
            var written = await Jobs.RunAsync("Export de-identified", async ct =>
            {
                var n = 0;
                foreach (var text in result.AllScrubbed)
                {
                    ct.ThrowIfCancellationRequested();
                    n++;
                    // Files are numbered from 0001 in AllScrubbed order; D4 only pads, so message
                    // 12345 becomes deidentified_12345 plus the extension. Existing files with the
                    // same name are overwritten.
                    await File.WriteAllTextAsync(Path.Combine(folder, $"deidentified_{n:D4}{_exportExtension}"), text, ct);
                    if (n % 500 == 0) Jobs.ReportProgress($"{n:N0} files written…");
                }
                // The count is returned as a formatted string so the snackbar can show it
                // directly.
                return n.ToString("N0");
            });
            if (written is not null) Snackbar.Add($"Wrote {written} file(s) to {folder}.", Severity.Success);
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task ExportCsvAsync()
    {
        if (_result is null) return;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Category,Positions,Original,Pseudonym");
        foreach (var m in _result.Mappings)
            sb.AppendLine($"{CsvEscape(CategoryLabel(m.Category))},{CsvEscape(string.Join("; ", m.Positions))},{CsvEscape(m.Original)},{CsvEscape(m.Pseudonym)}");
        await using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
        var result = await FileSaver.Default.SaveAsync("phi-mapping.csv", stream);
        // A cancelled save is not reported as an error.
        if (result.IsSuccessful) Snackbar.Add($"Mapping table saved to {result.FilePath}.", Severity.Success);
        else if (result.Exception is { } error and not OperationCanceledException) Snackbar.Add("Save failed: " + error.Message, Severity.Error);
    }

    /// <summary>
    /// Quotes every value and doubles embedded quotes, e.g. a"b becomes "a""b".
    /// </summary>
    private static string CsvEscape(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    private sealed record PageState(
        SourceKind Source, string? PastedText, List<string> PickedFiles,
        Dictionary<PhiCategory, bool> Categories, string ExtraFieldsInput, string ExportExtension);

    /// <summary>
    /// Preview holds at most PreviewLimit pairs, while AllScrubbed holds one entry per processed
    /// message, matching MessageCount.
    /// </summary>
    private sealed record DeidentifyResult(
        int MessageCount,
        IReadOnlyList<(string Before, string After)> Preview,
        IReadOnlyList<string> AllScrubbed,
        IReadOnlyList<PhiMapping> Mappings);
}
