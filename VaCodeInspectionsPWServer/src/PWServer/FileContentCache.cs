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
	static volatile Dictionary<string, string> _contents;

	static string MakeKey(string aPath, long aLength, long aTicks)
	{
		return aPath + "|" + aLength.ToString() + "|" + aTicks.ToString();
	}

	public static void Preload(IEnumerable<string> aPaths, CancellationToken aToken)
	{
		var loader = new ContentLoader();
		var sw = Stopwatch.StartNew();
		loader.LoadedCount = 0;
		loader.Contents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		var unique = new List<string>();
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var path in aPaths)
		{
			if (!string.IsNullOrEmpty(path) && seen.Add(path))
				unique.Add(path);
		}
		Parallel.ForEach(unique,
			new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount), CancellationToken = aToken },
			loader.LoadFile);
		_contents = loader.Contents;
		sw.Stop();
		Interlocked.Increment(ref SessionStats.Prewarms);
		Interlocked.Add(ref SessionStats.FilesHashed, (long)loader.LoadedCount);
		Interlocked.Add(ref SessionStats.PrewarmMs, sw.ElapsedMilliseconds);
		SessionStats.StartSession();
	}

	public static bool TryGetContent(string aPath, long aLength, long aTicks, out string aHash)
	{
		var contents = _contents;
		if (contents != null)
			return contents.TryGetValue(MakeKey(aPath, aLength, aTicks), out aHash);
		aHash = null;
		return false;
	}

	public static void Clear()
	{
		_contents = null;
	}

	sealed class ContentLoader
	{
		public Dictionary<string, string> Contents;
		public int LoadedCount;

		internal void LoadFile(string aPath)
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
				lock (Contents)
				{
					Contents[MakeKey(fi.FullName, length, ticks)] = hash;
					LoadedCount++;
				}
			}
			catch
			{
			}
		}
	}
}


}
