/*
 * Lists monitors and captures screen rectangles into SKBitmap images. GetMonitors builds a
 * MonitorInfo for each screen: Bounds is in capture units, divided by the screen scaling on macOS,
 * and PixelBounds holds the raw screen bounds. ResolveRegion checks a monitor-local region and
 * offsets it by the monitor's Bounds origin to get an absolute rectangle. CaptureRegion then uses
 * GDI BitBlt on Windows. On macOS and Linux it runs an external tool that writes a temporary PNG,
 * which is loaded and resized to the region's size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Platform;
using RallaLia.Imaging;
using SkiaSharp;

namespace RallaLia.Capture;

/// <summary>
/// PixelBounds defaults to an all-zero rectangle when it is omitted.
/// </summary>
public sealed record MonitorInfo(int Index, string Name, Rectangle Bounds, Rectangle PixelBounds = default);

public static class ScreenCapture
{
    /// <summary>
    /// Monitory z Screen API. Na macOS Bounds są przeliczane przez skalowanie
    /// ekranu — w pozostałych przypadkach są równe PixelBounds.
    /// </summary>
    public static IReadOnlyList<MonitorInfo> GetMonitors(IReadOnlyList<Screen> screens)
        => screens.Select((screen, index) =>
        {
            var bounds = ToCaptureUnits(screen);
            // For example, screen 0 with no DisplayName, 1920x1080 and primary is named "0:
            // Monitor (1920x1080) [primary]".
            return new MonitorInfo(
                index,
                $"{index}: {(screen.DisplayName ?? "Monitor")} ({bounds.Width}x{bounds.Height})" +
                    (screen.IsPrimary ? " [primary]" : string.Empty),
                bounds,
                new Rectangle(
                    screen.Bounds.X,
                    screen.Bounds.Y,
                    screen.Bounds.Width,
                    screen.Bounds.Height));
        }).ToList();

    /// <summary>
    /// Only on macOS with a positive scaling are the bounds divided by it. For example, 2880x1800
    /// at scaling 2 becomes 1440x900; every other case keeps the raw bounds.
    /// </summary>
    private static Rectangle ToCaptureUnits(Screen screen)
    {
        var bounds = screen.Bounds;
        if (!OperatingSystem.IsMacOS() || screen.Scaling <= 0)
        {
            return new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);
        }

        var scale = screen.Scaling;
        return new Rectangle(
            (int)Math.Round(bounds.X / scale),
            (int)Math.Round(bounds.Y / scale),
            (int)Math.Round(bounds.Width / scale),
            (int)Math.Round(bounds.Height / scale));
    }

    public static Rectangle ResolveRegion(MonitorInfo monitor, Rectangle localRegion)
    {
        // The region must be at least 40x25 and lie entirely inside (0,0,Width,Height) of the
        // monitor's Bounds.
        if (localRegion.Width < 40 || localRegion.Height < 25 ||
            !new Rectangle(Point.Empty, monitor.Bounds.Size).Contains(localRegion))
        {
            throw new InvalidOperationException(
                "Zaznacz ponownie obszar Party — zapisany prostokąt nie mieści się na wybranym monitorze.");
        }

        // For example, Bounds.Left 1920 and a local X of 100 give an absolute X of 2020.
        return new Rectangle(
            monitor.Bounds.Left + localRegion.X,
            monitor.Bounds.Top + localRegion.Y,
            localRegion.Width,
            localRegion.Height);
    }

    public static SKBitmap CaptureRegion(Rectangle region)
    {
        if (region.Width <= 0 || region.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(region), "Capture region must be positive.");
        }

        if (OperatingSystem.IsWindows())
        {
            return CaptureWithBitBlt(region);
        }

        if (OperatingSystem.IsMacOS())
        {
            // Passes -x, -t png and -R with x,y,width,height to screencapture, writing the image
            // to the temp path.
            return CaptureWithProgram("/usr/sbin/screencapture", path => new[]
            {
                "-x", "-t", "png", $"-R{region.X},{region.Y},{region.Width},{region.Height}", path
            }, region,
                "Nadaj aplikacji uprawnienie: Ustawienia systemowe → " +
                "Prywatność i ochrona → Nagrywanie ekranu.");
        }

        if (OperatingSystem.IsLinux())
        {
            // Pulpit X11: zrzut okna głównego przez import z ImageMagick.
            return CaptureWithProgram("import", path => new[]
            {
                "-window", "root", "-crop", $"{region.Width}x{region.Height}+{region.X}+{region.Y}", path
            }, region, "Zainstaluj imagemagick i uruchom aplikację na ekranie X11.");
        }

        throw new PlatformNotSupportedException("Zrzut ekranu działa tylko na Windows, macOS i Linux (X11).");
    }

    /// <summary>Uruchamia program zrzutu ekranu do tymczasowego PNG i wczytuje wynik.</summary>
    private static SKBitmap CaptureWithProgram(string program, Func<string, string[]> arguments, Rectangle region, string hint)
    {
        var name = Path.GetFileName(program);
        // A fresh GUID name per call keeps concurrent captures from sharing a file.
        var path = Path.Combine(Path.GetTempPath(), $"cpdm_{Guid.NewGuid():N}.png");
        try
        {
            var psi = new ProcessStartInfo(program, arguments(path))
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            Process? started;
            // A Win32Exception here, such as a missing program, is rewrapped with the platform
            // hint.
            try { started = Process.Start(psi); }
            catch (System.ComponentModel.Win32Exception ex)
            {
                throw new InvalidOperationException($"Nie udało się uruchomić {name} ({ex.Message}). {hint}", ex);
            }
            using var process = started
                ?? throw new InvalidOperationException($"Nie udało się uruchomić {name}.");
            // Reads stderr to the end before WaitForExit, so a full pipe buffer cannot block the
            // child process.
            var err = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // A zero exit code without an output file is also treated as a failure.
            if (process.ExitCode != 0 || !File.Exists(path))
            {
                throw new InvalidOperationException(
                    name + " nie zrobił zrzutu (" + err.Trim() + "). " + hint);
            }

            // Resizing guarantees a bitmap of exactly region.Width x region.Height, whatever
            // resolution the tool wrote.
            return ImageOps.ResizeTo(ImageOps.Load(path), region.Width, region.Height);
        }
        finally
        {
            // Runs on both success and failure paths; IOException during cleanup is swallowed.
            try { File.Delete(path); } catch (IOException) { }
        }
    }

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool BitBlt(
        IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight,
        IntPtr hdcSrc, int nXSrc, int nYSrc, int dwRop);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(
        IntPtr hdc, IntPtr hBitmap, uint start, uint lines, IntPtr bits,
        ref BitmapInfoHeader info, uint usage);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDc);

    /// <summary>
    /// Sequential layout so it can be passed by ref to GetDIBits, with Size set to the struct's
    /// marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    private const int SrcCopy = 0x00CC0020;
    // Obejmuje też okna warstwowe (WS_EX_LAYERED).
    private const int CaptureBlt = 0x40000000;

    /// <summary>
    /// Copies the screen DC into a compatible memory bitmap with BitBlt, then reads its pixels with
    /// GetDIBits straight into a new SKBitmap's buffer. The finally block releases every GDI
    /// handle, on failure too.
    /// </summary>
    private static SKBitmap CaptureWithBitBlt(Rectangle region)
    {
        var screenDc = GetDC(IntPtr.Zero);
        if (screenDc == IntPtr.Zero)
        {
            throw new InvalidOperationException("GetDC failed.");
        }

        var dc = CreateCompatibleDC(screenDc);
        var hBitmap = CreateCompatibleBitmap(screenDc, region.Width, region.Height);
        var previous = SelectObject(dc, hBitmap);
        try
        {
            // region.Left and Top are used directly as source coordinates on the screen DC.
            if (!BitBlt(dc, 0, 0, region.Width, region.Height, screenDc, region.Left, region.Top, SrcCopy | CaptureBlt))
            {
                throw new InvalidOperationException(
                    $"Screen capture failed for {region} (BitBlt Win32=" +
                    $"{Marshal.GetLastWin32Error()}). " +
                    "If the game runs exclusive fullscreen, switch it to windowed/borderless.");
            }

            // Deselects the bitmap from the memory DC before GetDIBits reads it; the finally block
            // repeats this call.
            SelectObject(dc, previous);

            var bitmap = new SKBitmap(new SKImageInfo(region.Width, region.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
            var info = new BitmapInfoHeader
            {
                Size = Marshal.SizeOf<BitmapInfoHeader>(),
                Width = region.Width,
                Height = -region.Height,
                Planes = 1,
                BitCount = 32
            };

            // 32-bit rows of width times 4 bytes line up with the Bgra8888 buffer, so the pixels
            // are written in place with no extra copy.
            var copied = GetDIBits(dc, hBitmap, 0, (uint)region.Height, bitmap.GetPixels(), ref info, 0);
            if (copied == 0)
            {
                bitmap.Dispose();
                throw new InvalidOperationException("GetDIBits failed.");
            }

            // The pixels were written outside Skia, so it is told they changed.
            bitmap.NotifyPixelsChanged();
            return bitmap;
        }
        finally
        {
            SelectObject(dc, previous);
            DeleteObject(hBitmap);
            DeleteDC(dc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }
}
