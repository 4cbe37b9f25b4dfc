using Argus.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Argus.Node.Storage;

/// <summary>
/// The v5 UUID is derived from the name, so the same name yields the same id even before
/// persistence.
/// </summary>
public interface INodeRepository
{
    /// <summary>
    /// Returns the node identity, generating a stable v5-from-name UUID on first run
    /// and persisting it so it survives restarts and DB migrations.
    /// </summary>
    NodeInfo GetOrCreate(string name, string rootPath, string tenantId);
}
