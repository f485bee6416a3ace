using Avalonia.Media;

namespace Avalonia.Controls.Charts;

/// <summary>
/// Base class for charts with both axes and grid lines
/// </summary>
public abstract class AxisGridChartBase : GridLineChartBase
{
    /// <summary>
    /// Defines the AxisBrush property
    /// </summary>
    public static readonly StyledProperty<IBrush?> AxisBrushProperty =
        AxisChartBase.AxisBrushProperty.AddOwner<AxisGridChartBase>();

    static AxisGridChartBase()
    {
        AffectsRender<AxisGridChartBase>(AxisBrushProperty);
    }

    public IBrush? AxisBrush
    {
        get => GetValue(AxisBrushProperty);
        set => SetValue(AxisBrushProperty, value);
    }
}
