/*
 * Draws a flex row holding a page title, an optional help icon button that opens a help dialog for
 * the topic, and optional actions. When Feature is set, the actions appear only while
 * LicenseService reports that feature as unlocked. The component subscribes to License.Changed in
 * OnInitialized and unsubscribes in Dispose, so the row redraws when the license state changes.
 */
using HL7Insight.App.Services;
using HL7Insight.Core.Licensing;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace HL7Insight.App.Components.Shared;

/// <summary>
/// The title row every feature page repeats: the page name, a "How to use"
/// button when the page has a <see cref="HL7Insight.App.Help.HelpTopic"/>, and
/// a feature's actions. The title and its help live together, so the help
/// button is on every page that names a topic.
/// </summary>
public class PageHeader : ComponentBase, IDisposable
{
    [Parameter] public string? Title { get; set; }
    [Parameter] public HL7Insight.App.Help.HelpTopic? Help { get; set; }
    [Parameter] public RenderFragment? Actions { get; set; }
    /// <summary>
    /// Gate the actions behind this feature's Pro entitlement: while the
    /// feature is locked, the actions are not rendered.
    /// </summary>
    [Parameter] public PaidFeature? Feature { get; set; }
    [Parameter] public Typo TitleTypo { get; set; } = Typo.h5;
    /// <summary>
    /// Appended after the fixed layout classes; replacing it drops the default bottom margin.
    /// </summary>
    [Parameter] public string Class { get; set; } = "mb-3";

    [Inject] private LicenseService License { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;

    /// <summary>
    /// Whether to subscribe is decided once, from the value Feature has at initialization; Dispose
    /// checks the same condition.
    /// </summary>
    protected override void OnInitialized()
    {
        // A header that gates its actions must re-render when the license
        // changes; one that does not has nothing to re-render for.
        if (Feature is not null)
            License.Changed += Refresh;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-center gap-2 " + Class);

        builder.OpenComponent<MudText>(2);
        builder.AddComponentParameter(3, "Typo", TitleTypo);
        // Title wins, then the help topic's title, otherwise an empty string.
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, Title ?? Help?.Title ?? "")));
        builder.CloseComponent();

        if (Help is { } topic)
        {
            builder.OpenComponent<MudTooltip>(6);
            builder.AddComponentParameter(7, "Text", "How to use " + topic.Title);
            builder.AddComponentParameter(8, "Placement", Placement.Bottom);
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(tooltip =>
            {
                tooltip.OpenComponent<MudIconButton>(10);
                tooltip.AddComponentParameter(11, "Icon", Icons.Material.Outlined.HelpOutline);
                tooltip.AddComponentParameter(12, "Color", Color.Primary);
                tooltip.AddComponentParameter(13, "Size", Size.Small);
                tooltip.AddComponentParameter(14, "Class", "ml-n1");
                tooltip.AddComponentParameter(15, "aria-label", "How to use " + topic.Title);
                tooltip.AddComponentParameter(16, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => HelpDialog.ShowAsync(Dialogs, topic)));
                tooltip.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // Actions render when no Feature is set or the feature is unlocked. While the feature is
        // locked nothing is drawn in their place.
        if (Actions is not null && (Feature is not { } feature || License.IsUnlocked(feature)))
            builder.AddContent(17, Actions);

        builder.CloseElement();
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, so a Changed event raised on
    /// another thread still triggers a proper redraw.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Uses the same condition as OnInitialized, so only a handler that was added gets removed.
        if (Feature is not null)
            License.Changed -= Refresh;
    }
}
