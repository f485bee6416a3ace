using Avalonia.Media;
using System;
using System.Collections.Generic;

// Caches SolidColorBrush instances by color and opacity to avoid repeated
// brush creation during rendering. When the cache is full, half of it is evicted.
internal static class BrushCache
{
    private const int MaxCacheEntries = 300;

    /// <summary>
    /// Gets or creates a cached SolidColorBrush for the given color and opacity.
    /// Opacity is clamped to the range 0..1 and is part of the cache key.
    /// </summary>
    public static SolidColorBrush GetBrush(Color color, double opacity = 1.0)
    {
        // Clamp opacity to valid range
        opacity = Math.Clamp(opacity, 0.0, 1.0);

        var key = (color, opacity);
        if (!_colorBrushCache.TryGetValue(key, out var brush))
        {
            if (_colorBrushCache.Count >= MaxCacheEntries)
                CacheTrimmer.RemoveHalfEntries(_colorBrushCache);

            brush = new SolidColorBrush(color, opacity);
            _colorBrushCache[key] = brush;
        }
        return brush;
    }

    /// <summary>
    /// Clears the color brush cache.
    /// </summary>
    public static void ClearBrushCache()
    {
        _colorBrushCache.Clear();
    }

    // SolidColorBrush for every (color, opacity) pair.
    private static readonly Dictionary<(Color Color, double Opacity), SolidColorBrush> _colorBrushCache = new Dictionary<(Color, double), SolidColorBrush>();
}
