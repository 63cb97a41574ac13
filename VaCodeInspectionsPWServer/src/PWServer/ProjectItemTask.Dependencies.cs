using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using TelvoVan.VaCodeInspections.IPC;
using VaCodeInspectionsPWServer.Properties;

namespace TelvoVan.VaCodeInspections.PWServer
{
	internal partial class ProjectItemTask
	{
		/// <summary>
		/// Replaces the item's included-file dependency rows with the files the parse read (its own
		/// source file row stays) and marks its dependencies generated.
		/// </summary>
		private void StoreDependencies(InspectionDatabase database, ParseResultsSketch parseResults)
		{
			using (new WriteLockScope(InspectionDatabase.DatabaseLock))
			using (TimingScope.StartTimingIncludeDepsHold())
			using (PWCIDbContext db = database.CreateContext())
			using (IDbContextTransaction transaction = db.Database.BeginTransaction())
			{
				dbProjectItem item;
				using (TimingScope.StartTimingIncludeDepsLoad())
				{
					item = db.ProjectItems.Find(_projectItemId);
					if (item == null)
						return;
					db.Database.ExecuteSqlRaw("DELETE FROM ProjectItemDependencies WHERE ProjectItemId = {0} AND DependencyType = {1}", _projectItemId, (int)ProjectItemDependencyType.IncludedFile);
				}

				List<dbFile> files = new List<dbFile>();
				using (TimingScope.StartTimingIncludeDepsScan())
				{
					HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal) { FilePath };
					foreach (string included in parseResults.info.included_files ?? new List<string>())
					{
						if (string.IsNullOrEmpty(included) || IsIgnoredDependency(included) || !seen.Add(SolutionManager.GetCanonicalPath(included, null)))
							continue;
						files.Add(SolutionManager.GetOrAddFile(db, included, null, null));
					}
					// New file rows get their ids here, before the dependency rows name them.
					db.SaveChanges();
				}

				using (TimingScope.StartTimingIncludeDepsSave())
				{
					InsertIncludeDependencies(db, transaction, files);
					item.DependenciesGenerated = true;
					db.SaveChanges();
					transaction.Commit();
				}
			}
		}
	}
}
