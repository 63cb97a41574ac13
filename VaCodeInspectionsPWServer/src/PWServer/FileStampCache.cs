/*
 * Keeps the size and write time last remembered for each path, compared case-insensitively, so a
 * caller can tell whether a dbFile still carries those same values; a file with no path, size or
 * time is never remembered and never reported current.
 */
using System;
using System.Collections.Concurrent;


namespace TelvoVan.VaCodeInspections.PWServer {


/// <summary>
/// Remembers the size and write time last seen for each file path.
/// </summary>
internal static class FileStampCache
{
	static readonly ConcurrentDictionary<string, (long, DateTimeOffset)> _stamps =
		new ConcurrentDictionary<string, (long, DateTimeOffset)>(StringComparer.OrdinalIgnoreCase);

	public static bool IsCurrent(dbFile aFile)
	{
		if (aFile == null || aFile.Path == null)
			return false;
		if (!aFile.Size.HasValue || !aFile.LastModified.HasValue)
			return false;
		if (!_stamps.TryGetValue(aFile.Path, out var stamp))
			return false;
		return stamp.Item1 == aFile.Size.Value && stamp.Item2 == aFile.LastModified.Value;
	}

	public static void Remember(dbFile aFile)
	{
		if (aFile?.Path == null || !aFile.Size.HasValue || !aFile.LastModified.HasValue)
			return;
		// Overwrites any earlier stamp for the same path.
		_stamps[aFile.Path] = (aFile.Size.Value, aFile.LastModified.Value);
	}

	public static void Clear()
	{
		_stamps.Clear();
	}
}


}
