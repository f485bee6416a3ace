using Avalonia.Media;

namespace Avalonia.Controls.Charts;

/// <summary>
/// Base class for charts with axes but no grid lines
/// </summary>
public abstract class AxisChartBase : ChartBase
{
    /// <summary>
    /// Defines the AxisBrush property
    /// </summary>
    public static readonly StyledProperty<IBrush?> AxisBrushProperty =
        AvaloniaProperty.Register<AxisChartBase, IBrush?>("AxisBrush");

    static AxisChartBase()
    {
        AffectsRender<AxisChartBase>(AxisBrushProperty);
    }
}
