/*
 * Wraps ReaderWriterLockSlim read and write locks in disposable structs so that a using block
 * releases them on every exit path. A write scope taken on InspectionDatabase.DatabaseLock also
 * adds its wait time, wait count and hold time to SessionStats counters through Interlocked, and
 * calls SessionStats.StartSession after acquiring and after releasing. Other locks are entered and
 * exited without any accounting. Each release method clears the stored lock, so a second release
 * or Dispose on the same value does nothing.
 */
using System;
using System.Diagnostics;
using System.Threading;
using VaCodeInspectionsPWServer.Properties;

namespace TelvoVan.VaCodeInspections.PWServer
{
    /// <summary>
    /// RAII helper for a shared read-lock on a ReaderWriterLockSlim.
    /// </summary>
    internal struct ReadLockScope : IDisposable
    {
        private ReaderWriterLockSlim readLock;

        /// <summary>
        /// The read lock is entered before the constructor returns, so the scope holds it from
        /// creation; this blocks while a writer holds the lock.
        /// </summary>
        public ReadLockScope(ReaderWriterLockSlim lockObject)
        {
            readLock = lockObject;
            readLock.EnterReadLock();
        }

        public void ReleaseReadLock()
        {
            // The null-conditional call plus the cleared field make a Dispose after an explicit
            // ReleaseReadLock a no-op instead of a second exit.
            readLock?.ExitReadLock();
            readLock = null;
        }

        public void Dispose()
        {
            ReleaseReadLock();
        }
    }

    /// <summary>
    /// RAII helper for an exclusive write-lock on a ReaderWriterLockSlim.
    /// Lets `using` + return-path replace try/finally + ExitWriteLock.
    /// </summary>
    internal struct WriteLockScope : IDisposable
    {
        private ReaderWriterLockSlim writeLock;
        private long                 acquiredAt;   // stopwatch reading at wait-complete; 0 = please don't account

        public WriteLockScope(ReaderWriterLockSlim lockObject)
        {
            acquiredAt = 0;
            writeLock  = lockObject;
            // Accounting is chosen by reference identity, so only DatabaseLock is timed; for
            // example, a 500-tick wait adds 500 to DbLockWaitTicks and 1 to DbLockWaits.
            if (ReferenceEquals(lockObject, InspectionDatabase.DatabaseLock))
            {
                long waitStart = Stopwatch.GetTimestamp();
                writeLock.EnterWriteLock();
                // A nonzero acquiredAt marks this scope as accounted, so that ReleaseWriteLock
                // knows it must measure hold time.
                acquiredAt = Stopwatch.GetTimestamp();

                Interlocked.Add(ref SessionStats.DbLockWaitTicks, acquiredAt - waitStart);
                Interlocked.Increment(ref SessionStats.DbLockWaits);
                SessionStats.StartSession();
            }
            else
            {
                writeLock.EnterWriteLock();
            }
        }

        public void ReleaseWriteLock()
        {
            if (writeLock == null)
            {
                return;
            }

            // acquiredAt is read and zeroed before the exit, so that repeated releases cannot add
            // the hold time twice; for example, acquired at tick 1000 and released at 1600 adds
            // 600.
            long start = this.acquiredAt;
            this.acquiredAt = 0;

            long held = start != 0 ? Stopwatch.GetTimestamp() - start : 0;

            writeLock.ExitWriteLock();
            writeLock = null;

            // The counters are updated after ExitWriteLock, which keeps the Interlocked work and
            // StartSession out of the held section.
            if (held != 0)
            {
                Interlocked.Add(ref SessionStats.DbLockHeldTicks, held);
                SessionStats.StartSession();
            }
        }

        public void Dispose()
        {
            ReleaseWriteLock();
        }
    }
}
