/*
 * Opens the file for shared read with a 1 MiB buffer and sequential, asynchronous hints, hashes
 * the whole stream with SHA-256 and returns it as lowercase hex.
 */
using System.IO;
using System.Security.Cryptography;

namespace Argus.Node.Scanning;

/// <summary>
/// Streams a file through SHA-256 using asynchronous, sequential reads.
/// </summary>
public sealed class Sha256FileHasher : IFileHasher
{
    // 1 MiB read buffer.
    private const int BufferSize = 1024 * 1024;

    public async Task<string> ComputeSha256Async(string fullPath, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, cancellationToken).ConfigureAwait(false);
        // The 32-byte digest becomes 64 lowercase hex characters.
        return Convert.ToHexStringLower(hash);
    }
}
