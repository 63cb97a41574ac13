/*
 * Colours tooltip lines by passing the whole line to the base class's ClassifySnapshotSpan with a
 * context fixed at construction. When the engine's settings mark it disabled, each line gets an
 * empty list.
 */
using System.Collections.Generic;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;

using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.Classification
{
    /// <summary>
    /// Colours the symbols of quick info and method tips, or of parameter info, line by line.
    /// </summary>
    internal sealed class TooltipClassifier : VaTextClassifier
    {
        private readonly ClassificationContext context;

        internal TooltipClassifier(IClassificationTypeRegistryService classificationRegistry, bool isParamInfo)
            : base(classificationRegistry)
        {
            // The context is chosen once, so parameter info and quick info each need their own
            // classifier instance.
            context = isParamInfo ? ClassificationContext.ParamInfo : ClassificationContext.QuickInfo;
        }

        public override IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan lineSpan)
        {
            List<ClassificationSpan> classifications = new List<ClassificationSpan>();
            // Offsets 0 to lineSpan.Length cover the whole line; nothing is skipped, unlike the
            // location prefix of a find results line.
            if (VaManagedService.Get().Settings.VaEnabled)
                ClassifySnapshotSpan(classifications, lineSpan, 0, lineSpan.Length, context);
            return classifications;
        }
    }
}
