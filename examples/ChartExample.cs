/*
 * Builds the desktop application and its window entirely in code. Run starts Avalonia with
 * platform detection and the classic desktop lifetime. Once framework initialization completes,
 * the app sets the main window from CreateWindow. CreateWindow generates twelve months of data and
 * gives that one list to two series that read different properties. It also binds a button's
 * enabled state and click to the chart's zoom history.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Charts;
using Avalonia.Controls.Charts.Rendering.Cartesian;
using Avalonia.Themes.Fluent;

// A window with a CartesianChart of two monthly series: axis titles, legend (a click hides or shows a series),
// crosshair, trackball, wheel zoom and drag pan, and a Back button that steps back through zoom and pan.
public static class ChartExample
{
    public static int Run(string[] args) =>
        AppBuilder.Configure<ChartExampleApp>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}

public sealed record MonthValue(string Month, double Revenue, double Costs);

public sealed class ChartExampleApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        // A window is created only under the classic desktop lifetime; under any other lifetime no
        // main window is set.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = CreateWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }

    private static Window CreateWindow()
    {
        string[] months = ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];
        // Revenue is a sine wave around 120 with amplitude 40 plus a trend of 6 per month, rounded
        // to one decimal: for i = 1 it is 120 + 40·sin(0.5) + 6 ≈ 145.2. Costs rise by 4 a month
        // from 95.
        var data = months.Select((month, i) => new MonthValue(month, Math.Round(120 + 40 * Math.Sin(i / 2.0) + 6 * i, 1), 95 + 4 * i)).ToList();
        var chart = new CartesianChart
        {
            Title = "Revenue and costs",
            SeriesSource =
            [
                new CartesianSeries { Title = "Revenue", ItemsSource = data, ValuePath = nameof(MonthValue.Revenue), CategoryPath = nameof(MonthValue.Month) },
                new CartesianSeries { Title = "Costs", ItemsSource = data, ValuePath = nameof(MonthValue.Costs), CategoryPath = nameof(MonthValue.Month) }
            ],
            HorizontalAxis = new NumericAxis { Title = "Month" },
            VerticalAxis = new NumericAxis { Title = "Thousand EUR", ShowMinorGridLines = true },
            LegendPosition = LegendPosition.Top,
            ToggleSeriesVisibility = true,
            CrosshairMode = CrosshairMode.Both,
            TrackballMode = TrackballMode.NearestPoint,
            IsZoomEnabled = true,
            IsPanEnabled = true
        };
        var back = new Button { Content = "Back", Margin = new Thickness(8) };
        // IsEnabled follows the chart's CanGoBackZoomProperty through an observable, so the button
        // is enabled only while that property is true.
        back.Bind(Button.IsEnabledProperty, chart.GetObservable(CartesianChart.CanGoBackZoomProperty));
        back.Click += (_, _) => chart.GoBackZoom();
        // As the DockPanel's last child, the chart fills the space left under the docked button.
        DockPanel.SetDock(back, Dock.Top);
        return new Window
        {
            Title = "Chart example",
            Width = 900,
            Height = 560,
            Content = new DockPanel { Children = { back, chart } }
        };
    }
}
