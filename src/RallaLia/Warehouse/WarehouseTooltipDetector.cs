/*
 * Finds rectangular tooltip frames in a screenshot by their thin greyish-brown border. Each row is
 * scanned for long horizontal runs of border pixels, which are then paired as top and bottom
 * edges. For each pair, columns that are mostly border between the two rows are searched for as
 * side edges. Candidate frames must be dark inside and well bordered along both edges.
 * Near-duplicates are dropped, and results are returned ordered by top.
 */
using System.Drawing;
using SkiaSharp;
using RallaLia.Imaging;

namespace RallaLia.Warehouse;

public static class WarehouseTooltipDetector
{
    public static IReadOnlyList<Rectangle> Detect(SKBitmap bitmap)
    {
        // `pixels` holds 3 bytes per pixel in B, G, R order with rows `stride` bytes apart; both
        // local checks index into it.
        var (pixels, stride) = ImageOps.ToBgr24(bitmap);
        var lines = new List<BorderLine>();
        for (var y = 0; y < bitmap.Height; y++)
        {
            int start = -1, gap = 0;
            // Running to `x == Width` lets a run that touches the right edge be closed.
            for (var x = 0; x <= bitmap.Width; x++)
            {
                bool isLine = x < bitmap.Width && IsBorder(x, y);
                if (isLine && start < 0) start = x;
                if (isLine) gap = 0;
                else if (start >= 0)
                {
                    gap++;
                    // Gaps of up to 8 pixels are bridged. For example, border at 10..70 followed
                    // by 9 non-border pixels closes at x=79 with right=70, and 60 ≥ 47 keeps it.
                    if (gap > 8 || x >= bitmap.Width)
                    {
                        var right = x - gap;
                        if (right - start >= 47) lines.Add(new(y, start, right));
                        start = -1;
                    }
                }
            }
        }
        var result = new List<Rectangle>();
        // Column prefix sums: entry (row r, column x) counts border pixels in rows 0..r-1 of
        // column x, so subtracting two rows gives a count over a half-open row range.
        var vertical = new int[bitmap.Width * (bitmap.Height + 1)];
        for (var py = 0; py < bitmap.Height; py++)
            for (var px = 0; px < bitmap.Width; px++)
                vertical[(py + 1) * bitmap.Width + px] = vertical[py * bitmap.Width + px] + (IsBorder(px, py) ? 1 : 0);

        foreach (var top in lines)
        {
            if (top.Y <= 0) continue;
            bool NearlyVertical(BorderLine candidate)
            {
                int height = candidate.Y - top.Y;
                // A bottom edge must lie 18–140 rows below and overlap the top edge by at least 47
                // pixels.
                return height >= 18 && height <= 140 && Math.Min(candidate.Right, top.Right) - Math.Max(candidate.Left, top.Left) >= 47;
            }
            foreach (var bottom in lines.Where(NearlyVertical))
            {
                // Sides are searched up to 32 pixels beyond the overlap, clamped away from the
                // image's outer columns.
                int left = Math.Max(1, Math.Max(top.Left, bottom.Left) - 32),
                    right = Math.Min(bitmap.Width - 2, Math.Min(top.Right, bottom.Right) + 32);
                // Counts border pixels in rows `top.Y+1` through `bottom.Y-1`.
                int VerticalScore(int x) => vertical[bottom.Y * bitmap.Width + x] - vertical[(top.Y + 1) * bitmap.Width + x];
                var sides = new List<int>();
                var best = new List<int>();
                // The extra step at `right + 1` flushes a group still open at the end.
                for (var x = left; x <= right + 1; x++)
                {
                    // A side column needs border near both corners and in at least 65% of interior
                    // rows. For example, top 100 and bottom 150 require 49 × 0.65, so 32 rows.
                    if (x <= right && vertical[(top.Y + 5) * bitmap.Width + x] - vertical[(top.Y + 1) * bitmap.Width + x] > 0 &&
                        vertical[bottom.Y * bitmap.Width + x] - vertical[(bottom.Y - 4) * bitmap.Width + x] > 0 &&
                        VerticalScore(x) >= (bottom.Y - top.Y - 1) * 0.65)
                        sides.Add(x);
                    else if (sides.Count != 0)
                    {
                        // Keeps one column per adjacent group: the highest score, with ties broken
                        // by closeness to the top edge's left end.
                        best.Add(sides.OrderByDescending(VerticalScore).ThenBy(value => Math.Abs(value - top.Left)).First());
                        sides.Clear();
                    }
                }
                // Each pair of neighbouring side columns is tried as a frame.
                for (var i = 0; i < best.Count - 1; i++)
                {
                    int detectedLeft = best[i], detectedRight = best[i + 1];
                    if (detectedRight - detectedLeft < 48) continue;
                    int centerX = (detectedLeft + detectedRight) / 2;
                    if (!IsContent(centerX, top.Y + 2) || !IsContent(centerX, bottom.Y - 2)) continue;
                    int bordered = 0;
                    for (var x = detectedLeft + 1; x < detectedRight; x++) if (IsBorder(x, top.Y) && IsBorder(x, bottom.Y)) bordered++;
                    // At least 75% of the columns between the sides must be border on both the top
                    // and bottom rows.
                    if (bordered < (detectedRight - detectedLeft - 1) * 0.75) continue;

                    // `FromLTRB` takes exclusive right and bottom, so the +1 keeps the border
                    // inside the rectangle.
                    var rect = Rectangle.FromLTRB(detectedLeft, top.Y, detectedRight + 1, bottom.Y + 1);
                    // The first rectangle found wins; later ones whose top and left are both
                    // within 3 pixels of it are dropped.
                    if (!result.Any(r => Math.Abs(r.Top - rect.Top) < 4 && Math.Abs(r.Left - rect.Left) < 4)) result.Add(rect);
                }
            }
        }
        return result.OrderBy(r => r.Top).ToList();

        bool IsBorder(int x, int y)
        {
            var i = y * stride + x * 3;
            byte b = pixels[i], g = pixels[i + 1], r = pixels[i + 2];
            // Requires roughly R ≥ G ≥ B, within 3, on top of the per-channel ranges and a spread
            // of at most 25.
            bool ordered = r >= g - 3 && g >= b - 3;
            int channelSpread = Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b));
            return r is >= 45 and <= 100 && g is >= 40 and <= 95 && b is >= 25 and <= 90 && ordered && channelSpread <= 25;
        }
        bool IsContent(int x, int y)
        {
            var i = y * stride + x * 3;
            int luma = (pixels[i] + pixels[i + 1] + pixels[i + 2]) / 3;
            return luma < 45;
        }
    }

    private readonly record struct BorderLine(int Y, int Left, int Right);
}
