/*
 * Renders a help topic as a MudBlazor dialog, building the render tree by hand with a title bar, a
 * scrollable body and a Close button. The static ShowAsync opens it through the dialog service,
 * passing the topic as the only parameter, with a medium, full-width frame, a close icon and
 * Escape-to-close. BuildRenderTree reads Topic directly, so the topic must be set before the first
 * render. Every See-also link and the Close button call the cascaded dialog instance to close it,
 * so the component only works when hosted by the dialog service.
 */
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using HL7Insight.App.Help;

namespace HL7Insight.App.Components.Shared;

/// <summary>
/// Modal that shows one <see cref="HelpTopic"/> with the standard chrome, sections,
/// bullets and a "See also" list. Links inside cross-navigate the app and close the dialog.
/// </summary>
public class HelpDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the dialog host; the null-forgiving default means Close throws if the component
    /// is rendered outside a MudBlazor dialog.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// Required, because rendering dereferences Topic for its icon, title, summary and lists with
    /// no null check.
    /// </summary>
    [Parameter, EditorRequired] public HelpTopic Topic { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are constants tied to each call site, not counters, so Blazor's diff can
    /// match frames between renders; inside loops the same numbers repeat on each iteration by
    /// design.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenElement(2, "div");
            title.AddAttribute(3, "class", "d-flex gap-2 align-center");
            title.OpenComponent<MudIcon>(4);
            title.AddComponentParameter(5, "Icon", Topic.Icon);
            title.AddComponentParameter(6, "Color", Color.Primary);
            title.CloseComponent();
            title.OpenComponent<MudText>(8);
            title.AddComponentParameter(9, "Typo", Typo.h6);
            title.AddAttribute(10, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(11, Topic.Title);
                // Unlike AddContent, which HTML-encodes Topic.Title, this fixed suffix goes in as
                // raw markup.
                text.AddMarkupContent(12, " — how to use it");
            }));
            title.CloseComponent();
            title.CloseElement();
        }));

        builder.AddAttribute(13, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(14, "div");
            // Caps the body at 62% of the viewport height and scrolls it, so long topics keep the
            // title and actions visible; pr-2 leaves room for the scrollbar.
            content.AddAttribute(15, "style", "max-height:62vh; overflow-y:auto;");
            content.AddAttribute(16, "class", "pr-2");

            content.OpenComponent<MudText>(17);
            content.AddComponentParameter(18, "Typo", Typo.body1);
            content.AddComponentParameter(19, "Class", "mb-2");
            content.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, Topic.Summary)));
            content.CloseComponent();

            foreach (var section in Topic.Sections)
            {
                content.OpenComponent<MudText>(22);
                content.AddComponentParameter(23, "Typo", Typo.subtitle2);
                content.AddComponentParameter(24, "Color", Color.Primary);
                content.AddComponentParameter(25, "Class", "mt-4 mb-1");
                content.AddAttribute(26, "ChildContent", (RenderFragment)(text => text.AddContent(27, section.Heading)));
                content.CloseComponent();

                // Copied into a local so the ChildContent lambda captures this section's body; a
                // null body renders no paragraph, leaving just the heading.
                var body = section.Body;
                if (body is not null)
                {
                    content.OpenComponent<MudText>(28);
                    content.AddComponentParameter(29, "Typo", Typo.body2);
                    content.AddAttribute(30, "ChildContent", (RenderFragment)(text => text.AddContent(31, body)));
                    content.CloseComponent();
                }

                var bullets = section.Bullets;
                // The property pattern rejects both null and empty lists, so no empty ul is
                // emitted.
                if (bullets is { Count: > 0 })
                {
                    content.OpenElement(32, "ul");
                    content.AddAttribute(33, "style", "margin:4px 0 0 20px; padding:0;");
                    foreach (var bullet in bullets)
                    {
                        content.OpenElement(34, "li");
                        content.AddAttribute(35, "style", "margin-bottom:4px;");
                        content.OpenComponent<MudText>(36);
                        content.AddComponentParameter(37, "Typo", Typo.body2);
                        content.AddComponentParameter(38, "Class", "d-inline");
                        content.AddAttribute(39, "ChildContent", (RenderFragment)(text =>
                        {
                            // With a term, a bullet renders as "bold term — text", for example
                            // "Term — explanation"; without one, only the plain text appears, with
                            // no dash.
                            var term = bullet.Term;
                            if (term is not null)
                            {
                                text.OpenElement(40, "b");
                                text.AddContent(41, term);
                                text.CloseElement();
                                text.AddMarkupContent(42, " — ");
                            }
                            text.AddContent(43, bullet.Text);
                        }));
                        content.CloseComponent();
                        content.CloseElement();
                    }
                    content.CloseElement();
                }
            }

            var seeAlso = Topic.SeeAlso;
            // The divider and "See also" heading appear only when at least one link exists.
            if (seeAlso is { Count: > 0 })
            {
                content.OpenComponent<MudDivider>(44);
                content.AddComponentParameter(45, "Class", "my-3");
                content.CloseComponent();

                content.OpenComponent<MudText>(47);
                content.AddComponentParameter(48, "Typo", Typo.subtitle2);
                content.AddComponentParameter(49, "Color", Color.Primary);
                content.AddComponentParameter(50, "Class", "mb-1");
                content.AddAttribute(51, "ChildContent", (RenderFragment)(text => text.AddContent(52, "See also")));
                content.CloseComponent();

                // Each iteration's link variable is fresh, so every ChildContent lambda shows its
                // own link's text.
                foreach (var link in seeAlso)
                {
                    content.OpenComponent<MudLink>(53);
                    content.AddComponentParameter(54, "Href", link.Href);
                    content.AddComponentParameter(55, "Typo", Typo.body2);
                    content.AddComponentParameter(56, "Class", "d-block");
                    // Href drives the navigation while this click handler closes the dialog, so
                    // following a link leaves no modal open over the new page.
                    content.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close()));
                    content.AddAttribute(58, "ChildContent", (RenderFragment)(text => text.AddContent(59, link.Text)));
                    content.CloseComponent();
                }
            }

            content.CloseElement();
        }));

        // A single Close action; it closes without a result value, the same as the links and the
        // Escape key.
        builder.AddAttribute(60, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(61);
            actions.AddComponentParameter(62, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close()));
            actions.AddAttribute(63, "ChildContent", (RenderFragment)(text => text.AddContent(64, "Close")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>Opens the help dialog for a topic.</summary>
    public static Task ShowAsync(IDialogService dialogs, HelpTopic topic) =>
        dialogs.ShowAsync<HelpDialog>(null, new DialogParameters<HelpDialog>
        {
            { x => x.Topic, topic },
        }, new DialogOptions
        {
            MaxWidth = MaxWidth.Medium,
            FullWidth = true,
            CloseButton = true,
            CloseOnEscapeKey = true,
        });
}
