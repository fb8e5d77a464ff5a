/*
 * Checks that ResolveRegion shifts a monitor-relative region by the monitor's origin and refuses
 * some regions. Also checks that CaptureRegion reads real pixels from an X display painted by
 * ImageMagick.
 */
using System.Diagnostics;
using System.Drawing;
using RallaLia.Capture;
using SkiaSharp;
using Xunit;

namespace RallaLia.Tests;

public class CaptureTests
{
    [Fact]
    public void ResolveRegion_RefusesARegionOffTheMonitor()
    {
        var monitor = new MonitorInfo(1, "1", new Rectangle(1920, 0, 1280, 1024));
        // The region (10, 20) on a monitor whose left edge is x 1920 lands at (1930, 20).
        Assert.Equal(new Rectangle(1930, 20, 200, 100), ScreenCapture.ResolveRegion(monitor, new Rectangle(10, 20, 200, 100)));
        // 1200 + 200 ends at x 1400, past the monitor's 1280-pixel width.
        Assert.Throws<InvalidOperationException>(() => ScreenCapture.ResolveRegion(monitor, new Rectangle(1200, 20, 200, 100)));
        Assert.Throws<InvalidOperationException>(() => ScreenCapture.ResolveRegion(monitor, new Rectangle(10, 20, 30, 100)));
    }

    /// <summary>Needs an X display (xvfb-run) and ImageMagick.</summary>
    [Fact]
    public void CaptureRegion_ReadsTheXScreen()
    {
        // Sets an 8x8 image of one colour as the root window background, tiled over the whole
        // screen. This makes any captured pixel, including the centre one, that colour.
        using (var paint = Process.Start("display", ["-size", "8x8", "-window", "root", "xc:#3366cc"])) paint.WaitForExit();
        using var bitmap = ScreenCapture.CaptureRegion(new Rectangle(10, 20, 64, 48));
        Assert.Equal((64, 48), (bitmap.Width, bitmap.Height));
        Assert.Equal(new SKColor(0x33, 0x66, 0xcc), bitmap.GetPixel(32, 24));
    }
}
