using System;
using System.Collections.Generic;


namespace TelvoVan.VaCodeInspections.PWServer {


/// <summary>
/// Changes to the stored results (re-stored or removed project items, renamed
/// projects) are deliberately transient: they are kept in memory only, bounded,
/// and versioned by one sequence number.
/// </summary>
static class ChangeLog {
	const int ItemChangeLimit = 1024;
	const int ProjectRenameLimit = 64;
	static long LowWater;
	static readonly object SyncRoot = new object();
	static readonly List<IntChangeRecord> ItemChanges = new List<IntChangeRecord>();
	static readonly List<StringChangeRecord> ProjectRenames = new List<StringChangeRecord>();
	static long Sequence = 1;
	struct IntChangeRecord
	{
		public long Version;
		public int ItemId;
		public int FirstFixId;
		public string FilePath;
		}

	struct StringChangeRecord
	{
		public long Version;
		public string OldName;
		public string NewName;
		}
	/// <summary>
	/// Remembers a project rename.
	/// </summary>
	public static void AddStringRecord(string aOldName, string aNewName)
	{
		if (string.IsNullOrEmpty(aOldName) ||
			string.IsNullOrEmpty(aNewName) ||
			aOldName == aNewName)
			return;
		lock (SyncRoot)
		{
			ProjectRenames.Add(new StringChangeRecord {
				Version = ++Sequence,
				OldName = aOldName,
				NewName = aNewName });
		while (ProjectRenames.Count > ProjectRenameLimit)
		{
			LowWater = Math.Max(LowWater, ProjectRenames[0].Version);
			ProjectRenames.RemoveAt(0);
		}
		}
	}

	/// <summary>Remembers one re-stored or removed project item.</summary>
	public static void AddIntRecord(int aProjectItemId, int aFirstFixId, string aFilePath)
	{
		lock (SyncRoot)
		{
			ItemChanges.Add(new IntChangeRecord{
				Version = ++Sequence,
				ItemId = aProjectItemId,
				FirstFixId = aFirstFixId,
				FilePath = aFilePath
			});
			while (ItemChanges.Count > ItemChangeLimit)
			{
				LowWater = Math.Max(LowWater, ItemChanges[0].Version);
				ItemChanges.RemoveAt(0);
			}
		}
	}

	/// <summary>Drops the item changes, so a reader of an older version starts over.</summary>
	public static void Reset()
	{
		lock (SyncRoot)
		{
			ItemChanges.Clear();
			LowWater = ++Sequence;
		}
	}

	/// <summary>
	/// Returns the records newer than aSince. aReset is set when aSince lies outside
	/// the range still held, so the caller has to start over.
	/// </summary>
	public static void GetChangesSince(long aSince, out long aCurrent, out List<(int, int)> aItems, out List<(string, string)> aRenames, out bool aReset)
	{
		lock (SyncRoot)
		{
			aCurrent = Sequence;
			aItems = new List<(int, int)>();
			aRenames = new List<(string, string)>();
			aReset = false;
			foreach (var rename in ProjectRenames)
			{
				if (rename.Version > aSince)
					aRenames.Add((rename.OldName, rename.NewName));
			}
			if (aSince == 0)
				return;
			if (aSince > Sequence || aSince < LowWater)
			{
				aReset = true;
				return;
			}
			foreach (var change in ItemChanges)
			{
				if (change.Version > aSince)
					aItems.Add((change.ItemId, change.FirstFixId));
			}
		}
	}

	/// <summary>
	/// Returns the distinct file paths changed after aSince. aReset is set when the
	/// range is no longer held or a change carries no path.
	/// </summary>
	public static void GetChangedNamesSince(long aSince, out long aCurrent, out List<string> aFilePaths, out bool aReset)
	{
		lock (SyncRoot)
		{
			aCurrent = Sequence;
			aFilePaths = new List<string>();
			aReset = false;
			if (aSince == 0)
				return;
			if (aSince > Sequence || aSince < LowWater)
			{
				aReset = true;
				return;
			}
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var change in ItemChanges)
			{
				if (change.Version <= aSince)
					continue;
				if (string.IsNullOrEmpty(change.FilePath))
				{
					aReset = true;
					aFilePaths.Clear();
					return;
				}
				if (seen.Add(change.FilePath))
					aFilePaths.Add(change.FilePath);
			}
		}
	}
}
}
