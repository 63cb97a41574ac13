/*
 * Registers a hidden MEF format for text classified as vax_type_italic_cascadia_mono_light, placed
 * after Priority.High.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono_light")]
  [Name("vax_format_italic_cascadia_mono_light")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class CascadiaMonoLightItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaMonoLightItalicFormatDefinition()
    {
      this.IsItalic = true;
      // The Light weight comes from the Mono oblique family name itself, with no weight property
      // set beside IsItalic.
      this.FontTypeface = new Typeface("Cascadia Mono Light Oblique");
    }
  }
}
