using Argus.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Argus.Node.Storage;

/// <summary>
/// Sweeping interrupted runs relies on the inventory lock already being held.
/// </summary>
public interface IScanRunRepository
{
    /// <summary>Inserts a running <c>scan_runs</c> row and returns it with its generated id.</summary>
    ScanRun Start(DateTime startedUtc);

    /// <summary>Updates an existing scan run with its final status and counters.</summary>
    void Complete(ScanRun run);

    /// <summary>
    /// Marks every <c>running</c> scan as <c>failed</c> (stamping the given end time and an
    /// "interrupted" message) and returns how many were swept. A scan run still in flight when a
    /// new one starts can only mean the process died mid-scan (power loss, kill) or two runs
    /// overlapped — either way our inventory lock guarantees it isn't us, so this can't touch a
    /// live scan. Called once at node startup, before any of this run's scan runs exist.
    /// </summary>
    int FailInterruptedRuns(DateTime nowUtc);
}
