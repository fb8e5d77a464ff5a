/*
 * Reads the nick of every party slot in one screenshot. Slots are detected, optionally smoothed by
 * a NameBoundsStabilizer, cropped to their name areas and passed through OCR one by one. The
 * result keeps nicks, raw text, detailed OCR results and slots aligned by index, and the crops are
 * disposed whether or not reading succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RallaLia.Imaging;
using RallaLia.Ocr;
using RallaLia.Party;
using SkiaSharp;

namespace RallaLia;

public static class PartyReader
{
    public static async Task<PartyReadResult> ReadAsync(
        SKBitmap image,
        string? debugCropDir = null,
        NameBoundsStabilizer? boundsStabilizer = null,
        int boundsConfirmFrames = 2)
    {
        var slots = PartySlotDetector.DetectSlots(image);
        if (boundsStabilizer != null)
            slots = boundsStabilizer.Update(slots, boundsConfirmFrames);
        var crops = PartySlotDetector.CropNameRegions(image, slots);
        try
        {
            if (!string.IsNullOrWhiteSpace(debugCropDir))
                Directory.CreateDirectory(debugCropDir);

            var nicks = new List<string?>();
            var raws = new List<string>();
            var details = new List<NickOcrResult>();
            // The loop indexes slots[i] by crop position, so crops are expected to match slots one
            // to one.
            for (var i = 0; i < crops.Count; i++)
            {
                var crop = crops[i];
                if (!string.IsNullOrWhiteSpace(debugCropDir))
                    ImageOps.SavePng(crop, Path.Combine(debugCropDir, $"slot_{i}.png"));

                // A slot whose name can't be read, or whose OCR throws InvalidOperationException,
                // still gets an entry with a null nick and empty raw text so that all lists stay
                // aligned.
                NickOcrResult ocr = new(null, string.Empty);
                try
                {
                    ocr = slots[i].CanReadName
                        ? await NickOcr.ReadNickDetailedAsync(crop)
                        : new NickOcrResult(null, string.Empty);
                }
                catch (InvalidOperationException)
                {
                }

                nicks.Add(ocr.Nick);
                raws.Add(ocr.RawText);
                details.Add(ocr);
            }

            return new PartyReadResult(nicks, raws, slots)
            {
                OcrResults = details,
            };
        }
        finally
        {
            foreach (var crop in crops)
                crop.Dispose();
        }
    }
}

public sealed record PartyReadResult(
    IReadOnlyList<string?> Nicks,
    IReadOnlyList<string> RawTexts,
    IReadOnlyList<PartySlot> Slots)
{
    public IReadOnlyList<NickOcrResult> OcrResults { get; init; } = [];

    /// <summary>
    /// Builds a new list on every access and drops null or blank nicks, so its indexes no longer
    /// match Slots.
    /// </summary>
    public IReadOnlyList<string> KnownNicks =>
        Nicks.Where(n => !string.IsNullOrWhiteSpace(n)).Cast<string>().ToList();
}
