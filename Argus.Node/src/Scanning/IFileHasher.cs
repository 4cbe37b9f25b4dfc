namespace Argus.Node.Scanning;

/// <summary>
/// The lowercase hex form lets callers compare hashes as plain ordinal strings against stored
/// values.
/// </summary>
public interface IFileHasher
{
    /// <returns>Lowercase hex SHA-256 of the file content.</returns>
    Task<string> ComputeSha256Async(string fullPath, CancellationToken cancellationToken);
}
