/*
 * Renders a LiquidFillGauge in a headless window and reads the frame's pixels to find the liquid
 * surface in chosen columns. The fill test compares that surface with the level expected from the
 * clamped value. The wave test compares surfaces across time while the gauge is shown and while it
 * is detached. Pixels normalises the byte order, and Surface scans a column inside the vessel
 * outline, also asserting that the liquid below the surface is unbroken.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Controls.Charts;
using Avalonia.Headless;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Tests.Charts;

public class LiquidFillGaugeTests
{
    // A 100 x 100 gauge without title draws its vessel from y = 1 to y = 99 (diameter 98).
    const double VesselBottom = 99, Diameter = 98, Amplitude = 2;
    /// <summary>
    /// The colour the liquid is matched against, with a tolerance.
    /// </summary>
    static readonly Color Fill = Color.Parse("#5B8FF9");

    internal static WriteableBitmap Render(LiquidFillGauge gauge, int width, int height)
    {
        var window = new Window { Width = width, Height = height, Content = gauge };
        window.Show();
        var frame = window.CaptureRenderedFrame()!;
        window.Close();
        return frame;
    }

    // The pixels as ARGB colours, whatever the frame's byte order.
    static Color[] Pixels(WriteableBitmap bitmap, out int stride)
    {
        using var buffer = bitmap.Lock();
        // RowBytes is in bytes; dividing by 4 gives the row length in 32-bit pixels.
        stride = buffer.RowBytes / 4;
        var pixels = new int[stride * buffer.Size.Height];
        Marshal.Copy(buffer.Address, pixels, 0, pixels.Length);
        var rgba = buffer.Format == PixelFormats.Rgba8888;
        // For Rgba8888, the little-endian int reads as 0xAABBGGRR. Keeping A and G and swapping
        // the R and B bytes gives the 0xAARRGGBB value that FromUInt32 expects. Bgra8888 already
        // reads that way.
        return Array.ConvertAll(pixels, p => Color.FromUInt32(rgba ? (uint)p & 0xFF00FF00 | (uint)p >> 16 & 0xFF | ((uint)p & 0xFF) << 16 : (uint)p));
    }

    /// <summary>
    /// A difference of under 12 per channel tolerates anti-aliased and blended edges.
    /// </summary>
    static bool IsFill(Color c) => Math.Abs(c.R - Fill.R) < 12 && Math.Abs(c.G - Fill.G) < 12 && Math.Abs(c.B - Fill.B) < 12;

    // The topmost fill-coloured row of a pixel column inside the vessel's outline, after checking that the
    // liquid is unbroken below it; top is where that column enters the vessel.
    static int Surface(Color[] pixels, int stride, int x, out int top)
    {
        // The column's half-height inside a circle of radius 46 around (50, 50), a little inside
        // the vessel's radius of 49, so outline pixels are skipped. At x = 30 the half-height is
        // about 41.4, so top = 9.
        var half = Math.Sqrt(46 * 46 - (x - 50) * (x - 50));
        top = (int)Math.Ceiling(50 - half);
        var y = top;
        while (y < 50 + half && !IsFill(pixels[y * stride + x])) y++;
        // Every pixel from the surface down to the circle's bottom must be liquid.
        for (var below = y; below < 50 + half; below++)
            Assert.True(IsFill(pixels[below * stride + x]), $"no liquid at ({x}, {below})");
        return y;
    }

    [Fact]
    public void FillLevelFollowsValueAndIsClamped()
    {
        Headless.Run(() =>
        {
            // 150 is expected to draw as a full vessel, the same as 100.
            foreach (var (value, drawn) in new[] { (30.0, 30.0), (80.0, 80.0), (150.0, 100.0) })
            {
                var gauge = new LiquidFillGauge
                {
                    Width = 100, Height = 100, Value = value, ShowPercentage = false,
                    WaveAmplitude = Amplitude, WaveFrequency = 2, IsWaveAnimationEnabled = false
                };
                var pixels = Pixels(Render(gauge, 100, 100), out var stride);
                // For value 30, the level is 99 - 0.3 * 98 = 69.6.
                var level = VesselBottom - drawn / 100 * Diameter;
                foreach (var x in new[] { 30, 50, 70 })
                {
                    var surface = Surface(pixels, stride, x, out var top);
                    // The range allows the wave amplitude plus 1.5 pixels of anti-aliasing.
                    // Math.Max handles a level above a column's entry: at 100 the level is 1, but
                    // column 30 starts at 9, so its surface is its top.
                    Assert.InRange(surface, Math.Max(top, level - Amplitude - 1.5), Math.Max(top, level + Amplitude + 1.5));
                }
            }
        });
    }

    [Fact]
    public void WaveMovesOnlyWhileShown()
    {
        Headless.Run(() =>
        {
            // Animation is left on, and an amplitude of 8 makes the motion visible at the centre
            // column.
            var gauge = new LiquidFillGauge { Width = 100, Height = 100, Value = 50, WaveAmplitude = 8, WaveFrequency = 1, ShowPercentage = false };
            var window = new Window { Width = 100, Height = 100, Content = gauge };
            window.Show();
            var surface = () => { var pixels = Pixels(window.CaptureRenderedFrame()!, out var stride); return Surface(pixels, stride, 50, out _); };
            var first = surface();
            // Running the dispatcher for 200 ms lets the animation advance.
            Dispatcher.UIThread.MainLoop(new CancellationTokenSource(200).Token);
            var moved = surface();
            Assert.NotEqual(first, moved);
            window.Content = null;
            Dispatcher.UIThread.MainLoop(new CancellationTokenSource(200).Token);
            window.Content = gauge;
            // Right after reattaching, the surface matches the last one shown, so the wave did not
            // advance while the gauge was detached.
            Assert.Equal(moved, surface());
            window.Close();
        });
    }
}
