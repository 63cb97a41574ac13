/*
 * Exports a hidden format for vax_type_italic_cascadia_code_pl_semibold, ordered after
 * Priority.High, that renders matching text italic.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code_pl_semibold")]
  [Name("vax_format_italic_cascadia_code_pl_semibold")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class CascadiaCodePlSemiBoldItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaCodePlSemiBoldItalicFormatDefinition()
    {
      this.IsItalic = true;
      // The SemiBold weight is selected only through the PL oblique family name; IsBold and weight
      // properties are left unset.
      this.FontTypeface = new Typeface("Cascadia Code PL SemiBold Oblique");
    }

  }
}
