namespace Avalonia.Controls.Charts;

/// <summary>
/// An axis of numbers, with ticks at readable steps (1, 2 or 5 times a power of ten) over the visible range.
/// </summary>
public class NumericAxis : ChartAxis
{
    /// <summary>
    /// The readable step (1, 2 or 5 times a power of ten) that splits <paramref name="range"/> into at most <paramref name="maxTicks"/> parts.
    /// </summary>
    internal static double GetTickStep(double range, int maxTicks)
    {
        if (!(range > 0) || !double.IsFinite(range))
        {
            return 1;
        }
        var raw = range / Math.Max(1, maxTicks);
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var n = raw / magnitude;
        return (n <= 1 ? 1 : n <= 2 ? 2 : n <= 5 ? 5 : 10) * magnitude;
    }

    /// <summary>
    /// The multiples of <paramref name="step"/> from <paramref name="min"/> to <paramref name="max"/>.
    /// </summary>
    internal static List<double> GetTicks(double min, double max, double step)
    {
        var ticks = new List<double>();
        for (var i = Math.Ceiling(min / step - 1e-9); i * step <= max + step * 1e-9 && ticks.Count < 1000; i++)
        {
            ticks.Add(i * step);
        }
        return ticks;
    }
}
