using Avalonia.Media;

namespace Avalonia.Controls.Charts;

/// <summary>
/// Base class for charts with PlotAreaBackground but no axes
/// </summary>
public abstract class PlotAreaBackgroundChartBase : ChartBase
{
    /// <summary>
    /// Defines the PlotAreaBackground property
    /// </summary>
    public static readonly StyledProperty<IBrush?> PlotAreaBackgroundProperty =
        AvaloniaProperty.Register<PlotAreaBackgroundChartBase, IBrush?>("PlotAreaBackground");

    static PlotAreaBackgroundChartBase()
    {
        AffectsRender<PlotAreaBackgroundChartBase>(PlotAreaBackgroundProperty);
    }
}
