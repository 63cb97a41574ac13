/*
 * Exports a hidden format for vax_type_var_tt_11l, ordered before Priority.Default, with a fixed
 * foreground of RGB 0, 0, 128.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_var_tt_11l")]
  [Name("VA Variable (tooltip 11l)")]
  [UserVisible(false)]
  [Order(Before = Priority.Default)]
  internal sealed class VaVariableTooltip11lFormatDefinition : ClassificationFormatDefinition
  {
    internal VaVariableTooltip11lFormatDefinition()
    {
      // A display name is set even though UserVisible(false) keeps the entry out of the settings
      // list.
      DisplayName = "VA Variable (tooltip 11l)";
      ForegroundColor = Color.FromRgb(0, 0, 128);
    }
  }
}
