using System.ComponentModel.Composition;

using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.Classification
{
    /// <summary>
    /// Creates one <see cref="ClassificationTagger" /> per buffer, kept in the buffer's properties
    /// under ClassifierServices.TaggerProperty. Each tagger handed out adds one reference, and each
    /// Dispose from the editor drops one; the last one releases the tagger and its property.
    /// </summary>
    [Export(typeof(ITaggerProvider))]
    [ContentType("text")]
    [TagType(typeof(ColorTag))]
    internal sealed class ClassificationTaggerProvider : ITaggerProvider
    {
        [Import]
        internal IClassificationTypeRegistryService ClassificationRegistry = null;

        [Import]
        internal IVsEditorAdaptersFactoryService EditorAdaptersFactoryService = null;

        [Import]
        internal IBufferTagAggregatorFactoryService TagAggregatorFactory = null;

        private ClassifierServices services;

        public ITagger<T> CreateTagger<T>(ITextBuffer buffer) where T : ITag
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            VaManagedService package = VaManagedService.Get();
            if (buffer == null || package == null)
                return null;

            if (services == null)
                services = new ClassifierServices(ClassificationRegistry, EditorAdaptersFactoryService, TagAggregatorFactory, package);

            // 0: no limit on the file size.
            ClassificationTagger tagger = buffer.Properties.GetOrCreateSingletonProperty(services.TaggerProperty, () => new ClassificationTagger(buffer, services, 0));

            // The tagger's own aggregator asks for classification taggers of this buffer while it is
            // being made; it gets none, so the tagger never tags itself nor holds a reference to itself.
            if (tagger.IsRefreshing())
                return null;

            tagger.SetReferenceCount(tagger.GetReferenceCount() + 1);
            tagger.Refresh();

            return tagger as ITagger<T>;
        }
    }
}
