using System.Threading;

namespace TelvoVan.VaCodeInspections.PWServer {
  /// <summary>
  /// All lock scopes share one recursive lock, so a thread holding it may acquire it again without
  /// deadlocking.
  /// </summary>
  internal class LockedBase {
    public ReadLockScope AcquireReadLock() {
      return new ReadLockScope(_dbLock);
    }

    public WriteLockScope AcquireWriteLock() {
      return new WriteLockScope(_dbLock);
    }

    /// <summary>
    /// Disposing while any scope still holds the lock makes ReaderWriterLockSlim throw.
    /// </summary>
    public void DisposeLock() {
      _dbLock?.Dispose();
    }

    private readonly ReaderWriterLockSlim _dbLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

    public LockedBase() {
    }
  }
}
