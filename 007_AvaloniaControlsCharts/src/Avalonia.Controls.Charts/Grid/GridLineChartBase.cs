using Avalonia.Media;

namespace Avalonia.Controls.Charts;

/// <summary>
/// Base class for charts with grid lines only (no axes)
/// </summary>
public abstract class GridLineChartBase : ChartBase
{
    /// <summary>
    /// Defines the GridLineBrush property
    /// </summary>
    public static readonly StyledProperty<IBrush?> GridLineBrushProperty =
        AvaloniaProperty.Register<GridLineChartBase, IBrush?>("GridLineBrush");

    static GridLineChartBase()
    {
        AffectsRender<GridLineChartBase>(GridLineBrushProperty);
    }

    public IBrush? GridLineBrush
    {
        get => GetValue(GridLineBrushProperty);
        set => SetValue(GridLineBrushProperty, value);
    }
}
