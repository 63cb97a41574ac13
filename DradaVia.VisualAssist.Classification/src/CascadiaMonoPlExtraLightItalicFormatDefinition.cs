/*
 * Exports a hidden format for vax_type_italic_cascadia_mono_pl_extralight, ordered after
 * Priority.High, that draws matching text italic.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono_pl_extralight")]
  [Name("vax_format_italic_cascadia_mono_pl_extralight")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class CascadiaMonoPlExtraLightItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaMonoPlExtraLightItalicFormatDefinition()
    {
      this.IsItalic = true;
      // The Mono PL ExtraLight oblique family name carries the weight; no weight property is set
      // alongside the italic flag.
      this.FontTypeface = new Typeface("Cascadia Mono PL ExtraLight Oblique");
    }
  }
}
