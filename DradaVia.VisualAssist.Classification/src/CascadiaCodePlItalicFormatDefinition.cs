/*
 * Exports a hidden format for vax_type_italic_cascadia_code_pl, ordered after Priority.High, with
 * italic text in a fixed face.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code_pl")]
  [Name("vax_format_italic_cascadia_code_pl")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class CascadiaCodePlItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaCodePlItalicFormatDefinition()
    {
      this.IsItalic = true;
      // The family name picks the regular PL oblique face; no weight property is set beside it.
      this.FontTypeface = new Typeface("Cascadia Code PL Oblique");
    }
  }
}
