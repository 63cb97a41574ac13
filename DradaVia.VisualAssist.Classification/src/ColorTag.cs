using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Tagging;

namespace DradaVia.VisualAssist.Classification
{
    /// <summary>
    /// A classification tag produced by <see cref="ClassificationTagger" />; its own tag type lets
    /// the tagger provider be found only by aggregators that ask for classification tags.
    /// </summary>
    internal class ColorTag : ClassificationTag
    {
        public ColorTag(IClassificationType classificationType)
            : base(classificationType)
        {
        }
    }
}
