/*
 * Provides a hidden MEF format for vax_type_italic_cascadia_code_pl_extralight, placed after
 * Priority.High in the format order.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code_pl_extralight")]
  [Name("vax_format_italic_cascadia_code_pl_extralight")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class CascadiaCodePlExtraLightItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaCodePlExtraLightItalicFormatDefinition()
    {
      this.IsItalic = true;
      // The PL ExtraLight oblique family name carries the weight, because no weight property is
      // set, and IsItalic marks the run italic.
      this.FontTypeface = new Typeface("Cascadia Code PL ExtraLight Oblique");
    }

  }
}
