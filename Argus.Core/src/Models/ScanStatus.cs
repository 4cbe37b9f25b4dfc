/*
 * A scan's state: still running, completed or failed.
 */
namespace Argus.Core.Models;

public enum ScanStatus
{
    Running,
    Completed,
    Failed,
}
