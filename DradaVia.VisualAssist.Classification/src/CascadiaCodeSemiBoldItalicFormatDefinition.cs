/*
 * Exports a hidden format for vax_type_italic_cascadia_code_semibold, ordered after Priority.High,
 * that draws matching text italic.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code_semibold")]
  [Name("vax_format_italic_cascadia_code_semibold")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class CascadiaCodeSemiBoldItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaCodeSemiBoldItalicFormatDefinition()
    {
      this.IsItalic = true;
      // The SemiBold weight comes from the oblique family name alone; no bold flag or weight
      // property is set.
      this.FontTypeface = new Typeface("Cascadia Code SemiBold Oblique");
    }

  }
}
