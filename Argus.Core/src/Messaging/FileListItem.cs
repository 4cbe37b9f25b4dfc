namespace Argus.Core.Messaging;

/// <summary>One row of a file listing. <see cref="Sha256"/> is hex, or <c>null</c> for a file the node
/// has seen but not hashed yet.</summary>
public sealed record FileListItem(
    string RelativePath,
    string? Sha256,
    string? FileType,
    DateTime? DateTaken,
    string? Camera,
    double? Latitude,
    double? Longitude,
    bool IsPicked,
    int? Width,
    int? Height,
    long Size,
    IReadOnlyList<string>? Tags = null,
    string? Title = null,
    string? Description = null,
    int? Rating = null);
