/*
 * Tracks one file on disk with the size, UTC write time and SHA-256 last recorded for it.
 * CheckFileChanges compares these with the file now on disk, updates them and reports what changed
 * as ProjectItemDirtyState flags, using a preloaded hash from FileContentCache when one matches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;

namespace TelvoVan.VaCodeInspections.PWServer {
internal class dbFile
{
	public int Id { get; set; }

	public string Path { get; set; }
	public string OriginalFileName { get; set; }
	public DateTimeOffset? LastModified { get; set; }
	public long? Size { get; set; }
	public string Sha256Hash { get; set; }
	public bool ParsedFromBuffer { get; set; }
	public string ParsedContentSha { get; set; }

	/// <summary>
	/// Held in memory only and never stored in the database.
	/// </summary>
	[NotMapped]
	internal bool? IsDirty;

	/// <summary>
	/// Checks file dirtiness and updates file attributes stored in dbFile.
	/// </summary>
	/// <returns>Dirty state information, and attribute deltas inside returned ProjectItemDirtyState structure.</returns>
	internal ProjectItemDirtyState CheckFileChanges()
	{
		void ClearState() { LastModified = null; Size = null; Sha256Hash = null; }

		try
		{
			var fi = new FileInfo(Path);
			if (!fi.Exists)
			{
				ClearState();
				return ProjectItemDirtyState.FileDoesntExist;
			}

			// Fast path: matching size and time skip hashing; a new record with a null Size always
			// falls through to the checks below.
			if (Size == fi.Length && LastModified == fi.LastWriteTimeUtc)
				return ProjectItemDirtyState.NotDirty;
			// Lazy, so the file is hashed at most once, and only if a branch below needs the
			// value.
			var sha = new Lazy<string>(() => {
				if (FileContentCache.TryGetHash(fi.FullName, fi.Length, fi.LastWriteTimeUtc.Ticks, out var cached))
					return cached;
				using (var open = fi.OpenRead()) {
					return ServerUtils.ComputeSha256HexFromStream(open); }
			});

			var ret = ProjectItemDirtyState.NotDirty;

			if (LastModified != fi.LastWriteTimeUtc)
			{
				LastModified = fi.LastWriteTimeUtc;
				// The file was touched but its content is the same: the new time is kept and
				// nothing is flagged.
				if (Sha256Hash == sha.Value)
					return ProjectItemDirtyState.NotDirty;
				ret |= ProjectItemDirtyState.FileTimeChanged;
			}

			if (Size != fi.Length)
				ret |= ProjectItemDirtyState.FileSizeChanged;
			if (Sha256Hash != sha.Value)
				ret |= ProjectItemDirtyState.FileSHAChanged;

			Size = fi.Length;
			Sha256Hash = sha.Value;
			return ret;
		}
		catch
		{
			// Any failure clears the stored stamps, so the next check starts from scratch.
			ClearState();
			return ProjectItemDirtyState.FileNotAccessible;
		}
	}

	public ICollection<dbProjectItemDependency> DependentProjectItems { get; set; } = new List<dbProjectItemDependency>();
}


}
