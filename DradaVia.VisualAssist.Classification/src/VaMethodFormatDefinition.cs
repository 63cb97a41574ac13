/*
 * Exports a user-visible format named VA Method for vax_type_method, shown in Fonts and Colors
 * with a dark red default foreground. It is ordered after Formal Language Priority and before
 * MarkerPlaceholder.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_method")]
  [Name("VA Method")]
  [UserVisible(true)]
  [Order(After = "Formal Language Priority", Before = "MarkerPlaceholder")]
  internal sealed class VaMethodFormatDefinition : ClassificationFormatDefinition
  {
    internal VaMethodFormatDefinition()
    {
      DisplayName = "VA Method";
      ForegroundColor = Color.FromRgb(136, 0, 0); // Dark Red
    }
  }
}
