/*
 * Exports a user-visible format named VA Variable for vax_type_var, shown in Fonts and Colors with
 * a navy default foreground. It is ordered after Formal Language Priority and before
 * MarkerPlaceholder.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_var")]
  [Name("VA Variable")]
  [UserVisible(true)]
  [Order(After = "Formal Language Priority", Before = "MarkerPlaceholder")]
  internal sealed class VaVariableFormatDefinition : ClassificationFormatDefinition
  {
    internal VaVariableFormatDefinition()
    {
      DisplayName = "VA Variable";
      ForegroundColor = Color.FromRgb(0, 0, 128); // Navy
    }
  }
}
