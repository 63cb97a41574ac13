/*
 * Exports a hidden format for vax_type_var_tt_11d, ordered before Priority.Default, with a fixed
 * foreground of RGB 189, 183, 107.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_var_tt_11d")]
  [Name("VA Variable (tooltip 11d)")]
  [UserVisible(false)]
  [Order(Before = Priority.Default)]
  internal sealed class VaVariableTooltip11dFormatDefinition : ClassificationFormatDefinition
  {
    internal VaVariableTooltip11dFormatDefinition()
    {
      // A display name is set even though UserVisible(false) keeps the entry out of the settings
      // list.
      DisplayName = "VA Variable (tooltip 11d)";
      ForegroundColor = Color.FromRgb(189, 183, 107);
    }
  }
}
