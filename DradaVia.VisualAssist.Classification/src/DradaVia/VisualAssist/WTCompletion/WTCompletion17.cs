using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.WTCompletion
{
  /// <summary>
  /// Specialized definition of a completion set to operate with the proxy and real completion sets.
  /// </summary>
  public interface IVaProxyCompletionSet : IVsCompletionSet
  {
    /// <summary>
    /// Returns false when setup fails; the set should then not take the place of the base set.
    /// </summary>
    bool        Init(System.IServiceProvider serviceProvider,
                     ICompletionSession completionSession,
                     CompletionSet baseSet,
                     List<IUIElementProvider<Completion, ICompletionSession>> tooltipProviders);
  }

  /// <summary>
  /// Public interface to ASyncCompletionService method in related interface
  /// this service. The interface can then be used in a MEF exported class,
  /// to provide attachment to IWpfTextView.
  /// </summary>
  public interface IAsyncCompletionService
  {
    /// <summary>
    /// Called once per view; a false result means the view was left without this completion service
    /// attached.
    /// </summary>
    bool Attach(IWpfTextView view, System.IServiceProvider serviceProvider);
  }

  /// <summary>
  /// Metadata view for MEF imports; the property names must match the metadata keys of the exports.
  /// </summary>
  public interface INamedMetadata
  {
    string Name { get; }
    string ExportTypeIdentity { get; }
  }

  /// <summary>
  /// Combines ordering metadata with the content types an export applies to, so imports can be
  /// sorted and filtered together.
  /// </summary>
  public interface IOrderableContentTypeMetadata : IOrderable
  {
    IEnumerable<string> ContentTypes { get; }
  }
}
