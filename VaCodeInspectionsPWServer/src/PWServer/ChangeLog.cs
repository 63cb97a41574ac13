using System;
using System.Collections.Generic;


namespace TelvoVan.VaCodeInspections.PWServer {


/// <summary>
/// Client-display suppressions are deliberately transient: they are kept in
/// memory only, bounded, and versioned by one sequence number.
/// </summary>
static class ChangeLog {
	const int ClientDisplaySuppressionLimit = 1024;
	const int BufferProvenanceLimit = 64;
	static long ClientDisplaySuppressionLowWater;
	static readonly object ClientDisplaySuppressionLock = new object();
	static readonly List<IntChangeRecord> ClientDisplaySuppressions = new List<IntChangeRecord>();
	static readonly List<StringChangeRecord> BufferProvenanceTransitions = new List<StringChangeRecord>();
	static long ClientDisplaySuppressionSequence = 1;
	struct IntChangeRecord
	{
		public long Version;
		public int First;
		public int Second;
		public string Text;
		}

	struct StringChangeRecord
	{
		public long Version;
		public string Left;
		public string Right;
		}
	/// <summary>
	/// Remembers active editor transitions.
	/// </summary>
	public static void AddStringRecord(string aPreviousContentSha, string aContentSha)
	{
		if (string.IsNullOrEmpty(aPreviousContentSha) ||
			string.IsNullOrEmpty(aContentSha) ||
			aPreviousContentSha == aContentSha)
			return;
		lock (ClientDisplaySuppressionLock)
		{
			BufferProvenanceTransitions.Add(new StringChangeRecord {
				Version = ++ClientDisplaySuppressionSequence,
				Left = aPreviousContentSha,
				Right = aContentSha });
		while (BufferProvenanceTransitions.Count > BufferProvenanceLimit)
		{
			ClientDisplaySuppressionLowWater = Math.Max(ClientDisplaySuppressionLowWater, BufferProvenanceTransitions[0].Version);
			BufferProvenanceTransitions.RemoveAt(0);
		}
		}
	}

	/// <summary>Remembers one direct transition.</summary>
	public static void AddIntRecord(int aFileId, int aLine, string aCheckName)
	{
		lock (ClientDisplaySuppressionLock)
		{
			ClientDisplaySuppressions.Add(new IntChangeRecord{
				Version = ++ClientDisplaySuppressionSequence,
				First = aFileId,
				Second = aLine,
				Text = aCheckName
			});
			while (ClientDisplaySuppressions.Count > ClientDisplaySuppressionLimit)
			{
				ClientDisplaySuppressionLowWater = Math.Max(ClientDisplaySuppressionLowWater, ClientDisplaySuppressions[0].Version);
				ClientDisplaySuppressions.RemoveAt(0);
			}
		}
	}

	/// <summary>Invalidates pending client suppressions for every file ID.</summary>
	public static void Reset()
	{
		lock (ClientDisplaySuppressionLock)
		{
			ClientDisplaySuppressions.Clear();
			ClientDisplaySuppressionLowWater = ++ClientDisplaySuppressionSequence;
		}
	}

	/// <summary>
	/// Returns the records newer than aSince. aReset is set when aSince lies outside
	/// the range still held, so the caller has to start over.
	/// </summary>
	public static void GetChangesSince(long aSince, out long aCurrent, out List<(int, int)> aSuppressions, out List<(string, string)> aTransitions, out bool aReset)
	{
		lock (ClientDisplaySuppressionLock)
		{
			aCurrent = ClientDisplaySuppressionSequence;
			aSuppressions = new List<(int, int)>();
			aTransitions = new List<(string, string)>();
			aReset = false;
			foreach (var transition in BufferProvenanceTransitions)
			{
				if (transition.Version > aSince)
					aTransitions.Add((transition.Left, transition.Right));
			}
			if (aSince == 0)
				return;
			if (aSince > ClientDisplaySuppressionSequence || aSince < ClientDisplaySuppressionLowWater)
			{
				aReset = true;
				return;
			}
			foreach (var suppression in ClientDisplaySuppressions)
			{
				if (suppression.Version > aSince)
					aSuppressions.Add((suppression.First, suppression.Second));
			}
		}
	}

	/// <summary>
	/// Returns the distinct check names changed after aSince. aReset is set when the
	/// range is no longer held or a change carries no name.
	/// </summary>
	public static void GetChangedNamesSince(long aSince, out long aCurrent, out List<string> aNames, out bool aReset)
	{
		lock (ClientDisplaySuppressionLock)
		{
			aCurrent = ClientDisplaySuppressionSequence;
			aNames = new List<string>();
			aReset = false;
			if (aSince == 0)
				return;
			if (aSince > ClientDisplaySuppressionSequence || aSince < ClientDisplaySuppressionLowWater)
			{
				aReset = true;
				return;
			}
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var suppression in ClientDisplaySuppressions)
			{
				if (suppression.Version <= aSince)
					continue;
				if (string.IsNullOrEmpty(suppression.Text))
				{
					aReset = true;
					aNames.Clear();
					return;
				}
				if (seen.Add(suppression.Text))
					aNames.Add(suppression.Text);
			}
		}
	}
}
}
