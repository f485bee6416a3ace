namespace Avalonia.Controls.Charts.Rendering.Cartesian;

/// <summary>
/// Which lines of the crosshair follow the pointer over the plot area.
/// </summary>
public enum CrosshairMode
{
    None,
    Horizontal,
    Vertical,
    Both
}

/// <summary>
/// Whether the trackball follows the data point nearest the pointer's X.
/// </summary>
public enum TrackballMode
{
    None,
    NearestPoint
}

/// <summary>
/// How the trackball shows the values of the tracked points.
/// </summary>
public enum TrackballDisplayMode
{
    /// <summary>A label beside each tracked point.</summary>
    FloatAllPoints,

    /// <summary>One label listing the values of all tracked points.</summary>
    GroupAllPoints
}
