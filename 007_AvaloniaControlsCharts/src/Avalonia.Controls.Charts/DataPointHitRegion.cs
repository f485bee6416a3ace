namespace Avalonia.Controls.Charts;

/// <summary>
/// The area a drawn data point covers, with the point's data, for hover and click.
/// </summary>
/// <param name="Source">The series or indicator that drew the point.</param>
/// <param name="Selectable">The series a click on the point selects, if any.</param>
internal readonly record struct DataPointHitRegion(
    object? Source,
    object? Selectable,
    int DataPointIndex,
    double Value,
    object? Category,
    object? DataItem,
    Rect Bounds);

/// <summary>
/// Describes the data point that was pressed.
/// </summary>
internal sealed class DataPointClickedEventArgs : EventArgs
{
    public DataPointClickedEventArgs(ChartSeries? series, int dataPointIndex, double value, object? category)
    {
        Series = series;
        DataPointIndex = dataPointIndex;
        Value = value;
        Category = category;
    }

    public ChartSeries? Series { get; }

    public int DataPointIndex { get; }

    public double Value { get; }

    public object? Category { get; }
}
