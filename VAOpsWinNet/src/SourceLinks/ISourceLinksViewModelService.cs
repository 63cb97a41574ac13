/*
 * Service that loads its package, fills a SourceLinksViewModel, reports whether a solution exists,
 * and creates or clones link entries.
 */
namespace VAOpsWinNet.SourceLinks
{
  using System.Reflection;

  [Obfuscation(Feature = "renaming", Exclude=true,ApplyToMembers=true)]
  public interface ISourceLinksViewModelService
  {
    bool EnsurePackageLoaded();

    bool Initialize(SourceLinksViewModel model);

    bool HasSolution();

    SourceLinkModel CloneLink(SourceLinkModel link);

    SourceLinkModel CreateLink(bool shared);
  }
}
