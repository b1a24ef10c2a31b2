/*
 * Explains why a search expression did not match an HL7 message. It shows either the expression's
 * syntax error, or the message text with the located fields highlighted and a list of paths whose
 * segments are absent. OnParametersSet does the work each time the parameters change: it parses
 * Expression, locates its paths in Message, and stores the locations, the highlight ranges and the
 * missing paths in fields. BuildRenderTree and Highlighted only read those fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HL7Insight.Core.Search;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace HL7Insight.App.Components.Shared {
    public class ExpressionFailureView : ComponentBase {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
            // A non-null SyntaxError takes priority: only the parse message renders, and the
            // return skips the missing-segment list and the highlighted text.
            string syntaxError = SyntaxError;
            if (syntaxError != null) {
                __builder.OpenComponent<MudBlazor.MudText>(0);
                __builder.AddComponentParameter(1, "Typo", MudBlazor.Typo.caption);
                __builder.AddComponentParameter(2, "Color", MudBlazor.Color.Error);
                __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 => {
                    __builder2.AddContent(4, "Expression does not parse: ");
                    __builder2.AddContent(5, syntaxError);
                }));
                __builder.CloseComponent();
                return;
            }
            // The missing list and the highlighted text are independent, so either can appear
            // without the other.
            if (_missing.Count > 0) {
                __builder.OpenComponent<MudBlazor.MudText>(6);
                __builder.AddComponentParameter(7, "Typo", MudBlazor.Typo.caption);
                __builder.AddComponentParameter(8, "Class", "d-block mb-1");
                __builder.AddAttribute(9, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 => {
                    __builder2.AddMarkupContent(10, "\n            Not present in this message: ");
                    __builder2.OpenElement(11, "strong");
                    __builder2.AddContent(12, string.Join(", ", _missing));
                    __builder2.CloseElement();
                }));
                __builder.CloseComponent();
            }
            if (_ranges.Count > 0) {
                __builder.AddContent(13, Highlighted());
            }
        }
        /// <summary>
        /// Null means the caller parsed Expression successfully; OnParametersSet then does its own
        /// parsing.
        /// </summary>
        [Parameter] public string SyntaxError { get; set; }
        
        [Parameter, EditorRequired] public string Message { get; set; } = "";
        [Parameter, EditorRequired] public string Expression { get; set; } = "";

        private IReadOnlyList<FieldLocation> _locations = Array.Empty<FieldLocation>();
        private IReadOnlyList<(int Start, int End)> _ranges = Array.Empty<(int Start, int End)>();
        private List<string> _missing = new();

        /// <summary>
        /// All three fields are reset first, so a new Message or Expression never shows results
        /// left over from the previous one.
        /// </summary>
        protected override void OnParametersSet() {
            _locations = Array.Empty<FieldLocation>();
            _ranges = Array.Empty<(int Start, int End)>();
            _missing = new();
            if (SyntaxError is not null || string.IsNullOrEmpty(Message)) return;
            try {
                _locations = ExpressionLocator.Locate(Message,
                             ExpressionLocator.ExtractPaths(QueryParser.Parse(Expression)));
            } catch (QuerySyntaxException) { return; }
            _ranges = ExpressionLocator.Ranges(_locations);
            // Distinct collapses several locations with the same path into one name in the list.
            _missing = _locations
                .Where(l => l.Kind == FieldLocationKind.SegmentMissing)
                .Select(l => l.Path.ToString()).Distinct().ToList();
        }
        /// <summary>
        /// Walks _ranges in order with a cursor, copying plain text between ranges. A range that
        /// starts before the cursor, such as one overlapping the previous range, is skipped whole.
        /// Example: with "ABCDEF" and ranges (1,3), (2,4), (4,4), the output is A, then B and C
        /// marked, then D, then an empty-range bar, then EF.
        /// </summary>
        private MarkupString Highlighted() {
            var build = new System.Text.StringBuilder(
                "<pre style=\"font-family:monospace; font-size:0.8rem; white-space:pre-wrap; word-break:break-all; margin:0;\">");
            int cursor = 0;
            foreach ((int start, int end) in _ranges) {
                if (start < cursor) continue;
                // The result is emitted as raw markup, so every slice of the message is
                // HTML-encoded to keep characters such as < and & as text.
                build.Append(System.Net.WebUtility.HtmlEncode(Message[cursor..start]));
                if (end > start) {
                    build.Append("<mark style=\"background:#ffe082; padding:0;\">")
                         .Append(System.Net.WebUtility.HtmlEncode(Message[start..end]))
                         .Append("</mark>");
                } else {
                    // A zero-length range has no text to mark, so it is drawn as a thin
                    // error-colored bar at that position.
                    build.Append("<span style=\"border-left:2px solid var(--mud-palette-error); margin:0 1px;\" title=\"empty\"></span>");
                }
                cursor = end;
            }
            // Copies whatever follows the last rendered range, or the whole message if there were
            // no ranges.
            build.Append(System.Net.WebUtility.HtmlEncode(Message[cursor..]));
            build.Append("</pre>");
            return new MarkupString(build.ToString());
        }
    }
}
