/*
 * Reads a player nickname from a small screen crop. Each crop is upscaled with hard edges onto a
 * black padded canvas, optionally reduced to bright low-colour pixels, and passed to a RapidOcr
 * engine built once from ONNX model files. The recognized text is then cut down to the single
 * token that fits the nickname pattern. Settings and the engine are static and shared by all
 * callers, and every engine call is serialized through EngineLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RallaLia.Settings;
using SkiaSharp;

namespace RallaLia.Ocr;

public static partial class NickOcr
{
    /// <summary>
    /// Assigning null restores default settings instead of storing null.
    /// </summary>
    public static OcrSettings Settings
    {
        get => _settings;
        set => _settings = value ?? new OcrSettings();
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task.
    /// </summary>
    public static Task<string?> ReadNickAsync(SKBitmap crop)
        => Task.FromResult(ReadNick(crop));

    public static Task<NickOcrResult> ReadNickDetailedAsync(SKBitmap crop)
        => Task.FromResult(ReadNickDetailed(crop));

    public static string? ReadNick(SKBitmap crop)
        => ReadNickDetailed(crop).Nick;

    /// <summary>
    /// Crops under 4 pixels on a side yield no nick, empty text, confidence 0 and no candidates.
    /// </summary>
    public static NickOcrResult ReadNickDetailed(SKBitmap crop)
    {
        if (crop.Width < 4 || crop.Height < 4)
            return new(null, string.Empty);

        // Copied to a local so both passes use the same settings object even if Settings is
        // replaced during the call.
        var profile = _settings;
        try
        {
            var candidates = new List<NickOcrCandidate>();
            if (profile.WhiteTextOnly)
            {
                using var white = PrepareForOcr(crop, profile, whiteFilter: true);
                candidates.Add(ReadCandidate(white, "white"));
            }

            using var soft = PrepareForOcr(crop, profile, whiteFilter: false);
            candidates.Add(ReadCandidate(soft, "soft"));

            // A candidate with a valid nick beats any without one, then higher confidence wins;
            // OrderBy is stable, so on a tie the white pass, added first, is chosen.
            var best = candidates
                .OrderByDescending(c => c.Nick != null)
                .ThenByDescending(c => c.Confidence)
                .First();
            return new(best.Nick, best.RawText) { Confidence = best.Confidence, Candidates = candidates };
        }
        catch (Exception ex) when (ex is not DirectoryNotFoundException and not FileNotFoundException)
        {
            var inner = ex;
            while (inner.InnerException is not null) inner = inner.InnerException;
            throw new InvalidOperationException($"OCR failed ({crop.Width}x{crop.Height}): {inner.Message}", ex);
        }
    }

    private static NickOcrCandidate ReadCandidate(SKBitmap prepared, string variant)
    {
        var (recognized, confidence) = RecognizeDetailed(prepared);
        recognized = recognized.Trim();
        return new(variant, NormalizeNick(recognized), recognized, confidence);
    }

    /// <summary>
    /// Returns a nick only when exactly one token survives, e.g. "12Player_1 x" loses its leading
    /// "12", splits into "Player_1" and "x", and "x" fails the pattern, so "Player_1" is returned;
    /// zero or several survivors give null.
    /// </summary>
    public static string? NormalizeNick(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var lines = raw.Replace('\n', ' ').Replace('\r', ' ').Trim();
        // Strips one to three digits at the very start only when a letter follows them directly.
        lines = System.Text.RegularExpressions.Regex.Replace(lines, @"^\d{1,3}(?=[A-Za-z])", string.Empty);

        var candidates = lines
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(token => token.Trim().Trim('"', '\'', '|', '.', ',', ';', ':', '`', '[', ']', '(', ')'))
            .Select(token => System.Text.RegularExpressions.Regex.Replace(token, @"[^A-Za-z0-9_]", string.Empty))
            .Where(token => NickPattern.IsMatch(token))
            .Where(token => !token.All(char.IsDigit))
            .Where(token => token.Length >= 3)
            .ToList();

        return candidates.Count == 1 ? candidates[0] : null;
    }

    /// <summary>
    /// Builds the engine ahead of the first read, so missing model files surface here as
    /// DirectoryNotFoundException.
    /// </summary>
    public static void EnsureReady()
    {
        GetEngine();
    }

    /// <summary>
    /// Unlike ReadNick this uses the given profile, not Settings, runs a single pass and returns
    /// the trimmed raw text without nick filtering.
    /// </summary>
    public static string ReadText(SKBitmap crop, OcrSettings profile)
    {
        if (crop.Width < 4 || crop.Height < 4)
            return string.Empty;

        using var prepared = PrepareForOcr(crop, profile, profile.WhiteTextOnly);
        return Recognize(prepared).Trim();
    }

    /// <summary>
    /// Scale and padding are clamped to 1..12 and 0..32; e.g. a 40x10 crop with scale 4 and padding
    /// 8 gives a 176x56 bitmap. The caller owns and disposes the result.
    /// </summary>
    private static SKBitmap PrepareForOcr(SKBitmap crop, OcrSettings settings, bool whiteFilter)
    {
        var scale = crop.Height < settings.SmallCropHeight ? settings.ScaleSmall : settings.ScaleNormal;
        scale = Math.Clamp(scale, 1, 12);
        var padding = Math.Clamp(settings.Padding, 0, 32);

        var output = new SKBitmap(new SKImageInfo(
            Math.Max(1, crop.Width * scale + padding * 2),
            Math.Max(1, crop.Height * scale + padding * 2),
            SKColorType.Bgra8888,
            SKAlphaType.Premul));

        using (var canvas = new SKCanvas(output))
        using (var image = SKImage.FromBitmap(crop))
        {
            canvas.Clear(SKColors.Black);
            canvas.DrawImage(
                image,
                SKRect.Create(padding, padding, crop.Width * scale, crop.Height * scale),
                new SKSamplingOptions(SKFilterMode.Nearest));
        }

        if (whiteFilter)
            FilterWhiteText(output, settings);

        return output;
    }

    /// <summary>
    /// Thresholds in place to pure white or black: for pixel (200,200,190) luminance is
    /// (59800+117400+21660)/1000 = 198 and chroma 10, so it stays white when MaxChroma is at least
    /// 10.
    /// </summary>
    private static void FilterWhiteText(SKBitmap bmp, OcrSettings settings)
    {
        var span = bmp.GetPixelSpan();
        var rowBytes = bmp.RowBytes;
        var maxChroma = Math.Clamp(settings.MaxChroma, 0, 255);

        for (var y = 0; y < bmp.Height; y++)
        {
            var row = y * rowBytes;
            for (var x = 0; x < bmp.Width; x++)
            {
                var i = row + x * 4;
                var b = span[i];
                var g = span[i + 1];
                var r = span[i + 2];

                var luminance = (r * 299 + g * 587 + b * 114) / 1000;
                var chroma = Chroma(r, g, b);
                var keep = luminance >= 130 && chroma <= maxChroma;

                var v = keep ? (byte)255 : (byte)0;
                span[i] = v;
                span[i + 1] = v;
                span[i + 2] = v;
                // Alpha is forced opaque so every pixel stays a valid premultiplied value.
                span[i + 3] = 255;
            }
        }
        // Required after writing directly into the pixel span so SkiaSharp sees the change.
        bmp.NotifyPixelsChanged();
    }

    private static int Chroma(byte r, byte g, byte b)
    {
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        return max - min;
    }

    private static string Recognize(SKBitmap bitmap) => RecognizeDetailed(bitmap).Text;

    /// <summary>
    /// Block texts are joined with spaces and confidence is the mean of all character scores across
    /// blocks, 0 when there are none; with no blocks the engine's plain string is returned with
    /// confidence 0.
    /// </summary>
    private static (string Text, float Confidence) RecognizeDetailed(SKBitmap bitmap)
    {
        var recognizer = GetEngine();
        // The shared engine is only called inside this lock, so concurrent reads run one at a
        // time.
        lock (EngineLock)
        {
            var result = recognizer.Detect(bitmap, DetectOptions, default);
            var blocks = result.TextBlocks;
            if (blocks is not null && blocks.Length > 0)
            {
                var scores = blocks.SelectMany(b => b.CharScores ?? Array.Empty<float>()).ToArray();

                return (string.Join(' ', blocks.Select(b => b.Text)),
                    scores.Length == 0 ? 0f : scores.Average());
            }
            return (result.StrRes ?? string.Empty, 0f);
        }
    }

    /// <summary>
    /// Checked once without the lock for speed and again inside it so only one thread loads the
    /// models; if loading throws, _engine stays null and the next call retries.
    /// </summary>
    private static RapidOcrNet.RapidOcr GetEngine()
    {
        if (_engine is not null)
            return _engine;

        lock (EngineLock)
        {
            if (_engine is not null)
                return _engine;

            var dir = ResolveModelsDir();
            var recognizer = new RapidOcrNet.RapidOcr();
            recognizer.InitModels(
                Path.Combine(dir, "ch_PP-OCRv5_mobile_det.onnx"),
                Path.Combine(dir, "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx"),
                Path.Combine(dir, "latin_PP-OCRv5_rec_mobile_infer.onnx"),
                Path.Combine(dir, "ppocrv5_latin_dict.txt"));
            _engine = recognizer;
            return _engine;
        }
    }

    /// <summary>
    /// Candidates are tried in order and the first directory that holds all four model files wins;
    /// NUGET_PACKAGES, when set, replaces the default package cache path.
    /// </summary>
    private static string ResolveModelsDir()
    {
        var packageCache = Environment.GetEnvironmentVariable("NUGET_PACKAGES")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
        var candidates = new List<string>
        {
            AppPaths.ModelsV5Directory,
            Path.Combine(AppContext.BaseDirectory, "models", "v5"),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "RallaLia", "bin", "Release", "net8.0", "models", "v5"),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "RallaLia", "bin", "Debug", "net8.0", "models", "v5"),
            Path.Combine(packageCache, "rapidocrnet", "4.2.0", "models", "v5"),
        };

        foreach (var candidate in candidates)
        {
            var full = Path.GetFullPath(candidate);
            if (File.Exists(Path.Combine(full, "latin_PP-OCRv5_rec_mobile_infer.onnx"))
                && File.Exists(Path.Combine(full, "ppocrv5_latin_dict.txt"))
                && File.Exists(Path.Combine(full, "ch_PP-OCRv5_mobile_det.onnx"))
                && File.Exists(Path.Combine(full, "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx")))
                return full;
        }

        throw new DirectoryNotFoundException("Missing models/v5 PP-OCRv5 latin ONNX files next to the executable. Rebuild/publish the app.");
    }

    private static readonly System.Text.RegularExpressions.Regex NickPattern = NickRegex();
    private static readonly object EngineLock = new();
    private static OcrSettings _settings = new();
    private static RapidOcrNet.RapidOcr? _engine;
    /// <summary>
    /// Passed to every Detect call; angle classification is turned off.
    /// </summary>
    private static readonly RapidOcrNet.RapidOcrOptions DetectOptions = RapidOcrNet.RapidOcrOptions.Default with
    {
        DoAngle = false,
        Padding = 20,
        ImgResize = 0,
        LimitSideLen = 128,
        MinHeight = 48,
        WidthHeightRatio = 8f,
        TextScore = 0.3f,
    };

    /// <summary>
    /// Starts with a letter, then 2 to 23 letters, digits or underscores, so nicks are 3 to 24
    /// characters long.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z][A-Za-z0-9_]{2,23}$")]
    private static partial System.Text.RegularExpressions.Regex NickRegex();
}

public sealed record NickOcrCandidate(string Variant, string? Nick, string RawText, float Confidence);

public sealed record NickOcrResult(string? Nick, string RawText)
{
    public float Confidence { get; init; }
    /// <summary>
    /// Defaults to empty, which the early return for tiny crops relies on.
    /// </summary>
    public IReadOnlyList<NickOcrCandidate> Candidates { get; init; } = Array.Empty<NickOcrCandidate>();
}
