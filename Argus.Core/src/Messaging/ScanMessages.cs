namespace Argus.Core.Messaging;

// ---------------------------------------------------------------------------
// Agent -> Server (Scan lifecycle events)
// ---------------------------------------------------------------------------

/// <summary>Agent reports interim scan progress.</summary>
public sealed record ScanProgressMessage(
    Guid NodeId,
    string NodeName,
    string TenantId,
    long ScanRunId,
    int FilesProcessed,
    int FilesTotal,
    long BytesHashed,
    DateTime TimestampUtc);

/// <summary>Agent reports scan completion.</summary>
public sealed record ScanCompletedMessage(
    Guid NodeId,
    string NodeName,
    string TenantId,
    long ScanRunId,
    int FilesSeen,
    int FilesAdded,
    int FilesModified,
    int FilesRemoved,
    int FilesUnchanged,
    long BytesHashed,
    double DurationSeconds,
    DateTime CompletedUtc);
