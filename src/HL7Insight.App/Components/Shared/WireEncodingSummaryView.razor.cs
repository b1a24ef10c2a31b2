/*
 * Renders a wire-encoding summary and, for its problem lists, builds a small nested component that
 * shows each problem as a bulleted item. When the supplied total exceeds the list, it adds a count
 * of the problems left out. RenderProblems wraps that component in a RenderFragment, so markup can
 * pass in a list and its total.
 */
namespace HL7Insight.App.Components.Shared;

using HL7Insight.Core.Resubmission;

public partial class WireEncodingSummaryView
{
    [Microsoft.AspNetCore.Components.Parameter]
    [Microsoft.AspNetCore.Components.EditorRequired]
    public WireEncodingSummary Summary { get; set; }

    /// <summary>
    /// Total counts every problem, while problems may be a shorter sample: for example, 3 shown of
    /// 10 produces "…and 7 more."
    /// </summary>
    private static Microsoft.AspNetCore.Components.RenderFragment RenderProblems(IReadOnlyList<WireEncodingProblem> problems, long total) => builder =>
    {
        builder.OpenComponent<ProblemList>(0);
        builder.AddComponentParameter(1, nameof(ProblemList.Problems), problems);
        builder.AddComponentParameter(2, nameof(ProblemList.Total), total);
        builder.CloseComponent();
    };

    private sealed class ProblemList : Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "ul");
            builder.AddAttribute(1, "style", "margin:6px 0 0; padding-left:20px;");
            foreach (WireEncodingProblem problem in Problems)
            {
                // Sequence numbers stay fixed inside the loop, because Blazor's diffing keys them
                // to source positions.
                builder.OpenElement(2, "li");
                builder.AddContent(3, $"#{problem.Sequence:N0} ({problem.Origin}) — {problem.Detail}");
                builder.CloseElement();
            }
            // Shows no extra item when Total is at or below the list count.
            if (Total > Problems.Count)
            {
                builder.OpenElement(4, "li");
                builder.AddContent(5, $"…and {Total - Problems.Count:N0} more.");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        [Microsoft.AspNetCore.Components.Parameter]
        public IReadOnlyList<WireEncodingProblem> Problems { get; set; } = Array.Empty<WireEncodingProblem>();

        [Microsoft.AspNetCore.Components.Parameter]
        public long Total { get; set; }
    }
}
