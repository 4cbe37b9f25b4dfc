namespace Argus.Node.Configuration;

/// <summary>
/// Binds to the <c>Argus:Node</c> configuration section.
/// </summary>
public sealed class NodeOptions
{
    public const string SectionName = "Argus:Node";

    public string Name { get; set; } = "";
    
    public string TenantId { get; set; } = "demo";

    public string RootPath { get; set; } = "";

    /// <summary>
    /// Relative path; how it is resolved against RootPath is left to the connection factory.
    /// </summary>
    public string DatabasePath { get; set; } = ".argus/inventory.db";

    public bool ScanOnStartup { get; set; } = true;

    public bool ExitAfterScan { get; set; } = true;

    /// <summary>
    /// Case-insensitive extension allow-list. Anything else is ignored entirely
    /// (not counted into <c>skipped_count</c>) to keep logs focused on photo/video media.
    /// </summary>
    public HashSet<string> Extensions { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "png", "heic", "heif", "tif", "tiff", "webp", "gif", "bmp",
        "mp4", "mov", "avi", "mts", "m2ts", "mkv"
    };

    /// <summary>
    /// Case-insensitive folder names treated as derived/system content and never indexed.
    /// Matching is segment-based (any path component), so this also covers a
    /// thumbnails/previews share nested under the root.
    /// </summary>
    public HashSet<string> ExcludeDirectories { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ".argus", "@eaDir", "#recycle", ".thumbnails", "$RECYCLE.BIN",
        "System Volume Information", "_ArgusExport"
    };

    /// <summary>
    /// Where pick-export copies picked files. Empty ⇒ the <c>_ArgusExport</c> folder under
    /// <see cref="RootPath"/> (enumerated, but excluded from indexing by default).
    /// </summary>
    public string ExportPath { get; set; } = "";

    /// <summary>
    /// Whether edits are mirrored to <c>.argus_sc/&lt;sha256&gt;.xmp</c> — the durable, rebuildable
    /// mirror that travels with the file (reconciled by <c>argus-node import</c>).
    /// </summary>
    public SidecarMode SidecarMode { get; set; } = SidecarMode.Inline;

    /// <summary>
    /// On an incremental scan, read a file's mirror back in only when its modified time or size
    /// changed — a NAS moved/renamed the file without our knowledge. An unchanged file is never
    /// touched, so an externally edited mirror is ignored; use explicit <c>import</c> for that.
    /// </summary>
    public bool ImportSidecars { get; set; } = true;

    /// <summary>
    /// Whether to generate a small JPEG thumbnail for previewable image types during a scan
    /// (best-effort — never fails a file). The gallery falls back to an on-the-fly
    /// resize when this is off or a codec can't decode a file.
    /// </summary>
    public bool GenerateThumbnails { get; set; } = true;

    /// <summary>Longest edge (px) for a generated grid thumbnail.</summary>
    public int ThumbnailMaxEdge { get; set; } = 256;

    /// <summary>Longest edge (px) for a generated standard-view preview. 0 ⇒ skip.</summary>
    public int PreviewMaxEdge { get; set; } = 1600;

    /// <summary>JPEG quality for generated standard-view previews.</summary>
    public int PreviewQuality { get; set; } = 82;

    /// <summary>JPEG quality for generated grid thumbnails.</summary>
    public int ThumbnailQuality { get; set; } = 80;

    /// <summary>
    /// Case-insensitive extension allow-list for which files get a generated thumbnail
    /// (a subset of image-capable types — videos/RAW get
    /// a thumbnail-on-demand instead). Anything else is can't-decode and stores no thumbnail.
    /// </summary>
    public HashSet<string> ThumbnailExtensions { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "png", "webp", "gif", "bmp"
    };

    /// <summary>
    /// 0 ⇒ <see cref="Environment.ProcessorCount"/>.
    /// </summary>
    public int MaxHashConcurrency { get; set; } = 0;

    /// <summary>
    /// Any zero or negative value falls back to the processor count, e.g. -1 on an 8-core host
    /// gives 8.
    /// </summary>
    public int EffectiveConcurrency => MaxHashConcurrency <= 0
        ? Environment.ProcessorCount
        : MaxHashConcurrency;
}
