using Avalonia.Media;
using System.Collections.Generic;

// Caches Pen instances per parameter combination so that rendering reuses
// the same Pen object instead of allocating a new one each time.
// When the cache is full, half of it is evicted.
internal static class PenCache
{
    private const int MaxCacheEntries = 300;

    /// <summary>
    /// Gets or creates a cached Pen for the given brush and parameters.
    /// </summary>
    public static Pen GetPen(IBrush brush, double thickness = 1.0, IDashStyle? dashStyle = null, PenLineCap lineCap = PenLineCap.Flat, PenLineJoin lineJoin = PenLineJoin.Miter)
    {
        var key = (brush, thickness, dashStyle, lineCap, lineJoin);
        if (!_penCache.TryGetValue(key, out var pen))
        {
            if (_penCache.Count >= MaxCacheEntries)
                CacheTrimmer.RemoveHalfEntries(_penCache);

            pen = new Pen(brush, thickness, dashStyle, lineCap, lineJoin, miterLimit: 10.0);
            _penCache[key] = pen;
        }
        return pen;
    }

    /// <summary>
    /// Clears the pen cache.
    /// </summary>
    public static void ClearPens()
    {
        _penCache.Clear();
    }

    private static readonly Dictionary<(IBrush Brush, double Thickness, IDashStyle? DashStyle, PenLineCap LineCap, PenLineJoin LineJoin), Pen> _penCache = new Dictionary<(IBrush, double, IDashStyle?, PenLineCap, PenLineJoin), Pen>();
}
