using System.Collections.Generic;

namespace TelvoVan.VaCodeInspections.PWServer
{
	/// <summary>One header change and the files it affects</summary>
	internal sealed class HeaderImpact
	{
		public int Id;

		/// <summary>
		/// When merged, this is set to the count of the merged ItemIds.
		/// </summary>
		public int FileCount;

		public string Message;

		/// <summary>
		/// A merge replaces these lists with new ones, so a list a caller passed in is not changed
		/// afterwards.
		/// </summary>
		public List<int> ItemIds;

		public List<int> FileIds;

		/// <summary>
		/// Set once the entry has been handed out in a snapshot; it then takes no further changes.
		/// </summary>
		public bool IsReturned;
	}
}
