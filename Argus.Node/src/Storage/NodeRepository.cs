using System;
using System.Security.Cryptography;
using System.Text;

using Argus.Core.Models;

using Dapper;

using Microsoft.Data.Sqlite;

namespace Argus.Node.Storage;

public sealed class NodeRepository : INodeRepository
{
    private readonly IInventoryConnectionFactory _connectionFactory;

    public NodeRepository(IInventoryConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Keeps a single node_info row per database: the first call inserts it, and later calls return
    /// that row.
    /// </summary>
    public NodeInfo GetOrCreate(string name, string rootPath, string tenantId)
    {
        using SqliteConnection connection = _connectionFactory.Open();
        // LIMIT 1 reads whatever row exists, so the stored id persists across restarts whatever
        // name is passed.
        NodeInfo? existing = connection.QuerySingleOrDefault<NodeInfo>(
            "SELECT id, name, root_path, tenant_id, public_key, created_utc FROM node_info LIMIT 1;");
        if (existing is not null)
        {
            // Deliberately NOT refreshing created_utc: for the NodeInfo
            // returned here, that column is "when this node was first
            // registered", which should not change just because the
            // process restarted.
            if (existing.Name != name
                || existing.RootPath != rootPath
                || existing.TenantId != tenantId)
            {
                connection.Execute(
                    "UPDATE node_info SET name = @name, root_path = @rootPath, tenant_id = @tenantId WHERE id = @id;",
                    new { name, rootPath, tenantId, id = existing.Id.ToString() });
                // The returned object is kept in step with the row just updated.
                existing.Name = name;
                existing.RootPath = rootPath;
                existing.TenantId = tenantId;
            }

            return existing;
        }

        NodeInfo node = new()
        {
            Id = NameBasedId(name),
            Name = name,
            RootPath = rootPath,
            TenantId = tenantId,
            CreatedUtc = DateTime.UtcNow
        };

        // PublicKey is whatever the new NodeInfo defaults to; this method never sets it.
        connection.Execute(
            """
            INSERT INTO node_info (id, name, root_path, tenant_id, public_key, created_utc)
            VALUES (@Id, @Name, @RootPath, @TenantId, @PublicKey, @CreatedUtc);
            """,
            new { Id = node.Id.ToString(), node.Name, node.RootPath, node.TenantId, node.PublicKey, node.CreatedUtc });
        return node;
    }

    /// <summary>The namespace that node names are hashed under, so one name always gives one id.</summary>
    private static readonly Guid NodeIdNamespace = new("53fbc754-cc38-4e5d-a73b-f8cd347475c6");

    /// <summary>A v5 UUID: SHA-1 of the namespace and the UTF-8 name, with the version and variant bits set.</summary>
    private static Guid NameBasedId(string name)
    {
        byte[] hash = SHA1.HashData([.. NodeIdNamespace.ToByteArray(bigEndian: true), .. Encoding.UTF8.GetBytes(name)]);
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash.AsSpan(0, 16), bigEndian: true);
    }
}
