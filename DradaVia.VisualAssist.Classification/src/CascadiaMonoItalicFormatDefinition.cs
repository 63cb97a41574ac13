/*
 * Provides a hidden format for vax_type_italic_cascadia_mono, placed after Priority.High, that
 * renders the text italic.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono")]
  [Name("vax_format_italic_cascadia_mono")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class CascadiaMonoItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaMonoItalicFormatDefinition()
    {
      this.IsItalic = true;
      // The family name picks the regular Mono oblique face; no separate weight property is set.
      this.FontTypeface = new Typeface("Cascadia Mono Oblique");
    }
  }
}
