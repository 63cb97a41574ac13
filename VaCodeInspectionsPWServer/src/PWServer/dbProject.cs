/*
 * Stores one project with its name, GUID, optional project file, current configuration and flags,
 * plus in-memory state that is never saved.
 */
using System;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;


namespace TelvoVan.VaCodeInspections.PWServer {
internal class dbProject
{
	public int Id { get; set; }

	public string Name { get; set; }
	public string Guid { get; set; }
	public int? ProjectFileId { get; set; }
	public dbFile ProjectFile { get; set; }
	public string CurrentConfigurationId { get; set; }
	public bool IsStartupProject { get; set; }
	public bool IsExcluded { get; set; }
	public bool IsAbsent { get; set; }

	public ICollection<dbProjectItem> ProjectItems { get; set; } = new List<dbProjectItem>();

	/// <summary>
	/// dbFile does not override equality, so this set tells files apart by reference.
	/// </summary>
	[NotMapped]
	public ICollection<dbFile> OpenedFiles { get; set; } = new HashSet<dbFile>();

	[NotMapped]
	internal bool IsVisited;
}


}
