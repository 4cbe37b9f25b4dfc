using Dapper;
using Microsoft.Extensions.Logging;

namespace Argus.Node.Storage;

/// <summary>
/// Applies schema migrations. Each entry in <see cref="Migrations"/> is one
/// version; the database remembers how many have been applied via SQLite's
/// <c>PRAGMA user_version</c>.
///
/// To change the schema: append a new migration to the list below. Never edit
/// or reorder existing ones — databases in the field rely on them.
/// </summary>
public sealed class SchemaMigrator
{
    private readonly IInventoryConnectionFactory _connectionFactory;
    private readonly ILogger<SchemaMigrator> _logger;

    public SchemaMigrator(IInventoryConnectionFactory connectionFactory, ILogger<SchemaMigrator> logger)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    public void Migrate()
    {
        // This one connection is shared by every migration step below and is disposed when Migrate
        // returns or throws.
        using var connection = _connectionFactory.Open();

        // A newly created SQLite database reports user_version 0, so every script runs; after
        // that, the stored value is the count of scripts already applied.
        var current = connection.ExecuteScalar<long>("PRAGMA user_version;");
        var target = Migrations.Length;

        // A stored version above the list length also takes this branch, and the database is left
        // untouched without an error.
        if (current >= target)
        {
            _logger.LogDebug("Schema up to date (version {Version}).", current);
            return;
        }

        _logger.LogInformation("Migrating schema from version {From} to {To}.", current, target);

        // Starts at the first unapplied index: with user_version 0 and one script, only
        // Migrations[0] runs and the version becomes 1; a database already at version 1 never
        // reaches this loop.
        for (var version = current; version < target; version++)
        {
            // Each step gets its own transaction, so a script and its version bump commit or roll
            // back together. If a script throws, the transaction is disposed uncommitted and
            // user_version keeps the last committed value. Earlier steps stay committed, the
            // exception leaves Migrate, and the next call starts again at the step that failed.
            using var transaction = connection.BeginTransaction();

            connection.Execute(Migrations[version], transaction: transaction);
            connection.Execute($"PRAGMA user_version = {version + 1};", transaction: transaction);

            // Only after this commit does the new version become visible, so a later step failing
            // cannot undo this one.
            transaction.Commit();

            _logger.LogInformation("Applied migration to version {Version}.", version + 1);
        }
    }

    /// <summary>
    /// Ordered migration scripts. Index 0 brings the schema to version 1, etc.
    /// </summary>
    private static readonly string[] Migrations =
    {
        """
        CREATE TABLE node_info (
            id           TEXT NOT NULL PRIMARY KEY,
            name         TEXT NOT NULL,
            root_path    TEXT NOT NULL,
            tenant_id    TEXT NOT NULL,
            public_key   BLOB NULL,
            created_utc  TEXT NOT NULL
        );

        CREATE TABLE files (
            id                     INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
            relative_path          TEXT NOT NULL UNIQUE,
            size                   INTEGER NOT NULL,
            modified_utc           TEXT NOT NULL,
            sha256                 TEXT NULL,
            quick_hash             TEXT NULL,
            exif_date_taken        TEXT NULL,
            exif_camera            TEXT NULL,
            exif_lens              TEXT NULL,
            width                  INTEGER NULL,
            height                 INTEGER NULL,
            gps_latitude           REAL NULL,
            gps_longitude          REAL NULL,
            file_type              TEXT NULL,
            has_xmp                INTEGER NOT NULL DEFAULT 0,
            state                  INTEGER NOT NULL DEFAULT 0,
            last_scanned_utc       TEXT NOT NULL,
            last_synced_to_hub_utc TEXT NULL
        );
        CREATE INDEX ix_files_sha256          ON files(sha256);
        CREATE INDEX ix_files_exif_date_taken ON files(exif_date_taken);
        CREATE INDEX ix_files_state           ON files(state);

        CREATE TABLE scan_runs (
            id              INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
            started_utc     TEXT NOT NULL,
            completed_utc   TEXT NULL,
            status          INTEGER NOT NULL,
            files_seen      INTEGER NOT NULL DEFAULT 0,
            files_added     INTEGER NOT NULL DEFAULT 0,
            files_modified  INTEGER NOT NULL DEFAULT 0,
            files_removed   INTEGER NOT NULL DEFAULT 0,
            files_unchanged INTEGER NOT NULL DEFAULT 0,
            bytes_hashed    INTEGER NOT NULL DEFAULT 0,
            error           TEXT NULL
        );

        -- Thumbnail cache. Keyed by the SHA-256 of the original, so identical images
        -- automatically share one thumbnail (dedupe). Bytes are stored as a BLOB (WebP);
        -- Base64 is purely a transport and display format.
        CREATE TABLE thumbnails (
            sha256        TEXT NOT NULL PRIMARY KEY,
            content_type  TEXT NOT NULL,
            width         INTEGER NOT NULL,
            height        INTEGER NOT NULL,
            bytes         BLOB NOT NULL,
            created_utc   TEXT NOT NULL
        );

        -- Picks (favourites), tags and annotations all hang off the content hash rather
        -- than the path: duplicate copies of the same photo share them, and an export
        -- dedupes on its own.
        CREATE TABLE picks (
            sha256      TEXT NOT NULL PRIMARY KEY,
            created_utc TEXT NOT NULL
        );

        -- Hierarchical tags use the Lightroom convention ("Holiday|Baltic Sea|2025") —
        -- a plain string here, splittable later without a schema change.
        CREATE TABLE tags (
            sha256      TEXT NOT NULL,
            tag         TEXT NOT NULL,
            created_utc TEXT NOT NULL,
            PRIMARY KEY (sha256, tag)
        );
        CREATE INDEX ix_tags_tag ON tags(tag);

        CREATE TABLE annotations (
            sha256      TEXT NOT NULL PRIMARY KEY,
            title       TEXT NULL,
            description TEXT NULL,
            rating      INTEGER NULL,
            updated_utc TEXT NOT NULL
        );

        -- Records what this node last wrote to an XMP sidecar. Without it a write-back
        -- looks like a foreign edit on the next scan (has_xmp flips, mtime moves) and
        -- Argus would keep re-importing its own output.
        CREATE TABLE sidecar_writes (
            relative_path TEXT NOT NULL PRIMARY KEY,
            written_utc   TEXT NOT NULL,
            content_hash  TEXT NOT NULL
        );
        """,
    };
}
