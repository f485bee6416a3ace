namespace Avalonia.Controls.Charts;

/// <summary>
/// Where an axis is drawn. Auto: a vertical axis on the left, a horizontal one at the bottom,
/// a secondary vertical one on the right.
/// </summary>
public enum ChartAxisPosition
{
    Auto,
    Left,
    Right,
    Top,
    Bottom
}

/// <summary>
/// What is done with axis labels that don't fit.
/// </summary>
public enum LabelFitMode
{
    /// <summary>Every label is drawn.</summary>
    None,

    /// <summary>Labels that would overlap the one before are left out.</summary>
    Hide
}
