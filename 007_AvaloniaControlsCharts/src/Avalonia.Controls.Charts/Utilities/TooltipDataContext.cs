namespace Avalonia.Controls.Charts;

/// <summary>
/// Base class for tooltip data context. Provides strongly-typed access to tooltip data for XAML binding.
/// </summary>
public class TooltipDataContext
{
    /// <summary>
    /// Gets the category value (X-axis value) for this data point.
    /// </summary>
    public object? Category { get; init; }

    /// <summary>
    /// Gets the data value (Y-axis value or Height for financial/heatmap charts).
    /// </summary>
    public double Value { get; init; }

    /// <summary>
    /// Gets the original data item (e.g., OhlcData, HeatmapData).
    /// </summary>
    public object? DataItem { get; init; }

    /// <summary>
    /// Gets the series this data point belongs to.
    /// </summary>
    public ChartSeries? Series { get; init; }

    /// <summary>
    /// Gets the index of the data point in the series.
    /// </summary>
    public int DataPointIndex { get; init; }
}
