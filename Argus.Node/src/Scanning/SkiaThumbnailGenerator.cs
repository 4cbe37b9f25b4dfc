using Argus.Node.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SkiaSharp;

namespace Argus.Node.Scanning;

/// <summary>
/// Decodes an image to WebP via SkiaSharp at one of two sizes —
/// the card-sized thumbnail or the viewer-sized preview.
/// The cached WebP carries no EXIF/IPTC/XMP — Skia doesn't copy metadata on encode.
/// Decode failures are expected and non-fatal (corrupted/unsupported source) — the
/// result is <c>null</c> and the failure is logged at debug level.
/// </summary>
public sealed class SkiaThumbnailGenerator(
    IOptions<NodeOptions> options,
    ILogger<SkiaThumbnailGenerator> logger) : IThumbnailGenerator
{
    private const string ContentType = "image/webp";
    private readonly NodeOptions _options = options.Value;

    public bool CanHandle(string? fileType) =>
        fileType is not null && _options.ThumbnailExtensions.Contains(fileType);

    public ThumbnailData? Generate(string fullPath) =>
        Render(fullPath, _options.ThumbnailMaxEdge, _options.ThumbnailQuality);

    public ThumbnailData? GeneratePreview(string fullPath) =>
        Render(fullPath, _options.PreviewMaxEdge, _options.PreviewQuality);

    private ThumbnailData? Render(string fullPath, int maxEdge, int quality)
    {
        try
        {
            // The codec is read for the EXIF origin before decoding, since the decoded bitmap
            // carries no orientation.
            using var codec = SKCodec.Create(fullPath);
            if (codec is null)
                return null;

            // The decoded bitmap is not rotated; the EXIF orientation is applied below.
            var encodedOrigin = codec.EncodedOrigin;

            using var full = SKBitmap.Decode(codec);
            if (full is null || full.Width == 0 || full.Height == 0)
                return null;

            // Scaling runs before rotation, so for quarter turns the long edge is still limited to
            // maxEdge after width and height swap.
            var (width, height) = ScaledSize(full.Width, full.Height, maxEdge);
            using var scaled = full.Resize(new SKImageInfo(width, height),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            if (scaled is null)
                return null;

            using var oriented = NeedsTransform(encodedOrigin)
                ? ApplyOrigin(scaled, encodedOrigin)
                : null;
            // When no transform is needed, scaled is rendered directly and oriented stays null.
            var rendered = oriented ?? scaled;

            using var image = SKImage.FromBitmap(rendered);
            using var data = image.Encode(SKEncodedImageFormat.Webp, quality);
            if (data is null)
                return null;

            // Width and height reported are those after orientation, matching the encoded WebP.
            return new ThumbnailData(data.ToArray(), ContentType, rendered.Width, rendered.Height);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not render {Path} at {MaxEdge}px.", fullPath, maxEdge);
            return null;
        }
    }

    /// <summary>
    /// True when the source encoding says the image needs rotation or mirroring before
    /// display.
    /// </summary>
    private static bool NeedsTransform(SKEncodedOrigin origin) =>
        origin is not (0 or SKEncodedOrigin.TopLeft);

    /// <summary>
    /// Returns a fresh <see cref="SKBitmap"/> with pixels laid out per the supplied
    /// EXIF origin, so every consumer gets upright pixels. The caller owns the returned
    /// bitmap.
    /// </summary>
    private static SKBitmap ApplyOrigin(SKBitmap source, SKEncodedOrigin origin)
    {
        var (srcW, srcH) = (source.Width, source.Height);
        var (dstW, dstH, transform) = OriginLayout(origin, srcW, srcH);

        // The default SKImageInfo colour type is used for the destination bitmap.
        var bitmap = new SKBitmap(new SKImageInfo(dstW, dstH));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.SetMatrix(transform);
            canvas.DrawBitmap(source, 0, 0);
        }
        return bitmap;

        static (int Width, int Height, SKMatrix Transform) OriginLayout(SKEncodedOrigin o, int w, int h) => o switch
        {
            // Mirror and 180° variants keep the dimensions.
            SKEncodedOrigin.TopRight => (w, h, Affine(-1, 0, w, 0, 1, 0)),
            SKEncodedOrigin.BottomRight => (w, h, Affine(-1, 0, w, 0, -1, h)),
            SKEncodedOrigin.BottomLeft => (w, h, Affine(1, 0, 0, 0, -1, h)),

            // Quarter-turn variants swap the dimensions.
            SKEncodedOrigin.LeftTop => (h, w, Affine(0, 1, 0, 1, 0, 0)),
            SKEncodedOrigin.RightTop => (h, w, Affine(0, -1, h, 1, 0, 0)),
            SKEncodedOrigin.RightBottom => (h, w, Affine(0, -1, h, -1, 0, w)),
            SKEncodedOrigin.LeftBottom => (h, w, Affine(0, 1, 0, -1, 0, w)),

            _ => (w, h, SKMatrix.CreateIdentity()),
        };

        static SKMatrix Affine(float scaleX, float skewX, float transX, float skewY, float scaleY, float transY) =>
            new()
            {
                ScaleX = scaleX,
                SkewX = skewX,
                TransX = transX,
                SkewY = skewY,
                ScaleY = scaleY,
                TransY = transY,
                Persp2 = 1,
            };
    }

    /// <summary>
    /// Scales a dimension to fit within <paramref name="maxEdge"/>, keeping the aspect
    /// ratio. Never upscales — a source already smaller than the edge is returned as-is.
    /// </summary>
    private static (int Width, int Height) ScaledSize(int width, int height, int maxEdge)
    {
        var longEdge = Math.Max(width, height);
        if (longEdge <= maxEdge)
            return (width, height);

        // Example: 4000×3000 with maxEdge 400 gives scale 0.1 and 400×300; Max(1, …) keeps a very
        // thin image at least one pixel wide.
        var scale = (double)maxEdge / longEdge;
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }
}
