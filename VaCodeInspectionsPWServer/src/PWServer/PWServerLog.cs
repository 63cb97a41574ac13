using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace TelvoVan.VaCodeInspections.PWServer
{
    /// <summary>
    /// Global log buffer.
    /// Entries flow three ways:
    ///   1. Immediately via Trace.WriteLine (with a "yyyy-MM-dd HH:mm:ss.fff [Level] Component: msg"
    ///      prefix). Any registered TraceListener (file / Event Log / custom sink) picks this up live,
    ///      so an abnormal exit still leaves the last messages on disk.
    ///   2. To the database log, flushed on a background timer every ~3 s (batched).
    ///      Error and Success entries flush the batch immediately so failures (and completions)
    ///      never lag.
    ///   3. BEFORE the database is attached, entries go into a pre-DB memory buffer.
    ///      Once AttachSink is called, the buffered entries are inserted into the log table
    ///      in original order and new entries switch to batched-write mode.
    /// </summary>
    internal static class PwServerLog
    {
        // -- state shared by both paths --------------------------------------

        private static readonly object sLogLock = new object();
        private static readonly List<dbLogEntry> sLogBuffer = new List<dbLogEntry>();
        /// <summary>
        /// Starting at int.MinValue / 2 keeps these in-memory Ids apart from database-assigned ids,
        /// and about a billion entries fit before the counter could overflow.
        /// </summary>
        private static int sLogNextId                       = int.MinValue / 2;

        // -- DB batching path (batched write to the log table) ----------------

        private static readonly List<dbLogEntry> sLogDbPending = new List<dbLogEntry>();
        private static InspectionDatabase sLogDb = null;
        private static Timer             sLogFlushTimer = null;
        private static int               sLogFlushesInFlight = 0;
        /// <summary>
        /// Thread-static, so the flag only marks a flush in progress on the current thread; a flush
        /// on another thread neither sees nor blocks it.
        /// </summary>
        [ThreadStatic]
        private static bool sLogDbFlushing = false;

        private static readonly TimeSpan sLogBatchInterval = TimeSpan.FromSeconds(3);

        // -- throttle: LogErrorThrottled --------------------------------------
        private static readonly object sLogThrottleLock = new object();
        private static readonly Dictionary<string, DateTimeOffset> sLogThrottle = new Dictionary<string, DateTimeOffset>(); // key -> last emit
        private static readonly TimeSpan sLogThrottleInterval = TimeSpan.FromSeconds(30);

        private static readonly string[] kLogLevelRank = new string[] { "Info", "Success", "Warning", "Error" };

        internal static void AttachSink(InspectionDatabase db)
        {
            List<dbLogEntry> preInitBatch;
            lock (sLogLock)
            {
                // Anything buffered from pre-DB code paths gets persisted first:
                preInitBatch = new List<dbLogEntry>(sLogBuffer);
                sLogBuffer.Clear();

                sLogDb = db;
                // The timer is created disarmed and only starts when Record or FlushBatchToDb
                // calls Change after an entry is queued.
                sLogFlushTimer = new Timer(FlushBufferTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
            }

            // The pre-DB batch is written after the lock is released, so a slow insert does not
            // block loggers; entries recorded meanwhile go to the pending list.
            if (preInitBatch.Count > 0)
            {
                // Copy without Id — the memory buffer assigned sentinel Ids during
                // pre-DB buffering; the DB assigns its own ids on insert.
                List<dbLogEntry> adjusted = new List<dbLogEntry>(preInitBatch.Count);
                for (int i = 0; i < preInitBatch.Count; i++)
                {
                    adjusted.Add(new dbLogEntry
                    {
                        Time      = preInitBatch[i].Time,
                        Component = preInitBatch[i].Component,
                        Level     = preInitBatch[i].Level,
                        Message   = preInitBatch[i].Message,
                    });
                }
                try
                {
                    db.WriteLogEntries(adjusted);
                }
                catch (Exception ex)
                {
                    // A failed pre-DB insert drops those entries from the buffer, and they stay
                    // only in the trace output.
                    Trace.TraceError("[PWServerLog] pre-db flush of " + adjusted.Count + " buffered entries failed: " + ex);
                }
            }
        }

        /// <summary>
        /// Final drain + timer teardown, so that every pending entry recorded up to
        /// that instant is committed to the DB.
        /// </summary>
        internal static void Shutdown()
        {
            Timer t;
            List<dbLogEntry> batch;
            lock (sLogLock)
            {
                // The timer is detached under the lock so a concurrent Record can no longer re-arm
                // it after disposal.
                t = sLogFlushTimer;
                sLogFlushTimer = null;
                batch = new List<dbLogEntry>(sLogDbPending);
                sLogDbPending.Clear();
            }
            if (t != null) t.Dispose();

            if (batch.Count > 0)
            {
                FlushBatchToDb(batch);
            }
            // Batches that Error and Success handed to the thread pool are waited for too.
            SpinWait.SpinUntil(() => Volatile.Read(ref sLogFlushesInFlight) == 0);

            Trace.Flush();
        }

        internal static void LogInfo   (string component, string message) { Record("Info",    component, message, false); }
        internal static void LogWarning(string component, string message) { Record("Warning", component, message, false); }
        /// <summary>Failure: written to Trace + log table AND an immediate batch flush, so the failure row is persisted without further buffering.</summary>
        internal static void LogError  (string component, string message) { Record("Error",   component, message, true); }
        /// <summary>Completion: same flush-now treatment as Error, so completion reports don't lag in the batch buffer.</summary>
        internal static void LogSuccess(string component, string message) { Record("Success", component, message, true); }

        /// <summary>Verbose per-channel / scan-mechanics detail — Trace only, never written to the DB log (per-channel lines get far too chatty for the database).</summary>
        internal static void LogDetail(string component, string message)
        {
            TraceLine("Detail", component, message);
        }

        private static void TraceLine(string level, string component, string message)
        {
            Trace.WriteLine(
                string.Format(
                    "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}",
                    DateTimeOffset.UtcNow,
                    level,
                    component,
                    message));
        }

        /// <summary>
        /// Error with per-(component, message) throttling: an Error with
        /// the same component + message won't be re-emitted within
        /// sLogThrottleInterval. Use for errors that fire per drained command or per
        /// poll cycle (burst producers that would otherwise flood the log
        /// with hundreds of identical lines).
        /// </summary>
        internal static void LogErrorThrottled(string component, string message)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            lock (sLogThrottleLock)
            {
                // A component containing "|" can share a key with a different pair, e.g.
                // ("a|b","c") and ("a","b|c") both give "a|b|c".
                string key = component + "|" + message;
                DateTimeOffset last;
                // For a key seen 10 s ago the call is dropped; at 30 s or later it is logged again
                // and the timestamp resets.
                if (sLogThrottle.TryGetValue(key, out last) && (now - last) < sLogThrottleInterval)
                {
                    return;
                }
                sLogThrottle[key] = now;

                // Cheap garbage collection so dictionary doesn't grow forever.
                if (sLogThrottle.Count > 64)
                {
                    List<string> stale = new List<string>();
                    foreach (KeyValuePair<string, DateTimeOffset> kv in sLogThrottle)
                    {
                        if ((now - kv.Value) >= sLogThrottleInterval) stale.Add(kv.Key);
                    }
                    foreach (string k in stale) sLogThrottle.Remove(k);
                }
            }

            // LogError runs outside the throttle lock so the trace and database work never holds
            // it.
            LogError(component, message);
        }

        // -- query accessor over the pre-DB memory buffer ---------------------

        internal static List<dbLogEntry> QueryEntries(string levelFilter, string search, int offset, int max, out int totalFiltered)
        {
            List<dbLogEntry> outList = new List<dbLogEntry>();
            lock (sLogLock)
            {
                // A null or unknown filter maps to rank 0 (Info), so every entry passes.
                int minRank = RankOf(levelFilter);
                List<dbLogEntry> filtered = new List<dbLogEntry>();
                foreach (dbLogEntry e in sLogBuffer)
                {
                    // Unknown levels such as Detail rank as Info, so a Warning filter excludes
                    // them.
                    if (levelFilter != null && RankOf(e.Level) < minRank) continue;
                    if (!string.IsNullOrEmpty(search))
                    {
                        if (e.Message.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0 &&
                            e.Component.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                    }
                    filtered.Add(e);
                }
                // The total counts all matches before paging, so callers can size pages from it.
                totalFiltered = filtered.Count;

                // Latest first.
                if (offset < 0) offset = 0;
                // Offset counts back from the newest entry; with 10 matches, offset 2 and max 3
                // the result is indexes 7, 6, 5.
                for (int i = filtered.Count - 1 - offset; i >= 0 && outList.Count < max; i--)
                {
                    outList.Add(filtered[i]);
                }
            }
            return outList;
        }

        // -- implementation ---------------------------------------------------

        private static void Record(string level, string component, string message, bool forceFlush)
        {
            TraceLine(level, component, message);
            if (forceFlush)
            {
                Trace.Flush();
            }

            dbLogEntry entry = new dbLogEntry
            {
                Time      = DateTimeOffset.UtcNow,
                Component = component ?? "",
                Level     = level,
                Message   = message   ?? "",
            };

            List<dbLogEntry> flushBatch = null;
            lock (sLogLock)
            {
                // Pre-DB path: buffer in memory until DB is wired up.
                if (sLogDb == null)
                {
                    // Only buffered entries get an Id here; entries on the database path keep the
                    // default until the database assigns one.
                    entry.Id = sLogNextId++;
                    sLogBuffer.Add(entry);
                    return;
                }

                // DB path: add to pending batch.
                sLogDbPending.Add(entry);

                // If this thread is already inside a flush, the entry just waits for the timer
                // instead of starting a nested write.
                if (forceFlush && !sLogDbFlushing)
                {
                    // Error/Success require prompt persistence (each failure or completion
                    // would otherwise wait for the next batch), so we drain the pending buffer
                    // right now and push it to the DB from the thread pool.
                    if (sLogFlushTimer != null) sLogFlushTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    flushBatch = new List<dbLogEntry>(sLogDbPending);
                    sLogDbPending.Clear();
                }
                else if (sLogFlushTimer != null && sLogDbPending.Count == 1)
                {
                    // The first entry of a batch arms the one-shot timer, so the batch goes out 3 s
                    // after its oldest entry; later entries join it without pushing the write back.
                    sLogFlushTimer.Change((int)sLogBatchInterval.TotalMilliseconds, Timeout.Infinite);
                }
            }

            if (flushBatch != null)
            {
                // The write runs on the thread pool, so the error or success call returns without
                // waiting for the database.
                Interlocked.Increment(ref sLogFlushesInFlight);
                ThreadPool.QueueUserWorkItem(_ => { try { FlushBatchToDb(flushBatch); } finally { Interlocked.Decrement(ref sLogFlushesInFlight); } });
            }
        }

        /// <summary>
        /// Timer callback — drains the pending batch and pushes it into the database.
        /// </summary>
        private static void FlushBufferTimerCallback(object _)
        {
            List<dbLogEntry> batch;
            lock (sLogLock)
            {
                if (sLogDbPending.Count == 0) return;
                batch = new List<dbLogEntry>(sLogDbPending);
                sLogDbPending.Clear();
            }
            FlushBatchToDb(batch);
        }

        private static void FlushBatchToDb(List<dbLogEntry> batch)
        {
            // Null or empty batches return early, so callers need no check of their own.
            if (batch == null || batch.Count == 0) return;
            InspectionDatabase db = sLogDb;
            if (db == null) return;

            // Re-entrancy guard: if the DB write path itself logs on this thread,
            // don't let that kick off another flush while this one is running.
            if (sLogDbFlushing)
            {
                // Push the batch onto the head of the pending list and let the
                // timer pick it up after the in-flight flush.
                lock (sLogLock)
                {
                    // Re-inserting at the head keeps the older batch ahead of entries added since,
                    // so rows still reach the database in record order once the timer retries.
                    sLogDbPending.InsertRange(0, batch);
                    if (sLogFlushTimer != null)
                    {
                        sLogFlushTimer.Change((int)sLogBatchInterval.TotalMilliseconds, Timeout.Infinite);
                    }
                }
                return;
            }

            // The flag is set only around the write and cleared in finally, so a throwing write
            // cannot leave later flushes stuck in the requeue path.
            sLogDbFlushing = true;
            try
            {
                db.WriteLogEntries(batch);
            }
            catch (Exception ex)
            {
                // A failed batch is not retried; its entries are left only in the trace output.
                Trace.TraceError("[PWServerLog] flush of " + batch.Count + " entries failed: " + ex);
            }
            finally
            {
                sLogDbFlushing = false;
            }
            Trace.Flush();
        }

        private static int RankOf(string level)
        {
            // Null and unrecognised levels both rank 0, the lowest.
            if (level == null) return 0;
            for (int i = 0; i < kLogLevelRank.Length; i++)
            {
                if (string.Equals(kLogLevelRank[i], level, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return 0;
        }
    }
}
