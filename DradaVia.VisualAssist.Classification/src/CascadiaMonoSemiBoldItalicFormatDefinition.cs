/*
 * Exports through MEF a hidden format for vax_type_italic_cascadia_mono_semibold, placed after
 * Priority.High in the format order.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono_semibold")]
  [Name("vax_format_italic_cascadia_mono_semibold")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class CascadiaMonoSemiBoldItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaMonoSemiBoldItalicFormatDefinition()
    {
      this.IsItalic = true;
      // The SemiBold weight comes from the Mono oblique family name alone; no bold flag or weight
      // property is set.
      this.FontTypeface = new Typeface("Cascadia Mono SemiBold Oblique");
    }

  }
}
