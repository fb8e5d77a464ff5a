/*
 * Wraps SkiaSharp for decoding, PNG saving, cropping and resizing bitmaps, and for flattening any
 * bitmap into a packed 3-bytes-per-pixel BGR buffer. Each method works on a bitmap it is given, so
 * callers choose the order; ResizeTo takes ownership of its input.
 */
using System;
using System.IO;
using SkiaSharp;

namespace RallaLia.Imaging;

public static class ImageOps
{
    public static SKBitmap Load(string path)
        => SKBitmap.Decode(path) ?? throw new InvalidDataException($"Nie można wczytać obrazu: {path}");

    public static void SavePng(SKBitmap bitmap, string path)
    {
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = File.Create(path);
        data.SaveTo(stream);
    }

    /// <summary>
    /// ExtractSubset only views the source pixels, so Copy detaches the result before the subset is
    /// disposed; a rectangle reaching past the source edges throws.
    /// </summary>
    public static SKBitmap Crop(SKBitmap source, System.Drawing.Rectangle rect)
    {
        using var subset = new SKBitmap();
        if (!source.ExtractSubset(subset, SKRectI.Create(rect.X, rect.Y, rect.Width, rect.Height)))
            throw new ArgumentOutOfRangeException(nameof(rect), $"Crop {rect} is outside {source.Width}x{source.Height}.");
        return subset.Copy();
    }

    /// <summary>
    /// When the size already matches, the same instance is returned; otherwise the source is
    /// disposed, so callers must not use it after this call.
    /// </summary>
    public static SKBitmap ResizeTo(SKBitmap source, int width, int height)
    {
        if (source.Width == width && source.Height == height)
            return source;

        var resized = source.Resize(new SKImageInfo(width, height, source.ColorType, source.AlphaType), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        source.Dispose();
        return resized ?? throw new InvalidOperationException("Resize failed.");
    }

    /// <summary>
    /// Non-BGRA input is first converted so bytes come as B, G, R, A; alpha is dropped and rows are
    /// packed with no padding, e.g. width 10 gives stride 30.
    /// </summary>
    public static (byte[] Data, int Stride) ToBgr24(SKBitmap source)
    {
        using var converted = source.ColorType == SKColorType.Bgra8888 ? null : source.Copy(SKColorType.Bgra8888);
        var bitmap = converted ?? source;
        var pixels = bitmap.GetPixelSpan();
        var sourceStride = bitmap.RowBytes;
        var stride = bitmap.Width * 3;
        var output = new byte[stride * bitmap.Height];

        for (var y = 0; y < bitmap.Height; y++)
        {
            var src = y * sourceStride;
            var dst = y * stride;
            for (var x = 0; x < bitmap.Width; x++)
            {
                output[dst] = pixels[src];
                output[dst + 1] = pixels[src + 1];
                output[dst + 2] = pixels[src + 2];
                src += 4;
                dst += 3;
            }
        }

        return (output, stride);
    }
}
