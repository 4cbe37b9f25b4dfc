namespace Argus.Node.Scanning;

/// <summary>
/// Implementations must not throw from Generate or GeneratePreview, because a scan calls them per
/// file and treats the result as optional.
/// </summary>
public interface IThumbnailGenerator
{
    /// <summary>Whether this generator attempts thumbnails for the given (lowercase) file type.</summary>
    bool CanHandle(string fileType);

    /// <summary>
    /// Small JPEG thumbnail, or <c>null</c> if the file is unsupported or can't be decoded.
    /// Must never throw — callers treat thumbnails as best-effort.
    /// </summary>
    ThumbnailData? Generate(string fullPath);

    /// <summary>
    /// Large standard-view JPEG for fast scrolling, or <c>null</c> when not applicable
    /// (disabled, source already small, or the codec can't give it cheaply). Best-effort.
    /// </summary>
    ThumbnailData? GeneratePreview(string fullPath);
}
