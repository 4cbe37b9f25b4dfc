/*
 * Stores tags and per-file annotations in SQLite, keyed by a file's sha256, and reads them back
 * singly, in bulk or joined to present file locations. Tag input passes through Normalise and text
 * fields through Blank before any write. The write methods open one connection and one
 * transaction, and route tag rows through InsertTags inside that transaction so a batch commits or
 * fails as a whole. GetAnnotatedFiles builds on GetTagsForMany, which keeps its reads to two
 * queries however many files match.
 */
using System.Data;
using Argus.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Argus.Node.Storage;

/// <summary>
/// Dapper-backed <see cref="ITagRepository"/>. Owns tag inserts (dedupe by
/// <c>(sha256, tag)</c>) and the one-per-file annotation upsert.
/// </summary>
public sealed class TagRepository : ITagRepository
{
    private IInventoryConnectionFactory _connectionFactory;

    public TagRepository(IInventoryConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public void SetTags(string sha256, IReadOnlyList<string> tags, DateTime nowUtc)
    {
        // An empty normalised list still clears the existing rows, so passing no tags removes
        // every tag from the file.
        List<string> normalised = Normalise(tags);
        using SqliteConnection connection = _connectionFactory.Open();
        using SqliteTransaction transaction = connection.BeginTransaction();
        // The delete and the reinsert share one transaction, so readers never see the file with
        // its tags half replaced.
        connection.Execute("DELETE FROM tags WHERE sha256 = @sha256;", new { sha256 }, transaction);
        InsertTags(connection, transaction, sha256, normalised, nowUtc);
        transaction.Commit();
    }

    public void AddTags(string sha256, IReadOnlyList<string> tags, DateTime nowUtc)
    {
        List<string> normalised = Normalise(tags);
        // Unlike SetTags, an empty list means nothing to add, so no connection is opened.
        if (normalised.Count == 0)
        {
            return;
        }

        using SqliteConnection connection = _connectionFactory.Open();
        using SqliteTransaction transaction = connection.BeginTransaction();
        InsertTags(connection, transaction, sha256, normalised, nowUtc);
        transaction.Commit();
    }

    public void ApplyToMany(
        IReadOnlyList<string> sha256s,
        IReadOnlyList<string> tags,
        string? title,
        string? description,
        int? rating,
        DateTime nowUtc)
    {
        if (sha256s.Count == 0)
        {
            return;
        }

        // Ratings here must be 1 to 5. Anything else, including 0, becomes null and is treated as
        // not supplied.
        List<string> normalisedTags = Normalise(tags);
        title = Blank(title);
        description = Blank(description);
        rating = rating is >= 1 and <= 5 ? rating : null;

        // Nothing to write at all.
        if (normalisedTags.Count == 0 && title is null && description is null && rating is null)
        {
            return;
        }

        using SqliteConnection connection = _connectionFactory.Open();
        using SqliteTransaction transaction = connection.BeginTransaction();

        // Every file gets the same tag set. InsertTags skips pairs that already exist, so files
        // that already carry a tag keep their original row.
        foreach (string sha256 in sha256s)
        {
            InsertTags(connection, transaction, sha256, normalisedTags, nowUtc);
        }

        if (title is not null || description is not null || rating is not null)
        {
            // Additive onto whatever's there: COALESCE keeps existing values and
            // only fills the gaps with what was supplied this round.
            connection.Execute(
                """
                INSERT INTO annotations (sha256, title, description, rating, updated_utc)
                VALUES (@sha256, @title, @description, @rating, @nowUtc)
                ON CONFLICT(sha256) DO UPDATE SET
                    title       = COALESCE(annotations.title, @title),
                    description = COALESCE(annotations.description, @description),
                    rating      = COALESCE(annotations.rating, @rating),
                    updated_utc = @nowUtc;
                """,
                sha256s.Select(sha256 => new { sha256, title, description, rating, nowUtc }),
                transaction);
        }

        transaction.Commit();
    }

    public IReadOnlyList<string> GetTags(string sha256)
    {
        using SqliteConnection connection = _connectionFactory.Open();
        // Tags come back sorted by tag text. A file with no tags gives an empty list.
        return connection.Query<string>(
            "SELECT tag FROM tags WHERE sha256 = @sha256 ORDER BY tag;", new { sha256 }).ToList();
    }

    public IReadOnlyDictionary<string, List<string>> GetTagsForMany(IReadOnlyCollection<string> sha256s)
    {
        // Files without tags get no key in the map, so callers must handle a missing entry.
        Dictionary<string, List<string>> map = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        if (sha256s.Count == 0)
        {
            return map;
        }

        using SqliteConnection connection = _connectionFactory.Open();
        // Dapper expands the IN parameter into one placeholder per element. ORDER BY tag leaves
        // each file's list already sorted.
        foreach (dynamic row in connection.Query("SELECT sha256, tag FROM tags WHERE sha256 IN @shas ORDER BY tag;", new { shas = sha256s }))
        {
            string sha256 = (string)row.sha256;
            if (!map.TryGetValue(sha256, out List<string>? tags))
            {
                map[sha256] = tags = new List<string>();
            }

            tags.Add((string)row.tag);
        }

        return map;
    }

    public IReadOnlyList<(string Tag, int Count)> GetAllTags()
    {
        using SqliteConnection connection = _connectionFactory.Open();
        // Most-used tags come first, and ties are broken alphabetically.
        IEnumerable<dynamic> rows = connection.Query(
            """
            SELECT tag, COUNT(*) AS n
            FROM tags
            GROUP BY tag
            ORDER BY n DESC, tag;
            """);

        List<(string Tag, int Count)> tags = new();
        foreach (dynamic row in rows)
        {
            // SQLite returns COUNT as a 64-bit integer, so it is unboxed as long before it is
            // narrowed to int.
            tags.Add(((string)row.tag, (int)(long)row.n));
        }

        return tags;
    }

    public void SetAnnotation(string sha256, string? title, string? description, int? rating, DateTime nowUtc)
    {
        title = Blank(title);
        description = Blank(description);
        // This path accepts 0 as a rating, unlike ApplyToMany. A value outside 0 to 5 becomes
        // null.
        rating = rating is >= 0 and <= 5 ? rating : null;

        using SqliteConnection connection = _connectionFactory.Open();
        // Once blanks are removed, having no title, no description and no rating counts as
        // clearing the annotation.
        if (title is null && description is null && rating is null)
        {
            // Cleared — drop the row rather than store an empty annotation.
            connection.Execute("DELETE FROM annotations WHERE sha256 = @sha256;", new { sha256 });
            return;
        }

        // excluded.* replaces every column, so a field left null in this call overwrites a stored
        // value with null.
        connection.Execute(
            """
            INSERT INTO annotations (sha256, title, description, rating, updated_utc)
            VALUES (@sha256, @title, @description, @rating, @nowUtc)
            ON CONFLICT(sha256) DO UPDATE SET
                title       = excluded.title,
                description = excluded.description,
                rating      = excluded.rating,
                updated_utc = excluded.updated_utc;
            """,
            new { sha256, title, description, rating, nowUtc });
    }

    public IReadOnlyDictionary<string, AnnotationRecord> GetAnnotationsForMany(IReadOnlyCollection<string> sha256s)
    {
        Dictionary<string, AnnotationRecord> map = new Dictionary<string, AnnotationRecord>(StringComparer.Ordinal);
        if (sha256s.Count == 0)
        {
            return map;
        }

        using SqliteConnection connection = _connectionFactory.Open();
        foreach (dynamic row in connection.Query(
                     "SELECT sha256, title, description, rating FROM annotations WHERE sha256 IN @shas;",
                     new { shas = sha256s }))
        {
            // A rating stored as an integer arrives as long. Any other value yields null rather
            // than throwing.
            map[(string)row.sha256] = new AnnotationRecord(
                row.title as string,
                row.description as string,
                row.rating is long rating ? (int)rating : null);
        }

        return map;
    }

    /// <summary>
    /// Passing null returns every annotated file. Passing a sha256 narrows the result to that one
    /// file.
    /// </summary>
    public IReadOnlyList<AnnotatedFile> GetAnnotatedFiles(string? sha256 = null)
    {
        using SqliteConnection connection = _connectionFactory.Open();

        // One row per live location of each sha256 that has either a tag or an
        // annotation. A file with annotations but no remaining location is
        // excluded (nothing playable to show).
        IEnumerable<dynamic> rows = connection.Query(
            $"""
             WITH annotated AS (
                 SELECT sha256 FROM tags
                 UNION
                 SELECT sha256 FROM annotations
             )
             SELECT a.sha256          AS sha256,
                    f.relative_path   AS relative_path,
                    an.title          AS title,
                    an.description    AS description,
                    an.rating         AS rating
             FROM annotated a
             JOIN files f ON f.sha256 = a.sha256 AND f.state = @State
             LEFT JOIN annotations an ON an.sha256 = a.sha256
             {(sha256 is null ? "" : "WHERE a.sha256 = @sha256")};
             """,
            new { State = (int)FileState.Present, sha256 });

        // A sha256 present at several locations produces one entry per location, each with the
        // same annotation.
        List<(string Sha, string Path, string? Title, string? Description, int? Rating)> basics = new();
        foreach (dynamic row in rows)
        {
            basics.Add((
                (string)row.sha256,
                (string)row.relative_path,
                row.title as string,
                row.description as string,
                row.rating is long rating ? (int)rating : null));
        }

        // Rows for the same sha256 receive the same List instance from the tag map, so changing
        // one row's tags changes the others.
        IReadOnlyDictionary<string, List<string>> tags = GetTagsForMany(basics.Select(f => f.Sha).ToList());

        return basics.Select(f => new AnnotatedFile(
            f.Sha,
            f.Path,
            tags.TryGetValue(f.Sha, out List<string>? t) ? t : new List<string>(),
            f.Title,
            f.Description,
            f.Rating)).ToList();
    }

    /// <summary>
    /// Runs in the caller's transaction. DO NOTHING on a conflict keeps the existing row and its
    /// original created_utc.
    /// </summary>
    private static void InsertTags(IDbConnection connection, IDbTransaction transaction, string sha256, IReadOnlyList<string> tags, DateTime nowUtc)
    {
        if (tags.Count == 0)
        {
            return;
        }

        connection.Execute(
            "INSERT INTO tags (sha256, tag, created_utc) VALUES (@sha256, @tag, @nowUtc) ON CONFLICT(sha256, tag) DO NOTHING;",
            tags.Select(tag => new { sha256, tag, nowUtc }),
            transaction);
    }

    /// <summary>
    /// Trims each entry, drops null and empty ones, and removes duplicates ignoring case while
    /// keeping the first spelling. For example, [" Rock", "rock", "", "Jazz"] becomes ["Rock",
    /// "Jazz"].
    /// </summary>
    private static List<string> Normalise(IReadOnlyList<string> tags)
    {
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string> result = new List<string>();
        foreach (string raw in tags)
        {
            string? tag = raw?.Trim();
            if (!string.IsNullOrEmpty(tag) && seen.Add(tag))
            {
                result.Add(tag);
            }
        }

        return result;
    }

    private static string? Blank(string? value)
    {
        // A value that is null, empty or only whitespace becomes null. Any other value is trimmed,
        // so "  x " is stored as "x".
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
