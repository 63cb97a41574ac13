/*
 * Provides a hidden format for text classified as vax_type_italic_cascadia_mono_pl_semilight,
 * ordered after Priority.High.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono_pl_semilight")]
  [Name("vax_format_italic_cascadia_mono_pl_semilight")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class CascadiaMonoPlSemiLightItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaMonoPlSemiLightItalicFormatDefinition()
    {
      this.IsItalic = true;
      // The Mono PL SemiLight oblique family name carries the weight, with no weight property set
      // beside IsItalic.
      this.FontTypeface = new Typeface("Cascadia Mono PL SemiLight Oblique");
    }
  }
}
