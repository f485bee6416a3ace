/*
 * Supplies the common chart control, its accessibility peer and a reflection-based resolver that
 * reads values out of data items by path. To resolve a path, the resolver first tries the whole
 * string as a dictionary key. If that fails, it parses the path once into cached segments, each a
 * name plus integer indexes, and walks them by dictionary key, readable property and then list,
 * dictionary or integer indexer. The last value is converted to the requested type. Failures
 * return false and trace one warning per context string. On every Render the chart clears
 * HitRegions before DrawChart refills it, and pointer presses search those regions from last to
 * first to raise a click or a hover-cleared event.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Reflection;
using Avalonia.Automation.Peers;
using Avalonia.Controls.Charts;

/// <summary>
/// Reports a chart to accessibility clients as a custom control; its name is the chart Title when
/// one is set, else whatever the base peer supplies.
/// </summary>
internal class ChartAutomationPeer : ControlAutomationPeer
{
    internal ChartAutomationPeer(ChartBase owner) : base(owner)
    {
    }

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Custom;

    protected override string? GetClassNameCore() => Owner.GetType().Name;

    protected override string? GetNameCore()
    {
        var chart = (ChartBase)Owner;
        return string.IsNullOrEmpty(chart.Title) ? base.GetNameCore() : chart.Title;
    }

    protected override string? GetHelpTextCore()
    {
        var chart = (ChartBase)Owner;
        // Example: a type named "LineChart" gives "Line Chart"; with Title "Sales" the help text
        // becomes "Line Chart: Sales", and with no title just "Line Chart".
        var typeName = Owner.GetType().Name.Replace("Chart", " Chart", StringComparison.Ordinal);
        return string.IsNullOrEmpty(chart.Title) ? typeName : $"{typeName}: {chart.Title}";
    }
}

/// <summary>
/// All caches here are static ConcurrentDictionary instances shared by every caller and thread, and
/// no entry is ever removed, so a result for a path or type lasts for the whole process.
/// </summary>
internal static class PropertyPathResolver
{
    /// <summary>
    /// Navigates a data-path string against runtime items and view models and returns the
    /// <typeparamref name="T"/> at the end of the path.
    /// </summary>
    /// <remarks>
    /// Paths may mix normal property segments with integer indexer sub-paths, for example <c>Items[1].Name</c>.
    /// </remarks>
    [UnconditionalSuppressMessage("Trimming", "IL2075", Justification = "Uses reflection on runtime types for data binding; consumers can avoid trimming issues by providing non-reflection data sources.")]
    internal static T? GetPathValue<T>(object? item, string? path)
    {
        // Failure collapses to default(T), so a caller cannot tell a missing path from a stored
        // default such as 0 for int.
        return TryGetPathValue(item, path, out T? value) ? value : default;
    }

    [UnconditionalSuppressMessage("Trimming", "IL2075", Justification = "Uses reflection on runtime types for data binding; consumers can avoid trimming issues by providing non-reflection data sources.")]
    internal static bool TryGetPathValue<T>(object? item, string? path, out T? value)
    {
        value = default;
        // A path that resolves to null counts as failure, so null never reaches the conversion
        // step.
        if (!TryResolvePath(item, path, out var result) || result is null)
        {
            return false;
        }

        // The context text doubles as the de-duplication key in ReportWarningOnce, so a failing
        // conversion is traced once per distinct path and item type name.
        return TryConvertValue(result, $"converting property path '{path}' on '{item?.GetType().Name ?? "null"}'", out value);
    }

    // Paths are cached as immutable segment lists, so repeated lookups of the same path are parsed once.
    private static readonly ConcurrentDictionary<string, ParsedPropertyPath> PathCache = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<PropertyLookupKey, CachedPropertyLookup> PropertyCache = new();
    /// <summary>
    /// Holds, per type, the first readable single-int indexer or null, so types without one are
    /// also looked up only once.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo?> IndexerCache = new();
    /// <summary>
    /// Each handle is resolved once by name with NonPublic static binding; the null-forgiving
    /// operator relies on a method of that exact name existing in this class.
    /// </summary>
    private static readonly MethodInfo NumberGetter = typeof(PropertyPathResolver).GetMethod(nameof(CreateNumberGetter), BindingFlags.NonPublic | BindingFlags.Static)!;
    private static readonly MethodInfo NullableNumberGetter = typeof(PropertyPathResolver).GetMethod(nameof(CreateNullableNumberGetter), BindingFlags.NonPublic | BindingFlags.Static)!;
    private static readonly MethodInfo ObjectGetter = typeof(PropertyPathResolver).GetMethod(nameof(CreateObjectGetter), BindingFlags.NonPublic | BindingFlags.Static)!;
    private static readonly MethodInfo Int32Getter = typeof(PropertyPathResolver).GetMethod(nameof(CreateInt32Getter), BindingFlags.NonPublic | BindingFlags.Static)!;
    private static readonly MethodInfo DateTimeGetter = typeof(PropertyPathResolver).GetMethod(nameof(CreateDateTimeGetter), BindingFlags.NonPublic | BindingFlags.Static)!;
    private static readonly MethodInfo DateTimeOffsetGetter = typeof(PropertyPathResolver).GetMethod(nameof(CreateDateTimeOffsetGetter), BindingFlags.NonPublic | BindingFlags.Static)!;

    // Use one warning per logical location instead of writing a warning on every render call.
    private static readonly ConcurrentDictionary<string, byte> ReportedWarningLocations = new();

    // Property lookups are cached per type and property name.
    private readonly record struct PropertyLookupKey(Type Type, string PropertyName);
    /// <summary>
    /// IsReadable is false both for a missing property and for one that exists but has no getter or
    /// takes index parameters; Property keeps the found PropertyInfo so the two cases can be told
    /// apart.
    /// </summary>
    private readonly record struct CachedPropertyLookup(PropertyInfo? Property, bool IsReadable);
    /// <summary>
    /// Invalid is one shared instance with no segments, and the path cache stores it for every
    /// unparsable path.
    /// </summary>
    private readonly record struct ParsedPropertyPath(bool IsValid, PropertyPathSegment[] Segments)
    {
        internal static ParsedPropertyPath Invalid { get; } = new(false, Array.Empty<PropertyPathSegment>());
    }
    /// <summary>
    /// One dot-separated piece of a path: "Items[1]" gives Name "Items" and Indexes {1}, while
    /// "[0][2]" gives Name null and Indexes {0, 2}.
    /// </summary>
    private readonly record struct PropertyPathSegment(string? Name, int[] Indexes);

    /// <summary>
    /// Typed getters for resolved numeric/object properties, created from a property getter method.
    /// </summary>
    private static Func<object, double> CreateNumberGetter<TItem, TValue>(MethodInfo method) where TValue : struct, INumberBase<TValue>
    {
        // Delegate.CreateDelegate turns the instance getter into an open delegate taking the item
        // as its argument, and throws when the method's signature does not match Func<TItem,
        // TValue>.
        var getter = (Func<TItem, TValue>)Delegate.CreateDelegate(typeof(Func<TItem, TValue>), method);
        // The cast to TItem throws InvalidCastException when handed an item of another type.
        return item => double.CreateChecked(getter((TItem)item));
    }

    private static Func<object, double> CreateNullableNumberGetter<TItem, TValue>(MethodInfo method) where TValue : struct, INumberBase<TValue>
    {
        var getter = (Func<TItem, TValue?>)Delegate.CreateDelegate(typeof(Func<TItem, TValue?>), method);
        // A null value maps to double.NaN rather than 0; for example, an int? getter returning
        // null yields NaN.
        return item => getter((TItem)item) is { } value ? double.CreateChecked(value) : double.NaN;
    }

    private static Func<object, object?> CreateObjectGetter<TItem, TValue>(MethodInfo method)
    {
        var getter = (Func<TItem, TValue>)Delegate.CreateDelegate(typeof(Func<TItem, TValue>), method);
        return item => getter((TItem)item);
    }

    private static Func<object, int> CreateInt32Getter<TItem>(MethodInfo method)
    {
        var getter = (Func<TItem, int>)Delegate.CreateDelegate(typeof(Func<TItem, int>), method);
        return item => getter((TItem)item);
    }

    private static Func<object, DateTime> CreateDateTimeGetter<TItem>(MethodInfo method)
    {
        var getter = (Func<TItem, DateTime>)Delegate.CreateDelegate(typeof(Func<TItem, DateTime>), method);
        return item => getter((TItem)item);
    }

    private static Func<object, DateTimeOffset> CreateDateTimeOffsetGetter<TItem>(MethodInfo method)
    {
        var getter = (Func<TItem, DateTimeOffset>)Delegate.CreateDelegate(typeof(Func<TItem, DateTimeOffset>), method);
        return item => getter((TItem)item);
    }

    private static bool TryConvertValue<T>(object value, string context, out T? result)
    {
        // A value already of type T, or of a derived type, is returned as is without conversion.
        if (value is T typed)
        {
            result = typed;
            return true;
        }
        // For string targets any value is formatted with ToString, except a bare System.Object,
        // whose ToString gives only its type name; that case reports failure.
        if (typeof(T) == typeof(string))
        {
            if (value.GetType() == typeof(object))
            {
                result = default;
                return false;
            }
            result = (T)(object)value.ToString()!;
            return true;
        }

        try
        {
            // Convert.ChangeType needs an IConvertible source and parses with the invariant
            // culture; e.g. the int 5 becomes 5.0 for double, and the string "1.5" parses while
            // "1,5" fails.
            result = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from the conversion, such as InvalidCastException, FormatException or
            // OverflowException, becomes a false result plus one trace line for this context.
            result = default;
            ReportWarningOnce(context, ex);
            return false;
        }
    }

    /// <summary>Traverses <paramref name="path"/> on <paramref name="item"/> and returns the value at its end.</summary>
    [UnconditionalSuppressMessage("Trimming", "IL2075", Justification = "Uses reflection on runtime types for data binding; consumers can avoid trimming issues by providing non-reflection data sources.")]
    private static bool TryResolvePath(object? item, string? path, out object? value)
    {
        value = null;
        // A null item or empty path fails before any cache is touched.
        if (item is null || string.IsNullOrEmpty(path))
        {
            return false;
        }

        // Direct IDictionary lookup with the whole path comes before parsing.
        if (TryResolveDictionaryValue(item, path, out value))
        {
            // Returning here means a dictionary key such as "a.b" is matched literally and never
            // walked as two segments.
            return true;
        }

        // Parse once per unique path. A failed parse means the path contains an unsupported grammar.
        var parsedPath = GetParsedPropertyPath(path!);
        // Invalid parses are cached too, so a malformed path fails fast on every later call
        // without being parsed again.
        if (!parsedPath.IsValid)
        {
            return false;
        }

        // The walk starts at the item and each step replaces value; for "Items[1].Name", Items
        // gives the list, index 1 its second element, and Name that element's property.
        value = item;
        foreach (var segment in parsedPath.Segments)
        {
            // A null intermediate value ends the walk with false instead of throwing.
            if (value is null)
            {
                return false;
            }

            // A segment with a null name, one that starts with a bracket, skips the property step
            // and applies its indexes to the current value.
            if (!string.IsNullOrEmpty(segment.Name) && !TryResolveSegment(value, segment.Name, out value))
            {
                return false;
            }

            foreach (var index in segment.Indexes)
            {
                if (value is null || !TryGetIndexedValue(value, index, out value))
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static ParsedPropertyPath GetParsedPropertyPath(string path)
    {
        // GetOrAdd may run ParsePath more than once for the same path under concurrency, but only
        // one result is stored; parsing has no side effects, so the extra runs are harmless.
        return PathCache.GetOrAdd(path, ParsePath);
    }

    private static ParsedPropertyPath ParsePath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return ParsedPropertyPath.Invalid;
        }

        // Split outside nested brackets using indexes rather than allocating sub-strings up front.
        // Empty dot segments, unmatched brackets, and invalid indexes remain invalid paths.
        var segments = new List<PropertyPathSegment>();
        var segmentStart = 0;
        var bracketDepth = 0;
        // The loop runs up to index == path.Length inclusive so that the last segment is flushed
        // by the same branch that handles a dot.
        for (var index = 0; index <= path.Length; index++)
        {
            // Dots inside brackets do not split, so "a[1.2]" stays one token, which then fails
            // integer parsing.
            if (index == path.Length || (path[index] == '.' && bracketDepth == 0))
            {
                // Rejects an unclosed bracket at the end, as in "Items[1", and empty segments such
                // as ".a", "a." or "a..b".
                if (bracketDepth != 0 || index == segmentStart)
                {
                    return ParsedPropertyPath.Invalid;
                }

                if (!TryCreateSegment(path.AsSpan(segmentStart, index - segmentStart), out var segment))
                {
                    return ParsedPropertyPath.Invalid;
                }

                segments.Add(segment);
                segmentStart = index + 1;
                continue;
            }

            if (path[index] == '[')
            {
                bracketDepth++;
            }
            else if (path[index] == ']')
            {
                bracketDepth--;
                // More closing than opening brackets, as in "a]b", fails at once.
                if (bracketDepth < 0)
                {
                    return ParsedPropertyPath.Invalid;
                }
            }
        }

        return new ParsedPropertyPath(true, segments.ToArray());
    }

    private static bool TryCreateSegment(ReadOnlySpan<char> token, out PropertyPathSegment segment)
    {
        segment = default;

        string? name = null;
        var indexes = new List<int>();
        var position = 0;
        var firstBracket = token.IndexOf('[');

        // Without a bracket the whole token is the property name.
        if (firstBracket < 0)
        {
            name = token.ToString();
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            segment = new PropertyPathSegment(name, Array.Empty<int>());
            return true;
        }

        // A bracket at position 0 leaves name null, giving a pure index segment such as "[0]".
        if (firstBracket > 0)
        {
            name = token[..firstBracket].ToString();
        }

        position = firstBracket;
        // Each pass consumes one "[n]" group; e.g. "m[2][10]" reads 2 at position 1, moves to 4,
        // reads 10 and moves to 8, the token length.
        while (position < token.Length)
        {
            // Segments can combine a property name and zero or more indexes, so reject adjacent,
            // malformed, or negative numeric indexes during parsing.
            if (token[position] != '[')
            {
                // Anything after a closing bracket other than another '[', as in "a[1]b", makes
                // the segment invalid.
                return false;
            }

            // close is measured from position, so close <= 1 rejects both a missing ']' (-1) and
            // empty brackets "[]" (1).
            var close = token[position..].IndexOf(']');
            if (close <= 1)
            {
                return false;
            }

            // Trim allows "[ 3 ]", while NumberStyles.None rejects signs, decimals and inner
            // spaces, so "[-1]", "[+1]" and "[1 2]" fail, as does a value beyond int range.
            var indexText = token.Slice(position + 1, close - 1).Trim();
            if (!int.TryParse(indexText, NumberStyles.None, CultureInfo.InvariantCulture, out var indexValue) || indexValue < 0)
            {
                return false;
            }

            indexes.Add(indexValue);
            position += close + 1;
        }

        if (string.IsNullOrEmpty(name) && indexes.Count == 0)
        {
            return false;
        }

        segment = new PropertyPathSegment(name, indexes.ToArray());
        return true;
    }

    private static bool TryResolveSegment(object source, string name, out object? value)
    {
        // At every segment a dictionary key wins over a CLR property of the same name; a
        // Dictionary<string, object> holding key "Count" returns that entry, not its Count
        // property.
        if (TryResolveDictionaryValue(source, name, out value))
        {
            return true;
        }

        var type = source.GetType();
        // Null covers missing, ambiguous, write-only and indexed properties alike, and all of them
        // fail the segment.
        var property = GetCachedProperty(type, name);
        if (property is null)
        {
            return false;
        }

        try
        {
            // Exceptions thrown from the getter, wrapped by reflection, are caught below and
            // reported once per property and type name.
            value = property.GetValue(source);
            return true;
        }
        catch (Exception ex)
        {
            value = null;
            ReportWarningOnce($"reading property '{name}' on '{type.Name}'", ex);
            return false;
        }
    }

    private static bool TryGetIndexedValue(object source, int index, out object? value)
    {
        value = null;
        // Primary IList/IDictionary paths avoid the reflection fallback below unless needed.
        if (source is IList list)
        {
            // The parser has already rejected negative indexes, so only the upper bound needs
            // checking here.
            if (index >= list.Count)
            {
                return false;
            }
            value = list[index];
            return true;
        }

        // A non-list dictionary is tried with the boxed int as its key, e.g. a Dictionary<int,
        // string> with key 3 for "[3]"; a missing key falls through to indexer reflection.
        if (source is IDictionary dictionary && dictionary.Contains(index))
        {
            value = dictionary[index];
            return true;
        }

        // General indexer lookup is cached by type.
        var type = source.GetType();
        var indexer = GetCachedIndexer(type);
        if (indexer is null)
        {
            return false;
        }

        // When a count is known, an index at or past it fails without calling the indexer; without
        // one the indexer is called and any exception is reported once.
        if (TryGetCount(source, out var count) && index >= count)
        {
            return false;
        }

        try
        {
            value = indexer.GetValue(source, new object[] { index });
            return true;
        }
        catch (Exception ex)
        {
            ReportWarningOnce($"reading index '{index}' on '{type.Name}'", ex);
            return false;
        }
    }

    /// <summary>
    /// key is compared by the dictionary's own equality, so a string key does not match an int key
    /// of the same digits.
    /// </summary>
    private static bool TryResolveDictionaryValue(object source, object key, out object? value)
    {
        if (source is IDictionary dictionary && dictionary.Contains(key))
        {
            value = dictionary[key];
            return true;
        }

        value = null;
        return false;
    }

    private static bool TryGetCount(object source, out int count)
    {
        // The ICollection count is preferred; otherwise a readable int Count property is used,
        // found through the same cached lookup as path segments.
        if (source is ICollection collection)
        {
            count = collection.Count;
            return true;
        }

        var countProperty = GetCachedProperty(source.GetType(), "Count");
        // A Count of any other type, such as long, is ignored and the caller goes on to try the
        // indexer.
        if (countProperty?.PropertyType == typeof(int))
        {
            try
            {
                count = (int)countProperty.GetValue(source)!;
                return true;
            }
            catch (Exception ex)
            {
                ReportWarningOnce($"reading Count on '{source.GetType().Name}'", ex);
            }
        }

        count = 0;
        return false;
    }

    [UnconditionalSuppressMessage("Trimming", "IL2075", Justification = "Uses reflection on runtime types for data binding; consumers can avoid trimming issues by providing non-reflection data sources.")]
    private static PropertyInfo? GetCachedProperty(Type type, string propertyName)
    {
        // Negative results are cached too, so missing properties do not repeat reflection on every render call.
        var lookup = PropertyCache.GetOrAdd(new PropertyLookupKey(type, propertyName), key =>
        {
            PropertyInfo? property = null;
            try
            {
                // GetProperty throws AmbiguousMatchException when more than one public property
                // shares the name, for example one hidden with new in a derived type; that case is
                // reported and cached as missing.
                property = key.Type.GetProperty(key.PropertyName);
            }
            catch (Exception ex) when (ex is AmbiguousMatchException or ArgumentException)
            {
                ReportWarningOnce($"finding property '{key.PropertyName}' on '{key.Type.Name}'", ex);
            }
            // Indexed properties such as Item are excluded, so a path segment never calls an
            // indexer through the property route.
            var isReadable = property is not null && property.CanRead && property.GetMethod is not null && property.GetIndexParameters().Length == 0;
            return new CachedPropertyLookup(property, isReadable);
        });
        // This runs on every lookup of an unreadable property, not only the first, but
        // ReportWarningOnce keeps it to one trace line per property and type name.
        if (!lookup.IsReadable && lookup.Property is not null)
        {
            ReportWarningOnce($"reading property '{propertyName}' on '{type.Name}'", new MissingMethodException(type.FullName, $"get_{propertyName}"));
        }
        return lookup.IsReadable ? lookup.Property : null;
    }

    [UnconditionalSuppressMessage("Trimming", "IL2070", Justification = "Uses reflection on runtime types for data binding; consumers can avoid trimming issues by providing non-reflection data sources.")]
    private static PropertyInfo? GetCachedIndexer(Type type)
    {
        return IndexerCache.GetOrAdd(type, t =>
        {
            try
            {
                // Picks the first match in GetProperties order; only indexers with a single int
                // parameter qualify, so string-keyed indexers are passed over.
                return t.GetProperties().FirstOrDefault(property => property.CanRead && property.GetMethod is not null && property.GetIndexParameters() is { Length: 1 } parameters && parameters[0].ParameterType == typeof(int));
            }
            catch (Exception ex)
            {
                ReportWarningOnce($"finding integer indexer on '{t.Name}'", ex);
                return null;
            }
        });
    }

    internal static void ReportWarningOnce(string context, Exception ex)
    {
        // TryAdd fails for a context already seen, so each context string is traced at most once
        // for the life of the process.
        if (!ReportedWarningLocations.TryAdd(context, 0))
        {
            return;
        }
        WritePathWarning(context, ex);
    }

    private static void WritePathWarning(string context, Exception ex)
    {
        // Written through Trace, so the text appears only where trace listeners are configured.
        System.Diagnostics.Trace.TraceWarning("Chart warning in " + context + ": " + ex.GetType().Name + ": " + ex.Message);
    }
}

namespace Avalonia.Controls.Charts
{
    using Avalonia.Controls.Primitives;
    using Avalonia.Input;
    using Avalonia.Media;
    using Avalonia.Rendering;

    /// <summary>
    /// Base class of all charts: title, tooltips, legend settings, the hit regions of the drawn data points
    /// and the render diagnostics.
    /// </summary>
    public abstract class ChartBase : TemplatedControl, ICustomHitTest, IDisposable
    {
        /// <summary>
        /// Besides rendering, Title supplies the automation name and help text.
        /// </summary>
        public static readonly StyledProperty<string?> TitleProperty =
            AvaloniaProperty.Register<ChartBase, string?>(nameof(Title));

        public static readonly StyledProperty<bool> IsTooltipEnabledProperty =
            AvaloniaProperty.Register<ChartBase, bool>(nameof(IsTooltipEnabled), true);

        public static readonly StyledProperty<bool> ShowLegendProperty =
            AvaloniaProperty.Register<ChartBase, bool>(nameof(ShowLegend), true);

        public static readonly StyledProperty<LegendPosition> LegendPositionProperty =
            AvaloniaProperty.Register<ChartBase, LegendPosition>(nameof(LegendPosition), LegendPosition.Bottom);

        public static readonly StyledProperty<LegendAlignment> LegendAlignmentProperty =
            AvaloniaProperty.Register<ChartBase, LegendAlignment>(nameof(LegendAlignment), LegendAlignment.Center);

        /// <summary>
        /// Off by default, so legend clicks leave series visibility unchanged unless this is
        /// enabled.
        /// </summary>
        public static readonly StyledProperty<bool> ToggleSeriesVisibilityProperty =
            AvaloniaProperty.Register<ChartBase, bool>(nameof(ToggleSeriesVisibility), false);

        /// <summary>
        /// Created in the constructor for this chart and released by Dispose.
        /// </summary>
        private readonly ChartTooltip _tooltip;

        static ChartBase()
        {
            // Only Title is registered here, so changes to the other properties declared in this
            // class do not invalidate the visual through this call.
            AffectsRender<ChartBase>(TitleProperty);
        }

        protected ChartBase()
        {
            _tooltip = new ChartTooltip(this);
        }

        public string? Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public bool IsTooltipEnabled
        {
            get => GetValue(IsTooltipEnabledProperty);
            set => SetValue(IsTooltipEnabledProperty, value);
        }

        public bool ShowLegend
        {
            get => GetValue(ShowLegendProperty);
            set => SetValue(ShowLegendProperty, value);
        }

        public LegendPosition LegendPosition
        {
            get => GetValue(LegendPositionProperty);
            set => SetValue(LegendPositionProperty, value);
        }

        public LegendAlignment LegendAlignment
        {
            get => GetValue(LegendAlignmentProperty);
            set => SetValue(LegendAlignmentProperty, value);
        }

        /// <summary>
        /// Whether a click on a legend entry hides or shows its series.
        /// </summary>
        public bool ToggleSeriesVisibility
        {
            get => GetValue(ToggleSeriesVisibilityProperty);
            set => SetValue(ToggleSeriesVisibilityProperty, value);
        }

        /// <summary>
        /// FinishRenderDiagnostics passes the hit-region count to EndPass, so only points drawn
        /// into HitRegions are counted.
        /// </summary>
        internal FrameMetricsTracker PerformanceMonitor { get; } = new FrameMetricsTracker();

        /// <summary>
        /// The hit regions of the data points that the last render pass drew.
        /// </summary>
        internal List<DataPointHitRegion> HitRegions { get; } = new List<DataPointHitRegion>();

        /// <summary>
        /// Raised from OnPointerPressed when a press lands on no data point.
        /// </summary>
        internal event EventHandler? HoverClearedNotified;

        internal event EventHandler<DataPointClickedEventArgs>? DataPointClickedInternal;

        public override void Render(DrawingContext context)
        {
            // Clearing before drawing keeps regions from the previous frame from being hit-tested
            // against the new one.
            HitRegions.Clear();
            // The using block disposes the scope even when DrawChart throws.
            using (new RenderPassScope(this, context))
            {
                DrawChart(context);
            }
        }

        /// <summary>
        /// Draws the chart; data points that can be hovered are added to <see cref="HitRegions"/>.
        /// </summary>
        protected virtual void DrawChart(DrawingContext context)
        {
        }

        /// <summary>
        /// Ends the render pass with the number of data points drawn.
        /// </summary>
        internal void FinishRenderDiagnostics(DrawingContext context)
        {
            // Points drawn without a hit region do not add to the count given to the tracker.
            PerformanceMonitor.EndPass(HitRegions.Count);
        }

        /// <summary>
        /// Returns the hit region under the given point (the one drawn last wins), or null.
        /// </summary>
        internal DataPointHitRegion? HitTestDataPoint(Point point, out int regionIndex)
        {
            // Counting down lets later-drawn regions win where they overlap; regionIndex ends at
            // -1 when nothing matches.
            for (regionIndex = HitRegions.Count - 1; regionIndex >= 0; regionIndex--)
            {
                if (HitRegions[regionIndex].Bounds.Contains(point))
                {
                    return HitRegions[regionIndex];
                }
            }
            return null;
        }

        /// <summary>
        /// The whole chart takes the pointer, not only what it drew, so that hover and clicks reach it everywhere.
        /// </summary>
        public bool HitTest(Point point) => new Rect(Bounds.Size).Contains(point);

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            // The position is taken relative to this control before testing the regions.
            if (HitTestDataPoint(e.GetPosition(this), out _) is { } region)
            {
                // A region whose Selectable is not a ChartSeries yields a null series in the event
                // arguments.
                DataPointClickedInternal?.Invoke(this, new DataPointClickedEventArgs(region.Selectable as ChartSeries, region.DataPointIndex, region.Value, region.Category));
            }
            else
            {
                // A press on empty chart area raises the hover-cleared event instead of a click.
                HoverClearedNotified?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new ChartAutomationPeer(this);

        public void Dispose()
        {
            // Dispose releases only the tooltip; the hit regions and tracker are left as they are.
            _tooltip.Dispose();
        }
    }

    public enum LegendPosition
    {
        Top,
        Bottom,
        Left,
        Right
    }

    public enum LegendAlignment
    {
        Start,
        Center,
        End
    }
}
