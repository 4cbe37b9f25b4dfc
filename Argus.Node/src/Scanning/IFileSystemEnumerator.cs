/*
 * Yields candidate files found under a root path, observing a cancellation token.
 */
namespace Argus.Node.Scanning;

public interface IFileSystemEnumerator
{
    IEnumerable<CandidateFile> Enumerate(string rootPath, CancellationToken cancellationToken);
}
