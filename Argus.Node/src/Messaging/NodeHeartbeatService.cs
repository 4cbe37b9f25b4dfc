using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Argus.Node.Messaging;

/// <summary>
/// Publishes the node status at a fixed interval, independent of the
/// scheduler – so the central hub sees the node as online even when no scan
/// runs for a long time. So the central hub does not declare the node
/// offline on a brief MQTT disconnect, the heartbeat interval is
/// deliberately shorter than the hub's offline-by-status timeout.
/// </summary>
public sealed class NodeHeartbeatService : BackgroundService
{
    /// <summary>
    /// Must stay below the central hub's offline-by-status timeout
    /// (<c>NodeMonitorService.OfflineAfterStatusWithoutHeartbeatSeconds</c>):
    /// while connected, the heartbeat refreshes <c>last_status_utc</c> in
    /// time; it only goes stale after a real disconnect.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    private readonly MqttNodeEventPublisher _publisher;
    private readonly IPairingTokenProvider _pairingTokens;
    private readonly ILogger<NodeHeartbeatService> _logger;

    public NodeHeartbeatService(
        MqttNodeEventPublisher publisher,
        IPairingTokenProvider pairingTokens,
        ILogger<NodeHeartbeatService> logger)
    {
        _publisher = publisher;
        _pairingTokens = pairingTokens;
        _logger = logger;
    }

    /// <summary>
    /// Starts at zero, so only the Interval timeout or a rotation signal wakes the loop.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Pre-auth tokens rotate soon before they expire. Push the fresh token
        // immediately (instead of waiting until the next heartbeat tick) so the
        // manager always sees a non-empty PreAuthToken as long as the node is
        // online — important on flaky networks where the tick can be missed.
        _pairingTokens.Rotated += OnRotated;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Wake either at the regular interval or when the pre-auth
                // token rotates (event-driven path). Drain the semaphore so
                // a rotation signal does not trigger two publishes in a row.
                await _wake.WaitAsync(Interval, stoppingToken).ConfigureAwait(false);
                while (_wake.CurrentCount > 0) _wake.Wait(0);
                try
                {
                    // Only repeats the status last set elsewhere. Before the first explicit status
                    // this sends nothing.
                    await _publisher.RepeatStatusAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Heartbeat failed.");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Shutdown.
        }
        finally
        {
            // Unsubscribing here stops a rotation after shutdown from releasing a semaphore that
            // Dispose is about to free.
            _pairingTokens.Rotated -= OnRotated;
        }
    }

    private void OnRotated(object? sender, EventArgs e) => _wake.Release();

    public override void Dispose()
    {
        _wake.Dispose();
        base.Dispose();
    }
}
