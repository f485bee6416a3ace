/*
 * Tests drive a CartesianChart in a headless window: each test builds series from Sale records or
 * plain numbers, renders once, then reads the hit regions, legend entries, current view, trackball
 * points, crosshair labels and tooltip that the frame produced. Pointer input goes through the
 * window as wheel, drag, click and move. CaptureRenderedFrame is called again after each change,
 * because the hit regions are rebuilt only when the chart draws. WithChart owns the window for
 * each test. FormatAxisValue and the NumericAxis tick functions are checked without a window.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Charts;
using Avalonia.Controls.Charts.Rendering.Cartesian;
using Avalonia.Controls.Charts.Utilities;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Media;

namespace Tests.Charts;

public class CartesianChartTests
{
    /// <summary>
    /// The series reads Amount as the value and Month as the category through ValuePath and
    /// CategoryPath.
    /// </summary>
    public record Sale(string Month, double Amount);

    /// <summary>
    /// One Sale per amount, with months taken in order from Jan, so Sales("A", 1, 2) gives Jan = 1
    /// and Feb = 2. More than five amounts would index past the month array. The
    /// ObservableCollection lets a test add items and see the chart redraw.
    /// </summary>
    static CartesianSeries Sales(string title, params double[] amounts) => new()
    {
        Title = title,
        ItemsSource = new ObservableCollection<Sale>(amounts.Select((a, i) => new Sale(new[] { "Jan", "Feb", "Mar", "Apr", "May" }[i], a))),
        ValuePath = nameof(Sale.Amount),
        CategoryPath = nameof(Sale.Month)
    };

    // Runs the test with the chart filling a 600 x 400 window (window and chart coordinates are the same), rendered once.
    static void WithChart(Func<CartesianChart> create, Action<CartesianChart, Window> test) => Headless.Run(() =>
    {
        // The chart is created inside Headless.Run, so it is built on the session's UI thread.
        var chart = create();
        var window = new Window { Width = 600, Height = 400, Content = chart };
        window.Show();
        // This first render fills HitRegions before the test reads them.
        window.CaptureRenderedFrame();
        // The finally block closes the window even when an assertion throws, so no window outlives
        // its test.
        try { test(chart, window); } finally { window.Close(); }
    });

    /// <summary>
    /// The region index is the position in HitRegions. For a single series it matches the data
    /// point index, so At(chart, 1) is Feb.
    /// </summary>
    static Point At(CartesianChart chart, int region) => chart.HitRegions[region].Bounds.Center;

    static void Click(Window window, Point point)
    {
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        // Rendering after the click makes any visibility change show up in HitRegions.
        window.CaptureRenderedFrame();
    }

    [Fact]
    public void RenderYieldsHitRegionsAtThePointsInTheVisibleRangeAndRedrawsOnChanges()
    {
        // Zoom is enabled with sensitivity 1 so that the wheel step further down actually zooms.
        WithChart(() => new CartesianChart { SeriesSource = [Sales("Sales", 10, 20, 40)], IsZoomEnabled = true, ZoomSensitivity = 1 }, (chart, window) =>
        {
            var series = chart.SeriesSource.Single();
            var regions = chart.HitRegions;
            Assert.Equal([0, 1, 2], regions.Select(r => r.DataPointIndex));
            Assert.Equal(["Jan", "Feb", "Mar"], regions.Select(r => r.Category));
            Assert.Equal([10.0, 20, 40], regions.Select(r => r.Value));
            Assert.All(regions, r => Assert.Same(series, r.Source));
            // DataItem is the same Sale instance that sits in the source collection, not a copy.
            Assert.Same(((IList<Sale>)series.ItemsSource!)[1], regions[1].DataItem);
            var (jan, feb, mar) = (At(chart, 0), At(chart, 1), At(chart, 2));
            // Categories are evenly spaced: the Jan to Feb gap equals the Feb to Mar gap to six
            // decimals.
            Assert.Equal(feb.X - jan.X, mar.X - feb.X, 6);
            Assert.True(feb.X > jan.X);
            // 10 -> 20 rises half as far as 20 -> 40
            Assert.Equal(2 * (jan.Y - feb.Y), feb.Y - mar.Y, 6);
            // Screen Y grows downward, so a larger value is drawn higher and has a smaller Y.
            Assert.True(feb.Y < jan.Y);

            // zoomed in around Feb, only Feb is in the visible range
            window.MouseWheel(feb, new Vector(0, 3));
            // Without a new render, HitRegions would still hold the unzoomed points.
            window.CaptureRenderedFrame();
            Assert.Equal([1], chart.HitRegions.Select(r => r.DataPointIndex));
            // Going back restores the full view, so the counts below include every point.
            chart.GoBackZoom();
            window.CaptureRenderedFrame();

            // a changed collection, a changed series property and another series collection redraw the chart
            ((ObservableCollection<Sale>)series.ItemsSource!).Add(new Sale("Apr", 30));
            // Adding Apr raises a collection change, and the redraw yields four regions.
            window.CaptureRenderedFrame();
            Assert.Equal(4, chart.HitRegions.Count);
            // No item has a property called "Missing", so no value resolves and no point is drawn.
            series.ValuePath = "Missing";
            window.CaptureRenderedFrame();
            Assert.Empty(chart.HitRegions);
            // Replacing SeriesSource with a two-point series leaves exactly its two regions.
            chart.SeriesSource = [Sales("Other", 1, 2)];
            window.CaptureRenderedFrame();
            Assert.Equal(2, chart.HitRegions.Count);
        });
    }

    [Fact]
    public void PlainNumbersArePointsAtTheirIndex()
    {
        // With no paths set, each int is its own value and its index becomes its category.
        WithChart(() => new CartesianChart { SeriesSource = [new CartesianSeries { ItemsSource = new[] { 5, 7 } }] }, (chart, _) =>
        {
            Assert.Equal([5.0, 7], chart.HitRegions.Select(r => r.Value));
            Assert.Equal([0, 1], chart.HitRegions.Select(r => r.Category));
        });
    }

    [Fact]
    public void FormatAxisValueGivesCategoriesAsTheyAreAndNumbersWithTheDecimalsOfTheStep()
    {
        // FormatAxisValue needs no rendered chart.
        var chart = new CartesianChart();
        Assert.Equal("Mar", chart.FormatAxisValue("Mar", double.NaN));
        // ToString is used for the expected text so the test holds under any culture. A step of 20
        // gives no decimals and a step of 0.05 gives two. A NaN step falls back to the general
        // format, a category string passes through unchanged, and null stays null.
        Assert.Equal(1234.5678.ToString("F0"), chart.FormatAxisValue(1234.5678, 20));
        Assert.Equal(1234.5678.ToString("F2"), chart.FormatAxisValue(1234.5678, 0.05));
        Assert.Equal(1234.5678.ToString("G"), chart.FormatAxisValue(1234.5678, double.NaN));
        Assert.Null(chart.FormatAxisValue(null, 1));
    }

    [Fact]
    public void TickStepsAreOneTwoOrFiveTimesAPowerOfTen()
    {
        // Each expected step is range over count raised to the next 1, 2 or 5 step: 100 / 5 = 20,
        // 7 / 4 = 1.75 becomes 2, 13 / 4 = 3.25 becomes 5, 3 / 6 = 0.5. A zero range gives 1.
        Assert.Equal(20, NumericAxis.GetTickStep(100, 5));
        Assert.Equal(2, NumericAxis.GetTickStep(7, 4));
        Assert.Equal(5, NumericAxis.GetTickStep(13, 4));
        Assert.Equal(0.5, NumericAxis.GetTickStep(3, 6));
        Assert.Equal(1, NumericAxis.GetTickStep(0, 5));
        // For the range -12 to 25 with step 10, the ticks are the multiples of 10 inside the
        // range.
        Assert.Equal([-10.0, 0, 10, 20], NumericAxis.GetTicks(-12, 25, 10));
    }

    [Theory]
    [InlineData(ZoomMode.XY)]
    [InlineData(ZoomMode.X)]
    public void WheelZoomsAroundThePointerOnTheAxesOfZoomModeAndAStepBackRestores(ZoomMode mode)
    {
        WithChart(() => new CartesianChart { SeriesSource = [Sales("Sales", 10, 20, 40, 30)], ZoomMode = mode, ZoomSensitivity = 1 }, (chart, window) =>
        {
            var before = chart.CurrentView;
            var feb = At(chart, 1);
            window.MouseWheel(feb, new Vector(0, 1));
            // Zoom starts disabled here, so the wheel leaves the view untouched and pushes nothing
            // to go back to.
            Assert.Equal(before, chart.CurrentView);
            Assert.False(chart.CanGoBackZoom);

            var raised = new List<object?>();
            // Records every CanGoBackZoom change so the test can check both the rise to true and
            // the fall to false.
            chart.PropertyChanged += (_, e) => { if (e.Property == CartesianChart.CanGoBackZoomProperty) raised.Add(e.NewValue); };
            chart.IsZoomEnabled = true;
            window.MouseWheel(feb, new Vector(0, 1));
            var after = chart.CurrentView;
            // With sensitivity 1, one wheel notch halves the X range.
            Assert.Equal(before.X.Size / 2, after.X.Size, 6);
            // Feb sits at X = 1 in data units and keeps its relative place in the view, so the
            // zoom is anchored at the pointer. For a view from 0 to 3 the ratio is (1 - 0) / 3 =
            // 1/3, and after zooming to 0.5 to 2 it is (1 - 0.5) / 1.5 = 1/3.
            Assert.Equal((1 - before.X.Min) / before.X.Size, (1 - after.X.Min) / after.X.Size, 6);
            // ZoomMode.X leaves Y untouched; XY halves Y as well.
            if (mode == ZoomMode.X)
                Assert.Equal(before.Y, after.Y);
            else
                Assert.Equal(before.Y.Size / 2, after.Y.Size, 6);
            Assert.True(chart.CanGoBackZoom);

            chart.GoBackZoom();
            Assert.Equal(before, chart.CurrentView);
            Assert.False(chart.CanGoBackZoom);
            // Exactly one change to true on the zoom and one back to false on GoBackZoom.
            Assert.Equal([true, false], raised);
        });
    }

    [Fact]
    public void DraggingPansThePlotAndTheRangeSelectorWindow()
    {
        // With the legend hidden, the range selector strip sits at the fixed pixels used below.
        WithChart(() => new CartesianChart { SeriesSource = [Sales("Sales", 10, 20, 40, 30)], IsPanEnabled = true, ShowLegend = false }, (chart, window) =>
        {
            var before = chart.CurrentView;
            // Apr (30) dragged onto Feb (20): two months to the right, ten up
            window.MouseDown(At(chart, 3), MouseButton.Left);
            window.MouseMove(At(chart, 1));
            window.MouseUp(At(chart, 1), MouseButton.Left);
            // Dragging content two categories left and ten units down shifts the view's minimum by
            // +2 on X and +10 on Y.
            Assert.Equal(before.X.Min + 2, chart.CurrentView.X.Min, 6);
            Assert.Equal(before.Y.Min + 10, chart.CurrentView.Y.Min, 6);
            // The pan is undone by GoBackZoom just like a zoom.
            chart.GoBackZoom();
            Assert.Equal(before, chart.CurrentView);

            // the range selector is the strip at the bottom (y 356 to 392 without legend); dragging it right moves X only
            window.MouseDown(new Point(300, 374), MouseButton.Left);
            window.MouseMove(new Point(350, 374));
            window.MouseUp(new Point(350, 374), MouseButton.Left);
            // The view moves right, Y is left alone, and the move is pushed onto the back stack.
            Assert.True(chart.CurrentView.X.Min > before.X.Min);
            Assert.Equal(before.Y, chart.CurrentView.Y);
            Assert.True(chart.CanGoBackZoom);
        });
    }

    [Fact]
    public void LegendClickTogglesTheSeriesOnlyWithToggleSeriesVisibility()
    {
        WithChart(() => new CartesianChart { SeriesSource = [Sales("A", 1, 2), Sales("B", 3, 4)] }, (chart, window) =>
        {
            var (a, b) = (chart.SeriesSource.First(), chart.SeriesSource.Last());
            // Legend entries follow the order of the series in SeriesSource.
            Assert.Equal([a, b], chart.LegendEntries.Select(e => e.Series));
            var entryB = chart.LegendEntries[1].Bounds.Center;
            // With ToggleSeriesVisibility off, a legend click hides nothing and all four points
            // remain.
            Click(window, entryB);
            Assert.Equal(4, chart.HitRegions.Count);

            chart.ToggleSeriesVisibility = true;
            // The first click hides B, leaving only A's two points. The second click brings B
            // back.
            Click(window, entryB);
            Assert.Equal([a, a], chart.HitRegions.Select(r => r.Source));
            Click(window, entryB);
            Assert.Equal(2, chart.HitRegions.Count(r => r.Source == b));
        });
    }

    [Fact]
    public void TrackballAndCrosshairFindThePointNearestThePointer()
    {
        WithChart(() => new CartesianChart { SeriesSource = [Sales("A", 1, 2, 3), Sales("B", 3, 2, 1)], TrackballMode = TrackballMode.NearestPoint }, (chart, _) =>
        {
            var (a, b) = (chart.SeriesSource.First(), chart.SeriesSource.Last());
            var (feb, mar) = (At(chart, 1), At(chart, 2));
            // 0.4 of the way from Feb to Mar, so Feb is nearer. The point at 0.6 below is nearer
            // Mar.
            var nearFeb = new Point(feb.X + 0.4 * (mar.X - feb.X), feb.Y);
            // The trackball gives one point per series, both at the nearest category index.
            Assert.Equal([(a, 1), (b, 1)], chart.GetTrackballPoints(nearFeb.X).Select(p => (p.Series.Series, p.Point.Index)));
            Assert.Equal("Feb", chart.GetCrosshairLabels(nearFeb).X);
            var nearMar = new Point(feb.X + 0.6 * (mar.X - feb.X), feb.Y);
            Assert.Equal([2, 2], chart.GetTrackballPoints(nearMar.X).Select(p => p.Point.Index));
            Assert.Equal("Mar", chart.GetCrosshairLabels(nearMar).X);
            // At Feb's own point the Y label shows the value there, 2, with two decimals.
            Assert.Equal(2.0.ToString("F2"), chart.GetCrosshairLabels(feb).Y);
        });
    }

    [Fact]
    public void TooltipOfAHoveredPointShowsSeriesTitleCategoryAndValue()
    {
        // Background and Padding are set so the test can check they survive the tooltip being
        // hidden.
        WithChart(() => new CartesianChart { SeriesSource = [Sales("Sales", 10, 20)], Background = Brushes.White, Padding = new Thickness(4) }, (chart, window) =>
        {
            window.MouseMove(At(chart, 1));
            // The tooltip lists the series title, the category and the value formatted with N2,
            // one per line.
            Assert.Equal($"Sales\nFeb\nValue: {20.0:N2}", ToolTip.GetTip(chart));

            // Hiding the tooltip leaves the chart's own appearance as the app set it.
            window.MouseMove(new Point(1, 1));
            // (1, 1) hits no region, so the tooltip is removed.
            Assert.Null(ToolTip.GetTip(chart));
            Assert.Same(Brushes.White, chart.Background);
            Assert.Equal(new Thickness(4), chart.Padding);
        });
    }
}
