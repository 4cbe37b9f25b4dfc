using Argus.Core.Messaging;
using Argus.Core.Models;

namespace Argus.Node.Messaging;

/// <summary>
/// Optional, decoupled push of node events to Argus.Manager via MQTT.
///
/// The scan engine depends only on this interface — never on any MQTT SDK type.
/// The transport (implemented with MqttServices.Core in the MQTT comm service)
/// can be swapped out or disabled (<see cref="NullNodeEventPublisher"/>) without
/// touching the scan loop.
/// </summary>
public interface INodeEventPublisher
{
    /// <summary>
    /// Null counters are optional, so a status update need not carry scan totals.
    /// </summary>
    Task PublishStatusAsync(
        NodeState state,
        int? fileCount = null,
        DateTime? lastScanCompletedUtc = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// filesTotal is an int while bytesHashed is a long, since byte totals can exceed the int range
    /// on a large library.
    /// </summary>
    Task PublishScanProgressAsync(
        long scanRunId,
        int filesProcessed,
        int filesTotal,
        long bytesHashed,
        CancellationToken cancellationToken = default);

    Task PublishScanCompletedAsync(ScanResult result, CancellationToken cancellationToken = default);

    /// <summary>Publishes a generated preview so the manager can serve it without reading the file.</summary>
    Task PublishThumbnailAsync(string relativePath, string sha256, string contentType, byte[] bytes,
        int width, int height, CancellationToken cancellationToken = default);
}
