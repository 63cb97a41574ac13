using System.Collections.Generic;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;

using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.Classification
{
    /// <summary>
    /// Colours the symbols of the find results lines. A result line starts with its location,
    /// "file(line):"; only the code after it is coloured.
    /// </summary>
    internal sealed class FindResultsClassifier : VaTextClassifier
    {
        internal FindResultsClassifier(IClassificationTypeRegistryService classificationRegistry)
            : base(classificationRegistry)
        {
        }

        public override IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan lineSpan)
        {
            List<ClassificationSpan> classifications = new List<ClassificationSpan>();
            if (!VaManagedService.Get().Settings.VaEnabled)
                return classifications;

            string line = lineSpan.GetText();
            int location = line.IndexOf("):");
            int codeStart = location < 0 ? 0 : location + 2;

            ClassifySnapshotSpan(classifications, lineSpan, codeStart, line.Length, ClassificationContext.FindResults);
            return classifications;
        }
    }
}
