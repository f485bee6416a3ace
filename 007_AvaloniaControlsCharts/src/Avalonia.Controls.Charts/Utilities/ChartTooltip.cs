using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Avalonia.Controls.Charts;

/// <summary>
/// Handles tooltip display logic for charts.
/// Subscribes to the chart's pointer events to show tooltips on hover.
/// </summary>
public class ChartTooltip : IDisposable
{
    // Static reference used to close active popups on scroll or outside click.
    // Only one chart tooltip popup is shown at a time; opening a new one closes the previous.
    private static WeakReference<ChartTooltip>? s_activeTooltip;

    private readonly ChartBase _chart;
    /// <summary>
    /// Holds exactly the ancestor ScrollViewers currently subscribed, so that detaching
    /// unsubscribes those same instances.
    /// </summary>
    private readonly List<ScrollViewer> _scrollViewers = new();
    private DispatcherTimer? _hoverTimer;
    private DataPointHitRegion? _lastHitRegion;
    private bool _isDisposed;

    public ChartTooltip(ChartBase chart)
    {
        _chart = chart;
        // Started only after a data point click. It hides a click-shown tooltip after 2 s, and
        // every hide stops it.
        _hoverTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2000) };
        _hoverTimer.Tick += OnHoverTimerTick;
        AttachEventHandlers();
    }

    /// <summary>
    /// Attaches tooltip event handlers to the chart.
    /// </summary>
    private void AttachEventHandlers()
    {
        _chart.PointerMoved += OnPointerMoved;
        _chart.PointerExited += OnPointerExited;
        _chart.HoverClearedNotified += OnHoverClearedNotified;
        _chart.PointerCaptureLost += OnPointerCaptureLost;
        // handledEventsToo makes the wheel close the tooltip even when an element inside the chart
        // has already marked the event handled.
        _chart.AddHandler(InputElement.PointerWheelChangedEvent, OnPointerWheelChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        _chart.AttachedToVisualTree += OnAttachedToVisualTree;
        _chart.DetachedFromVisualTree += OnDetachedFromVisualTree;
        _chart.DataPointClickedInternal += OnDataPointClicked;
    }

    /// <summary>
    /// Detaches tooltip event handlers from the chart.
    /// </summary>
    private void DetachEventHandlers()
    {
        _chart.PointerMoved -= OnPointerMoved;
        _chart.PointerExited -= OnPointerExited;
        _chart.HoverClearedNotified -= OnHoverClearedNotified;
        _chart.PointerCaptureLost -= OnPointerCaptureLost;
        _chart.RemoveHandler(InputElement.PointerWheelChangedEvent, OnPointerWheelChanged);
        _chart.AttachedToVisualTree -= OnAttachedToVisualTree;
        _chart.DetachedFromVisualTree -= OnDetachedFromVisualTree;
        _chart.DataPointClickedInternal -= OnDataPointClicked;
        DetachScrollHandlers();
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Visual ancestors are known only once the chart is attached, so the scroll subscriptions
        // are built here.
        AttachScrollHandlers();
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        HideTooltip();
        DetachScrollHandlers();
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        // Check if tooltips are enabled using the base chart property
        if (!_chart.IsTooltipEnabled)
        {
            return;
        }

        Point position = e.GetPosition(_chart);
        var hitRegion = FindHitRegion(position);

        if (hitRegion.HasValue)
        {
            // Check if we need to reposition the tooltip (different region OR tooltip was closed)
            if (!HitRegionsEqual(hitRegion, _lastHitRegion) || !ToolTip.GetIsOpen(_chart))
            {
                _lastHitRegion = hitRegion;
                ShowTooltip(hitRegion.Value, position);
            }
        }
        else
        {
            HideTooltip();
        }
    }

    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
        // The PointerExited event may fire when a child tooltip receives the pointer.
        // Check if the pointer is still within the chart bounds before hiding.
        var localChartBounds = new Rect(_chart.Bounds.Size);
        var pointerPosition = e.GetPosition(_chart);
        if (localChartBounds.Contains(pointerPosition))
        {
            return;
        }
        HideTooltip();
    }

    private void OnHoverClearedNotified(object? sender, EventArgs e)
    {
        HideTooltip();
    }

    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        HideTooltip();
    }

    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        HideTooltip();
    }

    private void AttachScrollHandlers()
    {
        DetachScrollHandlers();
        foreach (var sv in _chart.GetVisualAncestors().OfType<ScrollViewer>())
        {
            sv.ScrollChanged += OnScrollChanged;
            _scrollViewers.Add(sv);
        }
    }

    private void DetachScrollHandlers()
    {
        foreach (var sv in _scrollViewers)
        {
            sv.ScrollChanged -= OnScrollChanged;
        }
        _scrollViewers.Clear();
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        HideTooltip();
    }

    private void OnDataPointClicked(object? sender, DataPointClickedEventArgs e)
    {
        if (!_chart.IsTooltipEnabled)
        {
            return;
        }

        // Find the hit region directly in HitRegions instead of
        // mapping the clicked data point back to a pixel position.
        var hitRegion = _chart.HitRegions.FirstOrDefault(r =>
            ReferenceEquals(r.Selectable as ChartSeries, e.Series) &&
            r.DataPointIndex == e.DataPointIndex &&
            r.Value.Equals(e.Value) &&
            Equals(r.Category, e.Category));

        // FirstOrDefault returns the default struct when nothing matches, and a null Source marks
        // that case.
        if (hitRegion.Source != null)
        {
            _lastHitRegion = hitRegion;
            ShowTooltip(hitRegion, hitRegion.Bounds.Center);
            // Restarting the timer gives each click a fresh 2 s. Once the timer hides the tooltip,
            // the next move over a region reopens it.
            _hoverTimer?.Stop();
            _hoverTimer?.Start();
        }
    }

    /// <summary>
    /// Checks if two hit regions refer to the same data point.
    /// Compares index, source, category, value and data item.
    /// </summary>
    private static bool HitRegionsEqual(DataPointHitRegion? a, DataPointHitRegion? b)
    {
        // Two missing regions count as equal, and a single missing one never matches.
        if (!a.HasValue || !b.HasValue)
            return a.HasValue == b.HasValue;

        // Compare DataPointIndex first
        if (a.Value.DataPointIndex == b.Value.DataPointIndex &&
            a.Value.Source == b.Value.Source &&
            Equals(a.Value.Category, b.Value.Category) &&
            a.Value.Value.Equals(b.Value.Value))
        {
            return Equals(a.Value.DataItem, b.Value.DataItem);
        }

        return false;
    }

    /// <summary>
    /// Finds a data point at the given position.
    /// </summary>
    private DataPointHitRegion? FindHitRegion(Point position)
    {
        return _chart.HitTestDataPoint(position, out _);
    }

    /// <summary>
    /// Shows the tooltip for the given hit region, using the series tooltip template
    /// when one matches and formatted text otherwise.
    /// </summary>
    private void ShowTooltip(DataPointHitRegion hitRegion, Point position)
    {
        var series = hitRegion.Source as ChartSeries;
        var indicator = hitRegion.Source as ChartTechnicalIndicator;
        if (series != null && !series.IsTooltipEnabled)
        {
            HideTooltip();
            return;
        }

        // Order matters here. First another chart's tooltip is closed, then this one's state is
        // reset. HideTooltip clears _lastHitRegion, so it is assigned again afterwards.
        CloseOtherActiveTooltip();
        HideTooltip();
        // Re-subscribes on every show because the ancestors may have changed since the chart was
        // attached.
        AttachScrollHandlers();
        _lastHitRegion = hitRegion;

        if (series?.TooltipTemplate != null)
        {
            object? dataItem = hitRegion.DataItem;
            // Without a DataItem, the item is looked up by index in the series' ItemsSource, or in
            // the chart's own ItemsSource if the series has none.
            if (dataItem == null && hitRegion.DataPointIndex >= 0)
            {
                IEnumerable? itemsSource = series.ItemsSource ?? PropertyPathResolver.GetPathValue<IEnumerable>(_chart, "ItemsSource");
                if (itemsSource != null)
                {
                    dataItem = GetItemAt(itemsSource, hitRegion.DataPointIndex);
                }
            }

            var tooltipContext = new TooltipDataContext
            {
                Series = series,
                Category = hitRegion.Category,
                Value = hitRegion.Value,
                DataItem = dataItem,
                DataPointIndex = hitRegion.DataPointIndex
            };

            // Null when the template accepts neither the context nor the item. Content then stays
            // null, and plain text is used.
            object? templateData = SelectTemplateData(series.TooltipTemplate, tooltipContext, dataItem);
            object? content = null;
            if (templateData != null)
            {
                try
                {
                    content = series.TooltipTemplate.Build(templateData);
                }
                catch (Exception ex)
                {
                    PropertyPathResolver.ReportWarningOnce("building tooltip template for '" + series.GetType().Name + "'", ex);
                    content = null;
                }
            }

            if (content is StyledElement styledContent)
            {
                try
                {
                    styledContent.DataContext = templateData;
                }
                catch (Exception ex)
                {
                    PropertyPathResolver.ReportWarningOnce("assigning tooltip data context for '" + series.GetType().Name + "'", ex);
                    // Dropping the content here sends this point down the plain-text path.
                    content = null;
                }
            }

            if (content != null)
            {
                var tip = new ToolTip { Content = content };
                // Border content brings its own chrome. When the "EmptyToolTip" theme exists, it
                // is applied and the default box shadow is removed.
                if (IsBorderContent(content) && _chart.TryFindResource("EmptyToolTip", out var resource) && resource is ControlTheme theme)
                {
                    tip.Theme = theme;
                    tip.ClearValue(Border.BoxShadowProperty);
                }
                ToolTip.SetTip(_chart, tip);
            }
            else
            {
                string text = BuildTooltipText(hitRegion, series, indicator);
                ToolTip.SetTip(_chart, text);
            }
        }
        else
        {
            // Removes overrides left on an earlier templated ToolTip before the tip is switched to
            // plain text.
            ClearTooltipChrome();
            ToolTip.SetTip(_chart, null);
            string text = BuildTooltipText(hitRegion, series, indicator);
            ToolTip.SetTip(_chart, text);
        }

        ToolTip.SetPlacement(_chart, PlacementMode.Pointer);
        ToolTip.SetHorizontalOffset(_chart, 10d);
        ToolTip.SetVerticalOffset(_chart, 10d);
        // No delay, because the tooltip is opened explicitly right after this.
        ToolTip.SetShowDelay(_chart, 0);
        OpenTooltip();
        s_activeTooltip = new WeakReference<ChartTooltip>(this);
    }

    /// <summary>
    /// Opens the tooltip, tolerating platforms without popup support.
    /// </summary>
    private void OpenTooltip()
    {
        try
        {
            ToolTip.SetIsOpen(_chart, true);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("IPopupImpl", StringComparison.Ordinal))
        {
            PropertyPathResolver.ReportWarningOnce("Opening chart tooltip popup", ex);
        }
    }

    /// <summary>
    /// Hides the tooltip of another chart that is currently showing one.
    /// </summary>
    private void CloseOtherActiveTooltip()
    {
        if (s_activeTooltip?.TryGetTarget(out var active) == true)
        {
            if (active != this)
            {
                active.HideTooltip();
            }
        }
        else
        {
            // A reference whose target has been collected is dropped here.
            s_activeTooltip = null;
        }
    }

    /// <summary>
    /// Returns the item at the given index of a sequence, or null when out of range.
    /// </summary>
    private static object? GetItemAt(IEnumerable source, int index)
    {
        // Lists are indexed directly. Other sequences are enumerated up to the index, so index 3
        // reads 4 items. A negative index, or one past the end, returns null.
        if (source is IList list)
        {
            if (index < 0 || index >= list.Count)
            {
                return null;
            }
            return list[index];
        }

        int current = 0;
        foreach (var item in source)
        {
            if (current == index)
            {
                return item;
            }
            current++;
        }
        return null;
    }

    /// <summary>
    /// Builds the plain-text tooltip: series or indicator title, category and value.
    /// </summary>
    private string BuildTooltipText(DataPointHitRegion hitRegion, ChartSeries? series, ChartTechnicalIndicator? indicator)
    {
        // A non-blank TooltipText on the data item takes precedence over every other line.
        string? customText = PropertyPathResolver.GetPathValue<string>(hitRegion.DataItem, "TooltipText");
        if (!string.IsNullOrWhiteSpace(customText))
        {
            return customText;
        }

        var lines = new List<string>();
        if (series?.Title != null)
        {
            lines.Add(series.Title);
        }
        else if (indicator?.Title != null)
        {
            lines.Add(indicator.Title);
        }
        else if (indicator != null)
        {
            // Every "Indicator" in the type name is removed, e.g. MacdIndicator becomes "Macd".
            lines.Add(indicator.GetType().Name.Replace("Indicator", ""));
        }

        if (_chart is CartesianChart cartesianChart)
        {
            string? categoryText = cartesianChart.FormatAxisValue(hitRegion.Category, double.NaN);
            if (!string.IsNullOrEmpty(categoryText))
            {
                lines.Add(categoryText);
            }
        }
        else if (_chart is FinancialChart financialChart)
        {
            AddStructuredCategoryLine(lines, financialChart.FormatTooltipCategory(hitRegion.Category));
        }
        else
        {
            AddStructuredCategoryLine(lines, FormatCategory(hitRegion.Category));
        }

        // Matched by type name. These values are counts and are shown without decimals, e.g. 1234
        // as "1,234", while others use two decimals, e.g. 3.14159 as "3.14", with
        // culture-dependent separators.
        if (_chart.GetType().Name == "HexbinChart")
        {
            lines.Add($"Count: {hitRegion.Value:N0}");
        }
        else
        {
            lines.Add($"Value: {hitRegion.Value:N2}");
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Adds a category line; text that already holds a label or a list is added as is,
    /// anything else gets a "Category: " prefix.
    /// </summary>
    private static void AddStructuredCategoryLine(IList<string> lines, string? category)
    {
        if (string.IsNullOrEmpty(category)) return;
        // For example, "Open: 1, Close: 2" is kept as is, while "Q1" becomes "Category: Q1".
        if (category.Contains(':') || category.Contains(','))
        {
            lines.Add(category);
            return;
        }
        lines.Add("Category: " + category);
    }

    /// <summary>
    /// Formats a DateTime category as a readable string, or returns the raw category string.
    /// </summary>
    private static string? FormatCategory(object? category)
    {
        // A date at exactly midnight is shown without a time part.
        if (category is DateTime dt)
            return dt.TimeOfDay == TimeSpan.Zero
                ? dt.ToString("MMM d, yyyy")
                : dt.ToString("MMM d, yyyy HH:mm");
        return category?.ToString();
    }

    private static bool IsBorderContent(object content)
    {
        return content is Border;
    }

    /// <summary>
    /// Picks the data the tooltip template accepts: the tooltip context first, then the data item.
    /// </summary>
    private static object? SelectTemplateData(IDataTemplate template, TooltipDataContext context, object? dataItem)
    {
        if (TemplateMatches(template, context))
        {
            return context;
        }
        if (dataItem != null && TemplateMatches(template, dataItem))
        {
            return dataItem;
        }
        return null;
    }

    private static bool TemplateMatches(IDataTemplate template, object data)
    {
        // A typed template tests the instance type, so derived types match too. Otherwise the
        // template's own Match decides.
        if (template is ITypedDataTemplate typedTemplate && typedTemplate.DataType != null)
        {
            return typedTemplate.DataType.IsInstanceOfType(data);
        }
        return template.Match(data);
    }

    /// <summary>Hides the tooltip when the hover timer elapses.</summary>
    private void OnHoverTimerTick(object? sender, EventArgs e)
    {
        HideTooltip();
    }

    internal void Hide()
    {
        HideTooltip();
    }

    /// <summary>
    /// Closes the tooltip, clears tracked hit state and styling overrides,
    /// and releases the active static reference when it points to this instance.
    /// </summary>
    private void HideTooltip()
    {
        _hoverTimer?.Stop();
        // Clearing the region lets the next move over the same point reopen the tooltip.
        _lastHitRegion = null;
        ToolTip.SetIsOpen(_chart, false);
        ClearTooltipChrome();
        ToolTip.SetTip(_chart, null);
        // The static reference is released when its target is gone or is this instance. A
        // reference to another live chart's tooltip is kept.
        if (s_activeTooltip?.TryGetTarget(out var active) != true)
        {
            s_activeTooltip = null;
            return;
        }
        if (active == this)
        {
            s_activeTooltip = null;
        }
    }

    private void ClearTooltipChrome()
    {
        // The styling belongs to the tooltip control, not to the chart that shows it.
        if (ToolTip.GetTip(_chart) is not ToolTip tip)
        {
            return;
        }
        tip.ClearValue(TemplatedControl.BackgroundProperty);
        tip.ClearValue(TemplatedControl.BorderBrushProperty);
        tip.ClearValue(TemplatedControl.BorderThicknessProperty);
        tip.ClearValue(TemplatedControl.PaddingProperty);
        tip.ClearValue(TemplatedControl.CornerRadiusProperty);
        tip.ClearValue(Border.BoxShadowProperty);
    }

    public void Dispose()
    {
        // Dispose is idempotent. A second call does nothing.
        if (_isDisposed)
        {
            return;
        }
        _isDisposed = true;
        DetachEventHandlers();
        if (_hoverTimer != null)
        {
            _hoverTimer.Tick -= OnHoverTimerTick;
            _hoverTimer.Stop();
            _hoverTimer = null;
        }
        // The timer is already null at this point, so HideTooltip only closes the tip and releases
        // the static reference.
        HideTooltip();
    }
}
