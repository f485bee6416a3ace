using System.Globalization;

namespace Avalonia.Controls.Charts;

/// <summary>
/// Base class of charts of prices over time.
/// </summary>
public abstract class FinancialChart : ChartBase
{
    /// <summary>
    /// Formats the category of a data point for its tooltip: a date as "Date: ...", anything else as text.
    /// </summary>
    internal string? FormatTooltipCategory(object? category)
    {
        if (category is DateTime date)
        {
            return "Date: " + date.ToString(date.TimeOfDay == TimeSpan.Zero ? "d" : "g", CultureInfo.CurrentCulture);
        }
        return category?.ToString();
    }
}
