namespace Argus.Node.Storage;

/// <summary>
/// Thumbnails are stored once per content hash, so duplicates at several paths share one thumbnail
/// and one regeneration check.
/// </summary>
public interface IThumbnailRepository
{
    /// <summary>Inserts/refreshes thumbnails, keyed by content hash. Thumbnails live once per content.</summary>
    void UpsertBatch(IReadOnlyCollection<ThumbnailRecord> records);

    /// <summary>Stored thumbnails for the asked hashes — for answering the manager's request-response thumbnail query.</summary>
    IReadOnlyList<ThumbnailRecord> GetByHashes(IReadOnlyCollection<string> sha256s);

    /// <summary>Which of these hashes already have a stored thumbnail — the scan skips regenerating those.</summary>
    IReadOnlySet<string> ExistingHashes(IReadOnlyCollection<string> sha256s);
}
