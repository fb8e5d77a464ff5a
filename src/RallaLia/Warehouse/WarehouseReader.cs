/*
 * Turns a captured frame into at most one warehouse observation. It finds tooltip regions, reads
 * each title row by OCR, and parses the text into a catalog item, a quantity and an enhancement
 * variant. A single parsed region is returned as is. Several parsed regions give an ambiguity
 * result with no observation. With none, the first rejected region is returned, or a prompt to
 * hover an item.
 */
using SkiaSharp;
using System.Drawing;
using System.Text.RegularExpressions;
using RallaLia.Imaging;
using RallaLia.Ocr;
using RallaLia.Settings;

namespace RallaLia.Warehouse;

public sealed record WarehouseReadResult(Rectangle? Bounds, string RawText, WarehouseObservation? Observation, string Message);

public static class WarehouseReader
{
    /// <summary>
    /// Matches a parenthesised number at the end of a title, optionally followed by a grade letter
    /// D, C, B, A or S, with or without brackets. For example, "Iron Ore (1,250) [B]" gives number
    /// "1,250" and grade "B".
    /// </summary>
    private static readonly Regex AmountPattern = new(@"\((?<number>[0-9][0-9, .\u00a0]*)\)\s*(?:\[?(?<grade>[DCBAS])\]?)?\s*$", RegexOptions.IgnoreCase);

    public static long? ReadQuantity(string raw)
    {
        var match = AmountPattern.Match(raw.Trim());
        if (!match.Success) return null;
        var number = match.Groups["number"].Value.Trim().Replace('\u00a0', ' ');
        // Accepts plain digits, or groups of three that all use one separator kind: comma, dot or
        // space. "1.250" passes, while "12,50" and "1,250.000" are refused as uncertain.
        if (!Regex.IsMatch(number, @"^(?:[0-9]+|[0-9]{1,3}(?:,[0-9]{3})+|[0-9]{1,3}(?:\.[0-9]{3})+|[0-9]{1,3}(?: [0-9]{3})+)$")) return null;
        // With separators removed and NumberStyles.None, "1 250" parses to 1250. A value too large
        // for long fails TryParse and gives null.
        return long.TryParse(Regex.Replace(number, "[, .]", ""), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    public static WarehouseReadResult Read(SKBitmap frame, WarehouseCatalog catalog, int scale = 4)
    {
        var bounds = WarehouseTooltipDetector.Detect(frame);
        var rejected = default(WarehouseReadResult);
        var candidates = new List<WarehouseReadResult>();
        var ocr = new OcrSettings { WhiteTextOnly = false, ScaleSmall = scale, ScaleNormal = scale };
        foreach (var region in bounds)
        {
            // Title row at the top; taller tooltips start it further right.
            var titleRect = Rectangle.FromLTRB(region.Left + (region.Height >= 30 ? 40 : 4), region.Top + 2, region.Right - 4, Math.Min(region.Bottom - 2, region.Top + 21));
            // The title row skips 40 pixels on the left for regions at least 30 high, otherwise 4,
            // and is at most 19 pixels tall. For example, region (100,50)-(300,90) gives x
            // 140..296 and y 52..71. Crops smaller than 12 by 8 are skipped.
            if (titleRect.Width < 12 || titleRect.Height < 8) continue;
            using var titleCrop = ImageOps.Crop(frame, titleRect);
            var raw = NickOcr.ReadText(titleCrop, ocr);
            // Text with no letters and bare OK or Cancel button captions are skipped rather than
            // reported as rejections.
            if (string.IsNullOrWhiteSpace(raw) || !raw.Any(char.IsLetter) || raw.Equals("OK", StringComparison.OrdinalIgnoreCase) || raw.Equals("Cancel", StringComparison.OrdinalIgnoreCase))
                continue;
            var (observation, message) = ParseTitle(raw, catalog);
            var result = new WarehouseReadResult(region, raw, observation, message);
            // Only the first failed region is kept, so the returned message describes the earliest
            // rejection.
            if (result.Observation is not null) candidates.Add(result);
            else rejected ??= result;
        }
        // Two parsed tooltips cannot be told apart, so both texts are joined and no observation is
        // returned.
        if (candidates.Count > 1)
            return new WarehouseReadResult(null, string.Join(" / ", candidates.Select(r => r.RawText)), null, "Kilka dymków w obszarze — wskaż jeden przedmiot.");
        return candidates.FirstOrDefault() ?? rejected ?? new WarehouseReadResult(null, "", null, "Najedź kursorem na przedmiot w magazynie.");
    }

    public static (WarehouseObservation? Observation, string Reason) ParseTitle(string raw, WarehouseCatalog catalog)
    {
        var name = raw.Trim();
        long? quantity = null;
        var amount = AmountPattern.Match(name);
        // When the amount pattern does not match, the grade group is an empty string, so no grade
        // check applies later.
        var grade = amount.Groups["grade"].Value;
        if (amount.Success)
        {
            quantity = ReadQuantity(name);
            if (quantity is null) return (null, "Niepewna lub zbyt duża ilość — sprawdź odczyt.");
            name = name[..amount.Index].Trim();
        }
        var enhancement = "";
        // A leading "+7 " becomes the variant "+7" and is cut off before the catalog lookup.
        var enhancementMatch = Regex.Match(name, @"^\+(?<level>\d{1,3})\s+");
        if (enhancementMatch.Success)
        {
            enhancement = "+" + enhancementMatch.Groups["level"].Value;
            name = name[enhancementMatch.Length..];
        }
        var itemMatch = catalog.Match(name);
        // Titles that carry a grade after the name without an amount.
        if (itemMatch.Item is null && quantity is null)
        {
            // Used only when nothing matched and there was no amount. "Sword B" is retried as
            // "Sword" and accepted only if that catalog item's grade is B.
            var gradeSuffix = Regex.Match(name, @"\s+\[?(?<grade>[DCBAS])\]?\s*$", RegexOptions.IgnoreCase);
            if (gradeSuffix.Success)
            {
                var withoutGrade = name[..gradeSuffix.Index].Trim();
                var withGradeMatch = catalog.Match(withoutGrade);
                if (withGradeMatch.Item is not null && string.Equals(withGradeMatch.Item.Grade, gradeSuffix.Groups["grade"].Value, StringComparison.OrdinalIgnoreCase))
                {
                    name = withoutGrade;
                    itemMatch = withGradeMatch;
                    grade = gradeSuffix.Groups["grade"].Value;
                }
            }
        }
        if (itemMatch.Item is null) return (null, itemMatch.Reason);
        if (grade.Length > 0 && !string.Equals(itemMatch.Item.Grade, grade, StringComparison.OrdinalIgnoreCase))
            return (null, "Oznaczenie grade nie pasuje do przedmiotu — sprawdź odczyt.");
        // With no amount read, a bracket in the name counts as an unreadable amount. It is
        // rejected unless the name normalises equal to the item's name or an alias that itself
        // contains both brackets.
        if (quantity is null &&
            ((name.Contains('(') || name.Contains(')')) &&
             !new[] { itemMatch.Item.Name }.Concat(itemMatch.Item.Aliases ?? new List<string>()).Any(known =>
                 known.Contains('(') && known.Contains(')') &&
                 WarehouseCatalog.Normalize(known) == WarehouseCatalog.Normalize(name))))
            return (null, "Nieczytelna ilość — zachowano poprzedni wynik.");
        // A title with no amount counts as one item.
        quantity ??= 1;
        return (new WarehouseObservation(itemMatch.Item, quantity.Value, enhancement, raw), itemMatch.Reason);
    }
}
