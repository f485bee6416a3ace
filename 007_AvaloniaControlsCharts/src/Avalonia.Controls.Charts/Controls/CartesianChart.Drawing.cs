/*
 * Renders a line chart on every draw. It re-reads all series from their items, derives the
 * full-data view, carves room for the legend and range strip, lays out the axes, sizes the plot
 * rectangle from the axis sizes, then draws in layers. _plot, the axis layouts, _fullView,
 * _categories and _categorical are rewritten on each pass. Pixel conversion, crosshair labels and
 * the legend toggle read them later, so those reflect the last render. Hidden series keep a grey
 * legend entry but are left out of ranges, plot and range strip.
 */
using System.Globalization;
using Avalonia.Controls.Charts.Rendering.Cartesian;
using Avalonia.Media;

namespace Avalonia.Controls.Charts;

public partial class CartesianChart
{
	/// <summary>
	/// The strip's height. A further 8 pixel gap separates it from the area above.
	/// </summary>
	private const double RangeSelectorHeight = 36.0;

	/// <summary>
	/// Fallback axes used when HorizontalAxis or VerticalAxis is null. They aren't subscribed to,
	/// so only the chart's own invalidation redraws them.
	/// </summary>
	private readonly NumericAxis _defaultHorizontalAxis = new();
	private readonly NumericAxis _defaultVerticalAxis = new();
	/// <summary>
	/// Membership is checked by series object. Hidden series still get a palette slot, so colours
	/// stay fixed when a series is toggled.
	/// </summary>
	private readonly HashSet<CartesianSeries> _hiddenSeries = new();
	/// <summary>
	/// Rebuilt in SeriesSource order on each render. Index i here matches LegendEntries[i] and
	/// palette colour i.
	/// </summary>
	private readonly List<SeriesPoints> _series = new();
	// Category of each item index (the first series' that has one), when the X axis shows categories.
	private readonly List<object?> _categories = new();
	// Legend entries of the last render pass, for the visibility toggle.
	internal readonly List<(Rect Bounds, CartesianSeries Series, FormattedText Text)> LegendEntries = new();
	/// <summary>
	/// Set once any item's category is non-null and not numeric. It then switches X padding, tick
	/// step and labels to category handling.
	/// </summary>
	private bool _categorical;
	/// <summary>
	/// A 0..1 placeholder used until the first render computes real ranges.
	/// </summary>
	private CartesianView _fullView = new(new AxisRange(0, 1), new AxisRange(0, 1), new AxisRange(0, 1));
	private Rect _plot;
	private Rect _rangeStrip;
	private AxisLayout? _horizontalLayout;
	private AxisLayout? _verticalLayout;
	/// <summary>
	/// When null, or outside the plot, no crosshair is drawn.
	/// </summary>
	private Point? _pointer;

	public ChartAxis HorizontalAxis
	{
		get => GetValue(HorizontalAxisProperty);
		set => SetValue(HorizontalAxisProperty, value);
	}

	public ChartAxis VerticalAxis
	{
		get => GetValue(VerticalAxisProperty);
		set => SetValue(VerticalAxisProperty, value);
	}

	public ChartAxis SecondaryVerticalAxis
	{
		get => GetValue(SecondaryVerticalAxisProperty);
		set => SetValue(SecondaryVerticalAxisProperty, value);
	}

	/// <summary>
	/// Re-evaluated on each enumeration, so it follows _hiddenSeries as it changes.
	/// </summary>
	private IEnumerable<SeriesPoints> ShownSeries => _series.Where(s => !_hiddenSeries.Contains(s.Series));

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		// The handler moves from the old axis to the new one. The replaced axis then stops causing
		// redraws, and the new one starts.
		if (change.Property == HorizontalAxisProperty || change.Property == VerticalAxisProperty || change.Property == SecondaryVerticalAxisProperty)
		{
			if (change.OldValue is ChartAxis oldAxis)
			{
				oldAxis.PropertyChanged -= OnAxisPropertyChanged;
			}
			if (change.NewValue is ChartAxis newAxis)
			{
				newAxis.PropertyChanged += OnAxisPropertyChanged;
			}
		}
	}

	private void OnAxisPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e) => InvalidateVisual();

	/// <summary>
	/// Draws plot area, grid lines, series, axes, legend, range selector, crosshair and trackball.
	/// </summary>
	protected override void DrawChart(DrawingContext context)
	{
		// Must run first: GetFullView and LayoutLegend both read the _series list it fills.
		ReadSeries();
		_fullView = GetFullView();
		var view = CurrentView;
		// The legend takes its share of the control, inset by 8 on all sides, before anything else
		// is placed.
		var area = LayoutLegend(new Rect(Bounds.Size).Deflate(8));
		_rangeStrip = default;
		if (ShowRangeSelector && _series.Count > 0)
		{
			// Example: an area 400 high gives a strip in its bottom 36 pixels and leaves 400 - 36
			// - 8 = 356 for the chart.
			_rangeStrip = new Rect(area.X, area.Bottom - RangeSelectorHeight, area.Width, RangeSelectorHeight);
			area = new Rect(area.X, area.Y, area.Width, Math.Max(0, area.Height - RangeSelectorHeight - 8));
		}

		// The horizontal axis goes on top only when asked for explicitly; Auto, Left and Right all
		// fall back to the bottom. The lengths less 60 and 40 estimate the plot size before axis
		// sizes are known.
		var horizontal = LayoutAxis(HorizontalAxis ?? _defaultHorizontalAxis, HorizontalAxis?.Position == ChartAxisPosition.Top ? ChartAxisPosition.Top : ChartAxisPosition.Bottom, view.X, area.Width - 60);
		var vertical = LayoutAxis(VerticalAxis ?? _defaultVerticalAxis, VerticalAxis?.Position == ChartAxisPosition.Right ? ChartAxisPosition.Right : ChartAxisPosition.Left, view.Y, area.Height - 40);
		// The secondary axis defaults to the right side; it moves left only when set to Left.
		var secondary = SecondaryVerticalAxis is { } axis
			? LayoutAxis(axis, axis.Position == ChartAxisPosition.Left ? ChartAxisPosition.Left : ChartAxisPosition.Right, view.Y2, area.Height - 40)
			: null;
		_horizontalLayout = horizontal;
		_verticalLayout = vertical;
		// Sums the sizes of every axis on a side, but never less than the given minimum. Example:
		// a left axis 45 wide gives a left margin of 45; no right axis gives 16.
		double Room(ChartAxisPosition side, double least) =>
			Math.Max(least, new[] { horizontal, vertical, secondary }.Where(a => a?.Side == side).Sum(a => a!.Size));
		var left = Room(ChartAxisPosition.Left, 0);
		var top = Room(ChartAxisPosition.Top, 8);
		// Width and height are kept at 1 or more, because pixel conversions divide by them.
		_plot = new Rect(area.Left + left, area.Top + top,
			Math.Max(1, area.Width - left - Room(ChartAxisPosition.Right, 16)),
			Math.Max(1, area.Height - top - Room(ChartAxisPosition.Bottom, 8)));

		// Drawing order matters: grid lines go under the series, and axes, legend and overlays go
		// on top.
		if (PlotAreaBackground is { } background)
		{
			context.DrawRectangle(background, null, _plot);
		}
		foreach (var layout in new[] { horizontal, vertical, secondary })
		{
			if (layout != null)
			{
				DrawGridLines(context, layout);
			}
		}
		DrawSeries(context);
		foreach (var layout in new[] { horizontal, vertical, secondary })
		{
			if (layout != null)
			{
				DrawAxis(context, layout);
			}
		}
		DrawLegend(context);
		DrawRangeSelector(context);
		DrawCrosshair(context);
		DrawTrackball(context);
	}

	/// <summary>
	/// Reads the points of every series: plain numbers, or items whose value and category the series' paths name.
	/// </summary>
	private void ReadSeries()
	{
		_series.Clear();
		_categories.Clear();
		_categorical = false;
		var secondaryKey = SecondaryVerticalAxis?.AxisKey;
		foreach (var series in SeriesSource ?? Enumerable.Empty<CartesianSeries>())
		{
			var points = new List<CartesianPoint>();
			var index = 0;
			foreach (var item in series.ItemsSource ?? Array.Empty<object>())
			{
				// Without a ValuePath, the item itself is converted when it is IConvertible and
				// not a string. Anything unreadable becomes NaN.
				var value = series.ValuePath is null
					? item is IConvertible and not string ? Convert.ToDouble(item, CultureInfo.InvariantCulture) : double.NaN
					: PropertyPathResolver.TryGetPathValue(item, series.ValuePath, out double pathValue) ? pathValue : double.NaN;
				// Without a CategoryPath, the item's index becomes its category, which is numeric
				// and so does not turn the chart categorical.
				var category = series.CategoryPath is null ? index : PropertyPathResolver.GetPathValue<object>(item, series.CategoryPath);
				var isNumber = category is sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal;
				_categorical |= category != null && !isNumber;
				// The first series to reach an index fixes its category. Example: with series A of
				// 3 items and B of 5, indices 0-2 come from A and 3-4 from B.
				if (_categories.Count <= index)
				{
					_categories.Add(category);
				}
				// Non-finite values are dropped, but index still advances below, so later points
				// keep their positions.
				if (double.IsFinite(value))
				{
					points.Add(new CartesianPoint(index, isNumber ? Convert.ToDouble(category, CultureInfo.InvariantCulture) : index, value, category, item));
				}
				index++;
			}
			// The palette colour follows list position. A series is secondary only when the
			// secondary axis has an AxisKey and the series' key equals it.
			_series.Add(new SeriesPoints(series, DefaultPalette.GetBrush(_series.Count),
				secondaryKey != null && series.AxisKey == secondaryKey, points));
		}
		PerformanceMonitor.AddItemCount(_series.Sum(s => s.Points.Count));
	}

	/// <summary>
	/// The ranges that show all points of the shown series.
	/// </summary>
	private CartesianView GetFullView()
	{
		// Starting at +∞/-∞ lets min > max mark a range that no point touched.
		double xMin = double.PositiveInfinity, xMax = double.NegativeInfinity;
		double yMin = xMin, yMax = xMax, y2Min = xMin, y2Max = xMax;
		foreach (var series in ShownSeries)
		{
			foreach (var point in series.Points)
			{
				xMin = Math.Min(xMin, point.X);
				xMax = Math.Max(xMax, point.X);
				if (series.Secondary)
				{
					y2Min = Math.Min(y2Min, point.Value);
					y2Max = Math.Max(y2Max, point.Value);
				}
				else
				{
					yMin = Math.Min(yMin, point.Value);
					yMax = Math.Max(yMax, point.Value);
				}
			}
		}
		// Categories and single-X data get half a slot of padding on each side; otherwise 3% of
		// the span is used. Example: X from 0 to 100 becomes -3 to 103.
		var pad = xMin > xMax ? 0 : _categorical || xMin == xMax ? 0.5 : (xMax - xMin) * 0.03;
		return new CartesianView(xMin > xMax ? new AxisRange(0, 1) : new AxisRange(xMin - pad, xMax + pad),
			ReadableRange(yMin, yMax), ReadableRange(y2Min, y2Max));
	}

	private static AxisRange ReadableRange(double min, double max)
	{
		// No values at all give a placeholder 0..1 range.
		if (min > max)
		{
			return new AxisRange(0, 1);
		}
		// A single value is widened by 1 on each side, so the range never has zero size.
		if (min == max)
		{
			min -= 1;
			max += 1;
		}
		var step = NumericAxis.GetTickStep(max - min, 5);
		// The range is rounded outward to whole steps of about five ticks. Example: 3..47 gives a
		// range of 44, raw step 8.8 and step 10, so 0..50.
		return new AxisRange(Math.Floor(min / step) * step, Math.Ceiling(max / step) * step);
	}

	private double PixelX(double x) => _plot.Left + (x - CurrentView.X.Min) / CurrentView.X.Size * _plot.Width;

	/// <summary>
	/// The inverse of PixelX, turning a pixel column back into an X value of the current view.
	/// </summary>
	private double ValueX(double pixel) => CurrentView.X.Min + (pixel - _plot.Left) / _plot.Width * CurrentView.X.Size;

	private Point ToPixel(SeriesPoints series, CartesianPoint point)
	{
		var range = series.Secondary ? CurrentView.Y2 : CurrentView.Y;
		// Pixel Y grows downward, so the value is measured up from the plot bottom. Secondary
		// series use the Y2 range.
		return new Point(PixelX(point.X), _plot.Bottom - (point.Value - range.Min) / range.Size * _plot.Height);
	}

	/// <summary>
	/// An axis' label for a value: by its LabelFormat, else with the decimals the step needs.
	/// </summary>
	private string? FormatLabel(ChartAxis axis, object? value, double step)
	{
		if (axis.LabelFormat is { } format && value is IFormattable formattable)
		{
			// A format containing '{' is a composite format, such as "{0:N1} kg"; any other format
			// is a format specifier, such as "N1".
			return format.Contains('{')
				? string.Format(CultureInfo.CurrentCulture, format, value)
				: formattable.ToString(format, CultureInfo.CurrentCulture);
		}
		return FormatAxisValue(value, step);
	}

	private string? CategoryLabel(ChartAxis axis, double x)
	{
		var index = (int)Math.Round(x);
		// Only ticks within 1e-6 of a whole index get a category label. Example: x = 2.5 gives no
		// label, and so does an index past the end of _categories.
		return index >= 0 && index < _categories.Count && Math.Abs(x - index) < 1e-6 ? FormatLabel(axis, _categories[index], double.NaN) : null;
	}

	private static Size RotatedSize(FormattedText text, double angle)
	{
		double cos = Math.Abs(Math.Cos(angle)), sin = Math.Abs(Math.Sin(angle));
		// The bounding box of the rotated text. Example: 40×10 text at 90° needs 10×40.
		return new Size(text.Width * cos + text.Height * sin, text.Width * sin + text.Height * cos);
	}

	private static void DrawRotated(DrawingContext context, FormattedText text, Point center, double angle)
	{
		// The rotation is applied before the translation, and the text is drawn centred on the
		// origin, so it turns about its own centre.
		using (context.PushTransform(Matrix.CreateRotation(angle) * Matrix.CreateTranslation(center.X, center.Y)))
		{
			context.DrawText(text, new Point(-text.Width / 2, -text.Height / 2));
		}
	}

	private IBrush TextBrush => Foreground ?? Brushes.Black;

	/// <summary>
	/// Ticks, labels and title of an axis over <paramref name="range"/>, for a plot about <paramref name="length"/> long.
	/// </summary>
	private AxisLayout LayoutAxis(ChartAxis axis, ChartAxisPosition side, AxisRange range, double length)
	{
		var horizontal = side is ChartAxisPosition.Top or ChartAxisPosition.Bottom;
		// Aims for one tick per 60 pixels across or 40 pixels up, and at least 2 ticks. Example:
		// 600 pixels over 0..50 gives 10 ticks, a raw step of 5, so step 5.
		var step = NumericAxis.GetTickStep(range.Size, Math.Max(2, (int)(length / (horizontal ? 60 : 40))));
		var categories = horizontal && _categorical;
		if (categories)
		{
			// A step under 1 would place ticks between category slots, where no label can be
			// drawn.
			step = Math.Max(1, step);
		}
		var layout = new AxisLayout(axis, side, range, step);
		var typeface = new Typeface(axis.FontFamily, axis.FontStyle, axis.FontWeight);
		var foreground = axis.LabelForeground ?? TextBrush;
		var angle = axis.LabelRotation * Math.PI / 180;
		foreach (var tick in NumericAxis.GetTicks(range.Min, range.Max, step))
		{
			var text = !axis.ShowLabels ? null : categories ? CategoryLabel(axis, tick) : FormatLabel(axis, tick, step);
			var label = text is null ? null : TextLayoutCache.GetFormattedText(text, axis.LabelFontSize, foreground, typeface);
			layout.Ticks.Add((tick, label));
			if (label != null)
			{
				var size = RotatedSize(label, angle);
				// LabelExtent records the largest size across the axis line, which is what the
				// axis needs as room.
				layout.LabelExtent = Math.Max(layout.LabelExtent, horizontal ? size.Height : size.Width);
			}
		}
		if (!string.IsNullOrEmpty(axis.Title))
		{
			layout.Title = TextLayoutCache.GetFormattedText(axis.Title, axis.TitleFontSize, axis.TitleForeground ?? foreground, typeface);
		}
		// An invisible axis keeps Size 0 and so takes no room from the plot.
		if (axis.IsVisible)
		{
			// Stacked outward from the plot: tick line, a 4 pixel gap, labels, then the title plus
			// its own 4 pixel gap.
			layout.Size = (axis.ShowTickLines ? axis.TickLineLength : 0) + 4 + layout.LabelExtent + (layout.Title is { } title ? title.Height + 4 : 0);
		}
		return layout;
	}

	private double PixelOf(AxisLayout layout, double value) => layout.IsHorizontal
		? _plot.Left + (value - layout.Range.Min) / layout.Range.Size * _plot.Width
		: _plot.Bottom - (value - layout.Range.Min) / layout.Range.Size * _plot.Height;

	/// <summary>
	/// The half-pixel tolerance keeps ticks that fall exactly on a plot edge from being lost to
	/// rounding.
	/// </summary>
	private bool IsOnPlot(AxisLayout layout, double pixel) => layout.IsHorizontal
		? pixel >= _plot.Left - 0.5 && pixel <= _plot.Right + 0.5
		: pixel >= _plot.Top - 0.5 && pixel <= _plot.Bottom + 0.5;

	private void DrawGridLine(DrawingContext context, AxisLayout layout, IPen pen, double value)
	{
		var at = PixelOf(layout, value);
		if (!IsOnPlot(layout, at))
		{
			return;
		}
		if (layout.IsHorizontal)
		{
			context.DrawLine(pen, new Point(at, _plot.Top), new Point(at, _plot.Bottom));
		}
		else
		{
			context.DrawLine(pen, new Point(_plot.Left, at), new Point(_plot.Right, at));
		}
	}

	private void DrawGridLines(DrawingContext context, AxisLayout layout)
	{
		var axis = layout.Axis;
		if (!axis.IsVisible)
		{
			return;
		}
		// Falls back from the axis brush to the chart's brush to a translucent gray.
		var brush = axis.GridLineBrush ?? GridLineBrush ?? BrushCache.GetBrush(Colors.Gray, 0.3);
		if (axis.ShowMinorGridLines && axis.MinorTickCount > 0)
		{
			var pen = PenCache.GetPen(axis.MinorGridLineBrush ?? brush, axis.MinorGridLineStrokeThickness,
				axis.MinorGridLineDashStyle, axis.MinorGridLineCap, axis.MinorGridLineJoin);
			// Example: step 10 with MinorTickCount 4 gives a minor step of 2. Ticks at multiples
			// of 10 are skipped, so minor lines don't draw over major lines.
			var minorStep = layout.Step / (axis.MinorTickCount + 1);
			foreach (var tick in NumericAxis.GetTicks(layout.Range.Min, layout.Range.Max, minorStep))
			{
				var ratio = tick / layout.Step;
				if (Math.Abs(ratio - Math.Round(ratio)) > 1e-6)
				{
					DrawGridLine(context, layout, pen, tick);
				}
			}
		}
		if (axis.ShowGridLines)
		{
			var pen = PenCache.GetPen(brush, axis.GridLineStrokeThickness, axis.GridLineDashStyle, axis.GridLineCap, axis.GridLineJoin);
			foreach (var (value, _) in layout.Ticks)
			{
				DrawGridLine(context, layout, pen, value);
			}
		}
	}

	/// <summary>
	/// Axis line, tick lines, labels and title of an axis, on its side of the plot.
	/// </summary>
	private void DrawAxis(DrawingContext context, AxisLayout layout)
	{
		var axis = layout.Axis;
		if (!axis.IsVisible)
		{
			return;
		}
		var horizontal = layout.IsHorizontal;
		// outward is -1 for top and left, so positive offsets move away from the plot.
		var (edge, outward) = layout.Side switch
		{
			ChartAxisPosition.Top => (_plot.Top, -1),
			ChartAxisPosition.Bottom => (_plot.Bottom, 1),
			ChartAxisPosition.Left => (_plot.Left, -1),
			_ => (_plot.Right, 1)
		};
		// Maps a position along the axis and a distance off the plot edge to a point, for either
		// orientation.
		Point At(double along, double offset) => horizontal ? new Point(along, edge + outward * offset) : new Point(edge + outward * offset, along);

		var lineBrush = axis.AxisLineStroke ?? AxisBrush ?? Brushes.Gray;
		if (axis.ShowAxisLine)
		{
			var pen = PenCache.GetPen(lineBrush, axis.AxisLineStrokeThickness, axis.AxisLineDashStyle);
			context.DrawLine(pen, At(horizontal ? _plot.Left : _plot.Top, 0), At(horizontal ? _plot.Right : _plot.Bottom, 0));
		}
		var tickLength = axis.ShowTickLines ? axis.TickLineLength : 0;
		var tickPen = PenCache.GetPen(axis.TickLineStroke ?? lineBrush, axis.TickLineStrokeThickness);
		var angle = axis.LabelRotation * Math.PI / 180;
		double lastAt = double.NaN, lastHalf = 0;
		foreach (var (value, label) in layout.Ticks)
		{
			var at = PixelOf(layout, value);
			if (!IsOnPlot(layout, at))
			{
				continue;
			}
			if (tickLength > 0)
			{
				context.DrawLine(tickPen, At(at, 0), At(at, tickLength));
			}
			if (label is null)
			{
				continue;
			}
			var size = RotatedSize(label, angle);
			var half = (horizontal ? size.Width : size.Height) / 2;
			// lastAt starts as NaN, so the first label always passes. Example: the last label is
			// at 100 with a half-size of 20; a label at 130 with a half-size of 15 is 30 away,
			// under 35, so it is skipped.
			if (axis.LabelFitMode == LabelFitMode.Hide && Math.Abs(at - lastAt) < half + lastHalf)
			{
				continue;
			}
			lastAt = at;
			lastHalf = half;
			DrawRotated(context, label, At(at, tickLength + 4 + (horizontal ? size.Height : size.Width) / 2), angle);
		}
		if (layout.Title is { } title)
		{
			var center = At(horizontal ? _plot.Center.X : _plot.Center.Y, tickLength + 4 + layout.LabelExtent + 4 + title.Height / 2);
			// Vertical titles are turned a quarter turn toward the outside: a left title reads
			// bottom to top, a right one top to bottom.
			DrawRotated(context, title, center, horizontal ? 0 : outward * Math.PI / 2);
		}
	}

	/// <summary>
	/// Each shown series as a line with a marker on each point; each marker in the plot yields a hit region.
	/// </summary>
	private void DrawSeries(DrawingContext context)
	{
		var markerPen = PenCache.GetPen(Brushes.White, 1);
		// The line is clipped to the plot, so zoomed-out parts don't spill over the axes.
		using (context.PushClip(_plot))
		{
			foreach (var series in ShownSeries)
			{
				if (series.Points.Count == 0)
				{
					continue;
				}
				var geometry = new StreamGeometry();
				using (var figure = geometry.Open())
				{
					figure.BeginFigure(ToPixel(series, series.Points[0]), false);
					foreach (var point in series.Points.Skip(1))
					{
						figure.LineTo(ToPixel(series, point));
					}
					figure.EndFigure(false);
				}
				context.DrawGeometry(null, PenCache.GetPen(series.Brush, 2, null, PenLineCap.Round, PenLineJoin.Round), geometry);
				foreach (var point in series.Points)
				{
					var at = ToPixel(series, point);
					// Markers and hit regions are made only for points inside the plot; each hit
					// region is a 12×12 box centred on the marker.
					if (!_plot.Inflate(0.5).Contains(at))
					{
						continue;
					}
					context.DrawEllipse(series.Brush, markerPen, at, 3.5, 3.5);
					HitRegions.Add(new DataPointHitRegion(series.Series, series.Series, point.Index, point.Value,
						point.Category, point.DataItem, new Rect(at.X - 6, at.Y - 6, 12, 12)));
				}
			}
		}
	}

	/// <summary>
	/// index is zero-based, so the first untitled series is "Series 1".
	/// </summary>
	private static string SeriesTitle(SeriesPoints series, int index) => series.Series.Title ?? $"Series {index + 1}";

	/// <summary>
	/// Places an entry per series at LegendPosition and LegendAlignment and returns the area left for the chart.
	/// </summary>
	private Rect LayoutLegend(Rect area)
	{
		// Cleared even when no legend is shown, so entries from an earlier pass can't be
		// hit-tested.
		LegendEntries.Clear();
		// The series check also keeps the Max calls below from running on an empty list.
		if (!ShowLegend || _series.Count == 0)
		{
			return area;
		}
		var typeface = new Typeface(FontFamily, FontStyle, FontWeight);
		var sizes = new List<Size>();
		for (var i = 0; i < _series.Count; i++)
		{
			var hidden = _hiddenSeries.Contains(_series[i].Series);
			var text = TextLayoutCache.GetFormattedText(SeriesTitle(_series[i], i), FontSize, hidden ? Brushes.Gray : TextBrush, typeface);
			LegendEntries.Add((default, _series[i].Series, text));
			// 16 pixels leave room for the 12 pixel swatch and a 4 pixel gap. Height is at least
			// 12, so the swatch fits.
			sizes.Add(new Size(16 + text.Width, Math.Max(12, text.Height)));
		}
		var across = LegendPosition is LegendPosition.Top or LegendPosition.Bottom;
		var width = across ? sizes.Sum(s => s.Width) + 16 * (sizes.Count - 1) : sizes.Max(s => s.Width);
		var height = across ? sizes.Max(s => s.Height) : sizes.Sum(s => s.Height) + 6 * (sizes.Count - 1);
		var free = across ? area.Width - width : area.Height - height;
		// Alignment places the legend along its run: across for Top/Bottom, down for Left/Right.
		var start = LegendAlignment switch { LegendAlignment.Start => 0, LegendAlignment.End => free, _ => free / 2 };
		var x = LegendPosition switch
		{
			LegendPosition.Left => area.Left,
			LegendPosition.Right => area.Right - width,
			_ => area.Left + start
		};
		var y = LegendPosition switch
		{
			LegendPosition.Top => area.Top,
			LegendPosition.Bottom => area.Bottom - height,
			_ => area.Top + start
		};
		for (var i = 0; i < sizes.Count; i++)
		{
			LegendEntries[i] = (new Rect(new Point(x, y), sizes[i]), LegendEntries[i].Series, LegendEntries[i].Text);
			if (across)
			{
				x += sizes[i].Width + 16;
			}
			else
			{
				y += sizes[i].Height + 6;
			}
		}
		// The area returned gives up the legend's size plus an 8 pixel gap on its side, never
		// going below zero.
		return LegendPosition switch
		{
			LegendPosition.Top => new Rect(area.X, area.Y + height + 8, area.Width, Math.Max(0, area.Height - height - 8)),
			LegendPosition.Bottom => new Rect(area.X, area.Y, area.Width, Math.Max(0, area.Height - height - 8)),
			LegendPosition.Left => new Rect(area.X + width + 8, area.Y, Math.Max(0, area.Width - width - 8), area.Height),
			_ => new Rect(area.X, area.Y, Math.Max(0, area.Width - width - 8), area.Height)
		};
	}

	private void DrawLegend(DrawingContext context)
	{
		for (var i = 0; i < LegendEntries.Count; i++)
		{
			var (bounds, series, text) = LegendEntries[i];
			// _series[i] lines up with LegendEntries[i] because both were filled in the same pass,
			// in the same order.
			var brush = _hiddenSeries.Contains(series) ? BrushCache.GetBrush(Colors.Gray, 0.4) : _series[i].Brush;
			context.DrawRectangle(brush, null, new Rect(bounds.X, bounds.Center.Y - 6, 12, 12), 2, 2);
			context.DrawText(text, new Point(bounds.X + 16, bounds.Center.Y - text.Height / 2));
		}
	}

	/// <summary>
	/// A strip under the plot with the series over the whole X range and the visible window marked.
	/// </summary>
	private void DrawRangeSelector(DrawingContext context)
	{
		// Skips drawing when no strip was reserved.
		if (_rangeStrip.Width <= 0 || _fullView.X.Size <= 0)
		{
			return;
		}
		var strip = _rangeStrip;
		var full = _fullView;
		context.DrawRectangle(PlotAreaBackground, PenCache.GetPen(AxisBrush ?? Brushes.LightGray, 1), strip);
		using (context.PushClip(strip))
		{
			// The strip always maps the full data range, so the marked window shows where the
			// current view sits within it.
			double StripX(double x) => strip.Left + (x - full.X.Min) / full.X.Size * strip.Width;
			foreach (var series in ShownSeries.Where(s => s.Points.Count > 0))
			{
				var range = series.Secondary ? full.Y2 : full.Y;
				// Insets of 3 pixels at top and bottom keep the line off the strip's border.
				Point At(CartesianPoint p) => new(StripX(p.X), strip.Bottom - 3 - (p.Value - range.Min) / range.Size * (strip.Height - 6));
				var geometry = new StreamGeometry();
				using (var figure = geometry.Open())
				{
					figure.BeginFigure(At(series.Points[0]), false);
					foreach (var point in series.Points.Skip(1))
					{
						figure.LineTo(At(point));
					}
					figure.EndFigure(false);
				}
				context.DrawGeometry(null, PenCache.GetPen(series.Brush, 1), geometry);
			}
			var left = StripX(CurrentView.X.Min);
			var right = StripX(CurrentView.X.Max);
			var accent = DefaultPalette.GetBrush(0);
			// The window is filled with the first palette colour at 20% opacity and is at least 1
			// pixel wide.
			context.DrawRectangle(BrushCache.GetBrush(((ISolidColorBrush)accent).Color, 0.2), PenCache.GetPen(accent, 1),
				new Rect(left, strip.Top, Math.Max(1, right - left), strip.Height));
		}
	}

	/// <summary>
	/// The crosshair's labels for the pointer at <paramref name="point"/>: X (on category axes the category nearest it) and Y.
	/// </summary>
	internal (string? X, string? Y) GetCrosshairLabels(Point point)
	{
		var horizontal = HorizontalAxis ?? _defaultHorizontalAxis;
		var vertical = VerticalAxis ?? _defaultVerticalAxis;
		var x = ValueX(point.X);
		// A step one tenth of the axis step gives the readout finer precision than the tick
		// labels. On category axes, the nearest slot's category is shown instead.
		var xText = _categorical ? CategoryLabel(horizontal, Math.Round(x)) : FormatLabel(horizontal, x, (_horizontalLayout?.Step ?? 1) / 10);
		// Y is always read against the primary range, never the secondary one.
		var y = CurrentView.Y.Min + (_plot.Bottom - point.Y) / _plot.Height * CurrentView.Y.Size;
		return (xText, FormatLabel(vertical, y, (_verticalLayout?.Step ?? 1) / 10));
	}

	/// <summary>
	/// Text in a box with its top left at <paramref name="topLeft"/>, kept in the chart.
	/// </summary>
	private void DrawLabel(DrawingContext context, FormattedText text, Point topLeft, IBrush background, IPen? border)
	{
		// Keeps a 3 pixel margin inside the control. Math.Max keeps the clamp bounds in order when
		// the text is wider or taller than the control.
		var x = Math.Clamp(topLeft.X, 3, Math.Max(3, Bounds.Width - text.Width - 3));
		var y = Math.Clamp(topLeft.Y, 3, Math.Max(3, Bounds.Height - text.Height - 3));
		context.DrawRectangle(background, border, new Rect(x - 3, y - 2, text.Width + 6, text.Height + 4), 2, 2);
		context.DrawText(text, new Point(x, y));
	}

	private void DrawCrosshair(DrawingContext context)
	{
		if (CrosshairMode == CrosshairMode.None || _pointer is not { } pointer || !_plot.Contains(pointer))
		{
			return;
		}
		// A style with dashes is used as given, null selects the default style, and a style with
		// an empty dash list selects the fallback style.
		var dash = CrosshairDashStyle is { Dashes.Count: > 0 } dashStyle ? dashStyle
			: CrosshairDashStyle is null ? s_defaultCrosshairDashStyle : s_crosshairFallbackDashStyle;
		var pen = PenCache.GetPen(CrosshairStroke ?? Brushes.Gray, CrosshairStrokeThickness, dash);
		var (xText, yText) = GetCrosshairLabels(pointer);
		var typeface = new Typeface(FontFamily);
		var background = CrosshairLabelBackground ?? s_defaultCrosshairLabelBackground;
		var foreground = CrosshairLabelForeground ?? Brushes.White;
		if (CrosshairMode is CrosshairMode.Vertical or CrosshairMode.Both)
		{
			context.DrawLine(pen, new Point(pointer.X, _plot.Top), new Point(pointer.X, _plot.Bottom));
			if (ShowCrosshairLabels && xText != null)
			{
				var text = TextLayoutCache.GetFormattedText(xText, CrosshairLabelFontSize, foreground, typeface);
				// Each label sits beside the side its axis is on: the X label above or below the
				// plot, the Y label left or right of it.
				var top = _horizontalLayout?.Side == ChartAxisPosition.Top ? _plot.Top - text.Height - 4 : _plot.Bottom + 4;
				DrawLabel(context, text, new Point(pointer.X - text.Width / 2, top), background, null);
			}
		}
		if (CrosshairMode is CrosshairMode.Horizontal or CrosshairMode.Both)
		{
			context.DrawLine(pen, new Point(_plot.Left, pointer.Y), new Point(_plot.Right, pointer.Y));
			if (ShowCrosshairLabels && yText != null)
			{
				var text = TextLayoutCache.GetFormattedText(yText, CrosshairLabelFontSize, foreground, typeface);
				var left = _verticalLayout?.Side == ChartAxisPosition.Right ? _plot.Right + 4 : _plot.Left - text.Width - 4;
				DrawLabel(context, text, new Point(left, pointer.Y - text.Height / 2), background, null);
			}
		}
	}
}
