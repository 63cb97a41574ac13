/*
 * Hashes a batch of files in parallel ahead of time, so later change checks can look up a file's
 * SHA-256 instead of reading the file. Preload drops empty and case-insensitively repeated paths
 * and skips files that are missing or unreadable. It then publishes the finished dictionary in one
 * assignment and records its timing in SessionStats; Clear discards it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using VaCodeInspectionsPWServer.Properties;


namespace TelvoVan.VaCodeInspections.PWServer {


/// <summary>
/// Holds SHA-256 hashes of files computed up front, keyed by path, length and write time.
/// </summary>
internal static class FileContentCache
{
	static volatile Dictionary<string, string> _hashes;

	/// <summary>
	/// Length and write ticks are part of the key, so a file rewritten after the preload misses: a
	/// key of a.cpp|120|5000 no longer matches once the file grows to 130 bytes.
	/// </summary>
	static string MakeKey(string aPath, long aLength, long aTicks)
	{
		return aPath + "|" + aLength.ToString() + "|" + aTicks.ToString();
	}

	public static void Preload(IEnumerable<string> aPaths, CancellationToken aToken)
	{
		var loader = new HashLoader();
		var sw = Stopwatch.StartNew();
		loader.HashedCount = 0;
		loader.Hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		var unique = new List<string>();
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var path in aPaths)
		{
			if (!string.IsNullOrEmpty(path) && seen.Add(path))
				unique.Add(path);
		}
		// If the token is cancelled this throws before the assignment below, so the previously
		// published dictionary stays in place.
		Parallel.ForEach(unique,
			new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount), CancellationToken = aToken },
			loader.HashFile);
		_hashes = loader.Hashes;
		sw.Stop();
		Interlocked.Increment(ref SessionStats.Prewarms);
		Interlocked.Add(ref SessionStats.FilesHashed, loader.HashedCount);
		Interlocked.Add(ref SessionStats.PrewarmMs, sw.ElapsedMilliseconds);
		SessionStats.StartSession();
	}

	public static bool TryGetHash(string aPath, long aLength, long aTicks, out string aHash)
	{
		var hashes = _hashes;
		if (hashes != null)
			return hashes.TryGetValue(MakeKey(aPath, aLength, aTicks), out aHash);
		aHash = null;
		return false;
	}

	public static void Clear()
	{
		_hashes = null;
	}

	sealed class HashLoader
	{
		public Dictionary<string, string> Hashes;
		public int HashedCount;

		internal void HashFile(string aPath)
		{
			try
			{
				var fi = new FileInfo(aPath);
				if (!fi.Exists)
					return;
				long length = fi.Length;
				long ticks = fi.LastWriteTimeUtc.Ticks;
				string hash;
				using (var open = fi.OpenRead())
					hash = ServerUtils.ComputeSha256HexFromStream(open);
				lock (Hashes)
				{
					// Keyed by full path, so lookups must pass FileInfo.FullName as well.
					Hashes[MakeKey(fi.FullName, length, ticks)] = hash;
					HashedCount++;
				}
			}
			catch
			{
			}
		}
	}
}


}
