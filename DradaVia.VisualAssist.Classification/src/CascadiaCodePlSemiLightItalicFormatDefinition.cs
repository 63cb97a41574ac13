/*
 * Provides a hidden MEF format for text classified as vax_type_italic_cascadia_code_pl_semilight,
 * placed after Priority.High.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code_pl_semilight")]
  [Name("vax_format_italic_cascadia_code_pl_semilight")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class CascadiaCodePlSemiLightItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaCodePlSemiLightItalicFormatDefinition()
    {
      this.IsItalic = true;
      // Italic with the PL SemiLight oblique family; the weight is carried by the name string,
      // with no weight property set.
      this.FontTypeface = new Typeface("Cascadia Code PL SemiLight Oblique");
    }
  }
}
