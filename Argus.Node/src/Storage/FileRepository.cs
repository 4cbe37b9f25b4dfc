/*
 * Reads and writes the node inventory's files table through Dapper, where a file's removal only
 * changes its state value and the row is kept. Counting and paging share three optional WHERE
 * fragments (RAW exclusion, picks, tags), and their parameters come from BuildParameters, so the
 * clause text and the parameter names tag{i}, tagPrefix{i} and rawTypes must stay in step. GetPage
 * also attaches tags and annotations from the tag repository in two bulk lookups. GetIndexSnapshot
 * returns every row keyed by path, removed ones included. UpsertBatch and MarkRemoved each write
 * inside one transaction per call.
 */
using System.Globalization;
using System.Text;
using Argus.Core.Messaging;
using Argus.Core.Models;
using Dapper;

namespace Argus.Node.Storage;

/// <summary>
/// Dapper access to the <c>files</c> table of the node inventory. Present =
/// <c>state = 0</c>; removed files stay in the table with <c>state = 1</c>.
/// </summary>
public sealed class FileRepository : IFileRepository
{
    /// <summary>
    /// Each method opens its own connection from this factory and disposes it before returning, so
    /// no connection is held between calls.
    /// </summary>
    private readonly IInventoryConnectionFactory connectionFactory;
    /// <summary>
    /// Used only by GetPage, to fetch tags and annotations for the hashes on the returned page.
    /// </summary>
    private readonly ITagRepository tagRepository;

    public FileRepository(IInventoryConnectionFactory connectionFactory, ITagRepository tagRepository)
    {
        this.connectionFactory = connectionFactory;
        this.tagRepository = tagRepository;
    }

    /// <summary>The supported RAW extensions, for the NOT IN @rawTypes clause.</summary>
    private static readonly string[] RawTypes = MediaTypes.RawExtensions.ToArray();

    private static string RawFilterClause(bool includeRaw) =>
        includeRaw ? "" : " AND (f.file_type IS NULL OR f.file_type NOT IN @rawTypes)";

    // Picks are joined from the picks table; a pick has a matching row there.
    private static string PickFilterClause(bool onlyPicks) =>
        onlyPicks ? " AND p.sha256 IS NOT NULL" : "";

    /// <summary>
    /// AND-combined tag filter: every requested tag must match
    /// case-insensitively, either exactly or as a leaf descendant (<c>x|…</c>).
    /// Parameters <c>tag{i}</c> / <c>tagPrefix{i}</c> are added by
    /// <see cref="BuildParameters"/>.
    /// </summary>
    private static string TagFilterClause(IReadOnlyList<string>? tags)
    {
        // An empty or null list adds no clause, and BuildParameters adds no tag parameters in the
        // same case, so the two stay consistent.
        if (tags is null || tags.Count == 0)
        {
            return "";
        }

        var sb = new StringBuilder();
        // One EXISTS per tag gives AND semantics; for tags ["Places", "Trip"] this emits two
        // subqueries bound to @tag0/@tagPrefix0 and @tag1/@tagPrefix1.
        for (var i = 0; i < tags.Count; i++)
        {
            sb.Append($" AND EXISTS (SELECT 1 FROM tags gt WHERE gt.sha256 = f.sha256");
            // The C# literal '\\' becomes ESCAPE '\' in SQL, which is the escape character
            // EscapeLike inserts.
            sb.Append(" AND (gt.tag = @tag").Append(i).Append(" OR gt.tag LIKE @tagPrefix").Append(i).Append(" ESCAPE '\\'))");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Copies the base object's properties into a DynamicParameters bag, then adds the tag
    /// parameters under the same indices TagFilterClause uses.
    /// </summary>
    private static DynamicParameters BuildParameters(object baseParameters, IReadOnlyList<string>? tags)
    {
        var parameters = new DynamicParameters(baseParameters);
        if (tags is null || tags.Count == 0)
        {
            return parameters;
        }

        for (var i = 0; i < tags.Count; i++)
        {
            parameters.Add($"tag{i}", tags[i]);
            // For tag "a_b", tagPrefix becomes "a\_b|%", which matches "a_b|x" and "a_b|x|y" but
            // not "axb|x"; the exact form is matched separately through @tag{i}.
            parameters.Add($"tagPrefix{i}", EscapeLike(tags[i]) + "|%");
        }

        return parameters;
    }

    /// <summary>
    /// Escapes a value for use inside a SQL LIKE pattern (with the ESCAPE '\'
    /// clause). Backslash first, then the two LIKE wildcards, so tag names
    /// containing %, _ or \ match literally instead of acting as pattern
    /// characters.
    /// </summary>
    private static string EscapeLike(string value) =>
        value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    /// <summary>
    /// Uses the same joins and filters as GetPage, so the count agrees with the pages. The LEFT
    /// JOIN on picks is always present because the pick filter refers to p.sha256.
    /// </summary>
    public int CountPresent(bool includeRaw = true, bool onlyPicks = false,
        IReadOnlyList<string>? tags = null)
    {
        using var connection = connectionFactory.Open();
        return connection.ExecuteScalar<int>(
            $"""
            SELECT COUNT(*)
            FROM files f
            LEFT JOIN picks p ON p.sha256 = f.sha256
            WHERE f.state = @State{RawFilterClause(includeRaw)}{PickFilterClause(onlyPicks)}{TagFilterClause(tags)};
            """,
            BuildParameters(new { State = (int)FileState.Present, rawTypes = RawTypes }, tags));
    }

    public IReadOnlyList<FileListItem> GetPage(int skip, int take, bool includeRaw = true,
        bool groupByFolder = false, GallerySort sort = GallerySort.DateDescending,
        bool onlyPicks = false, IReadOnlyList<string>? tags = null)
    {
        // A zero or negative page size returns at once, without opening a connection.
        if (take <= 0)
        {
            return [];
        }

        // groupByFolder overrides sort, so files from one folder end up next to each other. In the
        // date orders, "IS NULL" sorts as 0 for dated rows and 1 for undated ones, so undated
        // files come last in both directions. relative_path breaks ties, so LIMIT/OFFSET pages
        // stay stable.
        var orderBy = groupByFolder
            ? "f.relative_path"
            : sort switch
            {
                GallerySort.DateAscending => "f.exif_date_taken IS NULL, f.exif_date_taken ASC, f.relative_path",
                GallerySort.NameAscending => "f.relative_path",
                _ => "f.exif_date_taken IS NULL, f.exif_date_taken DESC, f.relative_path",
            };

        using var connection = connectionFactory.Open();
        // Rows are dynamic, so the property names read below must match the selected column names
        // exactly.
        var rows = connection.Query(
            $"""
            SELECT f.relative_path, f.sha256, f.file_type, f.exif_date_taken, f.exif_camera,
                   f.gps_latitude, f.gps_longitude, f.width, f.height, f.size,
                   p.sha256 IS NOT NULL AS is_pick
            FROM files f
            LEFT JOIN picks p ON p.sha256 = f.sha256
            WHERE f.state = @State{RawFilterClause(includeRaw)}{PickFilterClause(onlyPicks)}{TagFilterClause(tags)}
            ORDER BY {orderBy}
            LIMIT @take OFFSET @skip;
            """,
            BuildParameters(new { State = (int)FileState.Present, take, skip, rawTypes = RawTypes }, tags)).ToList();

        // Attach the content hash's tags and annotations (bulk, two round
        // trips total).
        var hashes = rows.Select(r => r.sha256 as string).Where(h => h is not null)
            .Distinct(StringComparer.Ordinal).Cast<string>().ToList();
        // Hashes are de-duplicated and nulls dropped before the bulk lookups. Files sharing
        // content share one hash and get the same tags and annotation.
        var tagsByHash = tagRepository.GetTagsForMany(hashes);
        var annotationsByHash = tagRepository.GetAnnotationsForMany(hashes);

        var items = new List<FileListItem>();
        foreach (var r in rows)
        {
            var dateText = r.exif_date_taken as string;
            // The date is stored as text. RoundtripKind keeps the kind encoded in it, so a
            // trailing "Z" yields a UTC DateTime. Malformed text makes Parse throw and fails the
            // whole page.
            DateTime? dateTaken = dateText is null ? null : DateTime.Parse(dateText, null, DateTimeStyles.RoundtripKind);
            var hash = r.sha256 as string;
            var annotation = hash is not null && annotationsByHash.TryGetValue(hash, out var a) ? a : null;
            // Integer columns arrive as long and reals as double, so the type tests turn NULL or
            // unexpected types into null. is_pick counts as picked only when it is a non-zero
            // long. Size has a hard cast and throws if the column is NULL.
            items.Add(new FileListItem(
                RelativePath: (string)r.relative_path,
                Sha256: hash,
                FileType: r.file_type as string,
                DateTaken: dateTaken,
                Camera: r.exif_camera as string,
                Latitude: r.gps_latitude is double lat ? lat : null,
                Longitude: r.gps_longitude is double lon ? lon : null,
                IsPicked: r.is_pick is long pick && pick != 0L,
                Width: r.width is long w ? (int)w : null,
                Height: r.height is long h ? (int)h : null,
                Size: (long)r.size,
                Tags: hash is not null && tagsByHash.TryGetValue(hash, out var fileTags) ? fileTags : null,
                Title: annotation?.Title,
                Description: annotation?.Description,
                Rating: annotation?.Rating));
        }

        return items;
    }

    /// <summary>
    /// Only present rows are returned. One content hash can sit at several paths, so the list may
    /// hold more than one entry.
    /// </summary>
    public IReadOnlyList<string> GetPathsForHash(string sha256)
    {
        using var connection = connectionFactory.Open();
        return connection
            .Query<string>(
                "SELECT relative_path FROM files WHERE sha256 = @sha256 AND state = @State;",
                new { sha256, State = (int)FileState.Present })
            .ToList();
    }

    public IReadOnlyList<string> GetHashesInFolder(string folderPath)
    {
        using var connection = connectionFactory.Open();
        // Surrounding whitespace and slashes are stripped, so "/albums/trip/" becomes
        // "albums/trip". An empty result means the root and selects every present hash.
        var prefix = folderPath.Trim().Trim('/');
        if (prefix.Length == 0)
        {
            return connection
                .Query<string>(
                    "SELECT DISTINCT sha256 FROM files WHERE state = @State AND sha256 IS NOT NULL;",
                    new { State = (int)FileState.Present })
                .ToList();
        }

        // Appending "/%" matches "albums/trip/a.jpg" and deeper files but not
        // "albums/tripod/a.jpg". Escaping stops an "_" in a folder name from matching any
        // character.
        return connection
            .Query<string>(
                """
                SELECT DISTINCT sha256 FROM files
                WHERE state = @State AND sha256 IS NOT NULL
                  AND relative_path LIKE @prefix ESCAPE '\';
                """,
                new { State = (int)FileState.Present, prefix = EscapeLike(prefix) + "/%" })
            .ToList();
    }

    /// <summary>
    /// Includes removed rows and their state, keyed by exact (ordinal) path, so a caller can tell a
    /// never-seen path from one marked removed.
    /// </summary>
    public IReadOnlyDictionary<string, FileIndexEntry> GetIndexSnapshot()
    {
        using var connection = connectionFactory.Open();
        var rows = connection.Query(
            "SELECT relative_path, id, size, modified_utc, state FROM files;");

        var snapshot = new Dictionary<string, FileIndexEntry>(StringComparer.Ordinal);
        foreach (var r in rows)
        {
            string path = r.relative_path;
            // SQLite-style integer columns come back as long, so id, size and state are unboxed as
            // long before converting; state is then cast to the enum.
            snapshot[path] = new FileIndexEntry(
                Id: (long)r.id,
                Size: (long)r.size,
                ModifiedUtc: DateTime.Parse((string)r.modified_utc, null, DateTimeStyles.RoundtripKind),
                State: (FileState)(long)r.state);
        }

        return snapshot;
    }

    /// <summary>
    /// An empty batch returns before any connection or transaction is opened.
    /// </summary>
    public void UpsertBatch(IReadOnlyCollection<FileRecord> records)
    {
        if (records.Count == 0)
        {
            return;
        }

        // One transaction for the whole batch instead of one implicit
        // transaction (and one fsync) per row — the initial scan of a large
        // source does thousands of these upserts.
        using var connection = connectionFactory.Open();
        using var transaction = connection.BeginTransaction();
        foreach (var record in records)
        {
            // The conflict update omits last_synced_to_hub_utc and id, so an existing row keeps
            // its earlier sync time and identity. HasXmp is stored as 1 or 0.
            connection.Execute(
                """
                INSERT INTO files
                    (relative_path, size, modified_utc, sha256, quick_hash,
                     exif_date_taken, exif_camera, exif_lens, width, height,
                     gps_latitude, gps_longitude,
                     file_type, has_xmp, state, last_scanned_utc, last_synced_to_hub_utc)
                VALUES
                    (@RelativePath, @Size, @ModifiedUtc, @Sha256, @QuickHash,
                     @ExifDateTaken, @ExifCamera, @ExifLens, @Width, @Height,
                     @Latitude, @Longitude,
                     @FileType, @HasXmp, @State, @LastScannedUtc, @LastSyncedToHubUtc)
                ON CONFLICT(relative_path) DO UPDATE SET
                    size                   = excluded.size,
                    modified_utc           = excluded.modified_utc,
                    sha256                 = excluded.sha256,
                    quick_hash             = excluded.quick_hash,
                    exif_date_taken        = excluded.exif_date_taken,
                    exif_camera            = excluded.exif_camera,
                    exif_lens              = excluded.exif_lens,
                    width                  = excluded.width,
                    height                 = excluded.height,
                    gps_latitude           = excluded.gps_latitude,
                    gps_longitude          = excluded.gps_longitude,
                    file_type              = excluded.file_type,
                    has_xmp                = excluded.has_xmp,
                    state                  = excluded.state,
                    last_scanned_utc       = excluded.last_scanned_utc;
                """,
                new
                {
                    record.RelativePath,
                    record.Size,
                    record.ModifiedUtc,
                    record.Sha256,
                    record.QuickHash,
                    record.ExifDateTaken,
                    record.ExifCamera,
                    record.ExifLens,
                    record.Width,
                    record.Height,
                    Latitude = record.Latitude,
                    Longitude = record.Longitude,
                    record.FileType,
                    HasXmp = record.HasXmp ? 1 : 0,
                    State = (int)record.State,
                    record.LastScannedUtc,
                    record.LastSyncedToHubUtc,
                },
                transaction);
        }

        // Nothing is persisted until this commit. If any row's Execute throws, the transaction is
        // disposed without a commit and none of the batch is kept.
        transaction.Commit();
    }

    public IReadOnlyList<MissingThumbnailFile> GetPresentWithoutThumbnail()
    {
        using var connection = connectionFactory.Open();
        // The LEFT JOIN with t.sha256 IS NULL keeps only present, hashed files that have no
        // thumbnail row. Thumbnails are keyed by hash, so several paths sharing one hash each
        // appear.
        var rows = connection.Query(
            """
            SELECT f.relative_path, f.sha256, f.file_type
            FROM files f
            LEFT JOIN thumbnails t ON t.sha256 = f.sha256
            WHERE f.state = @State AND f.sha256 IS NOT NULL AND t.sha256 IS NULL;
            """,
            new { State = (int)FileState.Present });

        var list = new List<MissingThumbnailFile>();
        foreach (var r in rows)
        {
            list.Add(new MissingThumbnailFile((string)r.relative_path, (string)r.sha256, r.file_type as string));
        }

        return list;
    }

    public int MarkRemoved(IReadOnlyCollection<string> relativePaths, DateTime scannedUtc)
    {
        if (relativePaths.Count == 0)
        {
            return 0;
        }

        using var connection = connectionFactory.Open();
        using var transaction = connection.BeginTransaction();

        var affected = 0;
        foreach (var path in relativePaths)
        {
            affected += connection.Execute(
                "UPDATE files SET state = @State, last_scanned_utc = @scannedUtc WHERE relative_path = @path AND state <> @State;",
                new { State = (int)FileState.Removed, scannedUtc, path },
                transaction);
        }

        // All paths are marked in one commit; on an exception before this point, no path is
        // marked.
        transaction.Commit();
        return affected;
    }
}
