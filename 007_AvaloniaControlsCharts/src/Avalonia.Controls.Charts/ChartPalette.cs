/*
 * Pairs chart colours with brushes and offers a fixed default colour set that callers index
 * cyclically.
 */
using System;
using Avalonia.Collections;
using Avalonia.Media;

namespace Avalonia.Controls.Charts;

public class ChartPalette
{
    /// <summary>
    /// Colors and Brushes are filled in step, so entry i of each refers to the same colour; an
    /// empty argument list gives an empty palette.
    /// </summary>
    public static ChartPalette FromColors(params Color[] colors)
    {
        var palette = new ChartPalette();
        foreach (var color in colors)
        {
            palette.Colors.Add(color);
            palette.Brushes.Add(BrushCache.GetBrush(color, 1));
        }

        return palette;
    }

    public AvaloniaList<Color> Colors { get; } = new AvaloniaList<Color>();
    public AvaloniaList<IBrush> Brushes { get; } = new AvaloniaList<IBrush>();
}

public class ChartPatternPalette : ChartPalette
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal void ThrowLinkedAway()
    {
        throw new NotSupportedException("Linked away");
    }
}

public static class DefaultPalette
{
    private static readonly Color[] Colors =
        {
            Color.Parse("#5B8FF9"),
            Color.Parse("#5AD8A6"),
            Color.Parse("#F6BD16"),
            Color.Parse("#E86452"),
            Color.Parse("#6DC8EC"),
            Color.Parse("#945FB9"),
            Color.Parse("#FF9845"),
            Color.Parse("#1E9493"),
            Color.Parse("#FF99C3"),
            Color.Parse("#9270CA"),
        };

    private static readonly ChartPalette palette = ChartPalette.FromColors(Colors);

    /// <summary>
    /// The modulo wraps the index: with ten colours, index 12 picks Colors[2]; a negative index
    /// leaves a negative remainder and throws IndexOutOfRangeException.
    /// </summary>
    public static IBrush GetBrush(int index) => BrushCache.GetBrush(Colors[index % Colors.Length], 1);
}
