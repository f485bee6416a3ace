using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Charts.Rendering.Cartesian;
using Avalonia.Controls.Charts.Utilities;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Avalonia.Controls.Charts;

/// <summary>
/// CartesianCharts are charts that plot in rectangular patterns such as Bar and Line charts
/// </summary>
public partial class CartesianChart : AxisGridPlotAreaChartBase
{
	public static readonly StyledProperty<ChartAxis> HorizontalAxisProperty = AvaloniaProperty.Register<CartesianChart, ChartAxis>("HorizontalAxis");
	public static readonly StyledProperty<ChartAxis> VerticalAxisProperty = AvaloniaProperty.Register<CartesianChart, ChartAxis>("VerticalAxis");
	public static readonly StyledProperty<ChartAxis> SecondaryVerticalAxisProperty = AvaloniaProperty.Register<CartesianChart, ChartAxis>("SecondaryVerticalAxis");

	public static readonly StyledProperty<IEnumerable<CartesianSeries>> SeriesSourceProperty = AvaloniaProperty.Register<CartesianChart, IEnumerable<CartesianSeries>>(
		nameof(SeriesSource));

	public static readonly StyledProperty<CrosshairMode> CrosshairModeProperty =
		AvaloniaProperty.Register<CartesianChart, CrosshairMode>(nameof(CrosshairMode), CrosshairMode.None);

	public static readonly StyledProperty<IBrush?> CrosshairStrokeProperty =
		AvaloniaProperty.Register<CartesianChart, IBrush?>(nameof(CrosshairStroke));

	public static readonly StyledProperty<double> CrosshairStrokeThicknessProperty =
		AvaloniaProperty.Register<CartesianChart, double>(nameof(CrosshairStrokeThickness), 1.0);

	public static readonly StyledProperty<bool> ShowCrosshairLabelsProperty =
		AvaloniaProperty.Register<CartesianChart, bool>(nameof(ShowCrosshairLabels), true);

	public static readonly StyledProperty<IBrush?> CrosshairLabelBackgroundProperty =
		AvaloniaProperty.Register<CartesianChart, IBrush?>(nameof(CrosshairLabelBackground));

	public static readonly StyledProperty<IBrush?> CrosshairLabelForegroundProperty =
		AvaloniaProperty.Register<CartesianChart, IBrush?>(nameof(CrosshairLabelForeground));

	public static readonly StyledProperty<double> CrosshairLabelFontSizeProperty =
		AvaloniaProperty.Register<CartesianChart, double>(nameof(CrosshairLabelFontSize), 10.0);

	public static readonly StyledProperty<DashStyle?> CrosshairDashStyleProperty =
		AvaloniaProperty.Register<CartesianChart, DashStyle?>(nameof(CrosshairDashStyle));

	private static readonly IDashStyle s_crosshairFallbackDashStyle = new ImmutableDashStyle(
		new AvaloniaList<double>(4.0, 4.0), 0.0);

	private static readonly IBrush s_defaultCrosshairLabelBackground =
		new SolidColorBrush(Color.FromArgb(220, 60, 60, 60), 1.0);

	private static readonly Color s_positiveColor = Color.Parse("#4CAF50");
	private static readonly Color s_negativeColor = Color.Parse("#F44336");
	private static readonly Color s_neutralColor = Color.Parse("#2196F3");

	static CartesianChart()
	{
		AffectsRender<CartesianChart>(
			HorizontalAxisProperty,
			VerticalAxisProperty,
			SecondaryVerticalAxisProperty,
			ShowLegendProperty,
			LegendPositionProperty,
			LegendAlignmentProperty,
			ToggleSeriesVisibilityProperty,
			CrosshairModeProperty,
			CrosshairStrokeProperty,
			CrosshairStrokeThicknessProperty,
			ShowCrosshairLabelsProperty,
			CrosshairLabelBackgroundProperty,
			CrosshairLabelForegroundProperty,
			CrosshairLabelFontSizeProperty,
			CrosshairDashStyleProperty,
			TrackballModeProperty,
			TrackballDisplayModeProperty,
			TrackballLineStrokeProperty,
			TrackballLineStrokeThicknessProperty
		);
		SeriesSourceProperty.Changed.AddClassHandler((CartesianChart chart, AvaloniaPropertyChangedEventArgs e) => chart.OnSeriesSourceChanged(e));
	}

	private static readonly IDashStyle s_defaultCrosshairDashStyle = new ImmutableDashStyle(
		new AvaloniaList<double>(4.0, 4.0), 0.0);

	private static readonly string[] s_xStringFormatDecimals =
	[
		"F0",
		"F1",
		"F2",
		"F3",
		"F4",
		"F5",
		"F6",
		"F7",
		"F8",
		"F9",
		"F10"
	];

	private static readonly ConditionalWeakTable<object, List<WeakReference<CartesianChart>>> s_seriesOwners = new();
}
