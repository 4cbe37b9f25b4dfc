/*
 * Disposable inventory lock; ScanWorker calls Acquire before migrating and treats
 * InventoryLockedException as fatal.
 */
namespace Argus.Node.Storage;

public interface IInventoryLock : IDisposable
{
    void Acquire();
}
