/*
 * Reads capture time, camera, lens, pixel size and GPS position from an image file with
 * MetadataExtractor and packs them into one ExifData. Read parses the metadata directories once.
 * It hands either the whole list, or the first Exif SubIFD and IFD0 directory, to small static
 * helpers. Each helper returns null when its value is missing or empty. A file the library cannot
 * parse or read yields ExifData.Empty; other exception types still propagate.
 */
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;
using Directory = MetadataExtractor.Directory;

namespace Argus.Node.Scanning;

/// <summary>Liest EXIF (Aufnahmedatum, Kameramodell, Objektiv, Bildmaße, GPS) per MetadataExtractor.</summary>
public sealed class ExifReader : IExifReader
{
    private readonly ILogger<ExifReader> _logger;

    public ExifReader(ILogger<ExifReader> logger) => _logger = logger;

    public ExifData Read(string fullPath)
    {
        IReadOnlyList<Directory> directories;
        try
        {
            directories = ImageMetadataReader.ReadMetadata(fullPath);
        }
        catch (Exception ex) when (ex is ImageProcessingException or IOException)
        {
            // Only logged at debug level, so a file without readable metadata raises no warning.
            _logger.LogDebug(ex, "Keine Metadaten lesbar: {Path}", fullPath);
            return ExifData.Empty;
        }

        // Only the first directory of each type is used for date, camera and lens, whereas
        // ReadDimension walks every directory in the list.
        var subIfd = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();
        var ifd0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
        var (lat, lon) = ReadLocation(directories);

        return new ExifData(
            DateTaken: ReadDateTaken(subIfd),
            Camera: ReadCamera(ifd0),
            Lens: ReadLens(subIfd),
            Width: ReadDimension(directories, ExifDirectoryBase.TagExifImageWidth, JpegDirectory.TagImageWidth),
            Height: ReadDimension(directories, ExifDirectoryBase.TagExifImageHeight, JpegDirectory.TagImageHeight),
            Latitude: lat,
            Longitude: lon);
    }

    /// <summary>GPS-Koordinaten — null, wenn die Kamera keine mitgeschrieben hat.</summary>
    private static (double? Lat, double? Lon) ReadLocation(IReadOnlyList<Directory> directories)
    {
        var gps = directories.OfType<GpsDirectory>().FirstOrDefault()?.GetGeoLocation();
        // IsZero rejects a position of exactly 0/0, so such coordinates come back as null, just
        // like an absent GPS directory.
        return gps is { IsZero: false } geo ? (geo.Latitude, geo.Longitude) : (null, null);
    }

    /// <summary>Aufnahmezeitpunkt — DateTimeOriginal, Fallback DateTimeDigitized.</summary>
    private static DateTime? ReadDateTaken(ExifSubIfdDirectory? subIfd)
    {
        if (subIfd is null)
        {
            return null;
        }

        // TryGetDateTime fails for a missing or unparsable tag, which then falls through to the
        // digitized time.
        if (subIfd.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var original))
        {
            return original;
        }

        if (subIfd.TryGetDateTime(ExifDirectoryBase.TagDateTimeDigitized, out var digitized))
        {
            return digitized;
        }

        return null;
    }

    /// <summary>Kameramodell — Make kann im Model bereits enthalten sein; Doppelung vermeiden.</summary>
    private static string? ReadCamera(ExifIfd0Directory? ifd0)
    {
        if (ifd0 is null)
        {
            return null;
        }

        var make = ifd0.GetDescription(ExifDirectoryBase.TagMake)?.Trim();
        var model = ifd0.GetDescription(ExifDirectoryBase.TagModel)?.Trim();

        if (string.IsNullOrEmpty(make) && string.IsNullOrEmpty(model))
        {
            return null;
        }

        if (string.IsNullOrEmpty(make))
        {
            return model;
        }

        if (string.IsNullOrEmpty(model))
        {
            return make;
        }

        // Case-insensitive prefix check: Make "Canon" with Model "Canon EOS R5" gives "Canon EOS
        // R5", while Make "NIKON CORPORATION" with Model "NIKON D850" does not match and gives
        // "NIKON CORPORATION NIKON D850".
        return model.StartsWith(make, StringComparison.OrdinalIgnoreCase) ? model : $"{make} {model}";
    }

    private static string? ReadLens(ExifSubIfdDirectory? subIfd)
    {
        if (subIfd is null)
        {
            return null;
        }

        var lens = subIfd.GetDescription(ExifDirectoryBase.TagLensModel)?.Trim();
        // A lens description that is blank after trimming counts as absent.
        return string.IsNullOrEmpty(lens) ? null : lens;
    }

    /// <summary>Bildausmaß — aus dem EXIF-Subdirectory oder aus dem JPEG-Header, je nachdem, was zuerst kommt.</summary>
    private static int? ReadDimension(IReadOnlyList<Directory> directories, int exifTag, int jpegTag)
    {
        // Directory order decides: the first directory, Exif or JPEG, holding a positive value
        // wins, so a zero width in Exif falls through to the JPEG header.
        foreach (var directory in directories)
        {
            if (directory is ExifSubIfdDirectory exif && exif.TryGetInt32(exifTag, out var fromExif) && fromExif > 0)
            {
                return fromExif;
            }

            if (directory is JpegDirectory jpeg && jpeg.TryGetInt32(jpegTag, out var fromJpeg) && fromJpeg > 0)
            {
                return fromJpeg;
            }
        }

        return null;
    }
}
