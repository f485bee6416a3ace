/*
 * Defines the abstract base control for chart axes as a set of styled properties that describe the
 * axis title, labels, axis line, tick lines, major and minor grid lines, and placement. Each CLR
 * property is a thin wrapper over GetValue and SetValue, so values take part in Avalonia styling,
 * binding and inheritance like any other styled property. The static constructor registers almost
 * all of these properties with AffectsRender, so changing one invalidates the axis visual and it
 * is redrawn. Two static collections are shared by every axis instance: a set of tracked
 * properties and a type-keyed cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace Avalonia.Controls.Charts;

/// <summary>
/// Base class for chart axes
/// </summary>
[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicMethods)]
public abstract class ChartAxis : TemplatedControl
{
    #region StyledProperties

    /// <summary>
    /// Defines the Title property
    /// </summary>
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<ChartAxis, string?>("Title");

    /// <summary>
    /// Defines the LabelFormat property
    /// </summary>
    public static readonly StyledProperty<string?> LabelFormatProperty =
        AvaloniaProperty.Register<ChartAxis, string?>("LabelFormat");

    /// <summary>
    /// Defines the AxisKey property
    /// </summary>
    public static readonly StyledProperty<string?> AxisKeyProperty =
        AvaloniaProperty.Register<ChartAxis, string?>("AxisKey");

    /// <summary>
    /// Defines the Position property
    /// </summary>
    public static readonly StyledProperty<ChartAxisPosition> PositionProperty =
        AvaloniaProperty.Register<ChartAxis, ChartAxisPosition>("Position", ChartAxisPosition.Auto);

    /// <summary>
    /// Defines the ShowGridLines property
    /// </summary>
    public static readonly StyledProperty<bool> ShowGridLinesProperty =
        AvaloniaProperty.Register<ChartAxis, bool>("ShowGridLines", true);

    /// <summary>
    /// Defines the GridLineBrush property
    /// </summary>
    public static readonly StyledProperty<IBrush?> GridLineBrushProperty =
        AvaloniaProperty.Register<ChartAxis, IBrush?>("GridLineBrush");

    /// <summary>
    /// Defines the GridLineStrokeThickness property
    /// </summary>
    public static readonly StyledProperty<double> GridLineStrokeThicknessProperty =
        AvaloniaProperty.Register<ChartAxis, double>("GridLineStrokeThickness", 1.0);

    /// <summary>
    /// Defines the GridLineDashStyle property
    /// </summary>
    public static readonly StyledProperty<DashStyle?> GridLineDashStyleProperty =
        AvaloniaProperty.Register<ChartAxis, DashStyle?>("GridLineDashStyle");

    /// <summary>
    /// Defines the GridLineCap property
    /// </summary>
    public static readonly StyledProperty<PenLineCap> GridLineCapProperty =
        AvaloniaProperty.Register<ChartAxis, PenLineCap>("GridLineCap", PenLineCap.Flat);

    /// <summary>
    /// Defines the GridLineJoin property
    /// </summary>
    public static readonly StyledProperty<PenLineJoin> GridLineJoinProperty =
        AvaloniaProperty.Register<ChartAxis, PenLineJoin>("GridLineJoin", PenLineJoin.Miter);

    /// <summary>
    /// Defines the ShowMinorGridLines property
    /// </summary>
    public static readonly StyledProperty<bool> ShowMinorGridLinesProperty =
        AvaloniaProperty.Register<ChartAxis, bool>("ShowMinorGridLines", false);

    /// <summary>
    /// Defines the MinorGridLineBrush property
    /// </summary>
    public static readonly StyledProperty<IBrush?> MinorGridLineBrushProperty =
        AvaloniaProperty.Register<ChartAxis, IBrush?>("MinorGridLineBrush");

    /// <summary>
    /// Defines the MinorGridLineStrokeThickness property
    /// </summary>
    public static readonly StyledProperty<double> MinorGridLineStrokeThicknessProperty =
        AvaloniaProperty.Register<ChartAxis, double>("MinorGridLineStrokeThickness", 0.5);

    /// <summary>
    /// Defines the MinorGridLineDashStyle property
    /// </summary>
    public static readonly StyledProperty<DashStyle?> MinorGridLineDashStyleProperty =
        AvaloniaProperty.Register<ChartAxis, DashStyle?>("MinorGridLineDashStyle");

    /// <summary>
    /// Defines the MinorGridLineCap property
    /// </summary>
    public static readonly StyledProperty<PenLineCap> MinorGridLineCapProperty =
        AvaloniaProperty.Register<ChartAxis, PenLineCap>("MinorGridLineCap", PenLineCap.Flat);

    /// <summary>
    /// Defines the MinorGridLineJoin property
    /// </summary>
    public static readonly StyledProperty<PenLineJoin> MinorGridLineJoinProperty =
        AvaloniaProperty.Register<ChartAxis, PenLineJoin>("MinorGridLineJoin", PenLineJoin.Miter);

    /// <summary>
    /// Defines the MinorTickCount property
    /// </summary>
    public static readonly StyledProperty<int> MinorTickCountProperty =
        AvaloniaProperty.Register<ChartAxis, int>("MinorTickCount", 4);

    /// <summary>
    /// Defines the LabelFitMode property
    /// </summary>
    public static readonly StyledProperty<LabelFitMode> LabelFitModeProperty =
        AvaloniaProperty.Register<ChartAxis, LabelFitMode>("LabelFitMode", LabelFitMode.None);

    /// <summary>
    /// Defines the LabelRotation property
    /// </summary>
    public static readonly StyledProperty<double> LabelRotationProperty =
        AvaloniaProperty.Register<ChartAxis, double>("LabelRotation", 0.0);

    /// <summary>
    /// Defines the LabelFontSize property
    /// </summary>
    public static readonly StyledProperty<double> LabelFontSizeProperty =
        AvaloniaProperty.Register<ChartAxis, double>("LabelFontSize", 12.0);

    /// <summary>
    /// Defines the LabelForeground property
    /// </summary>
    public static readonly StyledProperty<IBrush?> LabelForegroundProperty =
        AvaloniaProperty.Register<ChartAxis, IBrush?>("LabelForeground");

    /// <summary>
    /// Defines the TitleFontSize property
    /// </summary>
    public static readonly StyledProperty<double> TitleFontSizeProperty =
        AvaloniaProperty.Register<ChartAxis, double>("TitleFontSize", 14.0);

    /// <summary>
    /// Defines the TitleForeground property
    /// </summary>
    public static readonly StyledProperty<IBrush?> TitleForegroundProperty =
        AvaloniaProperty.Register<ChartAxis, IBrush?>("TitleForeground");

    /// <summary>
    /// Defines the ShowAxisLine property
    /// </summary>
    public static readonly StyledProperty<bool> ShowAxisLineProperty =
        AvaloniaProperty.Register<ChartAxis, bool>("ShowAxisLine", true);

    /// <summary>
    /// Defines the AxisLineStroke property
    /// </summary>
    public static readonly StyledProperty<IBrush?> AxisLineStrokeProperty =
        AvaloniaProperty.Register<ChartAxis, IBrush?>("AxisLineStroke");

    /// <summary>
    /// Defines the AxisLineStrokeThickness property
    /// </summary>
    public static readonly StyledProperty<double> AxisLineStrokeThicknessProperty =
        AvaloniaProperty.Register<ChartAxis, double>("AxisLineStrokeThickness", 1.0);

    /// <summary>
    /// Defines the AxisLineDashStyle property
    /// </summary>
    public static readonly StyledProperty<DashStyle?> AxisLineDashStyleProperty =
        AvaloniaProperty.Register<ChartAxis, DashStyle?>("AxisLineDashStyle");

    /// <summary>
    /// Defines the ShowTickLines property
    /// </summary>
    public static readonly StyledProperty<bool> ShowTickLinesProperty =
        AvaloniaProperty.Register<ChartAxis, bool>("ShowTickLines", false);

    /// <summary>
    /// Defines the TickLineLength property
    /// </summary>
    public static readonly StyledProperty<double> TickLineLengthProperty =
        AvaloniaProperty.Register<ChartAxis, double>("TickLineLength", 5.0);

    /// <summary>
    /// Defines the TickLineStroke property
    /// </summary>
    public static readonly StyledProperty<IBrush?> TickLineStrokeProperty =
        AvaloniaProperty.Register<ChartAxis, IBrush?>("TickLineStroke");

    /// <summary>
    /// Defines the TickLineStrokeThickness property
    /// </summary>
    public static readonly StyledProperty<double> TickLineStrokeThicknessProperty =
        AvaloniaProperty.Register<ChartAxis, double>("TickLineStrokeThickness", 1.0);

    /// <summary>
    /// Defines the ShowLabels property
    /// </summary>
    public static readonly StyledProperty<bool> ShowLabelsProperty =
        AvaloniaProperty.Register<ChartAxis, bool>("ShowLabels", true);

    #endregion

    #region Properties

    /// <summary>
    /// All wrappers below follow one pattern: the getter reads the styled property and the setter
    /// writes a local value, so a style or binding can also supply the value. Title defaults to
    /// null, and no coercion or validation callback is registered for it or for any other property
    /// in this class.
    /// </summary>
    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    /// <summary>
    /// Defaults to null, and the property system accepts any string, so a bad format string is not
    /// rejected when it is set.
    /// </summary>
    public string? LabelFormat { get => GetValue(LabelFormatProperty); set => SetValue(LabelFormatProperty, value); }
    /// <summary>
    /// Defaults to null and is listed both in the property set and in the AffectsRender
    /// registration, so changing the key redraws the axis.
    /// </summary>
    public string? AxisKey { get => GetValue(AxisKeyProperty); set => SetValue(AxisKeyProperty, value); }
    /// <summary>
    /// Defaults to ChartAxisPosition.Auto, so an axis that never sets a position carries the Auto
    /// value rather than a fixed side.
    /// </summary>
    public ChartAxisPosition Position { get => GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
    /// <summary>
    /// Major grid lines are on by default, while minor grid lines and tick lines are off.
    /// </summary>
    public bool ShowGridLines { get => GetValue(ShowGridLinesProperty); set => SetValue(ShowGridLinesProperty, value); }
    /// <summary>
    /// Null by default. This is a separate registration from the GridLineBrush defined on
    /// GridLineChartBase, so setting it on an axis does not change the chart's brush, and the
    /// reverse is also true.
    /// </summary>
    public IBrush? GridLineBrush { get => GetValue(GridLineBrushProperty); set => SetValue(GridLineBrushProperty, value); }
    /// <summary>
    /// Defaults to 1.0, twice the minor grid line default of 0.5. No validation callback is
    /// registered, so zero or negative values are stored as given.
    /// </summary>
    public double GridLineStrokeThickness { get => GetValue(GridLineStrokeThicknessProperty); set => SetValue(GridLineStrokeThicknessProperty, value); }
    /// <summary>
    /// Null means no dash pattern is set; the property holds the DashStyle class rather than the
    /// IDashStyle interface that PenCache keys on.
    /// </summary>
    public DashStyle? GridLineDashStyle { get => GetValue(GridLineDashStyleProperty); set => SetValue(GridLineDashStyleProperty, value); }
    /// <summary>
    /// Flat and Miter, the defaults here and for the minor lines, match the default arguments of
    /// PenCache.GetPen. A pen built from default axis settings therefore shares a cache entry with
    /// a pen requested with no cap or join arguments.
    /// </summary>
    public PenLineCap GridLineCap { get => GetValue(GridLineCapProperty); set => SetValue(GridLineCapProperty, value); }
    public PenLineJoin GridLineJoin { get => GetValue(GridLineJoinProperty); set => SetValue(GridLineJoinProperty, value); }
    /// <summary>
    /// False by default, so the minor grid line brush, thickness, dash, cap and join values have no
    /// visible effect on a default axis.
    /// </summary>
    public bool ShowMinorGridLines { get => GetValue(ShowMinorGridLinesProperty); set => SetValue(ShowMinorGridLinesProperty, value); }
    public IBrush? MinorGridLineBrush { get => GetValue(MinorGridLineBrushProperty); set => SetValue(MinorGridLineBrushProperty, value); }
    /// <summary>
    /// Defaults to 0.5, half the major grid line thickness, so minor lines draw thinner unless both
    /// values are changed.
    /// </summary>
    public double MinorGridLineStrokeThickness { get => GetValue(MinorGridLineStrokeThicknessProperty); set => SetValue(MinorGridLineStrokeThicknessProperty, value); }
    public DashStyle? MinorGridLineDashStyle { get => GetValue(MinorGridLineDashStyleProperty); set => SetValue(MinorGridLineDashStyleProperty, value); }
    public PenLineCap MinorGridLineCap { get => GetValue(MinorGridLineCapProperty); set => SetValue(MinorGridLineCapProperty, value); }
    public PenLineJoin MinorGridLineJoin { get => GetValue(MinorGridLineJoinProperty); set => SetValue(MinorGridLineJoinProperty, value); }
    /// <summary>
    /// Defaults to 4. The int is not validated, so zero or negative counts are stored as given.
    /// </summary>
    public int MinorTickCount { get => GetValue(MinorTickCountProperty); set => SetValue(MinorTickCountProperty, value); }
    /// <summary>
    /// Defaults to LabelFitMode.None.
    /// </summary>
    public LabelFitMode LabelFitMode { get => GetValue(LabelFitModeProperty); set => SetValue(LabelFitModeProperty, value); }
    /// <summary>
    /// Defaults to 0.0 and is not clamped or normalised, so values such as 450 or -90 are stored as
    /// set.
    /// </summary>
    public double LabelRotation { get => GetValue(LabelRotationProperty); set => SetValue(LabelRotationProperty, value); }
    /// <summary>
    /// Labels default to 12.0 and titles to 14.0, so a title stays larger than its labels unless
    /// one of the two values is changed.
    /// </summary>
    public double LabelFontSize { get => GetValue(LabelFontSizeProperty); set => SetValue(LabelFontSizeProperty, value); }
    public IBrush? LabelForeground { get => GetValue(LabelForegroundProperty); set => SetValue(LabelForegroundProperty, value); }
    public double TitleFontSize { get => GetValue(TitleFontSizeProperty); set => SetValue(TitleFontSizeProperty, value); }
    public IBrush? TitleForeground { get => GetValue(TitleForegroundProperty); set => SetValue(TitleForegroundProperty, value); }
    /// <summary>
    /// The axis line is shown by default, and its brush and dash style default to null while its
    /// thickness defaults to 1.0.
    /// </summary>
    public bool ShowAxisLine { get => GetValue(ShowAxisLineProperty); set => SetValue(ShowAxisLineProperty, value); }
    public IBrush? AxisLineStroke { get => GetValue(AxisLineStrokeProperty); set => SetValue(AxisLineStrokeProperty, value); }
    public double AxisLineStrokeThickness { get => GetValue(AxisLineStrokeThicknessProperty); set => SetValue(AxisLineStrokeThicknessProperty, value); }
    public DashStyle? AxisLineDashStyle { get => GetValue(AxisLineDashStyleProperty); set => SetValue(AxisLineDashStyleProperty, value); }
    /// <summary>
    /// Tick lines are off by default, so the length, stroke and thickness settings below have no
    /// visible effect until this is set to true.
    /// </summary>
    public bool ShowTickLines { get => GetValue(ShowTickLinesProperty); set => SetValue(ShowTickLinesProperty, value); }
    /// <summary>
    /// Defaults to 5.0. It is registered like the other doubles, so negative values are accepted as
    /// given.
    /// </summary>
    public double TickLineLength { get => GetValue(TickLineLengthProperty); set => SetValue(TickLineLengthProperty, value); }
    public IBrush? TickLineStroke { get => GetValue(TickLineStrokeProperty); set => SetValue(TickLineStrokeProperty, value); }
    public double TickLineStrokeThickness { get => GetValue(TickLineStrokeThicknessProperty); set => SetValue(TickLineStrokeThicknessProperty, value); }
    /// <summary>
    /// True by default. It is tracked in the property set and registered for rendering alongside
    /// the grid line switches.
    /// </summary>
    public bool ShowLabels { get => GetValue(ShowLabelsProperty); set => SetValue(ShowLabelsProperty, value); }

    #endregion

    #region PropertyMapping

    /// <summary>
    /// A static HashSet shared by all axis instances, giving constant-time membership checks for
    /// property identifiers. It holds every styled property declared in this class plus IsVisible,
    /// FontFamily, FontStyle and FontWeight, which the axis inherits from its base controls. The
    /// three font properties appear here but are not passed to AffectsRender in the static
    /// constructor.
    /// </summary>
    private static readonly HashSet<AvaloniaProperty> s_propertyMappings = new()
    {
        // Title properties
        TitleProperty,
        TitleFontSizeProperty,
        TitleForegroundProperty,

        // Label properties
        LabelFormatProperty,
        LabelFontSizeProperty,
        LabelForegroundProperty,

        // Axis line properties
        ShowAxisLineProperty,
        AxisLineStrokeProperty,
        AxisLineStrokeThicknessProperty,
        AxisLineDashStyleProperty,

        // Tick line properties
        ShowTickLinesProperty,
        TickLineLengthProperty,
        TickLineStrokeProperty,
        TickLineStrokeThicknessProperty,

        // Label, grid line and placement properties
        ShowLabelsProperty,
        ShowGridLinesProperty,
        ShowMinorGridLinesProperty,
        GridLineBrushProperty,
        GridLineStrokeThicknessProperty,
        GridLineDashStyleProperty,
        GridLineCapProperty,
        GridLineJoinProperty,
        MinorGridLineBrushProperty,
        MinorGridLineStrokeThicknessProperty,
        MinorGridLineDashStyleProperty,
        MinorGridLineCapProperty,
        MinorGridLineJoinProperty,
        MinorTickCountProperty,
        LabelFitModeProperty,
        LabelRotationProperty,
        AxisKeyProperty,
        PositionProperty,

        // Control properties
        IsVisibleProperty,
        FontFamilyProperty,
        FontStyleProperty,
        FontWeightProperty
    };

    #endregion

    /// <summary>
    /// The dictionary is static and concurrent, so one Type-to-bool map is shared by every axis. It
    /// can be read and added to from several threads without external locking.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, bool> s_axisTypeCache = new();

    /// <summary>
    /// Runs once, before the first use of ChartAxis or any derived type, so the render registration
    /// is in place before any axis instance exists.
    /// </summary>
    static ChartAxis()
    {
        // Every property listed here is passed to AffectsRender for ChartAxis and its subclasses,
        // so changing one on an axis invalidates that axis's visual. The list matches the property
        // set above except that FontFamily, FontStyle and FontWeight are not passed here. A new
        // styled property that changes how the axis draws must be added to this call, or changing
        // it will not cause a redraw through this registration.
        AffectsRender<ChartAxis>(
            TitleProperty,
            TitleFontSizeProperty,
            TitleForegroundProperty,
            LabelFormatProperty,
            LabelFontSizeProperty,
            LabelForegroundProperty,
            ShowAxisLineProperty,
            AxisLineStrokeProperty,
            AxisLineStrokeThicknessProperty,
            AxisLineDashStyleProperty,
            ShowTickLinesProperty,
            TickLineLengthProperty,
            TickLineStrokeProperty,
            TickLineStrokeThicknessProperty,
            IsVisibleProperty,
            ShowLabelsProperty,
            ShowGridLinesProperty,
            ShowMinorGridLinesProperty,
            GridLineBrushProperty,
            GridLineStrokeThicknessProperty,
            GridLineDashStyleProperty,
            GridLineCapProperty,
            GridLineJoinProperty,
            MinorGridLineBrushProperty,
            MinorGridLineStrokeThicknessProperty,
            MinorGridLineDashStyleProperty,
            MinorGridLineCapProperty,
            MinorGridLineJoinProperty,
            MinorTickCountProperty,
            LabelFitModeProperty,
            LabelRotationProperty,
            AxisKeyProperty,
            PositionProperty
        );
    }
}
