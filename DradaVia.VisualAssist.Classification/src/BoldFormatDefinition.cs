/*
 * Exports through MEF a hidden classification format that makes text tagged vax_type_bold bold. It
 * is ordered after Priority.High and changes no colour or typeface.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_bold")]
  [Name("vax_format_bold")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class BoldFormatDefinition : ClassificationFormatDefinition
  {
    internal BoldFormatDefinition()
    {
      IsBold = true;
    }
  }
}
