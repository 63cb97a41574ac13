using System.Collections.Generic;

namespace TelvoVan.VaCodeInspections.PWServer
{
	/// <summary>
	/// The state of each file: clean (no entry), queued or stale.
	/// </summary>
	internal static class FileStateRegistry
	{
		public const int Clean = 0;

		public const int Queued = 1;

		public const int Stale = 2;

		private static readonly object syncRoot = new object();

		private static readonly Dictionary<int, int> states = new Dictionary<int, int>();

		/// <summary>File state; lack of a record - <see cref="Clean"/></summary>
		public static int GetState(int fileId)
		{
			lock (syncRoot)
			{
				if (!states.TryGetValue(fileId, out var value))
				{
					return Clean;
				}
				return value;
			}
		}

		/// <summary>Set the state of the files; only <see cref="Queued"/> and <see cref="Stale"/> are accepted</summary>
		public static void SetState(IEnumerable<int> fileIds, int state)
		{
			// Any other value, including Clean, is ignored, so a file can return to Clean only
			// through ClearQueued or Reset.
			if (fileIds != null && (state == Queued || state == Stale))
			{
				lock (syncRoot)
				{
					foreach (int item in fileIds)
					{
						states[item] = state;
					}
				}
			}
		}

		/// <summary>
		/// Clear the files that are still queued; any other state is left as it is.
		/// </summary>
		public static void ClearQueued(IEnumerable<int> fileIds)
		{
			if (fileIds == null)
			{
				return;
			}
			lock (syncRoot)
			{
				foreach (int item in fileIds)
				{
					if (states.TryGetValue(item, out var value) && value == Queued)
					{
						states.Remove(item);
					}
				}
			}
		}

		public static void Reset()
		{
			lock (syncRoot)
			{
				states.Clear();
			}
		}
	}
}
