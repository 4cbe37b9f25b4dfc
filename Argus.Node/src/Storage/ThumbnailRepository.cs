/*
 * Stores and fetches preview thumbnails in a SQLite table keyed by content hash, using Dapper over
 * a connection opened per call from the injected factory. Each batch of writes runs in one
 * transaction, and a row whose hash already exists is overwritten in every column. Reads either
 * build full records or only report which of the given hashes are present. Empty input returns an
 * empty result without opening a connection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Dapper;

namespace Argus.Node.Storage;

/// <summary>
/// A persisted thumbnail row, keyed by content hash. <see cref="Sha256"/> is the content hash;
/// <see cref="Bytes"/> is the encoded preview image (format carried by <see cref="ContentType"/>).
/// </summary>
public sealed class ThumbnailRecord
{
    public required string Sha256 { get; set; }
    public required string ContentType { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public required byte[] Bytes { get; set; }
    public DateTime CreatedUtc { get; set; }
}

/// <summary>
/// SQLite-backed <see cref="IThumbnailRepository"/> (<c>ON CONFLICT(sha256) DO UPDATE</c> upserts).
/// </summary>
public sealed class ThumbnailRepository : IThumbnailRepository
{
    private readonly IInventoryConnectionFactory connectionFactory;

    public ThumbnailRepository(IInventoryConnectionFactory connectionFactory)
    {
        this.connectionFactory = connectionFactory;
    }

    /// <inheritdoc/>
    public void UpsertBatch(IReadOnlyCollection<ThumbnailRecord> records)
    {
        if (records.Count == 0)
        {
            return;
        }

        // The connection and transaction are disposed at scope end, so if any Execute throws
        // before Commit, no part of the batch is committed.
        using var connection = this.connectionFactory.Open();
        using DbTransaction txn = connection.BeginTransaction();
        const string sql = @"INSERT INTO thumbnails (sha256, content_type, width, height, bytes, created_utc)
VALUES (@Sha256, @ContentType, @Width, @Height, @Bytes, @CreatedUtc)
ON CONFLICT(sha256) DO UPDATE SET
    content_type = excluded.content_type,
    width        = excluded.width,
    height       = excluded.height,
    bytes        = excluded.bytes,
    created_utc  = excluded.created_utc;";
        foreach (ThumbnailRecord r in records)
        {
            // One statement runs per record inside the shared transaction. If a hash appears twice
            // in a batch, the later record wins because its insert hits the conflict clause.
            connection.Execute(sql, new { r.Sha256, r.ContentType, r.Width, r.Height, r.Bytes, r.CreatedUtc }, txn);
        }

        txn.Commit();
    }

    /// <inheritdoc/>
    public IReadOnlyList<ThumbnailRecord> GetByHashes(IReadOnlyCollection<string> sha256s)
    {
        if (sha256s.Count == 0)
        {
            return [];
        }

        using var connection = this.connectionFactory.Open();
        // Dapper expands the IN @hashes list into one parameter per element. Hashes with no stored
        // row are simply absent from the result, and row order follows the query.
        IEnumerable<dynamic> rows = connection.Query(
            "SELECT sha256, content_type, width, height, bytes, created_utc FROM thumbnails WHERE sha256 IN @hashes;",
            new { hashes = sha256s });
        var buffer = new List<ThumbnailRecord>();
        foreach (dynamic row in rows)
        {
            // created_utc must come back as a string. It is parsed with RoundtripKind so a stored
            // UTC marker or offset keeps its kind.
            buffer.Add(
                new ThumbnailRecord
                {
                    Sha256 = row.sha256,
                    ContentType = row.content_type,
                    Width = (int)row.width,
                    Height = (int)row.height,
                    Bytes = (byte[])row.bytes,
                    CreatedUtc = DateTime.Parse(row.created_utc, null, System.Globalization.DateTimeStyles.RoundtripKind),
                });
        }

        return buffer;
    }

    /// <inheritdoc/>
    public IReadOnlySet<string> ExistingHashes(IReadOnlyCollection<string> sha256s)
    {
        if (sha256s.Count == 0)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        using var connection = this.connectionFactory.Open();
        IEnumerable<string> found = connection.Query<string>(
            "SELECT sha256 FROM thumbnails WHERE sha256 IN @hashes;",
            new { hashes = sha256s });
        // Matching is ordinal, so hash case matters: "AB" and "ab" are distinct entries.
        return found.ToHashSet(StringComparer.Ordinal);
    }
}
