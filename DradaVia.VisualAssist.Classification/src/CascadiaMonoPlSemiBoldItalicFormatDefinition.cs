/*
 * Exports a hidden MEF format for vax_type_italic_cascadia_mono_pl_semibold, placed after
 * Priority.High, that renders matching text italic.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono_pl_semibold")]
  [Name("vax_format_italic_cascadia_mono_pl_semibold")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class CascadiaMonoPlSemiBoldItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaMonoPlSemiBoldItalicFormatDefinition()
    {
      this.IsItalic = true;
      // The SemiBold weight is chosen only by the Mono PL oblique family name; no bold flag or
      // weight property is set.
      this.FontTypeface = new Typeface("Cascadia Mono PL SemiBold Oblique");
    }

  }
}
