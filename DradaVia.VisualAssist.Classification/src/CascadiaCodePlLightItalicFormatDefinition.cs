/*
 * Registers through MEF a hidden format for text classified as
 * vax_type_italic_cascadia_code_pl_light, placed after Priority.High.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code_pl_light")]
  [Name("vax_format_italic_cascadia_code_pl_light")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class CascadiaCodePlLightItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaCodePlLightItalicFormatDefinition()
    {
      this.IsItalic = true;
      // The Light weight comes from the PL oblique family name itself; no weight property is set
      // alongside IsItalic.
      this.FontTypeface = new Typeface("Cascadia Code PL Light Oblique");
    }

  }
}
