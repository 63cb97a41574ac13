/*
 * Provides through MEF a hidden format for vax_type_italic_cascadia_mono_pl, placed after
 * Priority.High in the format order.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic_cascadia_mono_pl")]
  [Name("vax_format_italic_cascadia_mono_pl")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class CascadiaMonoPlItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal CascadiaMonoPlItalicFormatDefinition()
    {
      this.IsItalic = true;
      // The family name selects the regular Mono PL oblique face, since no weight property is set.
      this.FontTypeface = new Typeface("Cascadia Mono PL Oblique");
    }

  }
}
