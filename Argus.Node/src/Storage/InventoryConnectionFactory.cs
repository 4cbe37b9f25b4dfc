/*
 * Works out the inventory database's file path once, when the factory is built, and creates its
 * parent folder. It then gives each caller its own newly opened SQLite connection, with busy
 * timeout, synchronous mode and foreign-key checks set.
 */
using System.Data.Common;
using System.IO;

using Argus.Node.Configuration;

using Microsoft.Data.Sqlite;

using Microsoft.Extensions.Options;

namespace Argus.Node.Storage;

/// <summary>
/// Opens connections to the node's inventory database. A relative
/// <c>DatabasePath</c> is resolved against the node's root path.
/// </summary>
public sealed class InventoryConnectionFactory : IInventoryConnectionFactory
{
    public string DatabaseFilePath { get; }

    public InventoryConnectionFactory(IOptions<NodeOptions> options)
    {
        NodeOptions nodeOptions = options.Value;
        // An absolute DatabasePath is kept as it is, while a relative one such as
        // data/inventory.db under root /srv/node becomes /srv/node/data/inventory.db.
        DatabaseFilePath = Path.IsPathRooted(nodeOptions.DatabasePath)
            ? nodeOptions.DatabasePath
            : Path.GetFullPath(Path.Combine(nodeOptions.RootPath, nodeOptions.DatabasePath));

        string? directory = Path.GetDirectoryName(DatabaseFilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    public SqliteConnection Open()
    {
        // Pooling is off, so disposing a connection really closes the file.
        SqliteConnection connection = new(new SqliteConnectionStringBuilder
        {
            DataSource = DatabaseFilePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = false
        }.ToString());
        connection.Open();

        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA busy_timeout=10000;PRAGMA synchronous=NORMAL;PRAGMA foreign_keys=ON;";
        command.ExecuteNonQuery();
        return connection;
    }
}
