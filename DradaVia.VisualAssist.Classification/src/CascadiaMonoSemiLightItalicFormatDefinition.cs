/*
 * Registers a hidden format for text classified as vax_type_italic_cascadia_mono_semilight,
 * ordered after Priority.High.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono_semilight")]
  [Name("vax_format_italic_cascadia_mono_semilight")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class CascadiaMonoSemiLightItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaMonoSemiLightItalicFormatDefinition()
    {
      this.IsItalic = true;
      // Italic with the Mono SemiLight oblique family; the name selects the weight, as no weight
      // property is set.
      this.FontTypeface = new Typeface("Cascadia Mono SemiLight Oblique");
    }

  }
}
