namespace Argus.Core.Models;

/// <summary>One media file (or one sidecar) that a node has seen on disk. The scan compares these rows
/// with what the disk holds to decide what changed; a pane asks for them (or a page of them) over MQTT.</summary>
public sealed class FileRecord
{
    public long Id { get; set; }

    /// <summary>Relative to the root the node is watching, always with '/' separators.</summary>
    public required string RelativePath { get; set; }

    /// <summary>Bytes.</summary>
    public long Size { get; set; }

    /// <summary>
    /// Together with Size, this is what the scan compares against the disk to decide whether the
    /// file changed.
    /// </summary>
    public DateTime ModifiedUtc { get; set; }

    /// <summary>SHA256 of the whole file. Null until the hasher has gone over the file.</summary>
    public string? Sha256 { get; set; }

    /// <summary>A sample hash, so a resumed scan does not have to read every file in full.
    /// Null means "not taken yet".</summary>
    public string? QuickHash { get; set; }

    /// <summary>
    /// The photo-detail fields below stay null when the file carries no such data or it has not
    /// been read.
    /// </summary>
    public DateTime? ExifDateTaken { get; set; }
    public string? ExifCamera { get; set; }
    public string? ExifLens { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }

    /// <summary>Lower-cased extension without the dot: "jpg", "arw". See <see cref="MediaTypes"/>.</summary>
    public string? FileType { get; set; }

    /// <summary>Whether an <c>.xmp</c> sidecar belongs to this file.</summary>
    public bool HasXmp { get; set; }

    /// <summary>
    /// The scan compares this row with the disk; State records the outcome for this file.
    /// </summary>
    public FileState State { get; set; }

    /// <summary>
    /// Set on every scan that sees the file, whether or not it changed.
    /// </summary>
    public DateTime LastScannedUtc { get; set; }

    /// <summary>When this file last had an edit accepted by the hub. Null = never. Distinct from
    /// <see cref="LastScannedUtc"/> and <see cref="Sha256"/>.</summary>
    public DateTime? LastSyncedToHubUtc { get; set; }
}

/// <summary>Which file types count as RAW media.</summary>
public static class MediaTypes
{
    /// <summary>
    /// The set ignores case, so "CR2" and "cr2" both match even where FileType was not lower-cased.
    /// </summary>
    public static readonly IReadOnlySet<string> RawExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "cr2", "cr3", "crw", "nef", "nrw", "arw", "srf", "sr2", "dng", "raf", "orf", "rw2", "pef", "raw",
    };

    /// <summary>
    /// A null file type is never RAW.
    /// </summary>
    public static bool IsRaw(string? fileType) => fileType is not null && RawExtensions.Contains(fileType);
}
