/*
 * Shows a full-screen, borderless window over one monitor with that monitor's screenshot as the
 * background, and lets the user drag out a rectangle with the left mouse button. Everything
 * outside the rectangle is darkened by four shade rectangles, and the rectangle itself gets an
 * accent outline. Pressing starts a drag and captures the pointer, moving recomputes the
 * selection, and releasing converts it to monitor Bounds units. A release only completes Result if
 * the region is at least 40x25; a smaller one leaves the window open for another drag. Closing the
 * window, for example with Esc, completes Result with null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using RallaLia.Imaging;
using RallaLia.Ui;
using SkiaSharp;

namespace RallaLia.Capture;

public sealed class RegionSelectionWindow : Window
{
    private readonly MonitorInfo _monitor;
    private readonly Canvas _canvas;
    private readonly Rectangle[] _shade;
    private readonly Rectangle _frame;
    /// <summary>
    /// The task completes only once: the first TrySetResult wins. After a successful selection, the
    /// null set by the Closed handler is ignored.
    /// </summary>
    private readonly TaskCompletionSource<System.Drawing.Rectangle?> _result = new();
    /// <summary>
    /// Not null only while a left-button drag is in progress.
    /// </summary>
    private Point? _start;
    /// <summary>
    /// Held in canvas coordinates, already normalized and clipped to the canvas bounds.
    /// </summary>
    private Rect _selection;

    public Task<System.Drawing.Rectangle?> Result => _result.Task;

    public RegionSelectionWindow(SKBitmap screenshot, MonitorInfo monitor, string instruction =
        "Zaznacz fragment Warehouse razem z dymkami przedmiotów.")
    {
        _monitor = monitor;
        Title = "Wybierz obszar";
        WindowDecorations = WindowDecorations.None;
        Topmost = true;
        ShowInTaskbar = false;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // PixelBounds places the window on the chosen monitor before it switches to full screen.
        Position = new PixelPoint(monitor.PixelBounds.X, monitor.PixelBounds.Y);
        WindowState = WindowState.FullScreen;
        Cursor = new Cursor(StandardCursorType.Cross);

        _canvas = new Canvas { Background = Brushes.Transparent };
        // UpdateShade uses these by index: 0 above the selection, 1 below it, 2 to its left and 3
        // to its right.
        _shade = Enumerable.Range(0, 4).Select(_ => new Rectangle
        {
            Fill = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0))
        }).ToArray();
        _frame = new Rectangle
        {
            Stroke = AppTheme.Accent,
            StrokeThickness = 2,
            IsVisible = false
        };

        foreach (var shade in _shade)
        {
            _canvas.Children.Add(shade);
        }

        _canvas.Children.Add(_frame);

        var label = new TextBlock
        {
            Text = instruction + "   Esc — anuluj",
            Foreground = Brushes.White,
            FontSize = 20,
            FontWeight = FontWeight.Bold
        };
        Canvas.SetLeft(label, 24);
        Canvas.SetTop(label, 24);
        _canvas.Children.Add(label);

        var root = new Grid();
        // The stretched image makes canvas coordinates proportional to the monitor, which is the
        // scaling ToCaptureUnits relies on.
        root.Children.Add(new Image { Source = UiImage.From(screenshot), Stretch = Stretch.Fill });
        root.Children.Add(_canvas);
        Content = root;

        // With the default empty selection, shade 1 spans the whole canvas, so the full screen
        // starts darkened once the size is known.
        _canvas.SizeChanged += (_, _) => UpdateShade();

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        };

        _canvas.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(_canvas).Properties.IsLeftButtonPressed)
            {
                return;
            }

            _start = e.GetPosition(_canvas);
            // Clears the previous selection so the old frame disappears as soon as a new drag
            // starts.
            _selection = default;
            // Captures the pointer so move and release events still reach the canvas while the
            // drag runs.
            e.Pointer.Capture(_canvas);
            UpdateShade();
        };

        _canvas.PointerMoved += (_, e) =>
        {
            if (_start is not { } start)
            {
                return;
            }

            // Normalize handles dragging up or left. For example, a start of (300,200) and a
            // pointer at (100,50) give (100,50,200,150). The Intersect step then clips the result
            // to the canvas.
            _selection = new Rect(start, e.GetPosition(_canvas)).Normalize()
                .Intersect(new Rect(_canvas.Bounds.Size));
            UpdateShade();
        };

        _canvas.PointerReleased += (_, e) =>
        {
            if (_start is null)
            {
                return;
            }

            _start = null;
            e.Pointer.Capture(null);
            var region = ToCaptureUnits(_selection);
            // This is the same 40x25 minimum that ScreenCapture.ResolveRegion enforces.
            if (region.Width < 40 || region.Height < 25)
            {
                return;
            }

            _result.TrySetResult(region);
            Close();
        };

        Closed += (_, _) => _result.TrySetResult(null);
    }

    /// <summary>
    /// Scales canvas coordinates to monitor Bounds units, relative to the monitor's top-left
    /// corner. For example, a 1440x900 canvas on 2880x1800 Bounds has scale 2, so (10,20,100,50)
    /// becomes (20,40,200,100). Right and bottom are clamped to the Bounds size. An unsized canvas
    /// returns an empty rectangle, which then fails the size check.
    /// </summary>
    private System.Drawing.Rectangle ToCaptureUnits(Rect selection)
    {
        var size = _canvas.Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0)
        {
            return default;
        }

        var scaleX = _monitor.Bounds.Width / size.Width;
        var scaleY = _monitor.Bounds.Height / size.Height;
        var left = (int)Math.Round(selection.X * scaleX);
        var top = (int)Math.Round(selection.Y * scaleY);
        var right = Math.Min(_monitor.Bounds.Width, (int)Math.Round(selection.Right * scaleX));
        var bottom = Math.Min(_monitor.Bounds.Height, (int)Math.Round(selection.Bottom * scaleY));
        return System.Drawing.Rectangle.FromLTRB(left, top, right, bottom);
    }

    private void UpdateShade()
    {
        var size = _canvas.Bounds.Size;
        var s = _selection;
        // The top and bottom shades span the full width. The left and right shades cover only the
        // selection's vertical band, so the four never overlap.
        Place(_shade[0], 0, 0, size.Width, s.Top);
        Place(_shade[1], 0, s.Bottom, size.Width, size.Height - s.Bottom);
        Place(_shade[2], 0, s.Top, s.Left, s.Height);
        Place(_shade[3], s.Right, s.Top, size.Width - s.Right, s.Height);
        _frame.IsVisible = s.Width > 0 && s.Height > 0;
        Place(_frame, s.X, s.Y, s.Width, s.Height);
    }

    private static void Place(Rectangle shape, double x, double y, double width, double height)
    {
        Canvas.SetLeft(shape, x);
        Canvas.SetTop(shape, y);
        // Clamps negative sizes to 0, for example when the canvas is not yet laid out or the
        // selection touches an edge.
        shape.Width = Math.Max(0, width);
        shape.Height = Math.Max(0, height);
    }
}
