using Avalonia.Media;
using System.Collections.Generic;

// Caches FormattedText instances by text, font size, foreground and typeface
// to avoid repeated FormattedText creation during rendering. The cache is reset
// when the current application changes, and half of it is evicted when full.
internal static class TextLayoutCache
{
    private const int MaxCacheEntries = 500;

    /// <summary>
    /// Creates and caches FormattedText for text rendering.
    /// </summary>
    public static FormattedText GetFormattedText(string text, double fontSize, IBrush foreground, Typeface typeface)
    {
        // Guard against degenerate inputs that FormattedText rejects.
        // This protects against fontSize being 0, negative, NaN, or extremely large.
        if (text is null) text = string.Empty;
        if (!(fontSize > 0) || double.IsInfinity(fontSize)) { text = string.Empty; fontSize = 1.0; }
        else if (fontSize > 35000) fontSize = 35000;

        var currentApplication = Avalonia.Application.Current;
        if (!ReferenceEquals(s_formattedTextCacheApplication, currentApplication))
        {
            s_formattedTextCache.Clear();
            s_typefaceMeasurementCache.Clear();
            s_formattedTextCacheApplication = currentApplication;
        }

        var key = (text, fontSize, foreground, typeface);
        if (!s_formattedTextCache.TryGetValue(key, out var formattedText))
        {
            if (s_formattedTextCache.Count >= MaxCacheEntries)
                CacheTrimmer.RemoveHalfEntries(s_formattedTextCache);

            formattedText = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                foreground);

            s_formattedTextCache[key] = formattedText;
        }
        return formattedText;
    }

    /// <summary>
    /// Clears all fonts and text measurements from the cache.
    /// </summary>
    public static void ClearCache()
    {
        s_formattedTextCache.Clear();
        s_typefaceMeasurementCache.Clear();
        s_formattedTextCacheApplication = Avalonia.Application.Current;
    }

    private static readonly Dictionary<(string Text, double FontSize, IBrush Foreground, Typeface Typeface), FormattedText> s_formattedTextCache = new Dictionary<(string, double, IBrush, Typeface), FormattedText>();
    private static Avalonia.Application? s_formattedTextCacheApplication;

    // (Typeface, FontSize) → (codepoint → width and height)
    private static readonly Dictionary<(Typeface Typeface, double FontSize), Dictionary<int, (double Width, double Height)>> s_typefaceMeasurementCache = new Dictionary<(Typeface, double), Dictionary<int, (double, double)>>();
}
