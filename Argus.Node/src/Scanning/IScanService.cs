using Argus.Core.Models;

namespace Argus.Node.Scanning;

/// <summary>
/// The returned result is also what the worker ignores; progress goes through the event publisher.
/// </summary>
public interface IScanService
{
    /// <summary>
    /// Runs one full inventory reconciliation pass against the configured root.
    /// Idempotent and re-entrant safe against an existing <c>inventory.db</c>.
    /// </summary>
    Task<ScanResult> ScanAsync(CancellationToken cancellationToken);
}
