using Avalonia.Collections;
using Avalonia.Controls.Charts.Rendering.Cartesian;
using Avalonia.Controls.Charts.Utilities;
using Avalonia.Diagnostics;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace Avalonia.Controls.Charts;

public partial class CartesianChart
{
	public static readonly StyledProperty<bool> IsZoomEnabledProperty =
		AvaloniaProperty.Register<CartesianChart, bool>(nameof(IsZoomEnabled), false);

	public static readonly StyledProperty<bool> IsPanEnabledProperty =
		AvaloniaProperty.Register<CartesianChart, bool>(nameof(IsPanEnabled), false);

	public static readonly StyledProperty<ZoomMode> ZoomModeProperty =
		AvaloniaProperty.Register<CartesianChart, ZoomMode>(nameof(ZoomMode), ZoomMode.XY);

	public static readonly StyledProperty<double> ZoomSensitivityProperty =
		AvaloniaProperty.Register<CartesianChart, double>(nameof(ZoomSensitivity), 0.1, coerce: static (_, v) => !double.IsFinite(v) || v < 0.0 ? 0.0 : v);
	public static readonly StyledProperty<bool> ShowRangeSelectorProperty =
		AvaloniaProperty.Register<CartesianChart, bool>(nameof(ShowRangeSelector), true);

	public static readonly Avalonia.DirectProperty<CartesianChart, bool> CanGoBackZoomProperty =
		AvaloniaProperty.RegisterDirect<CartesianChart, bool>(nameof(CanGoBackZoom),
			o => o.CanGoBackZoom);

	public bool IsZoomEnabled
	{
		get => GetValue(IsZoomEnabledProperty);
		set => SetValue(IsZoomEnabledProperty, value);
	}

	public bool IsPanEnabled
	{
		get => GetValue(IsPanEnabledProperty);
		set => SetValue(IsPanEnabledProperty, value);
	}

	public ZoomMode ZoomMode
	{
		get => GetValue(ZoomModeProperty);
		set => SetValue(ZoomModeProperty, value);
	}

	public double ZoomSensitivity
	{
		get => GetValue(ZoomSensitivityProperty);
		set => SetValue(ZoomSensitivityProperty, value);
	}

	public bool ShowRangeSelector
	{
		get => GetValue(ShowRangeSelectorProperty);
		set => SetValue(ShowRangeSelectorProperty, value);
	}

	private bool _canGoBackZoom;

	/// <summary>
	/// Whether there is a zoom or pan step to go back to.
	/// </summary>
	public bool CanGoBackZoom
	{
		get => _canGoBackZoom;
		private set => SetAndRaise(CanGoBackZoomProperty, ref _canGoBackZoom, value);
	}

	// The zoomed or panned view (null: the whole data) and the views before each zoom or pan step.
	private CartesianView? _zoomView;
	private readonly Stack<CartesianView?> _zoomHistory = new();
	private PanDrag? _drag;

	private sealed record PanDrag(Point Start, CartesianView View, bool InRangeSelector)
	{
		public bool Pushed { get; set; }
	}

	/// <summary>
	/// The view that is shown: the zoomed or panned one, else the whole data.
	/// </summary>
	internal CartesianView CurrentView => _zoomView ?? _fullView;

	/// <summary>
	/// Goes back to the view before the last zoom or pan step.
	/// </summary>
	public void GoBackZoom()
	{
		if (_zoomHistory.Count == 0)
		{
			return;
		}
		_zoomView = _zoomHistory.Pop();
		CanGoBackZoom = _zoomHistory.Count > 0;
		InvalidateVisual();
	}

	private void SetZoomView(CartesianView view)
	{
		_zoomView = view;
		InvalidateVisual();
	}

	private void PushZoomStep()
	{
		_zoomHistory.Push(_zoomView);
		CanGoBackZoom = true;
	}

	/// <summary>
	/// The wheel zooms around the pointer on the axes ZoomMode names, by ZoomSensitivity per notch.
	/// </summary>
	protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
	{
		base.OnPointerWheelChanged(e);
		var point = e.GetPosition(this);
		var factor = Math.Pow(1 + ZoomSensitivity, -e.Delta.Y);
		if (!IsZoomEnabled || !_plot.Contains(point) || factor == 1)
		{
			return;
		}
		var view = CurrentView;
		var fx = (point.X - _plot.Left) / _plot.Width;
		var fy = (_plot.Bottom - point.Y) / _plot.Height;
		var zoomX = ZoomMode != ZoomMode.Y;
		var zoomY = ZoomMode != ZoomMode.X;
		PushZoomStep();
		SetZoomView(new CartesianView(zoomX ? view.X.ZoomAt(fx, factor) : view.X,
			zoomY ? view.Y.ZoomAt(fy, factor) : view.Y, zoomY ? view.Y2.ZoomAt(fy, factor) : view.Y2));
		e.Handled = true;
	}

	/// <summary>
	/// A click on a legend entry toggles its series (with ToggleSeriesVisibility); a press on the plot (with IsPanEnabled)
	/// or on the range selector starts a drag.
	/// </summary>
	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		var point = e.GetPosition(this);
		if (ToggleSeriesVisibility && LegendEntries.FindIndex(entry => entry.Bounds.Contains(point)) is var entry and >= 0)
		{
			var series = LegendEntries[entry].Series;
			if (!_hiddenSeries.Remove(series))
			{
				_hiddenSeries.Add(series);
			}
			InvalidateVisual();
			e.Handled = true;
			return;
		}
		if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
		{
			return;
		}
		var inRangeSelector = _rangeStrip.Contains(point);
		if (inRangeSelector || IsPanEnabled && _plot.Contains(point))
		{
			_drag = new PanDrag(point, CurrentView, inRangeSelector);
			e.Pointer.Capture(this);
		}
	}

	protected override void OnPointerMoved(PointerEventArgs e)
	{
		base.OnPointerMoved(e);
		var point = e.GetPosition(this);
		if (_drag is { } drag)
		{
			Pan(drag, point);
			return;
		}
		_pointer = point;
		if (CrosshairMode != CrosshairMode.None || TrackballMode != TrackballMode.None)
		{
			InvalidateVisual();
		}
	}

	protected override void OnPointerReleased(PointerReleasedEventArgs e)
	{
		base.OnPointerReleased(e);
		if (_drag != null)
		{
			_drag = null;
			e.Pointer.Capture(null);
		}
	}

	protected override void OnPointerExited(PointerEventArgs e)
	{
		base.OnPointerExited(e);
		// Opening or closing the tooltip raises this event too while the pointer stays on the chart.
		if (!new Rect(Bounds.Size).Contains(e.GetPosition(this)))
		{
			_pointer = null;
			InvalidateVisual();
		}
	}

	/// <summary>
	/// Dragging the plot moves the view against the pointer on the axes ZoomMode names; dragging the range
	/// selector's window moves the X range with it. The first move of a drag is a step in the history.
	/// </summary>
	private void Pan(PanDrag drag, Point point)
	{
		var dx = point.X - drag.Start.X;
		var dy = point.Y - drag.Start.Y;
		if (dx == 0 && dy == 0)
		{
			return;
		}
		if (!drag.Pushed)
		{
			PushZoomStep();
			drag.Pushed = true;
		}
		var view = drag.View;
		if (drag.InRangeSelector)
		{
			SetZoomView(view with { X = view.X.Shift(dx / _rangeStrip.Width * _fullView.X.Size) });
			return;
		}
		var panX = ZoomMode != ZoomMode.Y;
		var panY = ZoomMode != ZoomMode.X;
		SetZoomView(new CartesianView(panX ? view.X.Shift(-dx / _plot.Width * view.X.Size) : view.X,
			panY ? view.Y.Shift(dy / _plot.Height * view.Y.Size) : view.Y,
			panY ? view.Y2.Shift(dy / _plot.Height * view.Y2.Size) : view.Y2));
	}
}
