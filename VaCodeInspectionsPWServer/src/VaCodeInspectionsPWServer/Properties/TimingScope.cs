using System.Diagnostics;
using System;
using System.Threading;

namespace VaCodeInspectionsPWServer.Properties
{
    /// <summary>
    /// Times one stage from construction to Dispose and adds the elapsed milliseconds to one
    /// SessionStats counter. Obtain an instance only from a StartTimingN method and wrap it in a
    /// using block. The start timestamp is taken when the field initializer runs, so the measured
    /// time includes everything up to Dispose.
    /// </summary>
    internal sealed class TimingScope : IDisposable
    {
        /// <summary>
        /// Raw Stopwatch ticks, not milliseconds. Dispose converts them using Stopwatch.Frequency.
        /// </summary>
        private readonly long startTimestamp = Stopwatch.GetTimestamp();
        private readonly Action<long> sink;
        /// <summary>
        /// Not synchronized. One scope is meant to be disposed by one thread, while the counters it
        /// feeds are shared.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Holds one stateless instance, plus one lazily created delegate per stage so repeated
        /// StartTimingN calls reuse a delegate instead of allocating a new one each time.
        /// </summary>
        [Serializable]
        private sealed class TimingSinks
        {
            public static readonly TimingScope.TimingSinks Instance = new();

            /// <summary>
            /// Each CachedSinkN is set on the first StartTimingN call. If two threads race, both
            /// write an equivalent delegate, so whichever write wins is harmless.
            /// </summary>
            public static Action<long> CachedSink1;

            public static Action<long> CachedSink2;

            public static Action<long> CachedSink3;

            public static Action<long> CachedSink4;

            public static Action<long> CachedSink5;

            public static Action<long> CachedSink6;

            public static Action<long> CachedSink7;

            public static Action<long> CachedSink8;

            public static Action<long> CachedSink9;

            public static Action<long> CachedSink10;

            public static Action<long> CachedSink11;

            public static Action<long> CachedSink12;

            public static Action<long> CachedSink13;

            public static Action<long> CachedSink14;

            public static Action<long> CachedSink15;

            public static Action<long> CachedSink16;

            public static Action<long> CachedSink17;

            public static Action<long> CachedSink18;

            public static Action<long> CachedSink19;

            public static Action<long> CachedSink20;

            public static Action<long> CachedSink21;

            public static Action<long> CachedSink22;

            public static Action<long> CachedSink23;

            public static Action<long> CachedSink24;

            public static Action<long> CachedSink25;

            public static Action<long> CachedSink26;

            public static Action<long> CachedSink27;

            public static Action<long> CachedSink28;

            public static Action<long> CachedSink29;

            /// <summary>
            /// The AddElapsedTimeAndCount methods add the time and also increment a call counter,
            /// so an average per call can be derived. The AddElapsedTime methods add only the time.
            /// Every update uses Interlocked so concurrent scopes never lose an addition.
            /// </summary>
            internal void AddElapsedTimeAndCount1(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.TasksTimeMs, elapsedMs);
                Interlocked.Increment(ref SessionStats.TasksRun);
            }

            internal void AddElapsedTimeAndCount2(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.ClangTidyMs, elapsedMs);
                Interlocked.Increment(ref SessionStats.ClangTidyParses);
            }

            internal void AddElapsedTime3(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.ChildStartMs, elapsedMs);
            }

            internal void AddElapsedTime4(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.ChildSetupMs, elapsedMs);
            }

            internal void AddElapsedTime5(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.ChildParseMs, elapsedMs);
            }

            internal void AddElapsedTime6(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.ChildStopMs, elapsedMs);
            }

            internal void AddElapsedTime7(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.SpawnMs, elapsedMs);
            }

            internal void AddElapsedTime8(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.AcquireMs, elapsedMs);
            }

            internal void AddElapsedTime9(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.DestroyParserMs, elapsedMs);
            }

            internal void AddElapsedTime10(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.ClaimCleanupMs, elapsedMs);
            }

            internal void AddElapsedTime11(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.StopInstanceMs, elapsedMs);
            }

            internal void AddElapsedTime12(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.WaitExitMs, elapsedMs);
            }

            internal void AddElapsedTime13(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.DeleteTempMs, elapsedMs);
            }

            internal void AddElapsedTimeAndCount14(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.StoreTimeMs, elapsedMs);
                Interlocked.Increment(ref SessionStats.Stores);
            }

            internal void AddElapsedTimeAndCount15(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.DebugCompressionMs, elapsedMs);
                Interlocked.Increment(ref SessionStats.DebugCompressions);
            }

            internal void AddElapsedTimeAndCount16(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.IncludeDepsUpdateMs, elapsedMs);
                Interlocked.Increment(ref SessionStats.IncludeDepsUpdates);
            }

            internal void AddElapsedTime17(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.LockHeldMs, elapsedMs);
            }

            internal void AddElapsedTime18(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.StoreHoldMs, elapsedMs);
            }

            internal void AddElapsedTime19(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.StoreDeleteMs, elapsedMs);
            }

            internal void AddElapsedTime20(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.StoreSaveMs, elapsedMs);
            }

            internal void AddElapsedTime21(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.ProvenanceHoldMs, elapsedMs);
            }

            internal void AddElapsedTime22(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.OverheadHoldMs, elapsedMs);
            }

            internal void AddElapsedTime23(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.LockLoadMs, elapsedMs);
            }

            internal void AddElapsedTime24(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.LockScanMs, elapsedMs);
            }

            internal void AddElapsedTime25(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.LockSaveMs, elapsedMs);
            }

            internal void AddElapsedTimeAndCount26(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.ParseTaskOverheadMs, elapsedMs);
                Interlocked.Increment(ref SessionStats.ParseTaskOverheads);
            }

            internal void AddElapsedTimeAndCount27(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.SolutionUpdateMs, elapsedMs);
                Interlocked.Increment(ref SessionStats.SolutionUpdates);
            }

            internal void AddElapsedTimeAndCount28(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.DbUpdateMs, elapsedMs);
                Interlocked.Increment(ref SessionStats.DbUpdates);
            }

            internal void AddElapsedTimeAndCount29(long elapsedMs)
            {
                Interlocked.Add(ref SessionStats.DbCleanupMs, elapsedMs);
                Interlocked.Increment(ref SessionStats.DbCleanups);
            }
        }

        /// <summary>
        /// The StartTimingN methods return a scope bound to the counter of the same N. If a stage
        /// is added, it needs a new CachedSink field, sink method and StartTiming method that share
        /// the same N.
        /// </summary>
        public static TimingScope StartTiming1()
        {
            return new TimingScope(TimingSinks.CachedSink1 ??= (TimingSinks.Instance.AddElapsedTimeAndCount1));
        }

        public static TimingScope StartTiming2()
        {
            return new TimingScope(TimingSinks.CachedSink2 ??= (TimingSinks.Instance.AddElapsedTimeAndCount2));
        }

        public static TimingScope StartTiming3()
        {
            return new TimingScope(TimingSinks.CachedSink3 ??= (TimingSinks.Instance.AddElapsedTime3));
        }

        public static TimingScope StartTiming4()
        {
            return new TimingScope(TimingSinks.CachedSink4 ??= (TimingSinks.Instance.AddElapsedTime4));
        }

        public static TimingScope StartTiming5()
        {
            return new TimingScope(TimingSinks.CachedSink5 ??= (TimingSinks.Instance.AddElapsedTime5));
        }

        public static TimingScope StartTiming6()
        {
            return new TimingScope(TimingSinks.CachedSink6 ??= (TimingSinks.Instance.AddElapsedTime6));
        }

        public static TimingScope StartTiming7()
        {
            return new TimingScope(TimingSinks.CachedSink7 ??= (TimingSinks.Instance.AddElapsedTime7));
        }

        public static TimingScope StartTiming8()
        {
            return new TimingScope(TimingSinks.CachedSink8 ??= (TimingSinks.Instance.AddElapsedTime8));
        }

        public static TimingScope StartTiming9()
        {
            return new TimingScope(TimingSinks.CachedSink9 ??= (TimingSinks.Instance.AddElapsedTime9));
        }

        public static TimingScope StartTiming10()
        {
            return new TimingScope(TimingSinks.CachedSink10 ??= (TimingSinks.Instance.AddElapsedTime10));
        }

        public static TimingScope StartTiming11()
        {
            return new TimingScope(TimingSinks.CachedSink11 ??= (TimingSinks.Instance.AddElapsedTime11));
        }

        public static TimingScope StartTiming12()
        {
            return new TimingScope(TimingSinks.CachedSink12 ??= (TimingSinks.Instance.AddElapsedTime12));
        }

        public static TimingScope StartTiming13()
        {
            return new TimingScope(TimingSinks.CachedSink13 ??= (TimingSinks.Instance.AddElapsedTime13));
        }

        public static TimingScope StartTiming14()
        {
            return new TimingScope(TimingSinks.CachedSink14 ??= (TimingSinks.Instance.AddElapsedTimeAndCount14));
        }

        public static TimingScope StartTiming15()
        {
            return new TimingScope(TimingSinks.CachedSink15 ??= (TimingSinks.Instance.AddElapsedTimeAndCount15));
        }

        public static TimingScope StartTiming16()
        {
            return new TimingScope(TimingSinks.CachedSink16 ??= (TimingSinks.Instance.AddElapsedTimeAndCount16));
        }

        public static TimingScope StartTiming17()
        {
            return new TimingScope(TimingSinks.CachedSink17 ??= (TimingSinks.Instance.AddElapsedTime17));
        }

        public static TimingScope StartTiming18()
        {
            return new TimingScope(TimingSinks.CachedSink18 ??= (TimingSinks.Instance.AddElapsedTime18));
        }

        public static TimingScope StartTiming19()
        {
            return new TimingScope(TimingSinks.CachedSink19 ??= (TimingSinks.Instance.AddElapsedTime19));
        }

        public static TimingScope StartTiming20()
        {
            return new TimingScope(TimingSinks.CachedSink20 ??= (TimingSinks.Instance.AddElapsedTime20));
        }

        public static TimingScope StartTiming21()
        {
            return new TimingScope(TimingSinks.CachedSink21 ??= (TimingSinks.Instance.AddElapsedTime21));
        }

        public static TimingScope StartTiming22()
        {
            return new TimingScope(TimingSinks.CachedSink22 ??= (TimingSinks.Instance.AddElapsedTime22));
        }

        public static TimingScope StartTiming23()
        {
            return new TimingScope(TimingSinks.CachedSink23 ??= (TimingSinks.Instance.AddElapsedTime23));
        }

        public static TimingScope StartTiming24()
        {
            return new TimingScope(TimingSinks.CachedSink24 ??= (TimingSinks.Instance.AddElapsedTime24));
        }

        public static TimingScope StartTiming25()
        {
            return new TimingScope(TimingSinks.CachedSink25 ??= (TimingSinks.Instance.AddElapsedTime25));
        }

        public static TimingScope StartTiming26()
        {
            return new TimingScope(TimingSinks.CachedSink26 ??= (TimingSinks.Instance.AddElapsedTimeAndCount26));
        }

        public static TimingScope StartTiming27()
        {
            return new TimingScope(TimingSinks.CachedSink27 ??= (TimingSinks.Instance.AddElapsedTimeAndCount27));
        }

        public static TimingScope StartTiming28()
        {
            return new TimingScope(TimingSinks.CachedSink28 ??= (TimingSinks.Instance.AddElapsedTimeAndCount28));
        }

        public static TimingScope StartTiming29()
        {
            return new TimingScope(TimingSinks.CachedSink29 ??= (TimingSinks.Instance.AddElapsedTimeAndCount29));
        }

        /// <summary>
        /// Private so that every scope gets its sink from one of the StartTimingN methods. The sink
        /// must not be null, or Dispose ends up invoking a null delegate, which the catch block
        /// then hides.
        /// </summary>
        private TimingScope(Action<long> sink)
        {
            this.sink = sink;
        }

        public void Dispose()
        {
            // A second Dispose returns here, so each scope adds its elapsed time and any count to
            // the shared counters at most once.
            if (this.disposed)
                return;
            this.disposed = true;
            // Stopwatch ticks are converted to whole milliseconds by multiplying before dividing,
            // so sub-millisecond precision is kept until the final truncation. For example,
            // 2,500,000 ticks at a Frequency of 10,000,000 gives 2,500,000 * 1000 / 10,000,000 =
            // 250 ms. A scope shorter than one millisecond adds 0 to the time counter.
            var elapsedMs = (Stopwatch.GetTimestamp() - this.startTimestamp) * 1000L / Stopwatch.Frequency;
            // An exception thrown by the sink is swallowed, so Dispose never throws from a using
            // block and the call below still runs.
            try
            {
                this.sink(elapsedMs);
            }
            catch
            {
            }
            // This runs after every first Dispose, including when the sink threw.
            SessionStats.StartSession();
        }
    }
}
