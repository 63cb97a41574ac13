/*
 * Times one startup scan window by taking baselines of the shared SessionStats parse counter, the
 * stopwatch and the queue busy and capacity ticks in Begin, then logging the differences in
 * Complete or Interrupt. Begin must run first: Complete and Interrupt return at once until it has,
 * and once Interrupt closes the window, Begin and Complete do nothing until Reset. All state is
 * static and guarded by syncRoot; figures are copied into locals under the lock and logged outside
 * it. First-scan results are also written as database variables, which LoadPersistedResults reads
 * back and GetSnapshot returns beside the live figures.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using VaCodeInspectionsPWServer.Properties;

namespace TelvoVan.VaCodeInspections.PWServer
{
	internal static class StartupScanTracker
	{
		/// <summary>
		/// These five names are the keys under which the first-scan figures are stored as
		/// variables.
		/// </summary>
		internal const string FirstScanItems = "FirstScanItems";

		internal const string FirstScan_ms = "FirstScan_ms";

		internal const string FirstScanAt = "FirstScanAt";

		internal const string FirstScanSlotsBusy_ms = "FirstScanSlotsBusy_ms";

		internal const string FirstScanSlotsCap_ms = "FirstScanSlotsCap_ms";

		internal const string FirstScanLabel = "first scan";

		internal const string CatchUpLabel = "startup catch-up";

		/// <summary>
		/// started, closed and reported describe the window: it is running while started and not
		/// closed, and a result has been logged once reported is set.
		/// </summary>
		private static bool started;

		private static bool closed;

		private static bool isFirstScan;

		private static bool reported;

		private static bool interrupted;

		private static long startTimestamp;

		private static long startParses;

		private static long reportedItems;

		private static long reportedMs;

		private static long startBusyTicks;

		private static long startCapacityTicks;

		private static long slotsBusyMs;

		private static long slotsCapMs;

		/// <summary>
		/// The saved fields hold the last persisted first-scan result, which is kept apart from the
		/// live figures of this session.
		/// </summary>
		private static long savedItems;

		private static long savedMs;

		private static long savedSlotsBusyMs;

		private static long savedSlotsCapMs;

		private static readonly object syncRoot = new object();

		private static string savedAt = "";

		/// <summary>
		/// Returns every field to its initial state, so that Begin can open a new window
		/// afterwards.
		/// </summary>
		internal static void Reset()
		{
			lock (syncRoot)
			{
				interrupted = reported = isFirstScan = closed = started = false;
				reportedMs = reportedItems = startParses = startTimestamp = 0L;
				slotsCapMs = slotsBusyMs = startCapacityTicks = startBusyTicks = 0L;
				savedItems = savedMs = 0L;
				savedSlotsBusyMs = savedSlotsCapMs = 0L;
				savedAt = "";
			}
		}

		internal static void LoadPersistedResults(PWCIDbContext context)
		{
			// Any exception, such as one thrown by a Vars lookup, leaves the saved fields as they
			// were.
			try
			{
				string itemsText = context.Vars.Find(FirstScanItems)?.Value;
				string msText = context.Vars.Find(FirstScan_ms)?.Value;
				string atText = context.Vars.Find(FirstScanAt)?.Value;
				string busyMsText = context.Vars.Find(FirstScanSlotsBusy_ms)?.Value;
				string capMsText = context.Vars.Find(FirstScanSlotsCap_ms)?.Value;
				lock (syncRoot)
				{
					long items;
					// A missing variable gives null text, which TryParse rejects, so its figure
					// becomes 0.
					savedItems = (long.TryParse(itemsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out items) ? items : 0);
					long ms;
					savedMs = (long.TryParse(msText, NumberStyles.Integer, CultureInfo.InvariantCulture, out ms) ? ms : 0);
					long busyMs;
					savedSlotsBusyMs = (long.TryParse(busyMsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out busyMs) ? busyMs : 0);
					long capMs;
					savedSlotsCapMs = (long.TryParse(capMsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out capMs) ? capMs : 0);
					savedAt = atText ?? "";
				}
			}
			catch
			{
			}
		}

		internal static void Begin(bool firstScan)
		{
			lock (syncRoot)
			{
				// Only the first call after Reset takes the baselines; later calls cannot move
				// them.
				if (started || closed)
				{
					return;
				}
				started = true;
				isFirstScan = firstScan;
				startTimestamp = Stopwatch.GetTimestamp();
				startParses = Interlocked.Read(ref SessionStats.ClangTidyParses);
				startBusyTicks = Interlocked.Read(ref SessionStats.QueueBusyTicks);
				startCapacityTicks = Interlocked.Read(ref SessionStats.QueueCapacityTicks);
			}
			PwServerLog.LogDetail("Startup", (firstScan ? FirstScanLabel : CatchUpLabel) + " started.");
		}

		internal static void Complete(InspectionDatabase database)
		{
			long items;
			long elapsedMs;
			long added;
			long busyMs;
			long capMs;
			bool firstScan;
			bool firstReport;
			lock (syncRoot)
			{
				if (!started || closed)
				{
					return;
				}
				// The clamp keeps the count from going negative when the counter reads below the
				// baseline.
				items = Math.Max(0L, Interlocked.Read(ref SessionStats.ClangTidyParses) - startParses);
				// With a Frequency of 10,000,000, a gap of 25,000,000 ticks gives 2500 ms.
				elapsedMs = (Stopwatch.GetTimestamp() - startTimestamp) * 1000 / Stopwatch.Frequency;
				added = items - reportedItems;
				// A repeat call that finds no new parses logs nothing. The first call always logs,
				// even when items is 0.
				if (reported && added <= 0)
				{
					return;
				}
				// ReadSlotTimes reads the baselines, so it is called only while syncRoot is held.
				ReadSlotTimes(out busyMs, out capMs);
				reportedItems = items;
				reportedMs = elapsedMs;
				slotsBusyMs = busyMs;
				slotsCapMs = capMs;
				firstScan = isFirstScan;
				firstReport = !reported;
				reported = true;
			}
			string label = (firstScan ? FirstScanLabel : CatchUpLabel);
			if (firstReport)
			{
				if (items == 0L)
				{
					PwServerLog.LogInfo("Startup", Capitalize(label) + " complete: nothing needed reparsing (" + FormatDuration(elapsedMs) + ").");
				}
				else
				{
					// items is above zero on this branch, so the integer average cannot divide by
					// zero; 2500 ms over 4 items logs "avg 625 ms/item".
					PwServerLog.LogInfo("Startup", string.Format("{0} complete: {1} item(s) in {2}", Capitalize(label), items, FormatDuration(elapsedMs)) + string.Format(" (avg {0} ms/item{1}).", elapsedMs / items, FormatSlotUsage(busyMs, capMs)));
				}
			}
			else
			{
				PwServerLog.LogInfo("Startup", string.Format("{0}: a later solution batch added {1} item(s); total now {2} in {3}.", Capitalize(label), added, items, FormatDuration(elapsedMs)));
			}
			// Each later batch that adds items saves the result again, so the stored figures
			// always cover the whole first scan so far.
			if (firstScan && items > 0)
			{
				SaveFirstScanResult(database, items, elapsedMs, busyMs, capMs);
			}
		}

		internal static void Interrupt(string reason)
		{
			bool counted;
			long items = 0L;
			long elapsedMs = 0L;
			bool firstScan = false;
			lock (syncRoot)
			{
				if (!started || closed)
				{
					return;
				}
				// Closing the window here makes all later Begin, Complete and Interrupt calls
				// return at once.
				closed = true;
				// Once Complete has logged a result, that result stands, and Interrupt only closes
				// the window.
				counted = !reported;
				if (counted)
				{
					items = Math.Max(0L, Interlocked.Read(ref SessionStats.ClangTidyParses) - startParses);
					elapsedMs = (Stopwatch.GetTimestamp() - startTimestamp) * 1000 / Stopwatch.Frequency;
					ReadSlotTimes(out slotsBusyMs, out slotsCapMs);
					reportedItems = items;
					reportedMs = elapsedMs;
					reported = true;
					interrupted = true;
					firstScan = isFirstScan;
				}
			}
			if (counted)
			{
				PwServerLog.LogInfo("Startup", Capitalize(firstScan ? FirstScanLabel : CatchUpLabel) + " interrupted by the user" + string.Format(" ({0}) after {1} item(s) in {2}; the parsing continues, but this load has no clean figure.", reason, items, FormatDuration(elapsedMs)));
			}
			else
			{
				PwServerLog.LogDetail("Startup", "startup window closed (" + reason + ").");
			}
		}

		internal static void GetSnapshot(out string label, out long items, out long elapsedMs, out bool running, out bool isReported, out bool isInterrupted, out long busyMs, out long capMs, out long firstItems, out long firstMs, out string firstAt, out long firstBusyMs, out long firstCapMs)
		{
			lock (syncRoot)
			{
				// The label is empty until Begin has run at least once.
				label = ((started || reported) ? (isFirstScan ? FirstScanLabel : CatchUpLabel) : "");
				items = reportedItems;
				elapsedMs = reportedMs;
				running = started && !closed;
				isReported = reported;
				isInterrupted = interrupted;
				busyMs = slotsBusyMs;
				capMs = slotsCapMs;
				firstItems = savedItems;
				firstMs = savedMs;
				firstAt = savedAt ?? "";
				firstBusyMs = savedSlotsBusyMs;
				firstCapMs = savedSlotsCapMs;
			}
		}

		private static void ReadSlotTimes(out long busyMs, out long capacityMs)
		{
			// The busy and capacity times are measured only since Begin, with each difference
			// clamped at zero.
			busyMs = TicksToMs(Math.Max(0L, Interlocked.Read(ref SessionStats.QueueBusyTicks) - startBusyTicks));
			capacityMs = TicksToMs(Math.Max(0L, Interlocked.Read(ref SessionStats.QueueCapacityTicks) - startCapacityTicks));
		}

		private static long TicksToMs(long ticks)
		{
			return ticks * 1000 / Stopwatch.Frequency;
		}

		private static string FormatSlotUsage(long busyMs, long capacityMs)
		{
			// A zero capacity returns an empty suffix and so avoids a division by zero; busy 3000
			// ms against a capacity of 4000 ms gives ", slots 75% busy".
			if (capacityMs > 0)
			{
				return string.Format(CultureInfo.InvariantCulture, ", slots {0:0}% busy", 100.0 * busyMs / capacityMs);
			}
			return "";
		}

		private static void SaveFirstScanResult(InspectionDatabase database, long items, long elapsedMs, long busyMs, long capacityMs)
		{
			if (database != null)
			{
				// The round-trip "o" format records the time in UTC. LoadPersistedResults keeps
				// this text as it is and does not parse it.
				string scanAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
				try
				{
					database.SetVariable(FirstScanItems, items.ToString(CultureInfo.InvariantCulture));
					database.SetVariable(FirstScan_ms, elapsedMs.ToString(CultureInfo.InvariantCulture));
					database.SetVariable(FirstScanAt, scanAt);
					database.SetVariable(FirstScanSlotsBusy_ms, busyMs.ToString(CultureInfo.InvariantCulture));
					database.SetVariable(FirstScanSlotsCap_ms, capacityMs.ToString(CultureInfo.InvariantCulture));
				}
				catch (Exception ex)
				{
					PwServerLog.LogWarning("Startup", "Could not record the first-scan result: " + ex.Message);
					// If writing fails, the saved fields keep their earlier values, so GetSnapshot
					// never reports a result that was not stored.
					return;
				}
				lock (syncRoot)
				{
					savedItems = items;
					savedMs = elapsedMs;
					savedSlotsBusyMs = busyMs;
					savedSlotsCapMs = capacityMs;
					savedAt = scanAt;
				}
			}
		}

		private static string Capitalize(string s)
		{
			if (!string.IsNullOrEmpty(s))
			{
				// For example, "first scan" becomes "First scan".
				return char.ToUpperInvariant(s[0]) + s.Substring(1);
			}
			return s;
		}

		internal static string FormatDuration(long ms)
		{
			if (ms < 1000)
			{
				return string.Format("{0} ms", ms);
			}
			if (ms < 60000)
			{
				// 2500 ms gives "2.5 s". Values below 1000 ms are shown as whole milliseconds.
				return string.Format(CultureInfo.InvariantCulture, "{0:0.0} s", ms / 1000.0);
			}
			long seconds = ms / 1000;
			// 125000 ms is 125 seconds, which gives "2m 05s".
			return string.Format(CultureInfo.InvariantCulture, "{0}m {1:00}s", seconds / 60, seconds % 60);
		}
	}
}
