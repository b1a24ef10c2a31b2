/*
 * Renders one HL7 segment as a three-column table of path, dictionary label with type and
 * optionality hints plus an issue icon, and value, built directly with a render tree builder. Each
 * editable field gets a text box whose committed change goes through OnEdit, which writes the raw
 * text back into the segment and raises FieldEdited only when the text actually differs. Under
 * each box, Breakdown splits the current raw value into repetitions, components and subcomponents
 * using the segment's encoding, labelling components from the dictionary. IssueFor attaches the
 * first matching validation issue to each row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HL7Insight.Core.Dictionary;
using HL7Insight.Core.Parsing;
using HL7Insight.Core.Validation;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace HL7Insight.App.Components.Shared;

/// <summary>
/// "Form" view of a single segment: one row per field, label from the dictionary, the raw value in a
/// text box, with repetitions / components / subcomponents broken down beneath it. Edits are written
/// straight back into <see cref="Segment"/>. MSH-1 and MSH-2 are shown read-only.
/// Fields with an issue get a warning icon beside their label.
/// </summary>
public class SegmentEditor : ComponentBase
{
    private const string WarningIconSvg = Icons.Material.Filled.Warning;

    [Parameter, EditorRequired] public Segment Segment { get; set; } = null!;
    [Parameter, EditorRequired] public Hl7Encoding Encoding { get; set; } = null!;
    /// <summary>
    /// Used only by IssueFor: above 1 it also lets occurrence-prefixed locations such as "PID[2]-5"
    /// match; 1 or less matches plain paths only.
    /// </summary>
    [Parameter] public int Occurrence { get; set; } = 1;
    [Parameter] public IReadOnlyList<ValidationIssue> Issues { get; set; } = Array.Empty<ValidationIssue>();

    /// <summary>
    /// Fires after a field box changes the model: field number, previous raw text, new raw text. The
    /// segment has already been mutated (raw + parsed view kept in sync) when this is invoked.
    /// </summary>
    [Parameter] public EventCallback<(int Field, string OldRaw, string NewRaw)> FieldEdited { get; set; }

    private static Hl7Dictionary Dict => Hl7Dictionary.Instance;

    /// <summary>
    /// Indent is multiplied by 14 pixels when rendered; repetition headers are rendered italic and
    /// ignore Indent.
    /// </summary>
    private sealed record BreakdownLine(string Text, int Indent, bool IsRepetitionHeader = false);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per call site so Blazor's diff can match frames
        // between renders; the loop reuses the same numbers on every row.
        builder.OpenComponent<MudSimpleTable>(0);
        builder.AddComponentParameter(1, "Dense", true);
        builder.AddComponentParameter(2, "Hover", true);
        builder.AddComponentParameter(3, "Class", "mb-2");
        builder.AddComponentParameter(4, "Style", "table-layout:fixed;");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(table =>
        {
            // The first two columns have fixed widths under table-layout:fixed, so long values
            // wrap inside the third column instead of widening the table.
            table.AddMarkupContent(6, "<colgroup><col style=\"width:110px\"><col style=\"width:260px\"><col></colgroup>");
            table.OpenElement(7, "tbody");
            // Fields are numbered from 1 to FieldCount inclusive, matching HL7 field numbering.
            for (int f = 1; f <= Segment.FieldCount; f++)
            {
                // The for variable is shared across iterations, so the ValueChanged lambda must
                // capture this per-row copy; otherwise every box would edit field FieldCount + 1.
                int field = f;
                string raw = Segment.GetFieldRaw(field);
                FieldDef? def = Dict.GetField(Segment.Name, field);
                // In HL7 MSH-1 and MSH-2 are the field separator and encoding characters
                // themselves, so they are shown as plain text with no text box or breakdown.
                bool readOnly = Segment.IsMsh && (field == 1 || field == 2);
                // The path, e.g. "PID-5", is both the first column's text and the key IssueFor
                // compares against issue locations.
                string path = $"{Segment.Name}-{field}";
                ValidationIssue? issue = IssueFor(path);

                table.OpenElement(8, "tr");

                table.OpenElement(9, "td");
                table.AddAttribute(10, "style", "font-family:monospace;");
                table.AddContent(11, path);
                table.CloseElement();

                table.OpenElement(13, "td");
                table.AddContent(14, def?.Name ?? "");
                if (def != null)
                {
                    table.OpenElement(15, "span");
                    table.AddAttribute(16, "class", "ml-1");
                    // The tooltip reads e.g. "XPN · Required · repeating", with the optionality
                    // code expanded by OptionalityWord.
                    table.AddAttribute(17, "title",
                        def.DataType + " · " + OptionalityWord(def.Optionality) + (def.Repeats ? " · repeating" : ""));
                    // Required fields are tinted with the error color, all others with secondary
                    // text color.
                    table.AddAttribute(18, "style", "font-size:11px; color:"
                        + (def.Optionality == "R" ? "var(--mud-palette-error)" : "var(--mud-palette-text-secondary)") + ";");
                    table.AddMarkupContent(19, " (");
                    table.AddContent(20, def.DataType);
                    table.AddContent(21, ", ");
                    table.AddContent(22, def.Optionality);
                    table.AddContent(23, def.Repeats ? ", rep" : "");
                    table.AddMarkupContent(24, ") ");
                    table.CloseElement();
                }
                if (issue != null)
                {
                    table.OpenComponent<MudTooltip>(25);
                    table.AddComponentParameter(26, "Text", issue.Message);
                    table.AddAttribute(27, "ChildContent", (RenderFragment)(tip =>
                    {
                        tip.OpenComponent<MudIcon>(28);
                        tip.AddComponentParameter(29, "Icon", WarningIconSvg);
                        tip.AddComponentParameter(30, "Color",
                            issue.Severity == IssueSeverity.Error ? Color.Error : Color.Warning);
                        tip.AddComponentParameter(31, "Size", Size.Small);
                        tip.AddComponentParameter(32, "Class", "ml-1");
                        tip.CloseComponent();
                    }));
                    table.CloseComponent();
                }
                table.CloseElement();

                table.OpenElement(34, "td");
                if (readOnly)
                {
                    table.OpenElement(35, "span");
                    table.AddAttribute(36, "style", "font-family:monospace;");
                    table.AddContent(37, raw);
                    table.CloseElement();
                }
                else
                {
                    table.OpenComponent<MudTextField<string>>(38);
                    table.AddComponentParameter(39, "Value", raw);
                    // A null value from the box is turned into an empty string; with Immediate
                    // false the callback fires when the edit is committed, not on each keystroke.
                    table.AddComponentParameter(40, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, v => OnEdit(field, v ?? string.Empty)));
                    table.AddComponentParameter(41, "Variant", Variant.Text);
                    table.AddComponentParameter(42, "Margin", Margin.Dense);
                    table.AddComponentParameter(43, "Style", "font-family:monospace;");
                    table.AddComponentParameter(44, "Immediate", false);
                    table.CloseComponent();

                    // The breakdown is recomputed from raw at every render, so after an edit it
                    // follows the new value on re-render.
                    var lines = Breakdown(field, raw);
                    if (lines != null && lines.Count > 0)
                    {
                        table.OpenElement(45, "div");
                        table.AddAttribute(46, "class", "ml-4 mt-1");
                        table.AddAttribute(47, "style", "font-size:12px; color:var(--mud-palette-text-secondary);");
                        foreach (var line in lines)
                        {
                            if (line.IsRepetitionHeader)
                            {
                                table.OpenElement(48, "div");
                                table.AddAttribute(49, "style", "font-style:italic; margin-top:3px;");
                                table.AddContent(50, line.Text);
                                table.CloseElement();
                            }
                            else
                            {
                                table.OpenElement(51, "div");
                                table.AddAttribute(52, "style",
                                    "font-family:monospace; margin-left:" + (line.Indent * 14).ToString() + "px;");
                                table.AddContent(53, line.Text);
                                table.CloseElement();
                            }
                        }
                        table.CloseElement();
                    }
                }
                table.CloseElement();

                table.CloseElement();
            }
            table.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Worked example with ~ as repetition and ^ as component separator, raw "A^B~C": two
    /// repetitions, so a header "repetition 1 of 2", then lines for components 1 = A and 2 = B at
    /// indent 1, then "repetition 2 of 2" and, since "C" has no component separator, a single
    /// field-level line "C" at indent 1.
    /// </summary>
    private List<BreakdownLine> Breakdown(int field, string raw)
    {
        var lines = new List<BreakdownLine>();
        var reps = Hl7Value.SplitRepetitions(raw, Encoding);
        bool repeats = reps.Length > 1;
        // A single, unrepeated value without a component separator yields an empty list, so no
        // breakdown block is drawn; a value holding only subcomponent separators also yields
        // nothing.
        if (!repeats && !raw.Contains(Encoding.ComponentSeparator)) return lines; // nothing to break down

        // When there are repetitions, every content line sits one level under its repetition
        // header.
        int baseIndent = repeats ? 1 : 0;
        for (int r = 0; r < reps.Length; r++)
        {
            var rep = reps[r];
            if (repeats) lines.Add(new BreakdownLine($"repetition {r + 1} of {reps.Length}", 0, true));

            var comps = Hl7Value.SplitComponents(rep, Encoding);
            // A repetition with no components is listed as a whole only when repeating; the
            // non-repeating case already returned above.
            if (comps.Length == 1 && !rep.Contains(Encoding.ComponentSeparator))
            {
                if (repeats) lines.Add(new BreakdownLine($"{Segment.Name}-{field} = {rep}", baseIndent, false));
                continue;
            }
            for (int c = 0; c < comps.Length; c++)
            {
                var comp = comps[c];
                // Component numbers passed to the dictionary are 1-based; a null name leaves the
                // label off.
                string name = Dict.GetComponentName(Segment.Name, field, c + 1);
                string label = name != null ? $" ({name})" : "";
                lines.Add(new BreakdownLine($"{Segment.Name}-{field}-{c + 1}{label} = {comp}", baseIndent, false));
                // Subcomponents are listed one level deeper, and only when the component actually
                // contains the subcomponent separator.
                if (!comp.Contains(Encoding.SubcomponentSeparator)) continue;
                var subs = Hl7Value.SplitSubcomponents(comp, Encoding);
                for (int s = 0; s < subs.Length; s++)
                    lines.Add(new BreakdownLine($"{Segment.Name}-{field}-{c + 1}-{s + 1} = {subs[s]}",
                                                baseIndent + 1, false));
            }
        }
        return lines;
    }

    /// <summary>
    /// Expands optionality codes for the tooltip; any unrecognised code is shown as it is.
    /// </summary>
    private static string OptionalityWord(string optionality) => optionality switch
    {
        "R" => "Required",
        "O" => "Optional",
        "C" => "Conditional",
        "B" => "Backward compatibility",
        _ => optionality,
    };

    /// <summary>First issue on this field (base path, ignoring any occurrence prefix difference).</summary>
    private ValidationIssue? IssueFor(string basePath)
    {
        // For example, segment PID with Occurrence 2 gives the prefix "PID[2]-"; at Occurrence 1
        // only exact path matches count.
        string? withOcc = Occurrence > 1 ? $"{Segment.Name}[{Occurrence}]-" : null;
        // Split('-')[1] is the field number, so base path "PID-5" also accepts a location like
        // "PID[2]-5"; an exact "PID-5" matches whatever the occurrence.
        return Issues.FirstOrDefault(i => i.Location == basePath
            || (withOcc != null && i.Location.StartsWith(withOcc, StringComparison.Ordinal)
                                && i.Location.EndsWith("-" + basePath.Split('-')[1], StringComparison.Ordinal)));
    }

    private Task OnEdit(int field, string newValue)
    {
        string oldValue = Segment.GetFieldRaw(field);
        // Re-committing unchanged text does nothing and raises no event.
        if (oldValue == newValue) return Task.CompletedTask;
        Segment.SetFieldRaw(field, newValue);
        // Returning the callback's task lets the Blazor event pipeline await the handler before
        // the component re-renders.
        return FieldEdited.InvokeAsync((field, oldValue, newValue));
    }
}
