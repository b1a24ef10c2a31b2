/*
 * Keeps a nullable date-and-time value split into a date part and a time part, each edited in its
 * own picker. Each picker change updates its part and rebuilds the combined value, filling a
 * missing time with the start or end of the day. The last value sent to the parent is remembered,
 * so a parameter update reseeds the two parts only when the parent supplies a different value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace HL7Insight.App.Components.Shared;

/// <summary>
/// Combined date+time picker with a shared nullable DateTime value,
/// built from a MudDatePicker and a MudTimePicker side by side.
/// </summary>
public class DateTimeField : ComponentBase
{
    [Parameter] public DateTime? Value { get; set; }
    [Parameter] public EventCallback<DateTime?> ValueChanged { get; set; }
    [Parameter] public string Label { get; set; } = "";
    [Parameter] public string? HelperText { get; set; }

    /// <summary>
    /// Selecting a date with no time implies midnight start, or 23:59:59 for
    /// the upper end of a date range. The Time input shows the implied time
    /// as its helper text while no time is chosen.
    /// </summary>
    [Parameter] public bool IsEndOfRange { get; set; }

    private DateTime? _date;
    private TimeSpan? _time;
    /// <summary>
    /// Holds the last value emitted or seeded; OnParametersSet compares against it to tell an
    /// outside change from the echo of this component's own callback.
    /// </summary>
    private DateTime? _emitted;

    private TimeSpan ImpliedTime => IsEndOfRange ? new TimeSpan(23, 59, 59) : TimeSpan.Zero;
    private string ImpliedTimeText => IsEndOfRange ? "23:59:59" : "00:00";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex gap-1 align-start");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "width:165px;");
        builder.OpenComponent<MudDatePicker>(4);
        builder.AddComponentParameter(5, "Date", _date);
        builder.AddComponentParameter(6, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, OnDateChangedAsync));
        builder.AddComponentParameter(7, "Label", Label);
        builder.AddComponentParameter(8, "Clearable", true);
        builder.AddComponentParameter(9, "HelperText", HelperText);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(10, "\n    ");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "style", "width:120px;");
        builder.OpenComponent<MudTimePicker>(13);
        builder.AddComponentParameter(14, "Time", _time);
        builder.AddComponentParameter(15, "TimeChanged", EventCallback.Factory.Create<TimeSpan?>(this, OnTimeChangedAsync));
        builder.AddComponentParameter(16, "Label", "Time");
        builder.AddComponentParameter(17, "Clearable", true);
        // The time picker stays disabled until a date exists, so OnTimeChangedAsync only runs
        // while _date is set.
        builder.AddComponentParameter(18, "Disabled", _date == null);
        builder.AddComponentParameter(19, "HelperText", _date != null && _time == null ? ImpliedTimeText : null);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Re-seed only when Value genuinely changed externally (e.g. the
        // parent clears the filter programmatically) — this comparison also
        // stops our own ValueChanged callback from triggering a re-seed.
        if (Value == _emitted)
            return;

        _emitted = Value;
        _date = Value?.Date;
        // A seeded value at exactly midnight gives _time zero rather than null, so the time picker
        // shows 00:00 and no implied-time helper text.
        _time = Value?.TimeOfDay;
    }

    private Task OnDateChangedAsync(DateTime? date)
    {
        _date = date;
        if (date == null)
            _time = null;
        return EmitAsync();
    }

    private Task OnTimeChangedAsync(TimeSpan? time)
    {
        _time = time;
        return EmitAsync();
    }

    private async Task EmitAsync()
    {
        // Lifted addition: a null _date gives null. For example, a picked date with no time and
        // IsEndOfRange true yields that date at 23:59:59.
        var combined = _date?.Date + (_time ?? ImpliedTime);
        // _emitted is set before the callback, so the parent's re-render that passes this value
        // back returns early in OnParametersSet.
        _emitted = combined;
        Value = combined;
        await ValueChanged.InvokeAsync(combined);
    }
}
