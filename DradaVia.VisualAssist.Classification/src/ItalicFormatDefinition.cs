/*
 * Exports through MEF a hidden format that only sets italic for text classified as
 * vax_type_italic. It leaves the typeface and colours to other formats and is ordered after
 * Priority.High.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  [Export(typeof(EditorFormatDefinition))]
  [ClassificationType(ClassificationTypeNames = "vax_type_italic")]
  [Name("vax_format_italic")]
  [UserVisible(false)]
  [Order(After = Priority.High)]
  internal sealed class ItalicFormatDefinition : ClassificationFormatDefinition
  {
    internal ItalicFormatDefinition()
    {
      IsItalic = true;
    }
  }
}
