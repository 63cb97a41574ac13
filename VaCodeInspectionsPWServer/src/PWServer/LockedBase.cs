/*
 * Gives each instance one recursion-enabled reader-writer lock, handed to read or write scope
 * objects; DisposeLock disposes it.
 */
using System.Threading;

namespace TelvoVan.VaCodeInspections.PWServer {
  internal class LockedBase {
    public ReadLockScope AcquireReadLock() {
      return new ReadLockScope(_lock);
    }

    public WriteLockScope AcquireWriteLock() {
      return new WriteLockScope(_lock);
    }

    public void DisposeLock() {
      _lock?.Dispose();
    }

    private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

    public LockedBase() {
    }
  }
}
