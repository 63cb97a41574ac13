/*
 * Exports through MEF a hidden format for vax_type_italic_cascadia_mono_extralight, ordered after
 * Priority.High in the format order.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono_extralight")]
  [Name("vax_format_italic_cascadia_mono_extralight")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class CascadiaMonoExtraLightItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaMonoExtraLightItalicFormatDefinition()
    {
      this.IsItalic = true;
      // Italic with the Mono ExtraLight oblique family; the weight rests only on the name, as no
      // weight property is set.
      this.FontTypeface = new Typeface("Cascadia Mono ExtraLight Oblique");
    }

  }
}
