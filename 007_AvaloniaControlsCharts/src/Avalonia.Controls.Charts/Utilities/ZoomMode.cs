namespace Avalonia.Controls.Charts.Utilities;

/// <summary>
/// The axes that zoom and pan change.
/// </summary>
public enum ZoomMode
{
    X,
    Y,
    XY
}
