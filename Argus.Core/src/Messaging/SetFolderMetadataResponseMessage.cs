namespace Argus.Core.Messaging;

/// <summary>
/// Result of applying folder metadata on a node. Carries the counters
/// (photos affected, sidecars written) plus an Ok/Error flag.
/// </summary>
public sealed record SetFolderMetadataResponseMessage(
    Guid NodeId,
    int PhotosAffected,
    int SidecarsWritten,
    bool Ok,
    string? Error);
