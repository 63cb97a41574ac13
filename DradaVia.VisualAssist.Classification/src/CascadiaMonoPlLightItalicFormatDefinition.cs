/*
 * Registers a hidden format for text classified as vax_type_italic_cascadia_mono_pl_light, ordered
 * after Priority.High.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono_pl_light")]
  [Name("vax_format_italic_cascadia_mono_pl_light")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class CascadiaMonoPlLightItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaMonoPlLightItalicFormatDefinition()
    {
      this.IsItalic = true;
      // Italic with the Mono PL Light oblique family; the name string alone carries the weight, as
      // no weight property is set.
      this.FontTypeface = new Typeface("Cascadia Mono PL Light Oblique");
    }

  }
}
