/*
 * Runs the node's startup sequence once as a hosted task, in a fixed order: take the inventory
 * lock, migrate the schema, announce Online, then optionally scan. A lock or migration failure
 * stops the host at once without reaching later steps. Any failure after that is only logged, and
 * the finally block alone decides whether the host shuts down.
 */
using Argus.Core.Messaging;
using Argus.Node.Configuration;
using Argus.Node.Messaging;
using Argus.Node.Scanning;
using Argus.Node.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Argus.Node.Hosting;

/// <summary>
/// One-shot-per-run background service: opens the <see cref="IInventoryLock"/>, migrates the schema,
/// then executes a scan. By default the process exits (and the scheduled task / cron
/// returns to idle) after the scan completes. Set <c>ExitAfterScan=false</c> for daemon mode.
/// </summary>
public sealed class ScanWorker : BackgroundService
{
    private readonly IInventoryLock _inventoryLock;
    private readonly SchemaMigrator _migrator;
    private readonly IScanService _scanService;
    private readonly INodeEventPublisher _eventPublisher;
    private readonly IOptions<NodeOptions> _options;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<ScanWorker> _logger;

    public ScanWorker(
        IInventoryLock inventoryLock,
        SchemaMigrator migrator,
        IScanService scanService,
        INodeEventPublisher eventPublisher,
        IOptions<NodeOptions> options,
        IHostApplicationLifetime lifetime,
        ILogger<ScanWorker> logger)
    {
        _inventoryLock = inventoryLock;
        _migrator = migrator;
        _scanService = scanService;
        _eventPublisher = eventPublisher;
        _options = options;
        _lifetime = lifetime;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The lock is taken before migrating or scanning. Only InventoryLockedException is
            // handled here; any other exception from Acquire leaves ExecuteAsync unhandled.
            _inventoryLock.Acquire();
        }
        catch (InventoryLockedException ex)
        {
            _logger.LogCritical(ex.Message + " (Is the tray app or another node service already running for this database?)");
            _lifetime.StopApplication();
            return;
        }

        try
        {
            // Repositories are only used after this point, so any migration exception is treated
            // as fatal and stops the host.
            _migrator.Migrate();
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Database open/migration failed — the node cannot start. If the inventory DB lives on an SMB share, a leftover '-journal' from an aborted scan may be locked server-side; remove it (or restart the share's SMB service) and start the node again.");
            _lifetime.StopApplication();
            return;
        }


        try
        {
            // Online is published even when ScanOnStartup is false; with NullNodeEventPublisher
            // this completes immediately.
            await _eventPublisher.PublishStatusAsync(NodeState.Online, cancellationToken: stoppingToken);

            if (_options.Value.ScanOnStartup)
            {
                await _scanService.ScanAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // The filter limits this branch to cancellation caused by host shutdown; an
            // OperationCanceledException from any other source falls through to the general catch
            // and is logged as an error.
            _logger.LogInformation("Scan cancelled (shutdown requested).");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Node run failed.");
        }
        finally
        {
            // Runs after success, a logged failure or a cancellation, so a failed scan still ends
            // a one-shot run. If ScanOnStartup is false and ExitAfterScan is true, the host stops
            // right after publishing Online.
            if (_options.Value.ExitAfterScan && !stoppingToken.IsCancellationRequested)
            {
                _lifetime.StopApplication();
            }
        }
    }
}
