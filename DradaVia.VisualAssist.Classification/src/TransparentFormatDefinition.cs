/*
 * Exports a hidden format for vax_type_transparent that makes both the text and its background
 * nearly invisible, ordered after Priority.Default.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_transparent")]
  [Name("vax_format_transparent")]
  [UserVisible(false)]
  [Order(After = Priority.Default)]
  internal sealed class TransparentFormatDefinition : ClassificationFormatDefinition
  {
    internal TransparentFormatDefinition()
    {
      // An opacity of 0.00000001 on the 0 to 1 scale is non-zero but visually negligible for both
      // layers.
      BackgroundOpacity = 0.00000001;
      ForegroundOpacity = 0.00000001;
    }
  }
}
