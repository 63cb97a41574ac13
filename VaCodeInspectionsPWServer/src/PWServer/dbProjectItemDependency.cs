/*
 * Links a project item to a file it depends on and records the kind of dependency;
 * dbFile.DependentProjectItems holds the same rows seen from the file's side.
 */
using System.Collections.Concurrent;


namespace TelvoVan.VaCodeInspections.PWServer {
internal class dbProjectItemDependency
{
	public int Id { get; set; }

	public int ProjectItemId { get; set; }
	public dbProjectItem ProjectItem { get; set; }
	public int DependsOnFileId { get; set; }
	public dbFile DependsOnFile { get; set; }
	public ProjectItemDependencyType DependencyType { get; set; }
}


}
