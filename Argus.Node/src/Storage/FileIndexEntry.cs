using Argus.Core.Models;

namespace Argus.Node.Storage;

/// <summary>What the index knows of one path, for the scan's diff against disk.</summary>
public readonly record struct FileIndexEntry(long Id, long Size, DateTime ModifiedUtc, FileState State);
