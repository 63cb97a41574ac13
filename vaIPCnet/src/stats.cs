/*
 * Client, Dispatcher and Server increment these process-wide counters atomically. GetStats reads
 * each one with Interlocked.Read into one log line.
 */
using System.Threading;

namespace vaIPCnet
{
	/// <summary>
	/// Counters of this process's IPC traffic, for the log.
	/// </summary>
	public static class stats
	{
		internal static long calls, crashes, starts, restarts, requestsServed, errorReplies;

		/// <summary>
		/// Interlocked keeps increments from concurrent threads from being lost.
		/// </summary>
		internal static void Count(ref long counter) => Interlocked.Increment(ref counter);

		public static string GetStats()
		{
			return $"calls={Interlocked.Read(ref calls)} crashes={Interlocked.Read(ref crashes)} serverStarts={Interlocked.Read(ref starts)} restarts={Interlocked.Read(ref restarts)}"
				+ $" requestsServed={Interlocked.Read(ref requestsServed)} errorReplies={Interlocked.Read(ref errorReplies)}";
		}
	}
}
