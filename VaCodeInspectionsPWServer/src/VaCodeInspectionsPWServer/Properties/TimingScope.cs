/*
 * Measures how long named server stages take and adds the totals to shared SessionStats counters.
 * A caller gets a TimingScope from the StartTiming method for a stage and runs the stage inside a
 * using block. Dispose then works out the elapsed milliseconds and hands them to a delegate cached
 * in a static field of the nested TimingSinks class. That delegate calls one TimingSinks method,
 * which adds the time with Interlocked and, for nine of the 29 stages, also increments a count.
 * Because the counters are static and shared, scopes on different threads can overlap, and Dispose
 * then calls SessionStats.StartSession.
 */
using System.Diagnostics;
using System;
using System.Threading;

namespace VaCodeInspectionsPWServer.Properties
{
    /// <summary>
    /// Times one stage from construction to Dispose and adds the elapsed milliseconds to one
    /// SessionStats counter. Obtain an instance only from a StartTiming method and wrap it in a
    /// using block. The start timestamp is taken when the field initializer runs, so the measured
    /// time includes everything up to Dispose.
    /// </summary>
    internal sealed class TimingScope : IDisposable
    {
        /// <summary>
        /// Holds raw Stopwatch ticks, not milliseconds; Dispose converts them using
        /// Stopwatch.Frequency.
        /// </summary>
        private readonly long startTimestamp = Stopwatch.GetTimestamp();
        /// <summary>
        /// Points at a method of TimingSinks.Instance chosen by the StartTiming method, and that
        /// method decides which SessionStats counter receives the elapsed time.
        /// </summary>
        private readonly Action<long> sink;
        /// <summary>
        /// Set on the first Dispose, so a later Dispose returns at once and one scope never adds
        /// its stage time twice.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Holds one stateless instance, plus one lazily created delegate per stage so repeated
        /// StartTiming calls reuse a delegate instead of allocating a new one each time.
        /// </summary>
        [Serializable]
        private sealed class TimingSinks
        {
            /// <summary>
            /// Every sink delegate is bound to this object, and the class has no instance fields,
            /// so one shared object serves all stages.
            /// </summary>
            public static readonly TimingScope.TimingSinks Instance = new();

            /// <summary>
            /// Each stage's sink is set on the first call of its StartTiming method. If two threads
            /// race, both write an equivalent delegate, so whichever write wins is harmless.
            /// </summary>
            public static Action<long> TaskRunSink;

            public static Action<long> ClangTidyParseSink;

            public static Action<long> ChildStartSink;

            public static Action<long> ChildSetupSink;

            public static Action<long> ChildParseSink;

            public static Action<long> ChildStopSink;

            public static Action<long> ChildSpawnSink;

            public static Action<long> ChildAcquireSink;

            public static Action<long> ParserDestroySink;

            public static Action<long> ClaimCleanupSink;

            public static Action<long> StopInstanceSink;

            public static Action<long> WaitExitSink;

            public static Action<long> DeleteTempSink;

            public static Action<long> ResultStoreSink;

            public static Action<long> DebugCompressSink;

            public static Action<long> IncludeDepsUpdateSink;

            public static Action<long> IncludeDepsHoldSink;

            public static Action<long> StoreHoldSink;

            public static Action<long> StoreDeleteSink;

            public static Action<long> StoreSaveSink;

            public static Action<long> BufferProvenanceHoldSink;

            public static Action<long> ParseTaskOverheadHoldSink;

            public static Action<long> IncludeDepsLoadSink;

            public static Action<long> IncludeDepsScanSink;

            public static Action<long> IncludeDepsSaveSink;

            public static Action<long> ParseTaskOverheadSink;

            public static Action<long> SolutionUpdateSink;

            public static Action<long> DatabaseUpdateSink;

            public static Action<long> DatabaseCleanupSink;

            /// <summary>
            /// The Add...TimeAndCount methods add the time and also increment a call counter, so
            /// an average per call can be derived. The Add...Time methods add only the time.
            /// Every update uses Interlocked so concurrent scopes never lose an addition.
            /// </summary>
            internal void AddTaskRunTimeAndCount(long elapsedMs)
            {
                // Worked example: if three task runs take 200, 300 and 400 ms, TasksTimeMs ends at
                // 900 and TasksRun at 3, which gives an average of 300 ms per run.
                Interlocked.Add(ref SessionStats.TasksTimeMs, elapsedMs);
                // The add and the increment are two separate atomic steps, so a reader between
                // them can briefly see the time without its count.
                Interlocked.Increment(ref SessionStats.TasksRun);
            }

            internal void AddClangTidyParseTimeAndCount(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.ClangTidyMs, elapsedMs);
                Interlocked.Increment(ref SessionStats.ClangTidyParses);
            }

            internal void AddChildStartTime(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.ChildStartMs, elapsedMs);
            }

            internal void AddChildSetupTime(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.ChildSetupMs, elapsedMs);
            }

            internal void AddChildParseTime(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.ChildParseMs, elapsedMs);
            }

            internal void AddChildStopTime(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.ChildStopMs, elapsedMs);
            }

            internal void AddChildSpawnTime(long elapsedMs)
            {
                // ChildSpawn and ChildAcquire write to SpawnMs and AcquireMs, which drop the Child
                // prefix, so look for those names when tracing these totals.
                Interlocked.Add(ref SessionStats.SpawnMs, elapsedMs);
            }

            internal void AddChildAcquireTime(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.AcquireMs, elapsedMs);
            }

            internal void AddParserDestroyTime(long elapsedMs)
            {
                // Writes to DestroyParserMs, whose name reverses the word order of the stage name.
                Interlocked.Add(ref SessionStats.DestroyParserMs, elapsedMs);
            }

            internal void AddClaimCleanupTime(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.ClaimCleanupMs, elapsedMs);
            }

            internal void AddStopInstanceTime(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.StopInstanceMs, elapsedMs);
            }

            internal void AddWaitExitTime(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.WaitExitMs, elapsedMs);
            }

            internal void AddDeleteTempTime(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.DeleteTempMs, elapsedMs);
            }

            internal void AddResultStoreTimeAndCount(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.StoreTimeMs, elapsedMs);
                // Only the ResultStore stage increments Stores; the StoreHold, StoreDelete and
                // StoreSave stages add to their own counters without counting.
                Interlocked.Increment(ref SessionStats.Stores);
            }

            internal void AddDebugCompressTimeAndCount(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.DebugCompressionMs, elapsedMs);
                Interlocked.Increment(ref SessionStats.DebugCompressions);
            }

            internal void AddIncludeDepsUpdateTimeAndCount(long elapsedMs)
            {
                // IncludeDepsUpdate is the only IncludeDeps stage that keeps a count alongside its
                // time.
                Interlocked.Add(ref SessionStats.IncludeDepsUpdateMs, elapsedMs);
                Interlocked.Increment(ref SessionStats.IncludeDepsUpdates);
            }

            internal void AddIncludeDepsHoldTime(long elapsedMs)
            {
                // The IncludeDeps Hold, Load, Scan and Save stages write to LockHeldMs,
                // LockLoadMs, LockScanMs and LockSaveMs, so their totals appear under Lock names
                // and not under IncludeDeps names.
                Interlocked.Add(ref SessionStats.LockHeldMs, elapsedMs);
            }

            internal void AddStoreHoldTime(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.StoreHoldMs, elapsedMs);
            }

            internal void AddStoreDeleteTime(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.StoreDeleteMs, elapsedMs);
            }

            internal void AddStoreSaveTime(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.StoreSaveMs, elapsedMs);
            }

            internal void AddBufferProvenanceHoldTime(long elapsedMs)
            {
                // Writes to ProvenanceHoldMs, which drops the Buffer prefix of the stage name.
                Interlocked.Add(ref SessionStats.ProvenanceHoldMs, elapsedMs);
            }

            internal void AddParseTaskOverheadHoldTime(long elapsedMs)
            {
                // Writes to OverheadHoldMs, which is separate from ParseTaskOverheadMs; this hold
                // stage adds time but never touches the ParseTaskOverheads count.
                Interlocked.Add(ref SessionStats.OverheadHoldMs, elapsedMs);
            }

            internal void AddIncludeDepsLoadTime(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.LockLoadMs, elapsedMs);
            }

            internal void AddIncludeDepsScanTime(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.LockScanMs, elapsedMs);
            }

            internal void AddIncludeDepsSaveTime(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.LockSaveMs, elapsedMs);
            }

            internal void AddParseTaskOverheadTimeAndCount(long elapsedMs)
            {
                // Unlike the hold stage above, this stage fills both ParseTaskOverheadMs and the
                // ParseTaskOverheads count.
                Interlocked.Add(ref SessionStats.ParseTaskOverheadMs, elapsedMs);
                Interlocked.Increment(ref SessionStats.ParseTaskOverheads);
            }

            internal void AddSolutionUpdateTimeAndCount(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.SolutionUpdateMs, elapsedMs);
                Interlocked.Increment(ref SessionStats.SolutionUpdates);
            }

            internal void AddDatabaseUpdateTimeAndCount(long elapsedMs)
            {
                // The database stages write to the Db-prefixed pairs DbUpdateMs with DbUpdates and
                // DbCleanupMs with DbCleanups.
                Interlocked.Add(ref SessionStats.DbUpdateMs, elapsedMs);
                Interlocked.Increment(ref SessionStats.DbUpdates);
            }

            internal void AddDatabaseCleanupTimeAndCount(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.DbCleanupMs, elapsedMs);
                Interlocked.Increment(ref SessionStats.DbCleanups);
            }
        }

        /// <summary>
        /// Each StartTiming method returns a scope bound to the counter of its stage. If a stage
        /// is added, it needs a new sink field, sink method and StartTiming method named after
        /// the stage.
        /// </summary>
        public static TimingScope StartTimingTaskRun()
        {
            // On the first call the field is null, so the method group is turned into a new
            // delegate, stored and passed on. Every later call passes the stored delegate and
            // allocates only the scope.
            return new TimingScope(TimingSinks.TaskRunSink ??= (TimingSinks.Instance.AddTaskRunTimeAndCount));
        }

        public static TimingScope StartTimingClangTidyParse()
        {
            return new TimingScope(TimingSinks.ClangTidyParseSink ??= (TimingSinks.Instance.AddClangTidyParseTimeAndCount));
        }

        public static TimingScope StartTimingChildStart()
        {
            // Time-only stages follow the same caching pattern; their scopes add milliseconds but
            // no call count.
            return new TimingScope(TimingSinks.ChildStartSink ??= (TimingSinks.Instance.AddChildStartTime));
        }

        public static TimingScope StartTimingChildSetup()
        {
            return new TimingScope(TimingSinks.ChildSetupSink ??= (TimingSinks.Instance.AddChildSetupTime));
        }

        public static TimingScope StartTimingChildParse()
        {
            return new TimingScope(TimingSinks.ChildParseSink ??= (TimingSinks.Instance.AddChildParseTime));
        }

        public static TimingScope StartTimingChildStop()
        {
            return new TimingScope(TimingSinks.ChildStopSink ??= (TimingSinks.Instance.AddChildStopTime));
        }

        public static TimingScope StartTimingChildSpawn()
        {
            return new TimingScope(TimingSinks.ChildSpawnSink ??= (TimingSinks.Instance.AddChildSpawnTime));
        }

        public static TimingScope StartTimingChildAcquire()
        {
            return new TimingScope(TimingSinks.ChildAcquireSink ??= (TimingSinks.Instance.AddChildAcquireTime));
        }

        public static TimingScope StartTimingParserDestroy()
        {
            return new TimingScope(TimingSinks.ParserDestroySink ??= (TimingSinks.Instance.AddParserDestroyTime));
        }

        public static TimingScope StartTimingClaimCleanup()
        {
            return new TimingScope(TimingSinks.ClaimCleanupSink ??= (TimingSinks.Instance.AddClaimCleanupTime));
        }

        public static TimingScope StartTimingStopInstance()
        {
            return new TimingScope(TimingSinks.StopInstanceSink ??= (TimingSinks.Instance.AddStopInstanceTime));
        }

        public static TimingScope StartTimingWaitExit()
        {
            return new TimingScope(TimingSinks.WaitExitSink ??= (TimingSinks.Instance.AddWaitExitTime));
        }

        public static TimingScope StartTimingDeleteTemp()
        {
            return new TimingScope(TimingSinks.DeleteTempSink ??= (TimingSinks.Instance.AddDeleteTempTime));
        }

        public static TimingScope StartTimingResultStore()
        {
            // ResultStore is the store stage that counts; the other store scopes add time only.
            return new TimingScope(TimingSinks.ResultStoreSink ??= (TimingSinks.Instance.AddResultStoreTimeAndCount));
        }

        public static TimingScope StartTimingDebugCompress()
        {
            return new TimingScope(TimingSinks.DebugCompressSink ??= (TimingSinks.Instance.AddDebugCompressTimeAndCount));
        }

        public static TimingScope StartTimingIncludeDepsUpdate()
        {
            return new TimingScope(TimingSinks.IncludeDepsUpdateSink ??= (TimingSinks.Instance.AddIncludeDepsUpdateTimeAndCount));
        }

        public static TimingScope StartTimingIncludeDepsHold()
        {
            return new TimingScope(TimingSinks.IncludeDepsHoldSink ??= (TimingSinks.Instance.AddIncludeDepsHoldTime));
        }

        public static TimingScope StartTimingStoreHold()
        {
            return new TimingScope(TimingSinks.StoreHoldSink ??= (TimingSinks.Instance.AddStoreHoldTime));
        }

        public static TimingScope StartTimingStoreDelete()
        {
            return new TimingScope(TimingSinks.StoreDeleteSink ??= (TimingSinks.Instance.AddStoreDeleteTime));
        }

        public static TimingScope StartTimingStoreSave()
        {
            return new TimingScope(TimingSinks.StoreSaveSink ??= (TimingSinks.Instance.AddStoreSaveTime));
        }

        public static TimingScope StartTimingBufferProvenanceHold()
        {
            return new TimingScope(TimingSinks.BufferProvenanceHoldSink ??= (TimingSinks.Instance.AddBufferProvenanceHoldTime));
        }

        public static TimingScope StartTimingParseTaskOverheadHold()
        {
            return new TimingScope(TimingSinks.ParseTaskOverheadHoldSink ??= (TimingSinks.Instance.AddParseTaskOverheadHoldTime));
        }

        public static TimingScope StartTimingIncludeDepsLoad()
        {
            return new TimingScope(TimingSinks.IncludeDepsLoadSink ??= (TimingSinks.Instance.AddIncludeDepsLoadTime));
        }

        public static TimingScope StartTimingIncludeDepsScan()
        {
            return new TimingScope(TimingSinks.IncludeDepsScanSink ??= (TimingSinks.Instance.AddIncludeDepsScanTime));
        }

        public static TimingScope StartTimingIncludeDepsSave()
        {
            return new TimingScope(TimingSinks.IncludeDepsSaveSink ??= (TimingSinks.Instance.AddIncludeDepsSaveTime));
        }

        public static TimingScope StartTimingParseTaskOverhead()
        {
            // Kept separate from StartTimingParseTaskOverheadHold, because the two feed different
            // counters and only this one counts calls.
            return new TimingScope(TimingSinks.ParseTaskOverheadSink ??= (TimingSinks.Instance.AddParseTaskOverheadTimeAndCount));
        }

        public static TimingScope StartTimingSolutionUpdate()
        {
            return new TimingScope(TimingSinks.SolutionUpdateSink ??= (TimingSinks.Instance.AddSolutionUpdateTimeAndCount));
        }

        public static TimingScope StartTimingDatabaseUpdate()
        {
            return new TimingScope(TimingSinks.DatabaseUpdateSink ??= (TimingSinks.Instance.AddDatabaseUpdateTimeAndCount));
        }

        public static TimingScope StartTimingDatabaseCleanup()
        {
            return new TimingScope(TimingSinks.DatabaseCleanupSink ??= (TimingSinks.Instance.AddDatabaseCleanupTimeAndCount));
        }

        /// <summary>
        /// Private so that every scope gets its sink from one of the StartTiming methods. The sink
        /// must not be null, or Dispose ends up invoking a null delegate, which the catch block
        /// then hides.
        /// </summary>
        private TimingScope(Action<long> sink)
        {
            this.sink = sink;
        }

        /// <summary>
        /// Computes the elapsed milliseconds, passes them to the stage sink and then calls
        /// SessionStats.StartSession. All three steps happen only on the first call.
        /// </summary>
        public void Dispose()
        {
            if (this.disposed)
                return;
            // Set before the sink runs, so even if the sink throws, a later Dispose does not add
            // the time again.
            this.disposed = true;
            // Multiplying before dividing keeps the fraction of a second. With Frequency
            // 10,000,000 and 25,000,000 elapsed ticks, 25,000,000 * 1000 / 10,000,000 gives 2500
            // ms, while dividing first would give 2 * 1000 = 2000. Integer division truncates, so
            // fewer than 10,000 ticks at that frequency record 0 ms. At that frequency the product
            // stays within long range for roughly 29 years of elapsed time.
            var elapsedMs = (Stopwatch.GetTimestamp() - this.startTimestamp) * 1000L / Stopwatch.Frequency;
            try
            {
                // Any exception thrown by the sink is swallowed here, so leaving a using block
                // never throws from this call and the StartSession call below still runs.
                this.sink(elapsedMs);
            }
            catch
            {
            }
            // Runs on each first Dispose after the stage time has been handed to the sink, whether
            // or not the sink succeeded.
            SessionStats.StartSession();
        }
    }
}
