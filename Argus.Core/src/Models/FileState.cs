/*
 * Enums for whether a file is present and how it changed.
 */
namespace Argus.Core.Models;

public enum FileState
{
    Present,
    Removed,
}

public enum FileChangeKind
{
    Unchanged,
    Added,
    Modified,
    Removed,
}
