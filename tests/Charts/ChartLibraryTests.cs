/*
 * Tests for the chart utilities shared across charts and for ChartBase hit handling. The brush,
 * pen and text-layout caches are checked for instance reuse and for eviction when full.
 * PropertyPathResolver is checked on indexers, dictionary keys, conversions and malformed paths.
 * FrameMetricsTracker is checked across two timed passes. A minimal ChartBase subclass shows how
 * hit regions feed click events, hover clearing and the tooltip.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Charts;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Media;

namespace Tests.Charts;

public class ChartLibraryTests
{
    // Same key, same instance; a full cache drops its older half and keeps the newer one.
    static void AssertCache<T>(Action clear, Func<int, T> get, int max) where T : class
    {
        // Clearing first keeps entries left over from other tests from counting toward the limit.
        clear();
        var items = Enumerable.Range(0, max).Select(get).ToList();
        Assert.Same(items[0], get(0));
        get(max);
        // With max 300, the call get(300) just above overflows the cache. Keys 150 to 299 keep
        // their instances, and keys 0 to 149 come back as new ones.
        Assert.Same(items[max - 1], get(max - 1));
        Assert.Same(items[max / 2], get(max / 2));
        Assert.NotSame(items[max / 2 - 1], get(max / 2 - 1));
        Assert.NotSame(items[0], get(0));
    }

    [Fact]
    public void CachesReuseInstancesAndDropHalfWhenFull()
    {
        // On the UI thread, as the charts that share these caches draw there.
        Headless.Run(() =>
        {
            // R = i / 256 and G = i modulo 256, which gives 300 distinct colours.
            AssertCache(BrushCache.ClearBrushCache, i => BrushCache.GetBrush(Color.FromRgb((byte)(i / 256), (byte)i, 0)), 300);
            AssertCache(PenCache.ClearPens, i => PenCache.GetPen(Brushes.Black, i + 1), 300);
            AssertCache(TextLayoutCache.ClearCache, i => TextLayoutCache.GetFormattedText("t" + i, 12, Brushes.Black, Typeface.Default), 500);
            // Red requested with a second argument of 2 and then 1 returns the same instance, so
            // that argument does not create a separate entry here.
            Assert.Same(BrushCache.GetBrush(Colors.Red, 2), BrushCache.GetBrush(Colors.Red, 1));
        });
    }

    class Order
    {
        public List<Line> Lines { get; } = new() { new("a", 1), new("b", 2) };
        public Dictionary<string, int> Totals { get; } = new() { ["net"] = 3 };
    }

    record Line(string Name, int Count);

    [Fact]
    public void PropertyPathResolverFollowsPaths()
    {
        var order = new Order();
        // The path indexes into a list, then reads a property of the element.
        Assert.Equal("b", PropertyPathResolver.GetPathValue<string>(order, "Lines[1].Name"));
        // The int Count is converted to the requested double.
        Assert.Equal(2.0, PropertyPathResolver.GetPathValue<double>(order, "Lines[1].Count"));
        // A dictionary is entered by key, using the segment after the dot.
        Assert.Equal(3, PropertyPathResolver.GetPathValue<int>(order, "Totals.net"));
        // A key that itself contains a dot is matched whole.
        Assert.Equal(4.5, PropertyPathResolver.GetPathValue<double>(new Dictionary<string, double> { ["a.b"] = 4.5 }, "a.b"));

        // Covers an unclosed bracket, an empty segment, a negative index, an index past the two
        // lines, an unknown member and the empty path; each must return false.
        foreach (var invalid in new[] { "Lines[", "Lines..Name", "Lines[-1]", "Lines[2].Name", "Missing", "" })
            Assert.False(PropertyPathResolver.TryGetPathValue<object>(order, invalid, out _), invalid);
        Assert.False(PropertyPathResolver.TryGetPathValue<double>(order, "Lines[0].Name", out var failed));
        // A string that cannot become a double fails and leaves the out value at its default of 0.
        Assert.Equal(0, failed);
    }

    [Fact]
    public void FrameMetricsTrackerCountsPasses()
    {
        var tracker = new FrameMetricsTracker();
        Assert.Equal(FrameStats.Empty, tracker.Stats);

        tracker.BeginPass("Gauge", "Context");
        tracker.AddItemCount(3);
        tracker.EndPass(5);
        var first = tracker.Stats;
        // EndPass(5) with no element or redraw counts added gives 5 for elements, redraws and
        // points. A single pass has no interval, so RenderHz is 0.
        Assert.Equal((1, 0, 3, 5, 5, 5, 0.0), (first.RenderCount, first.SlowRenderCount, first.ItemCount, first.ElementCount, first.RedrawCount, first.PointCount, first.RenderHz));
        Assert.Equal(("Gauge", "Context"), (first.ChartType, first.RenderTargetType));

        // The 50 ms gap sets a floor of 50 on FrameMilliseconds and a ceiling of 1000 / 50 = 20 on
        // RenderHz.
        Thread.Sleep(50);
        tracker.BeginPass("Gauge", "Context");
        tracker.AddElementCount(2);
        tracker.AddRedrawCount();
        tracker.EndPass(4);
        var second = tracker.Stats;
        // Item, element, redraw and point counts describe the latest pass only, while RenderCount
        // keeps adding up. The explicit element and redraw counts replace the point-based values.
        Assert.Equal((2, 1, 0, 2, 1, 4), (second.RenderCount, second.SlowRenderCount, second.ItemCount, second.ElementCount, second.RedrawCount, second.PointCount));
        // The stats text is the failure message, so a timing failure shows every figure.
        Assert.True(second.FrameMilliseconds >= 50 && second.RenderHz > 0 && second.RenderHz <= 20, second.ToString());
    }

    /// <summary>
    /// A ChartBase whose DrawChart adds one 10 x 10 hit region at (40, 40). The region holds index
    /// 2, value 5 and category "Jan".
    /// </summary>
    class PointChart : ChartBase
    {
        public readonly ChartSeries Series = new CartesianSeries { Title = "Sales" };

        protected override void DrawChart(DrawingContext context) =>
            HitRegions.Add(new DataPointHitRegion(Series, Series, 2, 5, "Jan", null, new Rect(40, 40, 10, 10)));
    }

    [Fact]
    public void ChartHitRegionsDriveTooltipAndClicks()
    {
        Headless.Run(() =>
        {
            var chart = new PointChart();
            var window = new Window { Width = 300, Height = 300, Content = chart };
            window.Show();
            window.CaptureRenderedFrame();
            // The single region added during drawing is counted as one point.
            Assert.Equal(1, chart.PerformanceMonitor.Stats.PointCount);
            // (20, 20) lies outside the region, which spans 40 to 50 on both axes.
            Assert.Null(chart.HitTestDataPoint(new Point(20, 20), out _));

            DataPointClickedEventArgs? clicked = null;
            var cleared = false;
            chart.DataPointClickedInternal += (_, e) => clicked = e;
            chart.HoverClearedNotified += (_, _) => cleared = true;
            window.MouseDown(new Point(45, 45), MouseButton.Left);
            window.MouseUp(new Point(45, 45), MouseButton.Left);
            Assert.Equal((chart.Series, 2, 5.0, (object)"Jan"), (clicked!.Series, clicked.DataPointIndex, clicked.Value, clicked.Category));
            // A click inside the region raises the click event and does not clear the hover.
            Assert.False(cleared);
            window.MouseDown(new Point(10, 10), MouseButton.Left);
            window.MouseUp(new Point(10, 10), MouseButton.Left);
            // A click on empty space raises the hover-cleared event and drops the tooltip.
            Assert.True(cleared);
            Assert.Null(ToolTip.GetTip(chart));

            window.MouseMove(new Point(45, 45));
            // This chart's tooltip prefixes the category with "Category:", unlike the cartesian
            // chart's.
            Assert.Equal($"Sales\nCategory: Jan\nValue: {5.0:N2}", ToolTip.GetTip(chart));
            window.Close();
        });
    }
}
