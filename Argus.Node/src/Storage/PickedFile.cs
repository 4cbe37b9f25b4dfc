using Dapper;
using Microsoft.Data.Sqlite;

namespace Argus.Node.Storage;

/// <param name="Sha256">The physical file's sha256.</param>
/// <param name="RelativePath">One of that file's node-root-relative paths.</param>
public readonly record struct PickedFile(string Sha256, string RelativePath);
