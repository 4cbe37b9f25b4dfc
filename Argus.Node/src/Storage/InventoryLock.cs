using System;
using System.IO;
using System.Text;

namespace Argus.Node.Storage;

/// <summary>
/// Advisory lock over a node's inventory database: <b>one Argus node per
/// inventory DB</b>. A sibling <c>.lock</c> file is opened exclusively and
/// held for the node's lifetime.
/// </summary>
/// <remarks>
/// <para><b>Why a sibling file:</b> the node opens and closes its SQLite
/// connection around every operation
/// (<see cref="InventoryConnectionFactory.Open"/>), so an exclusive handle held
/// by this process on the database file itself would conflict with the node's
/// own next connection. The <c>.lock</c> file is untouched by the node's
/// database I/O.</para>
/// <para><b>Staleness:</b> the exclusive handle is released when the process
/// exits, so a file left behind by a node that died without
/// <see cref="Dispose"/> running is simply reopened and overwritten on the
/// next start.</para>
/// </remarks>
public sealed class InventoryLock : IInventoryLock, IDisposable
{
    private readonly string _lockPath;
    private FileStream? _handle;

    public InventoryLock(IInventoryConnectionFactory connectionFactory)
    {
        // Derived from the database path, so "inventory.db" is guarded by "inventory.db.lock"
        // beside it.
        _lockPath = connectionFactory.DatabaseFilePath + ".lock";
    }

    /// <summary>
    /// Takes the lock, held until <see cref="Dispose"/>.
    /// </summary>
    /// <exception cref="InventoryLockedException">
    /// The lock file is held open by another process — another Argus node owns
    /// this database.
    /// </exception>
    public void Acquire()
    {
        // Repeated calls on one instance keep the existing handle instead of opening the file a
        // second time.
        if (_handle is not null)
        {
            return;
        }

        // Only IOException is translated; other failures such as access denied propagate
        // unchanged.
        try
        {
            // FileShare.None: no other process can open the file while it is held.
            _handle = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException e)
        {
            throw new InventoryLockedException(_lockPath, e);
        }

        // The text is informational only; holding the exclusive handle is what makes the lock.
        byte[] content = Encoding.UTF8.GetBytes(
            $"machine={Environment.MachineName};pid={Environment.ProcessId};" +
            $"acquiredUtc={DateTime.UtcNow:O}{Environment.NewLine}");
        // Truncating first keeps a longer line left by an earlier holder from trailing after the
        // new one.
        _handle.SetLength(0);
        _handle.Write(content);
        _handle.Flush();
    }

    /// <summary>
    /// Safe to call repeatedly or before Acquire; a later Acquire can take the lock again.
    /// </summary>
    public void Dispose()
    {
        _handle?.Dispose();
        _handle = null;
    }
}

/// <summary>
/// The inventory database's advisory lock could not be acquired — thrown by
/// <see cref="InventoryLock"/>.
/// </summary>
public sealed class InventoryLockedException : Exception
{
    public InventoryLockedException(string lockPath, Exception inner)
        : base(
            $"The inventory database is already in use by another Argus node " +
            $"(lock file '{lockPath}' is held). Run only one node per database.",
            inner)
    {
    }
}
