using Avalonia.Collections;
using Avalonia.Controls.Charts.Rendering.Cartesian;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Avalonia.Controls.Charts;

public partial class CartesianChart
{
	public static readonly StyledProperty<TrackballMode> TrackballModeProperty =
		AvaloniaProperty.Register<CartesianChart, TrackballMode>(nameof(TrackballMode), TrackballMode.None);

	public static readonly StyledProperty<TrackballDisplayMode> TrackballDisplayModeProperty =
		AvaloniaProperty.Register<CartesianChart, TrackballDisplayMode>(
			nameof(TrackballDisplayMode), TrackballDisplayMode.FloatAllPoints);

	public static readonly StyledProperty<IBrush?> TrackballLineStrokeProperty =
		AvaloniaProperty.Register<CartesianChart, IBrush?>(nameof(TrackballLineStroke));

	public static readonly StyledProperty<double> TrackballLineStrokeThicknessProperty =
		AvaloniaProperty.Register<CartesianChart, double>(nameof(TrackballLineStrokeThickness), 1.0);

	internal static readonly IDashStyle LongDashStyle = new ImmutableDashStyle(new AvaloniaList<double>(6.0, 3.0), 0.0);

	public TrackballMode TrackballMode
	{
		get => GetValue(TrackballModeProperty);
		set => SetValue(TrackballModeProperty, value);
	}

	public TrackballDisplayMode TrackballDisplayMode
	{
		get => GetValue(TrackballDisplayModeProperty);
		set => SetValue(TrackballDisplayModeProperty, value);
	}

	public IBrush? TrackballLineStroke
	{
		get => GetValue(TrackballLineStrokeProperty);
		set => SetValue(TrackballLineStrokeProperty, value);
	}

	public double TrackballLineStrokeThickness
	{
		get => GetValue(TrackballLineStrokeThicknessProperty);
		set => SetValue(TrackballLineStrokeThicknessProperty, value);
	}
}
