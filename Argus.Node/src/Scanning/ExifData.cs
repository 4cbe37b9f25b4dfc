using System;

namespace Argus.Node.Scanning;

/// <summary>
/// EXIF/XMP metadata read from a candidate file, in the node's own vocabulary. Every field is optional.
/// </summary>
/// <param name="DateTaken">EXIF original/creation date (local clock), if present.</param>
/// <param name="Camera">EXIF camera make/model, if present.</param>
/// <param name="Lens">EXIF lens model, if present.</param>
/// <param name="Width">Pixel width, if present.</param>
/// <param name="Height">Pixel height, if present.</param>
/// <param name="Latitude">GPS latitude, if present.</param>
/// <param name="Longitude">GPS longitude, if present.</param>
public readonly record struct ExifData(
    DateTime? DateTaken = null,
    string? Camera = null,
    string? Lens = null,
    int? Width = null,
    int? Height = null,
    double? Latitude = null,
    double? Longitude = null)
{
    /// <summary>No metadata.</summary>
    public static readonly ExifData Empty = new();
}
