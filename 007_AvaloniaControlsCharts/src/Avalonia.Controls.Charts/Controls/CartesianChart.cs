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
using System.Globalization;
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

	public IEnumerable<CartesianSeries> SeriesSource
	{
		get => GetValue(SeriesSourceProperty);
		set => SetValue(SeriesSourceProperty, value);
	}

	public CrosshairMode CrosshairMode
	{
		get => GetValue(CrosshairModeProperty);
		set => SetValue(CrosshairModeProperty, value);
	}

	public IBrush? CrosshairStroke
	{
		get => GetValue(CrosshairStrokeProperty);
		set => SetValue(CrosshairStrokeProperty, value);
	}

	public double CrosshairStrokeThickness
	{
		get => GetValue(CrosshairStrokeThicknessProperty);
		set => SetValue(CrosshairStrokeThicknessProperty, value);
	}

	public bool ShowCrosshairLabels
	{
		get => GetValue(ShowCrosshairLabelsProperty);
		set => SetValue(ShowCrosshairLabelsProperty, value);
	}

	public IBrush? CrosshairLabelBackground
	{
		get => GetValue(CrosshairLabelBackgroundProperty);
		set => SetValue(CrosshairLabelBackgroundProperty, value);
	}

	public IBrush? CrosshairLabelForeground
	{
		get => GetValue(CrosshairLabelForegroundProperty);
		set => SetValue(CrosshairLabelForegroundProperty, value);
	}

	public double CrosshairLabelFontSize
	{
		get => GetValue(CrosshairLabelFontSizeProperty);
		set => SetValue(CrosshairLabelFontSizeProperty, value);
	}

	public DashStyle? CrosshairDashStyle
	{
		get => GetValue(CrosshairDashStyleProperty);
		set => SetValue(CrosshairDashStyleProperty, value);
	}

	/// <summary>
	/// Redraws the chart when another series collection is set.
	/// </summary>
	private void OnSeriesSourceChanged(AvaloniaPropertyChangedEventArgs e)
	{
		InvalidateVisual();
	}

	/// <summary>
	/// Formats an axis value as text; numbers get the decimals that the step between ticks needs
	/// (all of their digits when the step is unknown).
	/// </summary>
	internal string? FormatAxisValue(object? value, double step)
	{
		if (value is not (double or float or decimal))
		{
			return value is IFormattable formattable ? formattable.ToString(null, CultureInfo.CurrentCulture) : value?.ToString();
		}
		if (!double.IsFinite(step) || step <= 0)
		{
			return ((IFormattable)value).ToString("G", CultureInfo.CurrentCulture);
		}
		var decimals = Math.Clamp((int)Math.Ceiling(-Math.Log10(step) - 1e-9), 0, s_xStringFormatDecimals.Length - 1);
		return ((IFormattable)value).ToString(s_xStringFormatDecimals[decimals], CultureInfo.CurrentCulture);
	}
}
