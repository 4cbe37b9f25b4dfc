/*
 * Keeps one row per relative path in sidecar_writes, holding when this node last wrote that file's
 * sidecar and a hash of what it wrote. Record inserts or replaces that row, Get and GetAll read it
 * back with the timestamp parsed by ParseUtc, and Forget removes it. Each call opens and disposes
 * its own connection.
 */
using Dapper;

namespace Argus.Node.Storage;

/// <summary>
/// SQLite-backed <see cref="ISidecarStateRepository"/> — the last-written record per
/// file, used to tell this node's own sidecar writes apart from foreign edits.
/// </summary>
public sealed class SidecarStateRepository : ISidecarStateRepository
{
    private readonly IInventoryConnectionFactory _connectionFactory;

    public SidecarStateRepository(IInventoryConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public SidecarWrite? Get(string relativePath)
    {
        using var connection = _connectionFactory.Open();

        const string sql = """
            SELECT written_utc, content_hash FROM sidecar_writes WHERE relative_path = @relativePath;
            """;

        // relative_path is the table's primary key, so at most one row matches; a path with no row
        // gives null here and the method returns null.
        var row = connection.QuerySingleOrDefault(sql, new { relativePath });
        if (row is null)
            return null;

        DateTime writtenUtc = ParseUtc((string)row.written_utc);
        string contentHash = row.content_hash;
        return new SidecarWrite(writtenUtc, contentHash);
    }

    public IReadOnlyDictionary<string, SidecarWrite> GetAll()
    {
        using var connection = _connectionFactory.Open();

        const string sql = """
            SELECT relative_path, written_utc, content_hash FROM sidecar_writes;
            """;

        var rows = connection.Query(sql);

        // Ordinal comparison makes lookups case-sensitive, so "a.jpg" and "A.jpg" are separate
        // keys; an empty table gives an empty dictionary.
        var result = new Dictionary<string, SidecarWrite>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            string relativePath = row.relative_path;
            DateTime writtenUtc = ParseUtc((string)row.written_utc);
            string contentHash = row.content_hash;
            result[relativePath] = new SidecarWrite(writtenUtc, contentHash);
        }

        return result;
    }

    public void Record(string relativePath, DateTime writtenUtc, string payloadHash)
    {
        using var connection = _connectionFactory.Open();

        // ON CONFLICT turns a repeat write for the same path into an update. For example,
        // recording a path at 10:00 and again at 11:00 leaves one row with the 11:00 time and the
        // second hash.
        const string sql = """
            INSERT INTO sidecar_writes (relative_path, written_utc, content_hash)
            VALUES (@relativePath, @writtenUtc, @payloadHash)
            ON CONFLICT(relative_path) DO UPDATE SET
                written_utc  = excluded.written_utc,
                content_hash = excluded.content_hash;
            """;

        connection.Execute(sql, new
        {
            relativePath,
            writtenUtc,
            payloadHash,
        });
    }

    public void Forget(string relativePath)
    {
        using var connection = _connectionFactory.Open();

        const string sql = """
            DELETE FROM sidecar_writes WHERE relative_path = @relativePath;
            """;

        // Deleting a path that has no row affects nothing and raises no error.
        connection.Execute(sql, new { relativePath });
    }

    /// <summary>
    /// RoundtripKind keeps the DateTimeKind the text encodes: a value ending in Z comes back with
    /// Kind Utc, and one with no zone marker comes back Unspecified. Text that does not parse
    /// throws FormatException.
    /// </summary>
    private static DateTime ParseUtc(string value) =>
        DateTime.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind);
}
