using Argus.Core.Messaging;
using Argus.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Argus.Node.Storage;

public interface IFileRepository
{
    /// <summary>
    /// Snapshot keyed by path, so the scan can diff against disk without a query per file.
    /// </summary>
    IReadOnlyDictionary<string, FileIndexEntry> GetIndexSnapshot();

    /// <summary>How many. <paramref name="onlyPicks"/>/<paramref name="tags"/> narrow like <see cref="GetPage"/>.</summary>
    int CountPresent(bool includeRaw = true, bool onlyPicks = false, IReadOnlyList<string>? tags = null);

    /// <summary>
    /// One page of present files. <paramref name="onlyPicks"/> ⇒ picked files only;
    /// <paramref name="tags"/> ⇒ only files carrying all of them.
    /// </summary>
    IReadOnlyList<FileListItem> GetPage(int skip, int take, bool includeRaw = true, bool groupByFolder = false,
        GallerySort sort = GallerySort.DateDescending, bool onlyPicks = false,
        IReadOnlyList<string>? tags = null);

    /// <summary>All present files carrying <paramref name="sha256"/> (≥2 ⇒ exact duplicates).</summary>
    IReadOnlyList<string> GetPathsForHash(string sha256);

    /// <summary>Hashes of the FILES directly in this folder (exact match only).</summary>
    IReadOnlyList<string> GetHashesInFolder(string folderPath);

    /// <summary>
    /// Batched so one transaction covers many rows rather than one commit per file.
    /// </summary>
    void UpsertBatch(IReadOnlyCollection<FileRecord> records);

    /// <param name="relativePaths">Only existing records are updated; unknown paths are ignored.</param>
    /// <returns>Number of rows actually updated.</returns>
    int MarkRemoved(IReadOnlyCollection<string> relativePaths, DateTime scannedUtc);

    /// <summary>Present files of a previewable type that have no stored thumbnail
    /// (e.g. placed after their folder was already fully indexed) — the catch-up sweep at
    /// the end of each scan, so files moved into a folder still get a gallery preview.</summary>
    IReadOnlyList<MissingThumbnailFile> GetPresentWithoutThumbnail();
}
