using System.Collections.Generic;
using System.Linq;

namespace TelvoVan.VaCodeInspections.PWServer
{
	/// <summary>
	/// Keeps the recent header changes; changes that share files are merged into one entry.
	/// </summary>
	internal static class HeaderImpactCache
	{
		/// <summary>
		/// The most entries kept; the oldest go first.
		/// </summary>
		private const int MaxEntries = 20;

		private static readonly object syncRoot = new object();

		private static readonly List<HeaderImpact> entries = new List<HeaderImpact>();

		private static int nextId = 1;

		/// <summary>
		/// Records a header change. If its affected items overlap an entry not yet handed out, they are merged into that entry.
		/// </summary>
		/// <returns>The id of the entry</returns>
		public static int Remember(int fileCount, string message, List<int> itemIds, List<int> fileIds)
		{
			itemIds = itemIds ?? new List<int>();
			fileIds = fileIds ?? new List<int>();
			lock (syncRoot)
			{
				if (itemIds.Count > 0)
				{
					foreach (HeaderImpact entry in entries)
					{
						// The closure captures itemIds after the null default is applied above,
						// so it never sees null.
						if (!entry.IsReturned && entry.ItemIds != null && entry.ItemIds.Any((int itemId) => itemIds.Contains(itemId)))
						{
							entry.ItemIds = entry.ItemIds.Union(itemIds).ToList();
							entry.FileIds = (entry.FileIds ?? new List<int>()).Union(fileIds).ToList();
							entry.FileCount = entry.ItemIds.Count;
							entry.Message = string.Format("A header change affects {0} file{1}. The answer is remembered for this header.", entry.FileCount, (entry.FileCount == 1) ? "" : "s");
							return entry.Id;
						}
					}
				}
				int id = nextId++;
				entries.Add(new HeaderImpact
				{
					Id = id,
					FileCount = fileCount,
					Message = message,
					ItemIds = itemIds,
					FileIds = fileIds
				});
				// The list is in insertion order, so removing from the front drops the oldest
				// entries. Merged entries do not move to the back.
				while (entries.Count > MaxEntries)
				{
					entries.RemoveAt(0);
				}
				return id;
			}
		}

		/// <summary>Snapshot of the entries; the entries returned take no further merges</summary>
		public static List<HeaderImpact> Snapshot()
		{
			lock (syncRoot)
			{
				// Marking entries as returned freezes their contents, so a caller holding the
				// snapshot does not see them change through later merges.
				foreach (HeaderImpact entry in entries)
				{
					entry.IsReturned = true;
				}
				return new List<HeaderImpact>(entries);
			}
		}

		/// <summary>Removes and returns the entry with the given id, or null</summary>
		public static HeaderImpact TakeById(int id)
		{
			// Removes the entry, so a later header change with the same headers creates a new
			// entry instead of merging.
			lock (syncRoot)
			{
				HeaderImpact impact = entries.FirstOrDefault((HeaderImpact entry) => entry.Id == id);
				if (impact != null)
				{
					entries.Remove(impact);
				}
				return impact;
			}
		}

		public static void Clear()
		{
			lock (syncRoot)
			{
				entries.Clear();
			}
		}
	}
}
