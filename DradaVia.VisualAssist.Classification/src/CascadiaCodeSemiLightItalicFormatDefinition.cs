/*
 * Registers a hidden MEF format for text classified as vax_type_italic_cascadia_code_semilight,
 * placed after Priority.High.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code_semilight")]
  [Name("vax_format_italic_cascadia_code_semilight")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class CascadiaCodeSemiLightItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaCodeSemiLightItalicFormatDefinition()
    {
      this.IsItalic = true;
      // The SemiLight oblique family name selects the weight, since no weight property is set
      // beside IsItalic.
      this.FontTypeface = new Typeface("Cascadia Code SemiLight Oblique");
    }

  }
}
