using System;

namespace Argus.Node.Scanning;

/// <summary>
/// One file a scan turned up under a root — the lightweight, possibly-unclassified pre-ingest view
/// (<see cref="FileType"/> is the file-type id when classification ran, or null otherwise).
/// </summary>
/// <param name="FullPath">Absolute path on disk.</param>
/// <param name="RelativePath">Path relative to the walk root, for display / re-resolution.</param>
/// <param name="Size">Bytes.</param>
/// <param name="ModifiedUtc">Filesystem last-write time, UTC.</param>
/// <param name="FileType">Registered file-type id, or null if unclassified.</param>
/// <param name="HasXmp">True iff a metadata header (incl. XMP) was detected on this file.</param>
public readonly record struct CandidateFile(
    string FullPath,
    string RelativePath,
    long Size,
    DateTime ModifiedUtc,
    string? FileType,
    bool HasXmp);
