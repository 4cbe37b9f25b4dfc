namespace Argus.Node.Scanning;

/// <summary>
/// Reads capture metadata from a media file without opening its full pixel data.
/// Best-effort: returns <see cref="ExifData.Empty"/> when nothing usable is found.
/// </summary>
public interface IExifReader
{
    /// <summary>
    /// The full path is expected to be absolute, not relative to the root.
    /// </summary>
    ExifData Read(string fullPath);
}
