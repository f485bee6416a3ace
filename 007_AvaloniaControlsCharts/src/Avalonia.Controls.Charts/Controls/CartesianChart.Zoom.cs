using Avalonia.Collections;
using Avalonia.Controls.Charts.Rendering.Cartesian;
using Avalonia.Controls.Charts.Utilities;
using Avalonia.Diagnostics;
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
}
