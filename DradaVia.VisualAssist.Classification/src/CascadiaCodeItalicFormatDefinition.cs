/*
 * Registers a hidden MEF format for vax_type_italic_cascadia_code that draws the text italic in
 * the oblique Cascadia Code face.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [UserVisible(false)]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_code")]
  [Order(After = Priority.High)]
  [Name("vax_format_italic_cascadia_code")]
  internal sealed class CascadiaCodeItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaCodeItalicFormatDefinition()
    {
      IsItalic = true;
      // The regular weight follows from the family name alone, since no separate weight is set.
      FontTypeface = new Typeface("Cascadia Code Oblique");
    }
  }
}
