using Avalonia.Media;

namespace Avalonia.Controls.Charts.Rendering.Cartesian;

/// <summary>
/// A range of axis values.
/// </summary>
internal readonly record struct AxisRange(double Min, double Max)
{
    public double Size => Max - Min;

    /// <summary>
    /// Scales the range by <paramref name="factor"/> around the value at <paramref name="fraction"/> of it.
    /// </summary>
    public AxisRange ZoomAt(double fraction, double factor)
    {
        var at = Min + fraction * Size;
        return new AxisRange(at - (at - Min) * factor, at + (Max - at) * factor);
    }

    public AxisRange Shift(double by) => new(Min + by, Max + by);
}

/// <summary>
/// The ranges a cartesian chart shows: X, the vertical axis and the secondary vertical axis.
/// </summary>
internal readonly record struct CartesianView(AxisRange X, AxisRange Y, AxisRange Y2);

/// <summary>
/// A data point of a series: its item's index, X, value, category and item.
/// </summary>
internal readonly record struct CartesianPoint(int Index, double X, double Value, object? Category, object? DataItem);

/// <summary>
/// The points read from a series, its colour and whether it is plotted against the secondary vertical axis.
/// </summary>
internal sealed record SeriesPoints(CartesianSeries Series, IBrush Brush, bool Secondary, List<CartesianPoint> Points);

/// <summary>
/// An axis as laid out for one render pass: side, range, step, ticks with their labels, title and the room it takes.
/// </summary>
internal sealed class AxisLayout(ChartAxis axis, ChartAxisPosition side, AxisRange range, double step)
{
    public ChartAxis Axis { get; } = axis;
    public ChartAxisPosition Side { get; } = side;
    public AxisRange Range { get; } = range;
    public double Step { get; } = step;
    public bool IsHorizontal => Side is ChartAxisPosition.Top or ChartAxisPosition.Bottom;
    public List<(double Value, FormattedText? Label)> Ticks { get; } = new();
    public FormattedText? Title { get; set; }
    public double LabelExtent { get; set; }
    public double Size { get; set; }
}
