using Avalonia.Media;

namespace Avalonia.Controls.Charts;

/// <summary>
/// Base class for charts with both axes / grid lines AND PlotAreaBackground
/// </summary>
public abstract class AxisGridPlotAreaChartBase : AxisGridChartBase
{
    /// <summary>
    /// Defines the PlotAreaBackground property
    /// </summary>
    public static readonly StyledProperty<IBrush?> PlotAreaBackgroundProperty =
        PlotAreaBackgroundChartBase.PlotAreaBackgroundProperty.AddOwner<AxisGridPlotAreaChartBase>();

    static AxisGridPlotAreaChartBase()
    {
        AffectsRender<AxisGridPlotAreaChartBase>(PlotAreaBackgroundProperty);
    }

    public IBrush? PlotAreaBackground
    {
        get => GetValue(PlotAreaBackgroundProperty);
        set => SetValue(PlotAreaBackgroundProperty, value);
    }
}
