/*
 * Compares two multi-line messages row by row and shows them in two side-by-side panes with the
 * differing fields highlighted. OnParametersSet splits both texts into non-empty lines, pairs them
 * by position and stores one row per pair with the field indexes that differ. BuildRenderTree
 * walks those rows once per pane. RenderSide rejoins each side's fields with | and wraps each
 * changed index in a tinted span, so both panes mark the same positions.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace HL7Insight.App.Components.Shared;

/// <summary>
/// Side-by-side segment diff for the resend-preview modal. Both panes render
/// the exact same line count (padding with an empty line if one side has
/// fewer segments) and highlight the |-delimited fields that differ within
/// a row.
/// </summary>
public class DiffView : ComponentBase
{
    [Parameter] public string Original { get; set; } = "";
    [Parameter] public string Modified { get; set; } = "";

    private List<DiffRow> _rows = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex gap-2");
        builder.AddAttribute(2, "style", "font-family: Consolas, monospace; font-size: 12px;");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "style", "flex:1; overflow-x:auto;");
        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.subtitle2);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(title => title.AddContent(8, "Original")));
        builder.CloseComponent();
        foreach (var row in _rows)
        {
            builder.OpenElement(9, "div");
            // A row present only on the right tints the whole left line instead of single fields,
            // because no field indexes are flagged for it.
            builder.AddAttribute(10, "style", "white-space:pre; " + (row.LeftMissing ? "background:#ffecec;" : ""));
            builder.AddContent(11, RenderSide(row.Left, row.ChangedFields, "#ffd6d6"));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(12, "\n    ");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "style", "flex:1; overflow-x:auto;");
        builder.OpenComponent<MudText>(15);
        builder.AddComponentParameter(16, "Typo", Typo.subtitle2);
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(title => title.AddContent(18, "Modified")));
        builder.CloseComponent();
        foreach (var row in _rows)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "style", "white-space:pre; " + (row.RightMissing ? "background:#e6ffe6;" : ""));
            builder.AddContent(21, RenderSide(row.Right, row.ChangedFields, "#c9f7c9"));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Splitting on both CR and LF with empty entries dropped handles CRLF and lone CR endings
        // alike and discards blank lines. Rows then pair by position, so one inserted segment
        // makes every later row differ.
        var origLines = Original.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).ToList();
        var modLines = Modified.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).ToList();

        _rows = [];
        var max = Math.Max(origLines.Count, modLines.Count);
        for (var i = 0; i < max; i++)
        {
            // A shorter side is padded with an empty string, which splits into a single empty
            // field and renders an empty line, keeping both panes the same height.
            var left = i < origLines.Count ? origLines[i] : "";
            var right = i < modLines.Count ? modLines[i] : "";

            // Field-level compare inside the row: flag exactly which |
            // delimited fields differ so RenderSide can highlight just those.
            var leftFields = left.Split('|');
            var rightFields = right.Split('|');
            var changed = new HashSet<int>();
            // Fields are compared only when both lines exist and differ. For example, X|1|a
            // against X|1|b flags index 2. X|1 against X|1|b also flags index 2, because the
            // absent field counts as null, and only the right pane has a field to highlight there.
            if (!string.Equals(left, right, StringComparison.Ordinal) && left.Length > 0 && right.Length > 0)
            {
                for (var f = 0; f < Math.Max(leftFields.Length, rightFields.Length); f++)
                {
                    var lv = f < leftFields.Length ? leftFields[f] : null;
                    var rv = f < rightFields.Length ? rightFields[f] : null;
                    if (!string.Equals(lv, rv, StringComparison.Ordinal))
                        changed.Add(f);
                }
            }

            _rows.Add(new DiffRow(
                Left: leftFields,
                Right: rightFields,
                ChangedFields: changed,
                LeftMissing: left.Length == 0 && right.Length > 0,
                RightMissing: right.Length == 0 && left.Length > 0));
        }
    }

    /// <summary>
    /// ChangedFields is one set shared by both sides, so the same index is highlighted in each
    /// pane.
    /// </summary>
    private sealed record DiffRow(
        string[] Left,
        string[] Right,
        HashSet<int> ChangedFields,
        bool LeftMissing,
        bool RightMissing);

    /// <summary>
    /// Renders the fields joined with | and highlights the changed ones.
    /// </summary>
    private static RenderFragment RenderSide(string[] fields, HashSet<int> changedFields, string highlight) => builder =>
    {
        for (var f = 0; f < fields.Length; f++)
        {
            // The separator goes before every field but the first, so the rendered text equals the
            // original line.
            if (f > 0) builder.AddContent(f * 4, "|");
            if (changedFields.Contains(f))
            {
                // Each field takes its own block of four sequence numbers, f*4 to f*4+3, so the
                // numbers rise with the loop and do not repeat across fields.
                builder.OpenElement(f * 4 + 1, "span");
                builder.AddAttribute(f * 4 + 2, "style", $"background:{highlight}; border-radius:2px;");
                builder.AddContent(f * 4 + 3, fields[f]);
                builder.CloseElement();
            }
            else
            {
                builder.AddContent(f * 4 + 1, fields[f]);
            }
        }
    };
}
