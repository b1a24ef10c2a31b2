/*
 * Builds the workspace page's UI in C# rather than markup. BuildRenderTree composes a create form,
 * a workspace table and, while AppState has an active workspace, a server-paged message table.
 * AppState is the shared state: its current workspace drives row highlighting, the message query
 * and the hand-off to the viewer, and its page state keeps the last database source between
 * visits. Row buttons lead to SelectAsync, DeleteAsync or one of three import methods. All imports
 * go through RunImportAsync, which runs the work on JobRunner, shows a summary, then reloads both
 * the workspace list and the message table.
 */
using HL7Insight.App.Help;
using HL7Insight.App.Components.Shared;
using HL7Insight.App.Services;
using HL7Insight.Data.Entities;
using HL7Insight.Data.External;
using HL7Insight.Data.Repositories;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace HL7Insight.App.Components.Pages;

// Workspaces are the top-level grouping for messages: everything a user imports or builds
// is tagged with the active workspace. This page lists them, creates new ones, switches the
// active one (click a row or Select), and imports HL7 messages into any of them.
[Route("/workspaces")]
public class Workspaces : ComponentBase
{
    /// <summary>
    /// Key for the ExternalDbSettings kept in AppState page state. OnInitializedAsync reads it and
    /// each confirmed database dialog writes it, so the next visit starts from the same source.
    /// </summary>
    const string DbSourceStateKey = "workspaces.dbsource";

    /// <summary>
    /// Null until the first RefreshAsync finishes; while it is null the page renders only the form
    /// and a spinner.
    /// </summary>
    List<Workspace>? _workspaces;
    string? _newName;
    /// <summary>
    /// Set by the component reference capture when the message table renders; null until a
    /// workspace has been active, which is why callers reload it through null checks.
    /// </summary>
    MudTable<MessageSummary>? _messageTable;
    /// <summary>
    /// Starts as default settings and is replaced by saved page state on init and by every
    /// confirmed database dialog.
    /// </summary>
    ExternalDbSettings _dbSource = new();

    [Inject]
    ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    JobRunner Jobs { get; set; } = default!;

    [Inject]
    ImportService Importer { get; set; } = default!;

    [Inject]
    WorkspaceRepository WorkspaceRepo { get; set; } = default!;

    [Inject]
    AppState AppState { get; set; } = default!;

    [Inject]
    IDialogService Dialogs { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", Text("Workspaces"));
        builder.CloseComponent();
        // Defines the class that RowClassFunc gives the active workspace's row; !important lets it
        // take precedence over other row background rules.
        builder.AddMarkupContent(2, "<style>\n    .active-ws-row { background: var(--mud-palette-primary-hover) !important; }\n</style>\n");

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Workspaces");
        builder.AddComponentParameter(5, "Help", HelpTopics.Workspaces);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(6);
        builder.AddComponentParameter(7, "Class", "pa-4 mb-4");
        // The method group is cast to RenderFragment, so it runs again on every render and reads
        // _newName fresh, which keeps the Create button's disabled state in step with typing.
        builder.AddAttribute(8, "ChildContent", (RenderFragment)BuildCreateForm);
        builder.CloseComponent();

        if (_workspaces is null)
        {
            builder.OpenComponent<MudProgressCircular>(9);
            builder.AddComponentParameter(10, "Indeterminate", true);
            builder.CloseComponent();
            // Returning here also skips the message table, so LoadMessagesAsync is never asked for
            // data before the workspace list has loaded.
            return;
        }

        builder.OpenComponent<MudText>(11);
        builder.AddComponentParameter(12, "Typo", Typo.body2);
        builder.AddComponentParameter(13, "Class", "mb-1");
        builder.AddComponentParameter(14, "Style", "color:var(--mud-palette-text-secondary);");
        builder.AddAttribute(15, "ChildContent",
            Text("Click a row (or Select) to make a workspace active — all pages operate on the active workspace."));
        builder.CloseComponent();

        builder.OpenComponent<MudTable<Workspace>>(16);
        builder.AddComponentParameter(17, "Items", _workspaces);
        builder.AddComponentParameter(18, "Dense", true);
        builder.AddComponentParameter(19, "Hover", true);
        builder.AddComponentParameter(20, "OnRowClick", EventCallback.Factory.Create<TableRowClickEventArgs<Workspace>>(this, args =>
        {
            // A click with no bound item does nothing; otherwise the clicked workspace becomes
            // active, the same as pressing its Select button.
            if (args.Item is { } clicked) _ = SelectAsync(clicked);
        }));
        builder.AddComponentParameter(21, "RowClass", "cursor-pointer");
        builder.AddComponentParameter(22, "RowClassFunc",
            new Func<Workspace, int, string>((ws, _) => IsActive(ws) ? "active-ws-row" : ""));
        // The empty last title yields a blank header over the action buttons, because HeaderCells
        // adds no content for empty strings.
        builder.AddAttribute(23, "HeaderContent", HeaderCells("Name", "Messages", "Created", ""));
        builder.AddAttribute(24, "RowTemplate", (RenderFragment<Workspace>)WorkspaceRow);
        builder.CloseComponent();

        // The pattern binds the active workspace once so the heading shows that instance's name;
        // without an active workspace no message section is rendered.
        if (AppState.CurrentWorkspace is { } active)
        {
            builder.OpenComponent<MudText>(30);
            builder.AddComponentParameter(31, "Typo", Typo.h6);
            builder.AddComponentParameter(32, "Class", "mt-6 mb-2");
            builder.AddAttribute(33, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(0, "Messages in ");
                b.AddContent(1, active.Name);
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudTable<MessageSummary>>(34);
            // With ServerData the table asks LoadMessagesAsync for each page. Paging, page-size
            // changes and ReloadServerData all pass through it, and it reads the active workspace
            // at call time, not the captured one.
            builder.AddComponentParameter(35, "ServerData",
                new Func<TableState, CancellationToken, Task<TableData<MessageSummary>>>(LoadMessagesAsync));
            builder.AddComponentParameter(36, "Dense", true);
            builder.AddComponentParameter(37, "Hover", true);
            builder.AddComponentParameter(38, "RowsPerPage", 50);
            builder.AddAttribute(39, "HeaderContent",
                HeaderCells("#", "Type", "Control Id", "Timestamp", "Sending", "Receiving", "Source"));
            builder.AddAttribute(40, "RowTemplate", (RenderFragment<MessageSummary>)MessageRow);
            builder.AddAttribute(41, "PagerContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudTablePager>(0);
                // Page-size choices offered in the pager; the RowsPerPage default of 50 is among
                // them.
                b.AddComponentParameter(1, "PageSizeOptions", new[] { 50, 200, 500 });
                b.CloseComponent();
            }));
            // The stored reference lets SelectAsync and RunImportAsync force a reload after the
            // active workspace or its contents change.
            builder.AddComponentReferenceCapture(42, table => _messageTable = (MudTable<MessageSummary>)table);
            builder.CloseComponent();
        }
    }

    void BuildCreateForm(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "d-flex gap-3 align-center");

        b.OpenComponent<MudTextField<string>>(2);
        // Immediate raises ValueChanged on each keystroke, so Create becomes enabled as soon as
        // non-whitespace text is typed, not when the field loses focus.
        b.AddComponentParameter(3, "Immediate", true);
        b.AddComponentParameter(4, "Label", "New workspace name");
        b.AddComponentParameter(5, "Style", "max-width:320px;");
        b.AddComponentParameter(6, "Value", _newName);
        b.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newName = value));
        b.CloseComponent();

        b.OpenComponent<MudButton>(8);
        b.AddComponentParameter(9, "Variant", Variant.Filled);
        b.AddComponentParameter(10, "Color", Color.Primary);
        // Because blank or whitespace-only names keep the button disabled, CreateAsync can
        // dereference and trim _newName directly.
        b.AddComponentParameter(11, "Disabled", string.IsNullOrWhiteSpace(_newName));
        b.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
        b.AddAttribute(13, "ChildContent", Text("Create"));
        b.CloseComponent();

        b.CloseElement();
    }

    RenderFragment WorkspaceRow(Workspace ws) => b =>
    {
        // Cells start 10 sequence numbers apart because AddCell uses offsets up to two past its
        // base.
        AddCell(b, 0, cell =>
        {
            cell.AddContent(0, ws.Name);
            if (IsActive(ws))
            {
                cell.OpenComponent<MudChip<string>>(1);
                cell.AddComponentParameter(2, "Size", Size.Small);
                cell.AddComponentParameter(3, "Color", Color.Info);
                cell.AddComponentParameter(4, "Class", "ml-2");
                cell.AddAttribute(5, "ChildContent", Text("active"));
                cell.CloseComponent();
            }
        });
        // N0 adds group separators and no decimals; in an en-US culture 12345 shows as 12,345.
        AddCell(b, 10, Text(ws.MessageCount.ToString("N0")));
        // The stored time is converted to local time, then shown with the short general date-time
        // pattern.
        AddCell(b, 20, Text(ws.CreatedAt.ToLocalTime().ToString("g")));
        AddCell(b, 30, WorkspaceActions(ws));
    };

    RenderFragment WorkspaceActions(Workspace ws) => b =>
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "d-flex gap-2 align-center flex-wrap");
        // Select is disabled for the workspace that is already active; the import buttons are
        // disabled whenever JobRunner reports a running job at render time.
        AddButton(b, 10, "Select",
            Icons.Material.Filled.CheckCircle,
            () => SelectAsync(ws), Variant.Filled, Color.Primary, IsActive(ws));
        AddButton(b, 20, "Import folder",
            Icons.Material.Filled.DriveFolderUpload,
            () => ImportFolderAsync(ws), Variant.Outlined, disabled: Jobs.IsRunning);
        AddButton(b, 30, "Import files",
            Icons.Material.Filled.UploadFile,
            () => ImportFilesAsync(ws), Variant.Outlined, disabled: Jobs.IsRunning);
        AddButton(b, 40, "Import from database",
            Icons.Material.Filled.Storage,
            () => ImportFromDatabaseAsync(ws), Variant.Outlined, disabled: Jobs.IsRunning);
        // Delete takes the error color and extra left margin to set it apart from the import
        // buttons.
        AddButton(b, 50, "Delete",
            Icons.Material.Filled.Delete,
            () => DeleteAsync(ws), color: Color.Error, cssClass: "ml-4");
        b.CloseElement();
    };

    RenderFragment MessageRow(MessageSummary msg) => b =>
    {
        AddCell(b, 0, cell =>
        {
            cell.OpenComponent<MudLink>(0);
            cell.AddComponentParameter(1, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenInViewerAsync(msg.Id)));
            // The link text is the message's sequence within its source, while the click opens the
            // message by its database Id.
            cell.AddAttribute(2, "ChildContent", (RenderFragment)(link => link.AddContent(0, msg.SequenceInSource)));
            cell.CloseComponent();
        });
        AddCell(b, 10, Text(msg.MessageType), "font-family:monospace;");
        AddCell(b, 20, Text(msg.ControlId), "font-family:monospace;");
        // A missing timestamp makes the null-conditional yield null, which renders an empty cell.
        AddCell(b, 30, Text(msg.MessageTimestamp?.ToString("yyyy-MM-dd HH:mm:ss")));
        AddCell(b, 40, Text(msg.SendingApp));
        AddCell(b, 50, Text(msg.ReceivingApp));
        AddCell(b, 60, Text(msg.SourceFile));
    };

    /// <summary>
    /// AddButton uses sequence numbers from its base through base+8, so callers space buttons 10
    /// apart. Null optional arguments are skipped entirely, leaving MudButton's defaults in place.
    /// </summary>
    void AddButton(RenderTreeBuilder b, int sequence, string label, string icon, Func<Task> onClick,
        Variant? variant = null, Color? color = null, bool disabled = false, string? cssClass = null)
    {
        b.OpenComponent<MudButton>(sequence);
        b.AddComponentParameter(sequence + 1, "Size", Size.Small);
        if (variant is { } v) b.AddComponentParameter(sequence + 2, "Variant", v);
        if (color is { } c) b.AddComponentParameter(sequence + 3, "Color", c);
        b.AddComponentParameter(sequence + 4, "StartIcon", icon);
        b.AddComponentParameter(sequence + 5, "Disabled", disabled);
        if (cssClass != null) b.AddComponentParameter(sequence + 6, "Class", cssClass);
        // Creating the callback with this as receiver re-renders the page after onClick's task
        // completes, which is how the disabled states and the active highlight update.
        b.AddComponentParameter(sequence + 7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        b.AddAttribute(sequence + 8, "ChildContent", Text(label));
        b.CloseComponent();
    }

    /// <summary>
    /// Uses the base, base+1 and base+2 sequence numbers; the Style parameter is set only when a
    /// style is given.
    /// </summary>
    static void AddCell(RenderTreeBuilder b, int sequence, RenderFragment content, string? style = null)
    {
        b.OpenComponent<MudTd>(sequence);
        if (style != null) b.AddComponentParameter(sequence + 1, "Style", style);
        b.AddAttribute(sequence + 2, "ChildContent", content);
        b.CloseComponent();
    }

    static RenderFragment HeaderCells(params string[] titles) => b =>
    {
        // Every header cell reuses the same sequence numbers, which Blazor accepts for siblings
        // produced by a loop.
        foreach (var title in titles)
        {
            b.OpenComponent<MudTh>(0);
            if (title.Length > 0) b.AddAttribute(1, "ChildContent", Text(title));
            b.CloseComponent();
        }
    };

    /// <summary>
    /// Wraps a string as a fragment; null text adds no content.
    /// </summary>
    static RenderFragment Text(string? text) => b => b.AddContent(0, text);

    /// <summary>
    /// Compares by Id rather than by reference, so a fresh copy loaded by GetAllAsync still counts
    /// as the active workspace.
    /// </summary>
    bool IsActive(Workspace ws) => AppState.CurrentWorkspace?.Id == ws.Id;

    protected override async Task OnInitializedAsync()
    {
        // Restore the last-used database source (e.g. after returning from a file-based page).
        var savedDb = AppState.GetPageState<ExternalDbSettings>(DbSourceStateKey);
        // Only a non-null saved value replaces the default settings.
        if (savedDb != null) _dbSource = savedDb;
        await RefreshAsync();
    }

    async Task RefreshAsync()
    {
        // If the active workspace is missing from the fresh list, FirstOrDefault yields null and
        // SetWorkspace receives null.
        _workspaces = await WorkspaceRepo.GetAllAsync();
        // Refresh the active workspace's message count too.
        if (AppState.CurrentWorkspace is { } current)
            AppState.SetWorkspace(_workspaces.FirstOrDefault(w => w.Id == current.Id));
        StateHasChanged();
    }

    async Task CreateAsync()
    {
        // The name is trimmed, so "  Lab  " is stored as "Lab"; every workspace created here has
        // the Imported kind.
        var ws = await WorkspaceRepo.CreateAsync(_newName!.Trim(), WorkspaceKind.Import);
        // Clearing the name also disables Create again on the next render.
        _newName = null;
        AppState.SetWorkspace(ws);            // new workspace becomes the one being built into
        await RefreshAsync();
        if (_messageTable is not null)
            await _messageTable.ReloadServerData();
    }

    Task SelectAsync(Workspace ws)
    {
        // When no message table exists yet, nothing is reloaded here; the table built on the next
        // render queries LoadMessagesAsync by itself.
        AppState.SetWorkspace(ws);
        // Refresh the messages table to show the newly selected workspace's messages.
        return _messageTable?.ReloadServerData() ?? Task.CompletedTask;
    }

    async Task ImportFolderAsync(Workspace ws)
    {
        var picked = await CommunityToolkit.Maui.Storage.FolderPicker.Default.PickAsync(CancellationToken.None);
        // A canceled or failed pick, or one without a path, returns without importing.
        if (picked.IsSuccessful && picked.Folder?.Path is { } folder)
            await RunImportAsync(ws, ct => Importer.ImportFolderAsync(ws.Id, folder, ImportProgressReporter(), ct));
    }

    async Task ImportFilesAsync(Workspace ws)
    {
        var picks = await Microsoft.Maui.Storage.FilePicker.Default.PickMultipleAsync(new Microsoft.Maui.Storage.PickOptions
        {
            PickerTitle = "Pick HL7 files"
        });
        // A canceled pick leaves picks null, so paths is null and the method returns before any
        // import.
        var paths = picks?.Select(f => f!.FullPath!).ToList();
        if (paths is null || paths.Count == 0) return;
        // The lambda defers the import until JobRunner calls it with its own cancellation token.
        await RunImportAsync(ws, ct => Importer.ImportFilesAsync(ws.Id, paths!, ImportProgressReporter(), ct));
    }

    async Task ImportFromDatabaseAsync(Workspace ws)
    {
        var edited = await DatabaseSourceDialog.ShowAsync(Dialogs, _dbSource,
            $"Import into {ws.Name} from a database", confirmLabel: "Import");
        if (edited is null) return;                    // canceled
        // The settings are saved to the field and to AppState before importing, so the edited
        // source is kept even if the import then fails.
        _dbSource = edited;
        AppState.SetPageState(DbSourceStateKey, edited);
        // fromDatabase only changes the unit word in the summary, because FilesProcessed then
        // counts rows.
        await RunImportAsync(ws, ct => Importer.ImportFromDatabaseAsync(ws.Id, edited, ImportProgressReporter(), ct),
            fromDatabase: true);
    }

    async Task RunImportAsync(Workspace ws, Func<CancellationToken, Task<ImportSummary>> work, bool fromDatabase = false)
    {
        // Only a non-null summary produces the success message; the workspace list and message
        // table are reloaded either way.
        ImportSummary? summary = null;
        try { summary = await Jobs.RunAsync($"Import into {ws.Name}", work); }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
        if (summary is not null)
        {
            var unit = fromDatabase ? "rows" : "files";
            // For example, 1234 messages from 3 files in 2.36 seconds with 5 warnings reads
            // "Imported 1,234 messages from 3 files in 2.4s (5 with parse warnings)."
            Snackbar.Add($"Imported {summary.MessagesImported:N0} messages from {summary.FilesProcessed:N0} {unit} " +
                         $"in {summary.Elapsed.TotalSeconds:F1}s ({summary.ParseWarnings:N0} with parse warnings).",
                Severity.Success);
        }
        await RefreshAsync();
        if (_messageTable is not null)
            await _messageTable.ReloadServerData();   // refresh messages table from the saved DB
    }

    // Reports import progress to the job bar — determinate when a total is known, indeterminate otherwise.
    IProgress<ImportProgress> ImportProgressReporter() => new Progress<ImportProgress>(p =>
    {
        // With 3 of 12 files done the fraction is 0.25. When TotalFiles is 0 the fraction is null,
        // which also avoids dividing by zero.
        Jobs.ReportProgress($"{p.MessagesImported:N0} msgs, file {p.FilesProcessed}/{p.TotalFiles}",
            p.TotalFiles > 0 ? (double)p.FilesProcessed / p.TotalFiles : null);
    });

    [Inject]
    NavigationManager Nav { get; set; } = default!;

    async Task DeleteAsync(Workspace ws)
    {
        await WorkspaceRepo.DeleteAsync(ws.Id);
        // The current workspace is cleared only when it is the one deleted, so the message section
        // disappears on re-render.
        if (AppState.CurrentWorkspace?.Id == ws.Id) AppState.SetWorkspace(null);
        Snackbar.Add($"Workspace '{ws.Name}' deleted.", Severity.Info);
        await RefreshAsync();
    }

    // Load the paginated message list for the currently active workspace.
    async Task<TableData<MessageSummary>> LoadMessagesAsync(TableState state, CancellationToken ct)
    {
        var ws = AppState.CurrentWorkspace;
        if (ws is null)
            return new TableData<MessageSummary> { Items = Array.Empty<MessageSummary>(), TotalItems = 0 };

        // The count and the page come from two separate queries; nothing makes them agree if rows
        // change in between.
        var total = await MessageRepo.CountAsync(ws.Id, ct);
        // The page index is zero-based. For example, page 2 at 50 rows skips 100 messages and
        // takes the next 50.
        var page  = await MessageRepo.GetPageAsync(ws.Id, state.Page * state.PageSize, state.PageSize, ct);

        // TotalItems is an int, so a long count is clamped to int.MaxValue and cannot wrap to a
        // negative value.
        return new TableData<MessageSummary> { Items = page, TotalItems = (int)Math.Min(total, int.MaxValue) };
    }

    [Inject]
    MessageRepository MessageRepo { get; set; } = default!;

    // Load the message's raw text and switch to the Viewer page to display it.
    async Task OpenInViewerAsync(long id)
    {
        var msg = await MessageRepo.GetAsync(id);
        // If no message has this Id, the method returns without navigating.
        if (msg == null) return;
        // The raw text and the return route are left in AppState for the Viewer page, since the
        // navigation carries only the route.
        AppState.PendingViewerMessage = msg.RawText;
        AppState.ViewerReturnRoute = "/workspaces";
        Nav.NavigateTo("/viewer");
    }
}
