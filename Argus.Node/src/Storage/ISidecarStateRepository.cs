/*
 * Tracks each relative path's last sidecar write time and payload hash; Forget drops a path's
 * record.
 */
namespace Argus.Node.Storage;

public interface ISidecarStateRepository
{
    SidecarWrite? Get(string relativePath);

    IReadOnlyDictionary<string, SidecarWrite> GetAll();

    void Record(string relativePath, DateTime writtenUtc, string payloadHash);

    void Forget(string relativePath);
}
