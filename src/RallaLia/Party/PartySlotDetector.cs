/*
 * Finds party-panel slots in a screenshot and the nickname area of each slot. Every image row is
 * scanned for runs of red, orange or blue bar colour, and touching rows are merged into bands.
 * Each red band is then paired with the nearest unused blue band below it, and with an orange band
 * just above it when one exists. For each pair, the nickname is searched for in bright, grey
 * pixels above the bars and right of a skipped icon, first choosing a row band and then a column
 * range. If that search fails, a fixed strip above the bars is used and the slot is flagged as
 * unreadable. DetectSlots must run first; its slots feed CropNameRegions and Annotate.
 */
using System.Drawing;
using SkiaSharp;
using RallaLia.Imaging;

namespace RallaLia.Party;

/// <summary>
/// Znajduje na zrzucie sloty panelu party: po sparowaniu pasków HP (pomarańczowy/czerwony) i MP (niebieski)
/// obszar nicku leży nad nimi w tej samej kolumnie; wycina się go po faktycznych granicach jasnego tekstu,
/// bez ikon klasy/rangi. Współrzędne zawsze w pikselach bitmapy, nigdy w układzie okna.
/// </summary>
public static class PartySlotDetector
{
    /// <summary>
    /// The wider of the paired HP and MP bands must span at least this many pixels, and an orange
    /// band must be this wide on its own.
    /// </summary>
    private const int MinBarWidth = 80;
    /// <summary>
    /// Rows scanned above the bars for another player's nickname; the own slot scans 90 rows
    /// instead.
    /// </summary>
    private const int NameSearchAbove = 40;
    // Lewa krawędź nicku musi wypaść za ikoną klasy/rangi: stałe 20 px wcinało małe ikony i psuło OCR.
    private const int MinIconSkipPixels = 20;
    /// <summary>
    /// Upper clamp for the icon skip, and also how far right of the bar's left edge ComputeIconSkip
    /// scans columns.
    /// </summary>
    private const int MaxIconSkipPixels = 72;
    // Górna granica szerokości obszaru nicku: do prawego końca paska MP (z zapasem 30 px) mieści długie nicki,
    // dalej w prawo wpadałyby liczby z końca pasków HP/MP (np. 629456 przy pełnym HP).
    private const int NameMaxWidth = 220;
    private const int NameMinWidth = 28;
    /// <summary>
    /// Pulls the right edge of the nickname search in from the bar's right end.
    /// </summary>
    private const int NameRightMargin = 28;
    /// <summary>
    /// A scanned row counts as a text row only with at least this many qualifying pixels.
    /// </summary>
    private const int MinBrightPixelsInRow = 3;
    /// <summary>
    /// Threshold on integer luminance computed with 299/587/114 weights, on a 0 to 255 scale.
    /// </summary>
    private const int BrightLuminance = 135;
    private const int MinNameHeight = 12;
    /// <summary>
    /// Caps the height of the chosen row band, the final rectangle and the window checked by the
    /// column tests.
    /// </summary>
    private const int MaxNameBandHeight = 22;
    /// <summary>
    /// Text pixels must be near grey: the spread between the highest and lowest channel may not
    /// exceed this.
    /// </summary>
    private const int MaxNameChroma = 60;
    /// <summary>
    /// Runs of bright columns whose start lies at most 6 columns after the previous run's end are
    /// fused.
    /// </summary>
    private const int NameRunMergeGap = 6;
    /// <summary>
    /// Neighbouring runs within 12 columns of the chosen run are absorbed into the nickname.
    /// </summary>
    private const int NameRunAbsorbGap = 12;
    /// <summary>
    /// A run counts as substantial only if it is this wide; the final rectangle must also be at
    /// least this wide.
    /// </summary>
    private const int MinNameRunWidth = 10;
    private const int MinNameRunHits = 12;
    /// <summary>
    /// A column joins a run only with at least 2 qualifying pixels summed over the band rows.
    /// </summary>
    private const int MinColumnHits = 2;

    public static IReadOnlyList<PartySlot> DetectSlots(SKBitmap image)
    {
        // The pixel copy is made once, and every helper indexes into it as three bytes per pixel
        // in B, G, R order with the row stride.
        var buffer = CopyPixels(image);
        var rows = FindBarRows(buffer);
        if (rows.Count == 0)
            return [];

        var clusters = ClusterSlots(buffer, rows);
        var slots = new List<PartySlot>();
        foreach (var cluster in clusters)
        {
            // Najpierw nick z pikseli; gdy się nie uda, zapasowy wycinek względem pasków.
            var located = LocateNameBounds(buffer, cluster);
            // CanReadName is true only when the pixel-based search returned a rectangle; fallback
            // strips are still returned but flagged.
            bool canReadName = located.HasValue;
            var nameBounds = located ?? FallbackNameBounds(buffer, cluster);

            // The row rectangle spans from the name top down to 2 rows below the MP band, widened
            // by 4 px on each side and clamped to the image; for example, BarLeft 2 gives a left
            // edge of 0.
            var rowBar = Rectangle.FromLTRB(
                Math.Max(0, cluster.BarLeft - 4),
                nameBounds.Top,
                Math.Min(image.Width, cluster.BarRight + 4),
                Math.Min(image.Height, cluster.BottomBarY + 2));
            slots.Add(new PartySlot(rowBar, nameBounds) { CanReadName = canReadName });
            // At most nine slots are returned, in the order the clusters were built (HP bands from
            // top to bottom).
            if (slots.Count >= 9)
                break;
        }

        return slots;
    }

    public static IReadOnlyList<SKBitmap> CropNameRegions(SKBitmap image, IReadOnlyList<PartySlot> slots)
    {
        var list = new List<SKBitmap>(slots.Count);
        foreach (var slot in slots)
        {
            // Name bounds are clipped to the image, and empty crops are skipped, so the result can
            // be shorter than slots and its indices need not match them.
            var crop = Rectangle.Intersect(slot.NameBounds, new Rectangle(0, 0, image.Width, image.Height));
            if (crop.Width <= 0 || crop.Height <= 0)
                continue;
            list.Add(ImageOps.Crop(image, crop));
        }

        return list;
    }

    public static SKBitmap Annotate(
        SKBitmap image,
        IReadOnlyList<PartySlot> slots,
        IReadOnlyList<string>? nicks = null)
    {
        // Drawing happens on a copy, so the input bitmap is left unchanged and the caller owns the
        // returned bitmap.
        var copy = image.Copy();
        using var canvas = new SKCanvas(copy);
        using var rowPaint = new SKPaint { Color = SKColors.Lime, Style = SKPaintStyle.Stroke, StrokeWidth = 2, IsAntialias = true };
        using var namePaint = new SKPaint { Color = SKColors.Yellow, Style = SKPaintStyle.Stroke, StrokeWidth = 2, IsAntialias = true };
        using var textPaint = new SKPaint { Color = SKColors.Yellow, IsAntialias = true };
        using var labelBg = new SKPaint { Color = new SKColor(0, 0, 0, 180) };
        using var typeface = SKTypeface.FromFamilyName(null, SKFontStyle.Bold);
        using var font = new SKFont(typeface, 15);

        for (var i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            canvas.DrawRect(ToSk(slot.Bounds), rowPaint);
            canvas.DrawRect(ToSk(slot.NameBounds), namePaint);

            // The label is the nick at the same index when it exists and is not blank; otherwise
            // it is the 1-based slot number, such as "#3".
            var label = nicks is not null && i < nicks.Count && !string.IsNullOrWhiteSpace(nicks[i])
                ? nicks[i]
                : $"#{i + 1}";
            var textWidth = font.MeasureText(label);
            var lineHeight = font.Spacing;
            // The label box sits just above the name box, is Spacing+2 tall and text width+6 wide,
            // and its top is clamped at 0.
            var labelRect = SKRect.Create(slot.NameBounds.Left, Math.Max(0, slot.NameBounds.Top - lineHeight - 2), textWidth + 6, lineHeight + 2);
            canvas.DrawRect(labelRect, labelBg);
            // In Skia the ascent is negative, so subtracting it moves the baseline down and puts
            // the top of the text about 1 px below the box top.
            canvas.DrawText(label, labelRect.Left + 3, labelRect.Top + 1 - font.Metrics.Ascent, SKTextAlign.Left, font, textPaint);
        }

        return copy;
    }

    private static SKRect ToSk(Rectangle rect)
        => SKRect.Create(rect.X, rect.Y, rect.Width, rect.Height);

    /// <summary>
    /// Własny slot: nick szukany w pikselach (z nieco większym kontekstem);
    /// pozostali: pas nicku to jasny tekst tuż nad paskiem MP, nie wyżej niż ok. 40 px, żeby nie wciągnąć
    /// odległych dużych plam koloru i nie dostać bardzo długiego okna nicku przez kilka slotów.
    /// </summary>
    private static Rectangle? LocateNameBounds(PixelBuffer buffer, SlotCluster slot)
    {
        // The scan covers rows from nameScanTop down to 3 rows above the top bar, inclusive.
        var nameTopY = Math.Max(0, slot.TopBarY - 3);
        var nameScanTop = Math.Max(0, nameTopY - (slot.IsSelf ? 90 : NameSearchAbove));
        // For the own slot the skip scales with bar width, so a 400 px bar gives 400/16=25, kept
        // within 20 to 72. Other slots measure the icon from pixels instead.
        int iconSkip = slot.IsSelf
            ? Math.Clamp((slot.BarRight - slot.BarLeft) / 16, MinIconSkipPixels, MaxIconSkipPixels)
            : ComputeIconSkip(buffer, slot.BarLeft, nameScanTop, nameTopY);
        var nameLeft = Math.Min(buffer.Width - 1, Math.Max(0, slot.BarLeft + iconSkip));
        var colorBarWidth = Math.Max(1, slot.BarRight - slot.BarLeft);
        // Example: bar width 300 and skip 30 give 300-30-28=242, capped to 220. With nameLeft at
        // BarLeft+30, nameRight becomes min(BarLeft+250, BarLeft+272), which is BarLeft+250.
        var searchWidth = Math.Min(NameMaxWidth, Math.Max(NameMinWidth, colorBarWidth - iconSkip - NameRightMargin));
        var nameRight = Math.Min(buffer.Width, Math.Min(nameLeft + searchWidth, slot.BarRight - NameRightMargin));
        // A window of 14 columns or fewer is too narrow to search, so the caller falls back to the
        // fixed strip.
        if (nameRight <= nameLeft + 14)
            return null;

        var brightRows = new List<(int Row, int MinX, int MaxX, int Hits)>();
        // Every scanned row keeps its count of bright, grey, non-bar, non-icon pixels and their
        // leftmost and rightmost x, but only when the count reaches 3.
        for (var y = nameScanTop; y <= nameTopY; y++)
        {
            var hits = 0;
            var minX = int.MaxValue;
            var maxX = int.MinValue;
            var rowOffset = y * buffer.Stride;
            for (var x = nameLeft; x < nameRight; x++)
            {
                var p = rowOffset + x * 3;
                var b = buffer.Pixels[p];
                var g = buffer.Pixels[p + 1];
                var r = buffer.Pixels[p + 2];
                var luminance = (r * 299 + g * 587 + b * 114) / 1000;
                if (luminance < BrightLuminance || Chroma(r, g, b) > MaxNameChroma || IsBarColor(r, g, b) || IsColoredIconPixel(r, g, b))
                    continue;

                hits++;
                minX = Math.Min(minX, x);
                maxX = Math.Max(maxX, x);
            }

            if (hits >= MinBrightPixelsInRow)
                brightRows.Add((y, minX, maxX, hits));
        }

        if (brightRows.Count == 0)
            return null;

        // TakeNameBand reduces the text rows to one group of nearly contiguous rows.
        var (runTop, runBottom) = TakeNameBand(brightRows, slot.TopBarY);

        // Nick innego gracza leży tuż nad paskiem: jasny pas daleko od paska MP (zwykle rozproszone piksele tła) to błędne trafienie.
        if (!slot.IsSelf)
        {
            var bandHeight = runBottom - runTop + 1;
            // For other players, a band taller than 16 rows, or one that starts within a row of
            // the scan window's top, is rejected. The top-edge test is skipped when the window was
            // clipped at the image top.
            if (bandHeight > 16 || (nameScanTop > 0 && runTop <= nameScanTop + 1))
                return null;
        }
        // These rows are used only by the percentile estimate below.
        var bandRows = brightRows.Where(r => r.Row >= runTop && r.Row <= runBottom).ToList();

        // ResolveNameX returns (0,-1) when no bright columns exist, which makes the check below
        // fall back to the percentiles.
        var (nameStartX, nameEndX) = ResolveNameX(buffer, runTop, runBottom, nameLeft, nameRight, searchWidth);

        // Gdy metoda kolumn zawiedzie: oszacowanie z percentyli granic wierszy.
        if (nameEndX <= nameStartX)
        {
            // Percentile bounds trim outlier rows; with 10 rows the indices are round(9*0.15)=1
            // and round(9*0.85)=8.
            nameStartX = PercentileX(bandRows.Select(r => r.MinX), 0.15);
            nameEndX = PercentileX(bandRows.Select(r => r.MaxX), 0.85);
        }

        // Vertical padding adds 1 row above and at least 2 below, with a 12 row minimum. For
        // example, runTop 100 and runBottom 108 give 99 and max(110,111)=111.
        var nameExpandTop = Math.Max(0, runTop - 1);
        var nameExpandBottom = Math.Min(buffer.Height, Math.Max(runBottom + 2, nameExpandTop + 12));
        // Nigdy poniżej górnej krawędzi pasków (inaczej pasek wpadnie do obszaru nicku).
        nameExpandBottom = Math.Min(nameExpandBottom, Math.Max(nameExpandTop + 1, slot.TopBarY - 2));
        // An over-tall box keeps its bottom, and its top is moved down to keep 22 rows.
        if (nameExpandBottom - nameExpandTop > MaxNameBandHeight)
            nameExpandTop = nameExpandBottom - MaxNameBandHeight;

        // Horizontal padding adds 2 px on the left and 3 px on the right; nameEndX is inclusive,
        // but the rectangle's right edge is exclusive.
        var expandLeft = Math.Max(0, nameStartX - 2);
        var expandRight = Math.Min(buffer.Width, nameEndX + 3);
        // Górnej granicy szerokości też nie przekraczać: ograniczenie już przed wycięciem, żeby OCR nie dostał bardzo długiego obrazu.
        if (expandRight - expandLeft > searchWidth)
            expandRight = expandLeft + searchWidth;

        // Zbyt wąski jasny pas to szum (poniżej 10 px to nie nick): null, wywołujący użyje obszaru zapasowego.
        if (expandRight - expandLeft < MinNameRunWidth || nameExpandBottom - nameExpandTop < 8)
            return null;

        return Rectangle.FromLTRB(expandLeft, nameExpandTop, expandRight, nameExpandBottom);
    }

    /// <summary>Obszar zapasowy, gdy nicku nie udało się znaleźć: za ikoną po lewej, pas tuż nad paskami.</summary>
    private static Rectangle FallbackNameBounds(PixelBuffer buffer, SlotCluster slot)
    {
        // The fallback starts 20 px past the bar's left edge and ends at the lesser of left+220
        // and BarRight-28, but at least 1 px wide. With TopBarY 200, the strip covers rows 185 to
        // 196.
        var left = Math.Clamp(slot.BarLeft + MinIconSkipPixels, 0, buffer.Width - 1);
        var right = Math.Clamp(Math.Min(left + NameMaxWidth, slot.BarRight - NameRightMargin), left + 1, buffer.Width);
        var top = Math.Clamp(slot.TopBarY - 3, 1, buffer.Height);
        return Rectangle.FromLTRB(left, Math.Max(0, top - 12), right, top);
    }

    private static int ComputeIconSkip(PixelBuffer buffer, int barLeft, int searchTop, int searchBottom)
    {
        // Columns are scanned from the bar's left edge for up to 72 px. Any column containing icon
        // colour is passed over, and the first later column with white text sets the skip.
        var end = Math.Min(buffer.Width - 1, barLeft + MaxIconSkipPixels);
        for (var x = Math.Max(0, barLeft); x < end; x++)
        {
            if (ColumnHasColoredIcon(buffer, x, searchTop, searchBottom))
                continue;
            if (!ColumnHasWhiteGlyph(buffer, x, searchTop, searchBottom))
                continue;
            // The skip keeps a 4 px margin before the text, so text at BarLeft+40 gives 36; skips
            // below 20 are ignored and the scan continues.
            var skip = Math.Max(0, x - barLeft - 4);
            if (skip >= MinIconSkipPixels)
                return Math.Clamp(skip, MinIconSkipPixels, MaxIconSkipPixels);
        }

        // When no suitable text column is found, a fixed 52 px skip is used.
        return 52;
    }

    private static bool ColumnHasColoredIcon(PixelBuffer buffer, int x, int top, int bottom)
    {
        // Only the lowest 22 rows of the window, clipped at its top, are checked; 3 icon-coloured
        // pixels mark the column.
        var start = Math.Max(top, bottom - MaxNameBandHeight);
        var hits = 0;
        for (var y = start; y <= bottom; y++)
        {
            var p = y * buffer.Stride + x * 3;
            var b = buffer.Pixels[p];
            var g = buffer.Pixels[p + 1];
            var r = buffer.Pixels[p + 2];
            if (!IsColoredIconPixel(r, g, b))
                continue;
            if (++hits >= 3)
                return true;
        }

        return false;
    }

    private static bool ColumnHasWhiteGlyph(PixelBuffer buffer, int x, int top, int bottom)
    {
        // A single bright, grey pixel that is neither bar nor icon colour is enough to mark the
        // column as text.
        for (var y = Math.Max(top, bottom - MaxNameBandHeight); y <= bottom; y++)
        {
            var p = y * buffer.Stride + x * 3;
            var b = buffer.Pixels[p];
            var g = buffer.Pixels[p + 1];
            var r = buffer.Pixels[p + 2];
            if (IsBarColor(r, g, b) || IsColoredIconPixel(r, g, b))
                continue;
            var lum = (r * 299 + g * 587 + b * 114) / 1000;
            if (lum >= BrightLuminance && Chroma(r, g, b) <= MaxNameChroma)
                return true;
        }

        return false;
    }

    private static bool IsColoredIconPixel(byte r, byte g, byte b)
    {
        // Icon pixels need a strong colour spread (at least 70), a brightest channel of at least
        // 90 and a darkest of at most 200, and then a blue-dominant, orange-yellow or
        // green-dominant mix. For example, (r40,g200,b60) matches the green test.
        if (Chroma(r, g, b) < 70)
            return false;
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        if (max < 90 || min > 200)
            return false;
        if (b >= 120 && b > r + 40 && b >= g + 10)
            return true;
        if (r >= 160 && g >= 110 && g <= 210 && b <= 85 && r + 10 >= g)
            return true;
        if (g >= 120 && g > r + 40 && g > b + 40)
            return true;
        return false;
    }

    private static int Chroma(byte r, byte g, byte b)
    {
        // Chroma is the spread between the highest and lowest channel, so every grey scores 0.
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        return max - min;
    }

    /// <summary>
    /// Zlicza jasne piksele tekstu w kolumnach wybranego pasa i szacuje zakres X samego nicku.
    /// </summary>
    private static (int Start, int End) ResolveNameX(
        PixelBuffer buffer,
        int top,
        int bottom,
        int searchLeft,
        int searchRight,
        int maxNameWidth)
    {
        // Per-column counts of qualifying pixels across the band rows, indexed relative to
        // searchLeft.
        var colCounts = new int[searchRight - searchLeft];
        for (var y = top; y <= bottom; y++)
        {
            var rowOffset = y * buffer.Stride;
            for (var x = searchLeft; x < searchRight; x++)
            {
                var p = rowOffset + x * 3;
                var b = buffer.Pixels[p];
                var g = buffer.Pixels[p + 1];
                var r = buffer.Pixels[p + 2];
                var luminance = (r * 299 + g * 587 + b * 114) / 1000;
                if (luminance < BrightLuminance || Chroma(r, g, b) > MaxNameChroma || IsBarColor(r, g, b) || IsColoredIconPixel(r, g, b))
                    continue;
                colCounts[x - searchLeft]++;
            }
        }

        // Ciągi jasnych kolumn
        var runs = new List<(int Start, int End)>();
        int? runStart = null;
        // Runs are maximal stretches of columns with at least 2 hits, stored with inclusive ends;
        // a run still open at the last column is closed after the loop.
        for (var i = 0; i < colCounts.Length; i++)
        {
            if (colCounts[i] >= MinColumnHits)
            {
                runStart ??= i;
                continue;
            }

            if (runStart is { } start)
            {
                runs.Add((start, i - 1));
                runStart = null;
            }
        }

        if (runStart is { } tail)
            runs.Add((tail, colCounts.Length - 1));

        if (runs.Count == 0)
            return (0, -1);

        // Scalenie drobnych przerw
        var merged = new List<(int Start, int End)>();
        foreach (var run in runs)
        {
            // The gap is the next start minus the previous end, so a run ending at 30 and one
            // starting at 36 (gap 6) are fused.
            if (merged.Count > 0 && run.Start - merged[^1].End <= NameRunMergeGap)
                merged[^1] = (merged[^1].Start, run.End);
            else
                merged.Add(run);
        }

        // Wybór nicku: pierwszy od lewej dość gęsty ciąg jasnych kolumn; jeśli do 24 px na prawo od niego
        // jest gęsty ciąg co najmniej dwa razy szerszy (i nie węższy niż 28 px), wybierany jest ten drugi.
        // Nie „najdłuższy ciąg” (zlałby pasek MP i liczby w jedno).
        var bestIndex = -1;

        var substantial = new List<int>();
        for (var i = 0; i < merged.Count; i++)
            if (IsSubstantialRun(merged[i], colCounts))
                substantial.Add(i);

        if (substantial.Count > 0)
        {
            bestIndex = substantial[0];
            var leftWidth = merged[bestIndex].End - merged[bestIndex].Start + 1;
            for (var k = 1; k < substantial.Count; k++)
            {
                var j = substantial[k];
                var gap = merged[j].Start - merged[bestIndex].End;
                var width = merged[j].End - merged[j].Start + 1;
                // Example: the first substantial run is 15 wide and ends at 40, and the next
                // starts at 60 (gap 20) and is 35 wide. Since 35 ≥ 30 and ≥ 28, the second run is
                // chosen; the search stops at the first run more than 24 columns away.
                if (gap <= 24 && width >= leftWidth * 2 && width >= 28)
                {
                    bestIndex = j;
                    break;
                }

                if (gap > 24)
                    break;
            }
        }
        else
        {
            // With no substantial run, the run with most hits wins. Runs starting in the right
            // half of the search area are considered only while no run with hits has been seen.
            bestIndex = 0;
            var bestHits = -1;
            var mpBarEnd = Math.Max(1, colCounts.Length / 2);
            for (var i = 0; i < merged.Count; i++)
            {
                if (merged[i].Start > mpBarEnd && bestHits > 0)
                    continue;
                var hits = RunHits(merged[i], colCounts);
                if (hits > bestHits)
                {
                    bestHits = hits;
                    bestIndex = i;
                }
            }
        }

        var nameStart = merged[bestIndex].Start;
        var nameEnd = merged[bestIndex].End;

        // W lewo: sąsiednie ciągi dołączane (fragmenty rangi i nicku rozcięte przez antyaliasing).
        for (var j = bestIndex - 1; j >= 0; j--)
        {
            // Extending left stops at a gap over 12 columns or when the total width would exceed
            // maxNameWidth.
            if (nameStart - merged[j].End > NameRunAbsorbGap)
                break;
            var newStart = merged[j].Start;
            if (nameEnd - newStart + 1 > maxNameWidth)
                break;
            nameStart = newStart;
        }

        // W prawo: sąsiednie ciągi dołączane najwyżej do maxNameWidth, żeby nie wciągnąć liczb z końca pasków HP/MP.
        for (var j = bestIndex + 1; j < merged.Count; j++)
        {
            if (merged[j].Start - nameEnd > NameRunAbsorbGap)
                break;
            var newEnd = merged[j].End;
            if (newEnd - nameStart + 1 > maxNameWidth)
                break;
            // Rzadkie krótkie ciągi nie są dołączane, gdy łączna szerokość przekracza 56 px.
            if (!IsSubstantialRun(merged[j], colCounts) && newEnd - nameStart + 1 > 56)
                break;
            nameEnd = newEnd;
        }

        // The final range is clamped to maxNameWidth in case the chosen run alone was wider.
        if (nameEnd - nameStart + 1 > maxNameWidth)
            nameEnd = nameStart + maxNameWidth - 1;

        // Column offsets are converted back to buffer x; both ends are inclusive.
        return (searchLeft + nameStart, searchLeft + nameEnd);
    }

    private static bool IsSubstantialRun((int Start, int End) run, int[] colCounts)
        => run.End - run.Start + 1 >= MinNameRunWidth && RunHits(run, colCounts) >= MinNameRunHits;

    private static int RunHits((int Start, int End) run, int[] colCounts)
    {
        var hits = 0;
        for (var i = run.Start; i <= run.End; i++)
            hits += colCounts[i];
        return hits;
    }

    private static int PercentileX(IEnumerable<int> values, double percentile)
    {
        // Nearest rank after sorting: an empty input yields 0, and Math.Round rounds halves to
        // even by default, so 2.5 gives index 2.
        var sorted = values.OrderBy(v => v).ToList();
        if (sorted.Count == 0)
            return 0;
        var index = (int)Math.Clamp(Math.Round((sorted.Count - 1) * percentile), 0, sorted.Count - 1);
        return sorted[index];
    }

    private static (int Top, int Bottom) TakeNameBand(
        List<(int Row, int MinX, int MaxX, int Hits)> rows,
        int topBarY)
    {
        var rowGroups = new List<List<(int Row, int MinX, int MaxX, int Hits)>>();
        List<(int Row, int MinX, int MaxX, int Hits)>? current = null;
        foreach (var row in rows)
        {
            // Rows arrive in increasing y order, so a new group starts whenever the next row lies
            // more than 2 rows below the last one.
            if (current is null || row.Row - current[^1].Row > 2)
            {
                current = [row];
                rowGroups.Add(current);
                continue;
            }

            current.Add(row);
        }

        // Pas nicku kończy się co najmniej ~8 px nad topBarY (jasne wiersze dochodzą do górnej krawędzi paska, ale jej nie przekraczają).
        var aboveBar = rowGroups.Where(g => g[^1].Row <= topBarY - 8).ToList();
        // If no group ends far enough above the bar, all groups stay candidates.
        if (aboveBar.Count == 0)
            aboveBar = rowGroups;

        // The highest score wins, and ties go to the group lying lowest, nearest the bars.
        var best = aboveBar
            .OrderByDescending(g => ScoreNameBand(g))
            .ThenByDescending(g => g[^1].Row)
            .First();
        var nameRunStart = best[0].Row;
        var nameRunEnd = best[^1].Row;
        // An over-tall group keeps its bottom 22 rows.
        if (nameRunEnd - nameRunStart + 1 > MaxNameBandHeight)
            nameRunStart = nameRunEnd - MaxNameBandHeight + 1;
        return (nameRunStart, nameRunEnd);
    }

    private static int ScoreNameBand(List<(int Row, int MinX, int MaxX, int Hits)> group)
    {
        // Score is hits*8 + min(width,220)*2 + min(rows,22)*20, minus 40 per row of height above
        // 22. For example, 10 rows, 150 hits and width 80 give 1200+160+200=1560.
        var height = group[^1].Row - group[0].Row + 1;
        var rightMost = group.Max(r => r.MaxX);
        var leftMost = group.Min(r => r.MinX);
        var width = rightMost - leftMost + 1;
        var hits = group.Sum(r => r.Hits);
        var overTallPenalty = height > MaxNameBandHeight ? (height - MaxNameBandHeight) * 40 : 0;
        return hits * 8
               + Math.Min(width, NameMaxWidth) * 2
               + Math.Min(group.Count, MaxNameBandHeight) * 20
               - overTallPenalty;
    }

    private static PixelBuffer CopyPixels(SKBitmap image)
    {
        // ToBgr24 supplies the pixel bytes and the row stride, which the whole detector reads as
        // B, G, R triples.
        var (pixels, stride) = ImageOps.ToBgr24(image);
        return new(pixels, image.Width, image.Height, stride);
    }

    private static List<BarRow> FindBarRows(PixelBuffer buffer)
    {
        var rows = new List<BarRow>();
        for (var y = 0; y < buffer.Height; y++)
        {
            // Each colour is scanned separately, so one image row can produce several BarRows of
            // different kinds.
            foreach (var kind in new[] { BarColorKind.Red, BarColorKind.Blue, BarColorKind.Orange })
            {
                var runStart = -1;
                var lastColored = -1;
                var coloredCount = 0;
                // x runs one past the last column as a sentinel, so a run reaching the right edge
                // is still flushed.
                for (var x = 0; x <= buffer.Width; x++)
                {
                    var inside = false;
                    if (x < buffer.Width)
                    {
                        var p = y * buffer.Stride + x * 3;
                        inside = ClassifyBarColor(buffer.Pixels[p + 2], buffer.Pixels[p + 1], buffer.Pixels[p]) == kind;
                    }

                    if (inside)
                    {
                        if (runStart < 0)
                            runStart = x;
                        lastColored = x;
                        coloredCount++;
                    }

                    // A run closes when more than 16 columns pass without a matching pixel. It is
                    // kept with at least 8 matching pixels (4 for blue) covering at least half its
                    // span, so a 100 px span needs 50.
                    if (runStart >= 0 && (x == buffer.Width || x - lastColored > 16))
                    {
                        if (coloredCount >= (kind == BarColorKind.Blue ? 4 : 8) && coloredCount * 2 >= lastColored - runStart + 1)
                            rows.Add(new BarRow(y, runStart, lastColored, kind));

                        runStart = -1;
                        coloredCount = 0;
                    }
                }
            }
        }

        return rows;
    }

    private static List<SlotCluster> ClusterSlots(PixelBuffer buffer, List<BarRow> barRows)
    {
        var bands = new List<BarBand>();
        foreach (var row in barRows)
        {
            // A row joins bands of the same kind whose bottom is at most 2 rows above it and whose
            // overlap covers at least 70% of the narrower width. For example, row 10..109 and band
            // 30..129 overlap by 80, which is at least 70.
            var existing = bands.Where(b => b.Kind == row.Kind && row.Y - b.Bottom <= 2 && Math.Min(row.Right, b.Right) - Math.Max(row.Left, b.Left) + 1 >= Math.Min(row.Right - row.Left + 1, b.Right - b.Left + 1) * 0.7).ToList();
            if (existing.Count == 0)
            {
                bands.Add(new BarBand(row));
                continue;
            }

            var band = existing[0];
            band.Bottom = row.Y;
            band.Right = Math.Max(band.Right, row.Right);
            band.Left = Math.Min(band.Left, row.Left);
            // When a row matches several bands, they fuse into the first, which takes their
            // combined extent; the rest are removed.
            foreach (var extra in existing.Skip(1))
            {
                band.Top = Math.Min(band.Top, extra.Top);
                band.Left = Math.Min(band.Left, extra.Left);
                band.Right = Math.Max(band.Right, extra.Right);
                bands.Remove(extra);
            }
        }

        foreach (var band in bands.Where(b => b.Kind == BarColorKind.Blue))
            band.Right = ExtendToBarFrame(buffer, band);

        var clusters = new List<SlotCluster>();
        var usedMp = new HashSet<BarBand>();
        foreach (var hp in bands.Where(b => b.Kind == BarColorKind.Red).OrderBy(b => b.Top))
        {
            // Each HP band, from the top down, takes the nearest unused blue band starting at most
            // 28 rows below it with its left edge within 6 px. Without such a band, the HP band
            // yields no slot.
            var mp = bands
                .Where(b => !usedMp.Contains(b) && b.Kind == BarColorKind.Blue)
                .Where(b => b.Top > hp.Bottom && b.Top - hp.Bottom <= 28 &&
                            Math.Abs(b.Left - hp.Left) <= 6 && Math.Max(b.Right - b.Left, hp.Right - hp.Left) >= MinBarWidth)
                .OrderBy(b => b.Top)
                .FirstOrDefault();
            if (mp is null)
                continue;

            // An orange band ending at most 12 rows above the HP band's top, left-aligned within 6
            // px, lifts the slot's top to its own top.
            var orange = bands
                .Where(b => b.Kind == BarColorKind.Orange)
                .Where(b => b.Bottom < hp.Top && hp.Top - b.Bottom <= 12 && Math.Abs(b.Left - hp.Left) <= 6 && b.Right - b.Left >= MinBarWidth)
                .OrderByDescending(b => b.Bottom)
                .FirstOrDefault();
            // The slot counts as the own slot when HP top to MP bottom spans at least 18 rows; for
            // example, 100 to 120 gives 21.
            clusters.Add(new SlotCluster(orange?.Top ?? hp.Top, mp.Bottom, Math.Min(hp.Left, mp.Left), Math.Max(hp.Right, mp.Right), mp.Bottom - hp.Top + 1 >= 18));
            usedMp.Add(mp);
        }

        return clusters;
    }

    private static int ExtendToBarFrame(PixelBuffer buffer, BarBand band)
    {
        var right = band.Right;
        var misses = 0;
        // Columns right of the band are walked for at most 1024 px from its left edge.
        for (var x = right + 1; x < Math.Min(buffer.Width, band.Left + 1024); x++)
        {
            var coreBlue = 0;
            var nearBlue = 0;
            for (var y = band.Top; y <= band.Bottom; y++)
            {
                var p = y * buffer.Stride + x * 3;
                var b = buffer.Pixels[p];
                var g = buffer.Pixels[p + 1];
                var r = buffer.Pixels[p + 2];
                if (r >= 70 && r <= 180 && r > b + 8 && g >= b)
                    nearBlue++;
                if (r >= 10 && r <= 100 && g >= 10 && g <= 120 && b >= 20 && b <= 160 && b >= g && g >= r && b - r <= 90)
                    coreBlue++;
            }

            // The frame test reads one pixel 2 rows below the band, clamped to the last image row.
            var frame = Math.Min(buffer.Height - 1, band.Bottom + 2) * buffer.Stride + x * 3;
            var frameBlue = buffer.Pixels[frame + 2] >= 50 && buffer.Pixels[frame + 2] > buffer.Pixels[frame] + 8 && buffer.Pixels[frame + 1] >= buffer.Pixels[frame];
            // The walk stops when at least half the band rows pass the first colour test and the
            // pixel below the band passes the frame test.
            if (nearBlue * 2 >= band.Bottom - band.Top + 1 && frameBlue)
                break;

            // A column where at least half the band rows pass the core test moves the right edge
            // there and resets the miss count; more than 16 consecutive misses end the walk.
            if (coreBlue * 2 >= band.Bottom - band.Top + 1)
            {
                right = x;
                misses = 0;
                continue;
            }

            if (++misses > 16)
                break;
        }

        return right;
    }

    private static bool IsBarColor(byte r, byte g, byte b)
        => ClassifyBarColor(r, g, b) != BarColorKind.None;

    private static BarColorKind ClassifyBarColor(byte r, byte g, byte b)
    {
        // Tests run in order, so a pixel matching both red and orange is red; for example,
        // (r200,g80,b40) meets both and returns Red.
        if (r > 140 && r > g + 60 && r > b + 60 && g < 95)
            return BarColorKind.Red;
        if (r > 160 && g > 70 && g < 175 && b < 75 && r > b + 80)
            return BarColorKind.Orange;
        if (b > 100 && b > r + 30 && b >= g && r < 110)
            return BarColorKind.Blue;
        return BarColorKind.None;
    }

    private enum BarColorKind
    {
        /// <summary>
        /// None comes first, so a default BarColorKind is None.
        /// </summary>
        None,
        Orange,
        Red,
        Blue,
    }

    /// <summary>
    /// One horizontal run of a single bar colour, with inclusive Left and Right.
    /// </summary>
    private readonly record struct BarRow(int Y, int Left, int Right, BarColorKind Kind);

    /// <summary>
    /// Pixels holds B, G, R triples, and Stride is the number of bytes per image row.
    /// </summary>
    private readonly record struct PixelBuffer(byte[] Pixels, int Width, int Height, int Stride);

    /// <summary>
    /// Bands are mutable and compared by reference, which the HashSet of used MP bands and the
    /// Remove call during fusing both depend on.
    /// </summary>
    private sealed class BarBand
    {
        public BarBand(BarRow row)
        {
            Top = row.Y;
            Bottom = row.Y;
            Left = row.Left;
            Right = row.Right;
            Kind = row.Kind;
        }

        public int Top { get; set; }
        public int Bottom { get; set; }
        public int Left { get; set; }
        public int Right { get; set; }
        public BarColorKind Kind { get; }
    }

    /// <summary>
    /// TopBarY is the top of the orange or HP band, and BottomBarY is the MP band's bottom row;
    /// IsSelf selects the own-slot search settings.
    /// </summary>
    private sealed class SlotCluster
    {
        public SlotCluster(int topBarY, int bottomBarY, int barLeft, int barRight, bool isSelf)
        {
            TopBarY = topBarY;
            BottomBarY = bottomBarY;
            BarLeft = barLeft;
            BarRight = barRight;
            IsSelf = isSelf;
        }

        public int TopBarY { get; }
        public int BottomBarY { get; set; }
        public int BarLeft { get; set; }
        public int BarRight { get; set; }
        public bool IsSelf { get; }
    }
}
