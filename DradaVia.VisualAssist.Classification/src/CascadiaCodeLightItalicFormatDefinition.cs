/*
 * Exports a hidden format, ordered after Priority.High, for text classified as
 * vax_type_italic_cascadia_code_light.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code_light")]
  [Name("vax_format_italic_cascadia_code_light")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class CascadiaCodeLightItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaCodeLightItalicFormatDefinition()
    {
      this.IsItalic = true;
      // Italic plus the Light oblique family; the name string alone selects the weight, as no
      // weight property is set.
      this.FontTypeface = new Typeface("Cascadia Code Light Oblique");
    }

  }
}
