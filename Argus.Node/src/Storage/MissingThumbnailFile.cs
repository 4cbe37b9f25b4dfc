using Dapper;

using Microsoft.Data.Sqlite;

namespace Argus.Node.Storage;

/// <param name="RelativePath">The file's path relative to the node root.</param>
/// <param name="Sha256">Identifies the file.</param>
/// <param name="FileType">The file's type.</param>
public readonly record struct MissingThumbnailFile(string RelativePath, string Sha256, string FileType);
