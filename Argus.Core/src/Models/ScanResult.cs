namespace Argus.Core.Models;

/// <summary>The outcome of a scan run: the counts of seen / added / modified / removed / unchanged files,
/// wall-clock time and how many bytes were actually hashed this run.</summary>
public sealed record ScanResult(
    long ScanRunId,
    int FilesSeen,
    int FilesAdded,
    int FilesModified,
    int FilesRemoved,
    int FilesUnchanged,
    long BytesHashed,
    TimeSpan Duration);

/// <summary>The <c>ScanRuns</c> table in memory.</summary>
public sealed class ScanRun
{
    public long Id { get; set; }
    public DateTime StartedUtc { get; set; }
    /// <summary>
    /// Null while the run is still going or if it never finished.
    /// </summary>
    public DateTime? CompletedUtc { get; set; }
    public ScanStatus Status { get; set; }
    public int FilesSeen { get; set; }
    public int FilesAdded { get; set; }
    public int FilesModified { get; set; }
    public int FilesRemoved { get; set; }
    public int FilesUnchanged { get; set; }
    /// <summary>
    /// Only bytes actually read by the hasher, so a resumed scan can report far fewer than
    /// FilesSeen implies.
    /// </summary>
    public long BytesHashed { get; set; }

    /// <summary>
    /// Null unless the run failed.
    /// </summary>
    public string? Error { get; set; }
}
