/*
 * Exposes the inventory database's file path and opens SQLite connections to it.
 */
using Microsoft.Data.Sqlite;

namespace Argus.Node.Storage;

public interface IInventoryConnectionFactory
{
    string DatabaseFilePath { get; }

    SqliteConnection Open();
}
