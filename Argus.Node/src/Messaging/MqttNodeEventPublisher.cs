/*
 * Turns node events into wire messages stamped with the node's identity and the time of sending,
 * and hands each one to the messaging manager under a named exchange. Status and scan-completed
 * messages wait up to ten seconds for the broker when it is not connected; progress and thumbnail
 * messages are dropped at once instead. The latest status is kept under a lock so that
 * RepeatStatusAsync, which the heartbeat service calls, can resend it later. Errors from waiting
 * or sending are logged as warnings rather than passed to the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Argus.Core.Messaging;
using Argus.Core.Models;
using Microsoft.Extensions.Logging;
using MqttServices.Core.Client;
using MqttServices.Core.Services;

namespace Argus.Node.Messaging;

/// <summary>
/// MQTT implementation of <see cref="INodeEventPublisher"/>. Converts the
/// internal scan events to the stable wire messages and publishes them.
/// </summary>
public sealed class MqttNodeEventPublisher : INodeEventPublisher
{
    /// <summary>
    /// The service connects in the background after startup; scan events
    /// wait up to this long for the broker before being skipped.
    /// </summary>
    private static readonly TimeSpan ConnectWait = TimeSpan.FromSeconds(10);

    private readonly IMessagingManager _messaging;
    private readonly IMqttClientService _client;
    private readonly INodeIdentityProvider _identity;
    private readonly IPairingTokenProvider _pairingTokens;
    private readonly ILogger<MqttNodeEventPublisher> _logger;

    public MqttNodeEventPublisher(
        IMessagingManager messaging,
        IMqttClientService client,
        INodeIdentityProvider identity,
        IPairingTokenProvider pairingTokens,
        ILogger<MqttNodeEventPublisher> logger)
    {
        _messaging = messaging;
        _client = client;
        _identity = identity;
        _pairingTokens = pairingTokens;
        _logger = logger;
    }

    private readonly Lock _gate = new();
    /// <summary>
    /// Snapshot of the last explicitly published status; it stays null until the first
    /// PublishStatusAsync call, and until then a repeat sends nothing.
    /// </summary>
    private (NodeState State, int? FileCount, DateTime? LastScanCompletedUtc)? _lastStatus;

    public Task PublishStatusAsync(NodeState state, int? fileCount = null,
        DateTime? lastScanCompletedUtc = null, CancellationToken cancellationToken = default)
    {
        // The three-field tuple is written under the lock so a concurrent repeat never reads a mix
        // of old and new fields.
        lock (_gate)
            _lastStatus = (state, fileCount, lastScanCompletedUtc);
        return SendStatusAsync(state, fileCount, lastScanCompletedUtc, cancellationToken);
    }

    public Task RepeatStatusAsync(CancellationToken cancellationToken = default)
    {
        (NodeState State, int? FileCount, DateTime? LastScanCompletedUtc) last;
        // Copies the snapshot under the lock and sends after releasing it, so the lock is never
        // held across the asynchronous publish.
        lock (_gate)
        {
            if (_lastStatus is null) return Task.CompletedTask;
            last = _lastStatus.Value;
        }
        return SendStatusAsync(last.State, last.FileCount, last.LastScanCompletedUtc, cancellationToken);
    }

    private Task SendStatusAsync(NodeState state, int? fileCount,
        DateTime? lastScanCompletedUtc, CancellationToken cancellationToken)
    {
        var node = _identity.Current;
        // The timestamp and pairing token are read fresh on each send, so a repeated status
        // carries the old state and file count but the current time and token.
        var message = new NodeStatusMessage(
            node.Id, node.Name, node.TenantId, node.RootPath,
            state, DateTime.UtcNow, fileCount, lastScanCompletedUtc,
            _pairingTokens.Current);
        return PublishAsync(ArgusExchanges.NodeStatus, message, waitForConnection: true, cancellationToken);
    }

    public Task PublishScanProgressAsync(long scanRunId, int filesProcessed, int filesTotal,
        long bytesHashed, CancellationToken cancellationToken = default)
    {
        var node = _identity.Current;
        var message = new ScanProgressMessage(
            node.Id, node.Name, node.TenantId, scanRunId,
            filesProcessed, filesTotal, bytesHashed, DateTime.UtcNow);
        // Progress is not worth a wait: when disconnected, PublishAsync returns at once, so the
        // scan is never held up by the ten-second connection wait.
        return PublishAsync(ArgusExchanges.ScanProgress, message, waitForConnection: false, cancellationToken);
    }

    public Task PublishScanCompletedAsync(ScanResult result, CancellationToken cancellationToken = default)
    {
        var node = _identity.Current;
        var message = new ScanCompletedMessage(
            node.Id, node.Name, node.TenantId, result.ScanRunId,
            result.FilesSeen, result.FilesAdded, result.FilesModified,
            result.FilesRemoved, result.FilesUnchanged, result.BytesHashed,
            result.Duration.TotalSeconds, DateTime.UtcNow);
        return PublishAsync(ArgusExchanges.ScanCompleted, message, waitForConnection: true, cancellationToken);
    }

    public Task PublishThumbnailAsync(string relativePath, string sha256, string contentType,
        byte[] bytes, int width, int height, CancellationToken cancellationToken = default)
    {
        var node = _identity.Current;
        var message = new ThumbnailMessage(
            node.Id, node.Name, node.TenantId, relativePath, sha256, contentType,
            Convert.ToBase64String(bytes), width, height, DateTime.UtcNow);
        return PublishAsync(ArgusExchanges.Thumbnail, message, waitForConnection: false, cancellationToken);
    }

    private async Task PublishAsync<T>(string exchange, T payload, bool waitForConnection,
        CancellationToken cancellationToken)
    {
        try
        {
            if (!_client.IsConnected)
            {
                if (!waitForConnection)
                {
                    _logger.LogDebug("MQTT not connected – skipped {Exchange}.", exchange);
                    return;
                }

                // False means the deadline passed or cancellation was requested before the client
                // connected; the message is then dropped with a warning.
                if (!await WaitForConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    _logger.LogWarning(
                        "MQTT not connected after {Timeout}s – {Exchange} not sent.",
                        ConnectWait.TotalSeconds, exchange);
                    return;
                }
            }

            await _messaging.SendMessage(payload, exchange).ConfigureAwait(false);
            _logger.LogDebug("MQTT publish {Exchange}", exchange);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MQTT publish on {Exchange} failed.", exchange);
        }
    }

    /// <summary>Waits for the background connection, up to <see cref="ConnectWait"/>.</summary>
    private async Task<bool> WaitForConnectionAsync(CancellationToken cancellationToken)
    {
        // Polls every 200 ms, so the ten-second window allows about 50 checks; a cancellation
        // during the delay throws, and PublishAsync's catch logs it.
        var deadline = DateTime.UtcNow + ConnectWait;
        while (!_client.IsConnected && DateTime.UtcNow < deadline && !cancellationToken.IsCancellationRequested)
            await Task.Delay(200, cancellationToken).ConfigureAwait(false);
        // IsConnected is read again here rather than inferred from how the loop ended, so a
        // connection made right at the deadline still counts.
        return _client.IsConnected;
    }
}
