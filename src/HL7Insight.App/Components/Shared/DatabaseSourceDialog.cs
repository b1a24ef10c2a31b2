/*
 * Renders a MudBlazor dialog entirely through RenderTreeBuilder calls, and the dialog edits a
 * working copy of the caller's ExternalDbSettings. The current provider's ExternalDbProviderInfo
 * flags decide which connection inputs appear, and every input writes straight back into that
 * copy. Test connection takes a snapshot of the copy and runs ExternalDbConnections.TestAsync on
 * the thread pool, showing a progress message while _busy is set and an alert with the outcome
 * afterwards. The confirm button stays disabled until a query is entered and a connection string
 * can be built. Confirming closes the dialog with the working copy, while Cancel, Escape or the
 * close button make ShowAsync return null.
 */
using System.Runtime.Versioning;
using HL7Insight.Data.External;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace HL7Insight.App.Components.Shared;

public class DatabaseSourceDialog : ComponentBase
{
    /// <summary>
    /// True while a connection test runs; it disables the test button, keeps confirm disabled and
    /// replaces the result alert with a progress message.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Working copy that every input edits; OnInitialized replaces it with the object
    /// Settings.Clone() returns, and Confirm hands this same object back as the dialog result.
    /// </summary>
    private ExternalDbSettings _settings = new();
    /// <summary>
    /// Outcome of the last test as a success flag and message; null shows nothing, and it is
    /// cleared when a test starts or the provider changes, so an old result is not shown against
    /// different settings.
    /// </summary>
    private (bool ok, string message)? _testResult;

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    /// <summary>
    /// Starting values, read only once in OnInitialized; a later change to this parameter does not
    /// reach _settings.
    /// </summary>
    [Parameter, EditorRequired] public ExternalDbSettings Settings { get; set; } = null!;
    [Parameter] public string Title { get; set; } = "Load messages from a database";
    [Parameter] public string ConfirmLabel { get; set; } = "Import";

    /// <summary>
    /// Looked up on every access, so the flags follow the provider as soon as ProviderChanged
    /// assigns it.
    /// </summary>
    private ExternalDbProviderInfo Info => ExternalDbProviders.Info(_settings.Provider);

    /// <summary>
    /// Evaluated on each render of the actions. If BuildConnectionString throws for the current
    /// settings, SafeConnectionString returns "" and confirm stays disabled even when a query is
    /// present.
    /// </summary>
    private bool CanConfirm => !_busy
        && !string.IsNullOrWhiteSpace(_settings.Query)
        && !string.IsNullOrWhiteSpace(SafeConnectionString());

    /// <summary>
    /// The integers are sequence numbers Blazor uses to match frames between renders, so each call
    /// site keeps its own fixed number; content and actions are built by separate methods passed as
    /// fragments.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddComponentParameter(3, "Typo", Typo.h6);
            title.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, Title)));
            title.CloseComponent();
        }));
        builder.AddAttribute(6, "DialogContent", (RenderFragment)BuildDialogContent);
        builder.AddAttribute(147, "DialogActions", (RenderFragment)BuildDialogActions);
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits the provider picker, then either the structured connection inputs or the
    /// connection-string editor, then the query and column inputs, and finally the busy message or
    /// the test result.
    /// </summary>
    private void BuildDialogContent(RenderTreeBuilder content)
    {
        content.OpenComponent<MudSelect<ExternalDbProvider>>(7);
        content.AddComponentParameter(8, "Value", _settings.Provider);
        // Routed through ProviderChanged rather than assigned directly, so the old test result is
        // dropped and connection-string-only providers switch to manual mode.
        content.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<ExternalDbProvider>(this, ProviderChanged));
        content.AddComponentParameter(10, "Label", "Database type");
        content.AddComponentParameter(11, "Style", "max-width:320px;");
        content.AddComponentParameter(12, "Class", "mb-3");
        content.AddAttribute(13, "ChildContent", (RenderFragment)(items =>
        {
            // One item for each entry in ExternalDbProviders.All, valued by its provider and
            // labelled with its display name.
            foreach (var info in ExternalDbProviders.All)
            {
                items.OpenComponent<MudSelectItem<ExternalDbProvider>>(14);
                items.AddComponentParameter(15, "Value", info.Provider);
                items.AddAttribute(16, "ChildContent", (RenderFragment)(item => item.AddContent(17, info.DisplayName)));
                items.CloseComponent();
            }
        }));
        content.CloseComponent();

        // The structured inputs show only when the user has not chosen a manual string and the
        // provider allows them; hidden inputs keep their values in _settings.
        if (!_settings.UseManualConnectionString && !Info.ConnectionStringOnly)
        {
            content.OpenElement(18, "div");
            content.AddAttribute(19, "class", "d-flex gap-3 flex-wrap");
            if (Info.UsesServer)
            {
                content.OpenComponent<MudTextField<string>>(20);
                // Immediate pushes every keystroke into _settings, so CanConfirm and the redacted
                // preview update while typing rather than when the field loses focus.
                content.AddComponentParameter(21, "Immediate", true);
                // The two Oracle providers share the data source label; every other provider that
                // uses a server gets "Server".
                content.AddComponentParameter(22, "Label",
                    _settings.Provider is ExternalDbProvider.OracleOdpNet or ExternalDbProvider.Oracle7OleDb
                        ? "Data source / TNS"
                        : "Server");
                content.AddComponentParameter(23, "Style", "min-width:240px;");
                content.AddComponentParameter(24, "Value", _settings.Server);
                content.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _settings.Server = value));
                content.CloseComponent();
            }
            if (Info.UsesDatabase)
            {
                content.OpenComponent<MudTextField<string>>(26);
                content.AddComponentParameter(27, "Immediate", true);
                content.AddComponentParameter(28, "Label", "Database");
                content.AddComponentParameter(29, "Style", "min-width:200px;");
                content.AddComponentParameter(30, "Value", _settings.Database);
                content.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _settings.Database = value));
                content.CloseComponent();
            }
            if (Info.UsesFile)
            {
                content.OpenComponent<MudTextField<string>>(32);
                content.AddComponentParameter(33, "Immediate", true);
                content.AddComponentParameter(34, "Label", "Database file");
                content.AddComponentParameter(35, "Style", "min-width:380px; font-family:monospace;");
                content.AddComponentParameter(36, "Value", _settings.FilePath);
                content.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _settings.FilePath = value));
                content.CloseComponent();
            }
            // User id and password are hidden while integrated security is on, but their values
            // stay in _settings.
            if (Info.UsesCredentials && !_settings.IntegratedSecurity)
            {
                content.OpenComponent<MudTextField<string>>(38);
                content.AddComponentParameter(39, "Immediate", true);
                content.AddComponentParameter(40, "Label", "User id");
                content.AddComponentParameter(41, "Style", "max-width:180px;");
                content.AddComponentParameter(42, "Value", _settings.UserId);
                content.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _settings.UserId = value));
                content.CloseComponent();

                content.OpenComponent<MudTextField<string>>(45);
                content.AddComponentParameter(46, "Immediate", true);
                content.AddComponentParameter(47, "Label", "Password");
                content.AddComponentParameter(48, "InputType", InputType.Password);
                content.AddComponentParameter(49, "Style", "max-width:220px;");
                content.AddComponentParameter(50, "Value", _settings.Password);
                content.AddComponentParameter(51, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _settings.Password = value));
                content.CloseComponent();
            }
            content.CloseElement();

            content.OpenElement(52, "div");
            content.AddAttribute(53, "class", "d-flex gap-4 align-center flex-wrap mt-2");
            if (Info.SupportsIntegratedSecurity)
            {
                content.OpenComponent<MudSwitch<bool>>(54);
                content.AddComponentParameter(55, "Color", Color.Primary);
                content.AddComponentParameter(56, "Label", "Windows authentication");
                content.AddComponentParameter(57, "Value", _settings.IntegratedSecurity);
                content.AddComponentParameter(58, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _settings.IntegratedSecurity = value));
                content.CloseComponent();
            }
            // Encrypt is offered only for SqlServer, even though other providers may
            // also show the integrated security switch.
            if (Info.Provider is ExternalDbProvider.SqlServer)
            {
                content.OpenComponent<MudSwitch<bool>>(59);
                content.AddComponentParameter(60, "Color", Color.Primary);
                content.AddComponentParameter(61, "Label", "Encrypt");
                content.AddComponentParameter(62, "Value", _settings.Encrypt);
                content.AddComponentParameter(63, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _settings.Encrypt = value));
                content.CloseComponent();
            }
            content.OpenComponent<MudNumericField<int>>(64);
            content.AddComponentParameter(65, "Label", "Connect timeout (s)");
            // The field accepts no connect timeout below 1 second, while the query timeout below
            // allows 0.
            content.AddComponentParameter(66, "Min", 1);
            content.AddComponentParameter(67, "Style", "max-width:150px;");
            content.AddComponentParameter(68, "Value", _settings.ConnectTimeoutSeconds);
            content.AddComponentParameter(69, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _settings.ConnectTimeoutSeconds = value));
            content.CloseComponent();

            content.OpenComponent<MudNumericField<int>>(71);
            content.AddComponentParameter(72, "Label", "Query timeout (s)");
            content.AddComponentParameter(73, "Min", 0);
            content.AddComponentParameter(74, "Style", "max-width:150px;");
            content.AddComponentParameter(75, "HelperText", "0 = never");
            content.AddComponentParameter(76, "Value", _settings.QueryTimeoutSeconds);
            content.AddComponentParameter(77, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _settings.QueryTimeoutSeconds = value));
            content.CloseComponent();
            content.CloseElement();
        }

        content.OpenElement(78, "div");
        content.AddAttribute(79, "class", "mt-3");
        // The switch is hidden for connection-string-only providers because OnInitialized and
        // ProviderChanged have already forced manual mode on for them.
        if (!Info.ConnectionStringOnly)
        {
            content.OpenComponent<MudSwitch<bool>>(80);
            content.AddComponentParameter(81, "Color", Color.Primary);
            content.AddComponentParameter(82, "Label", "Set the connection string myself");
            content.AddComponentParameter(83, "Value", _settings.UseManualConnectionString);
            content.AddComponentParameter(84, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _settings.UseManualConnectionString = value));
            content.CloseComponent();
        }
        // This is the negation of the condition that shows the structured inputs, so exactly one
        // of the two forms appears at a time.
        if (_settings.UseManualConnectionString || Info.ConnectionStringOnly)
        {
            content.OpenComponent<MudTextField<string>>(85);
            content.AddComponentParameter(86, "Immediate", true);
            content.AddComponentParameter(87, "Label", "Connection string");
            content.AddComponentParameter(88, "Lines", 2);
            content.AddComponentParameter(89, "Variant", Variant.Outlined);
            content.AddComponentParameter(90, "Style", "font-family:monospace;");
            content.AddComponentParameter(91, "Class", "mt-2");
            // The helper text uses the current provider's Example, so it changes when the provider
            // changes.
            content.AddComponentParameter(92, "HelperText", "Example — " + Info.Example);
            content.AddComponentParameter(93, "Value", _settings.ManualConnectionString);
            content.AddComponentParameter(94, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _settings.ManualConnectionString = value));
            content.CloseComponent();
        }
        else
        {
            content.OpenComponent<MudText>(95);
            content.AddComponentParameter(96, "Typo", Typo.caption);
            content.AddComponentParameter(97, "Class", "d-block mt-1");
            content.AddComponentParameter(98, "Style", "font-family:monospace; color:var(--mud-palette-text-secondary);");
            // When the structured inputs are in use, this caption shows _settings.Redact() and
            // re-renders after every input change.
            content.AddAttribute(99, "ChildContent", (RenderFragment)(text => text.AddContent(100, _settings.Redact())));
            content.CloseComponent();
        }
        content.CloseElement();

        content.OpenComponent<MudDivider>(102);
        content.AddComponentParameter(103, "Class", "my-4");
        content.CloseComponent();

        content.OpenComponent<MudTextField<string>>(105);
        content.AddComponentParameter(106, "Immediate", true);
        content.AddComponentParameter(107, "Label", "SQL query");
        content.AddComponentParameter(108, "Lines", 5);
        content.AddComponentParameter(109, "Variant", Variant.Outlined);
        content.AddComponentParameter(110, "Style", "font-family:monospace;");
        content.AddComponentParameter(111, "Class", "mb-2");
        content.AddComponentParameter(112, "Placeholder", "SELECT MessageText FROM HL7Archive ORDER BY ReceivedAt");
        content.AddComponentParameter(113, "HelperText", "Rows are read in the order the query returns them. A row holding several messages is split automatically.");
        content.AddComponentParameter(114, "Value", _settings.Query);
        content.AddComponentParameter(115, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _settings.Query = value));
        content.CloseComponent();

        content.OpenComponent<MudTextField<string>>(117);
        content.AddComponentParameter(118, "Immediate", true);
        content.AddComponentParameter(119, "Label", "Message column (optional)");
        content.AddComponentParameter(120, "Style", "max-width:280px;");
        content.AddComponentParameter(121, "HelperText", "Leave blank to use the first text column.");
        content.AddComponentParameter(122, "Value", _settings.MessageColumn);
        content.AddComponentParameter(123, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _settings.MessageColumn = value));
        content.CloseComponent();

        // The busy message takes priority over the result. TestAsync clears _testResult when it
        // starts, so an alert appears only after a test finishes.
        if (_busy)
        {
            content.OpenElement(124, "div");
            content.AddAttribute(125, "class", "d-flex gap-3 align-center mt-3");
            content.OpenComponent<MudProgressCircular>(126);
            content.AddComponentParameter(127, "Color", Color.Primary);
            content.AddComponentParameter(128, "Indeterminate", true);
            content.AddComponentParameter(129, "Size", Size.Small);
            content.CloseComponent();

            content.OpenComponent<MudText>(131);
            content.AddComponentParameter(132, "Typo", Typo.body2);
            content.AddAttribute(133, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(134, "Connecting to ");
                text.AddContent(135, ExternalDbProviders.DisplayName(_settings.Provider));
                text.AddContent(136, "… waiting up to ");
                text.AddContent(137, _settings.ConnectTimeoutSeconds);
                text.AddContent(138, " second");
                // Picks singular or plural from the timeout value: 1 gives "1 second" and 30 gives
                // "30 seconds".
                text.AddContent(139, _settings.ConnectTimeoutSeconds == 1 ? "" : "s");
                text.AddContent(140, ".");
            }));
            content.CloseComponent();
            content.CloseElement();
        }
        else if (_testResult is { } result)
        {
            content.OpenComponent<MudAlert>(141);
            content.AddComponentParameter(142, "Severity", result.ok ? Severity.Success : Severity.Error);
            content.AddComponentParameter(143, "Dense", true);
            content.AddComponentParameter(144, "Class", "mt-3");
            content.AddAttribute(145, "ChildContent", (RenderFragment)(alert => alert.AddContent(146, result.message)));
            content.CloseComponent();
        }
    }

    private void BuildDialogActions(RenderTreeBuilder actions)
    {
        actions.OpenComponent<MudButton>(148);
        // The start icon switches between two icons depending on _busy.
        actions.AddComponentParameter(149, "StartIcon", _busy
            ? Icons.Material.Filled.HourglassEmpty
            : Icons.Material.Filled.NetworkCheck);
        // Disabled during a test, so a second test cannot start while one is running.
        actions.AddComponentParameter(150, "Disabled", _busy);
        actions.AddComponentParameter(151, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TestAsync));
        actions.AddAttribute(152, "ChildContent", (RenderFragment)(text => text.AddContent(153, _busy ? "Testing…" : "Test connection")));
        actions.CloseComponent();

        if (_busy)
        {
            actions.OpenComponent<MudProgressCircular>(154);
            actions.AddComponentParameter(155, "Color", Color.Primary);
            actions.AddComponentParameter(156, "Indeterminate", true);
            actions.AddComponentParameter(157, "Size", Size.Small);
            actions.AddComponentParameter(158, "Class", "ml-2");
            actions.CloseComponent();
        }

        actions.OpenComponent<MudSpacer>(159);
        actions.CloseComponent();

        actions.OpenComponent<MudButton>(161);
        // Cancel gives a canceled result, and ShowAsync turns that into null.
        actions.AddComponentParameter(162, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        actions.AddAttribute(163, "ChildContent", (RenderFragment)(text => text.AddContent(164, "Cancel")));
        actions.CloseComponent();

        actions.OpenComponent<MudButton>(166);
        actions.AddComponentParameter(167, "Variant", Variant.Filled);
        actions.AddComponentParameter(168, "Color", Color.Primary);
        // Disabled whenever CanConfirm is false, which includes the whole time a test is running.
        actions.AddComponentParameter(169, "Disabled", !CanConfirm);
        actions.AddComponentParameter(170, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
        actions.AddAttribute(171, "ChildContent", (RenderFragment)(text => text.AddContent(172, ConfirmLabel)));
        actions.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // All later edits go to the object Clone returns, never to the Settings parameter itself.
        _settings = Settings.Clone();
        // Forces manual mode for a connection-string-only provider from the first render, hiding
        // the switch and showing the connection-string editor.
        if (Info.ConnectionStringOnly) _settings.UseManualConnectionString = true;
    }

    /// <summary>
    /// Other fields keep their values across a provider change. Moving from a
    /// connection-string-only provider to another leaves manual mode on until the user turns the
    /// switch off.
    /// </summary>
    private void ProviderChanged(ExternalDbProvider provider)
    {
        _settings.Provider = provider;
        _testResult = null;
        // A connection string is the only way to name these data sources.
        if (ExternalDbProviders.Info(provider).ConnectionStringOnly)
            _settings.UseManualConnectionString = true;
    }

    /// <summary>
    /// Marks the method as Windows-only for the platform compatibility analyzer; this has no effect
    /// on runtime behaviour.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private string SafeConnectionString()
    {
        // The bare catch turns any failure to build into "", which CanConfirm treats as having no
        // connection string.
        try { return ExternalDbConnections.BuildConnectionString(_settings); }
        catch { return ""; }
    }

    [SupportedOSPlatform("windows")]
    private async Task TestAsync()
    {
        // Setting busy and clearing the old result come before the render request, so the progress
        // message replaces the previous alert.
        _busy = true;
        _testResult = null;
        StateHasChanged();
        try
        {
            // The snapshot keeps the running test unaffected by edits made while it runs, and it
            // makes the success message name the provider that was actually tested.
            var settings = _settings.Clone();
            // Task.Run keeps the whole test, including any synchronous work before its first
            // await, off the UI thread; its Func<Task> overload unwraps, so error is the returned
            // string, and null means the connection succeeded.
            var error = await Task.Run(() => ExternalDbConnections.TestAsync(settings));
            _testResult = error is null
                ? (true, $"Connected to {ExternalDbProviders.DisplayName(settings.Provider)}.")
                : (false, error);
        }
        finally
        {
            // Runs even if the test throws; in that case _testResult stays null and the exception
            // leaves the handler. When the handler completes, the EventCallback re-renders the
            // dialog, showing the alert and enabling the buttons again.
            _busy = false;
        }
    }

    /// <summary>
    /// Returns the working object itself as the dialog's data.
    /// </summary>
    private void Confirm() => MudDialog.Close(DialogResult.Ok(_settings));

    /// <summary>
    /// Shows the dialog and resolves with the chosen settings, or <c>null</c> if the user backed out.
    /// </summary>
    public static async Task<ExternalDbSettings?> ShowAsync(
        IDialogService dialogs, ExternalDbSettings settings, string title, string confirmLabel)
    {
        // Typed keys bind each value to the parameter that the lambda names.
        var parameters = new DialogParameters<DatabaseSourceDialog>
        {
            { x => x.Settings, settings },
            { x => x.Title, title },
            { x => x.ConfirmLabel, confirmLabel }
        };

        // Escape and the close button both cancel the dialog, so they end the same way as the
        // Cancel button.
        var reference = await dialogs.ShowAsync<DatabaseSourceDialog>(null, parameters,
            new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true, CloseButton = true, CloseOnEscapeKey = true });
        var result = await reference.Result;
        // Yields settings only for a confirmed result carrying an ExternalDbSettings; any other
        // outcome, including a missing result, returns null.
        return result is not null && !result.Canceled && result.Data is ExternalDbSettings chosen
            ? chosen
            : null;
    }
}
