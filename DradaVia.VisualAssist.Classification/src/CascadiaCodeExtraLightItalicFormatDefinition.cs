/*
 * Exports through MEF a hidden format for text classified as
 * vax_type_italic_cascadia_code_extralight, placed after Priority.High.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code_extralight")]
  [Name("vax_format_italic_cascadia_code_extralight")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class CascadiaCodeExtraLightItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaCodeExtraLightItalicFormatDefinition()
    {
      this.IsItalic = true;
      // The weight comes only from this family name; no weight property is set, and IsItalic marks
      // the run italic as well.
      this.FontTypeface = new Typeface("Cascadia Code ExtraLight Oblique");
    }

  }
}
