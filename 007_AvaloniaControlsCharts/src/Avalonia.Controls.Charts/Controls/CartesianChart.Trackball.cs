/*
 * Adds trackball settings and drawing to the chart. GetTrackballPoints finds the X of the visible
 * data point nearest the pointer across all shown series, then takes each series' first point at
 * that X. DrawTrackball uses the stored pointer and the plot rectangle to draw a dashed vertical
 * line at that X and a marker on each point. It labels the points either beside each one or in a
 * single label near the plot's top.
 */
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

	/// <summary>
	/// Dash pattern: 6 units drawn, then 3 units of gap, repeating from offset 0.
	/// </summary>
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

	/// <summary>
	/// The points the trackball marks for the pointer at X pixel <paramref name="pointerX"/>: the X of the visible
	/// data point nearest the pointer, and each shown series' point there.
	/// </summary>
	internal List<(SeriesPoints Series, CartesianPoint Point)> GetTrackballPoints(double pointerX)
	{
		var x = ValueX(pointerX);
		var nearest = double.NaN;
		foreach (var point in ShownSeries.SelectMany(s => s.Points))
		{
			// The negated >= makes the first in-range point win while nearest is still NaN,
			// because comparisons with NaN are false. On equal distance the earlier point is kept.
			// Example: pointer at 2.4 with points at 2 and 3 gives 0.4 against 0.6, so 2 wins.
			// Points outside CurrentView's X range are never chosen.
			if (point.X >= CurrentView.X.Min && point.X <= CurrentView.X.Max && !(Math.Abs(point.X - x) >= Math.Abs(nearest - x)))
			{
				nearest = point.X;
			}
		}
		var points = new List<(SeriesPoints, CartesianPoint)>();
		foreach (var series in ShownSeries)
		{
			foreach (var point in series.Points)
			{
				// If no point was in view, nearest stays NaN and no equality matches, so the list
				// comes back empty. The break keeps only a series' first point at that X.
				if (point.X == nearest)
				{
					points.Add((series, point));
					break;
				}
			}
		}
		return points;
	}

	/// <summary>
	/// A line at the data point nearest the pointer's X, a marker on each shown series' point there and its value:
	/// beside each point (FloatAllPoints) or all in one label (GroupAllPoints).
	/// </summary>
	private void DrawTrackball(DrawingContext context)
	{
		// Draws nothing unless a mode is set and the last pointer position lies inside the plot.
		if (TrackballMode == TrackballMode.None || _pointer is not { } pointer || !_plot.Contains(pointer))
		{
			return;
		}
		var points = GetTrackballPoints(pointer.X);
		if (points.Count == 0)
		{
			return;
		}
		// Every collected point shares the nearest X, so the first one places the line.
		var x = PixelX(points[0].Point.X);
		context.DrawLine(PenCache.GetPen(TrackballLineStroke ?? Brushes.Gray, TrackballLineStrokeThickness, LongDashStyle),
			new Point(x, _plot.Top), new Point(x, _plot.Bottom));
		var typeface = new Typeface(FontFamily);
		var background = BrushCache.GetBrush(Colors.White, 0.9);
		// The first group line is the category of the first point, or empty when formatting yields
		// null.
		var lines = new List<string> { FormatAxisValue(points[0].Point.Category, double.NaN) ?? "" };
		foreach (var (series, point) in points)
		{
			var at = ToPixel(series, point);
			context.DrawEllipse(series.Brush, PenCache.GetPen(Brushes.White, 2), at, 5, 5);
			var line = $"{SeriesTitle(series, _series.IndexOf(series))}: {FormatAxisValue(point.Value, double.NaN)}";
			if (TrackballDisplayMode == TrackballDisplayMode.FloatAllPoints)
			{
				var text = TextLayoutCache.GetFormattedText(line, FontSize, TextBrush, typeface);
				// Flips the label to the point's left when it would cross the plot's right edge.
				// Example: at.X 300, width 80, right edge 370 gives 390 > 370, so left is 300 - 10
				// - 80 = 210.
				var left = at.X + 10 + text.Width > _plot.Right ? at.X - 10 - text.Width : at.X + 10;
				DrawLabel(context, text, new Point(left, at.Y - text.Height / 2), background, PenCache.GetPen(series.Brush, 1));
			}
			else
			{
				lines.Add(line);
			}
		}
		if (TrackballDisplayMode == TrackballDisplayMode.GroupAllPoints)
		{
			var text = TextLayoutCache.GetFormattedText(string.Join("\n", lines), FontSize, TextBrush, typeface);
			var left = x + 10 + text.Width > _plot.Right ? x - 10 - text.Width : x + 10;
			DrawLabel(context, text, new Point(left, _plot.Top + 4), background, PenCache.GetPen(Brushes.Gray, 1));
		}
	}
}
