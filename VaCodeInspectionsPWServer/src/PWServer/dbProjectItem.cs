/*
 * Stores one item of a project with its file, its configuration, its persisted dirty and
 * processing state, and the files it depends on; IsVisited lives only in memory.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using Microsoft.EntityFrameworkCore;


namespace TelvoVan.VaCodeInspections.PWServer {
internal class dbProjectItem
{
	public int Id { get; set; }

	public string Name { get; set; }
	public int ProjectId { get; set; }
	public dbProject Project { get; set; }
	public int? FileId { get; set; }
	public dbFile File { get; set; }
	public string ConfigurationId { get; set; }
	public dbConfiguration Configuration { get; set; }
	public bool? DependenciesGenerated { get; set; }
	public ProjectItemDirtyState DirtyState { get; set; }
	public ProjectItemProcessingState ProcessingState { get; set; }

	/// <summary>
	/// Starts as an empty list, so dependencies can be added before the item is saved.
	/// </summary>
	public ICollection<dbProjectItemDependency> Dependencies { get; set; } = new List<dbProjectItemDependency>();

	[NotMapped]
	internal bool IsVisited;
}


}
