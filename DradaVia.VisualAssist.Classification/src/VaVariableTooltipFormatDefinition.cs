/*
 * Exports a hidden format for vax_type_var_tt, ordered before Priority.Default, whose only colour
 * is a fixed foreground of RGB 0, 0, 128.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_var_tt")]
  [Name("VA Variable (tooltip)")]
  [UserVisible(false)]
  [Order(Before = Priority.Default)]
  internal sealed class VaVariableTooltipFormatDefinition : ClassificationFormatDefinition
  {
    internal VaVariableTooltipFormatDefinition()
    {
      // The display name is given even though the format is not user-visible.
      DisplayName = "VA Variable (tooltip)";
      ForegroundColor = Color.FromRgb(0, 0, 128);
    }
  }
}
