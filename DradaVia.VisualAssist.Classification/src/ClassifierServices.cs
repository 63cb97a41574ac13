using System.Text;

using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Tagging;

using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.Classification
{
    /// <summary>
    /// The editor services and the engine that every <see cref="ClassificationTagger" /> shares.
    /// </summary>
    internal class ClassifierServices
    {
        public ClassifierServices(IClassificationTypeRegistryService classificationRegistry, IVsEditorAdaptersFactoryService editorAdaptersFactoryService, IBufferTagAggregatorFactoryService classificationAggregator, VaManagedService package)
        {
            ClassificationRegistry = classificationRegistry;
            EditorAdaptersFactoryService = editorAdaptersFactoryService;
            ClassificationAggregator = classificationAggregator;
            Package = package;
        }

        public IClassificationTypeRegistryService ClassificationRegistry { get; }

        public IVsEditorAdaptersFactoryService EditorAdaptersFactoryService { get; }

        public IBufferTagAggregatorFactoryService ClassificationAggregator { get; }

        public VaManagedService Package { get; }

        /// <summary>
        /// The key under which a buffer's properties hold its tagger.
        /// </summary>
        public object TaggerProperty { get; } = typeof(ClassificationTagger);

        public ColorTag CreateClassificationTag(string classificationTypeName)
        {
            return new ColorTag(ClassificationRegistry.GetClassificationType(classificationTypeName));
        }

        /// <summary>
        /// Returns the code of one line with comments removed, the contents of string and character
        /// literals dropped (a literal or block comment still open at the end of the line is closed
        /// there) and leading white space trimmed. With skipDirectiveMark a leading '#' and the white
        /// space after it are dropped too, so "  # ifdef X // y" gives "ifdef X ".
        /// </summary>
        public static string CloseCommentsAndStrings(string lineText, bool skipDirectiveMark)
        {
            StringBuilder code = new StringBuilder(lineText.Length);
            char quote = '\0';
            bool inBlockComment = false;

            for (int i = 0; i < lineText.Length; ++i)
            {
                char ch = lineText[i];
                char next = i + 1 < lineText.Length ? lineText[i + 1] : '\0';

                if (inBlockComment)
                {
                    if (ch == '*' && next == '/')
                    {
                        inBlockComment = false;
                        ++i;
                        code.Append(' ');
                    }
                }
                else if (quote != '\0')
                {
                    if (ch == '\\')
                    {
                        ++i;
                    }
                    else if (ch == quote)
                    {
                        quote = '\0';
                        code.Append(ch);
                    }
                }
                else if (ch == '/' && next == '/')
                {
                    break;
                }
                else if (ch == '/' && next == '*')
                {
                    inBlockComment = true;
                    ++i;
                }
                else
                {
                    if (ch == '"' || ch == '\'')
                        quote = ch;

                    code.Append(ch);
                }
            }

            if (quote != '\0')
                code.Append(quote);

            string text = code.ToString().TrimStart();
            if (skipDirectiveMark && text.StartsWith("#"))
                text = text.Substring(1).TrimStart();

            return text;
        }
    }
}
