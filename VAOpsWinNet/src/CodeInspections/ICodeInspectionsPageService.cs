/*
 * Contract for a service that creates three code-inspection option pages and reports whether its
 * package is loaded.
 */
using System.Reflection;
using VAOpsWPF;

namespace VAOpsWinNet.CodeInspections
{
  [Obfuscation(Feature = "renaming", Exclude=true,ApplyToMembers=true)]
  public interface ICodeInspectionsPageService
  {
    VaOpsPage CreatePage();
    VaOpsPage CreateProjectWidePage();
    VaOpsPage CreateCheckerSetsPage();

    bool EnsurePackageLoaded();
  }
}
