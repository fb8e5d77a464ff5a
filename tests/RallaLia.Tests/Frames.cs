using SkiaSharp;

namespace RallaLia.Tests;

/// <summary>Draws the game's screen elements that the readers look for.</summary>
internal static class Frames
{
    /// <summary>
    /// The readers are checked against text drawn in this face, so changing it can change what they
    /// read.
    /// </summary>
    private static readonly SKTypeface Typeface = SKTypeface.FromFamilyName("DejaVu Sans", SKFontStyle.Bold);

    /// <summary>A party window: per member a white nick above the CP (orange), HP (red) and MP (blue) bars.</summary>
    public static SKBitmap PartyPanel(params string[] nicks)
    {
        // Each member takes a 46-pixel row, with 10 pixels of margin above and below; three nicks
        // give 20 + 138 = 158 pixels.
        var bitmap = new SKBitmap(260, 20 + nicks.Length * 46);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Black);
        for (var i = 0; i < nicks.Length; i++)
        {
            // Inside a row, the nick's baseline is at +14 and the 3-pixel bars sit at +20, +25 and
            // +30, leaving 2-pixel gaps between them.
            var top = 10 + i * 46;
            Text(canvas, nicks[i], 42, top + 14, 13);
            Bar(canvas, 10, top + 20, new SKColor(230, 130, 20));
            Bar(canvas, 10, top + 25, new SKColor(200, 30, 30));
            Bar(canvas, 10, top + 30, new SKColor(30, 60, 200));
        }
        return bitmap;
    }

    /// <summary>An item tooltip: a brownish-grey border around a dark box, the title in white.</summary>
    public static SKBitmap Tooltip(string title)
    {
        var bitmap = new SKBitmap(360, 130);
        using var canvas = new SKCanvas(bitmap);
        // The background is kept lighter than the box fill so that the edge of the box stays
        // visible.
        canvas.Clear(new SKColor(24, 24, 24));
        using var fill = new SKPaint { Color = new SKColor(8, 8, 10) };
        using var border = new SKPaint { Color = new SKColor(80, 72, 60), Style = SKPaintStyle.Stroke, StrokeWidth = 1 };
        canvas.DrawRect(SKRect.Create(30, 30, 300, 70), fill);
        // The half-pixel offset puts the 1-pixel stroke on whole pixels, so the border stays crisp
        // and is not smeared across two pixel rows.
        canvas.DrawRect(SKRect.Create(30.5f, 30.5f, 300, 70), border);
        Text(canvas, title, 74, 46, 12);
        return bitmap;
    }

    private static void Bar(SKCanvas canvas, int x, int y, SKColor color)
    {
        using var paint = new SKPaint { Color = color };
        canvas.DrawRect(SKRect.Create(x, y, 200, 3), paint);
    }

    private static void Text(SKCanvas canvas, string text, float x, float baseline, float size)
    {
        using var font = new SKFont(Typeface, size);
        using var paint = new SKPaint { Color = SKColors.White, IsAntialias = true };
        canvas.DrawText(text, x, baseline, SKTextAlign.Left, font, paint);
    }
}
