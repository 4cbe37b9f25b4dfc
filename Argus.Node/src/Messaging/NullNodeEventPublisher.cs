using Argus.Core.Messaging;
using Argus.Core.Models;

namespace Argus.Node.Messaging;

/// <summary>
/// No-op publisher used when the node runs without MQTT (local/offline). Keeps the scan loop
/// decoupled from any transport — the comm service is purely additive.
/// </summary>
public sealed class NullNodeEventPublisher : INodeEventPublisher
{
    /// <summary>
    /// Every member completes synchronously, so callers can await them unconditionally in offline
    /// mode and pay no transport cost or failure path.
    /// </summary>
    public Task PublishStatusAsync(NodeState state, int? fileCount = null, DateTime? lastScanCompletedUtc = null,
        CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task PublishScanProgressAsync(long scanRunId, int filesProcessed, int filesTotal, long bytesHashed,
        CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task PublishScanCompletedAsync(ScanResult result, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    /// <summary>
    /// The thumbnail bytes are discarded; nothing here reads or retains them.
    /// </summary>
    public Task PublishThumbnailAsync(string relativePath, string sha256, string contentType, byte[] bytes,
        int width, int height, CancellationToken cancellationToken = default) => Task.CompletedTask;
}
