using System;
using System.Collections.Generic;

using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
    /// <summary>
    /// Maps the editor's classification types to the <see cref="SourceKind" /> that
    /// ClassificationTagger colours them with: each kind names what it colours, Identifier is a
    /// plain identifier (the stored symbol colour decides), and Other is anything the editor keeps
    /// colouring itself. A type not named in the table takes the kind of its first base type that
    /// is; results are cached per type.
    /// </summary>
    internal class TokenColorCache
    {
        private static readonly Dictionary<string, SourceKind> CommonKinds = new Dictionary<string, SourceKind>(StringComparer.OrdinalIgnoreCase)
        {
            { "local name", SourceKind.Variable },
            { "parameter name", SourceKind.Variable },
            { "field name", SourceKind.Variable },
            { "constant name", SourceKind.Variable },
            { "property name", SourceKind.Variable },
            { "event name", SourceKind.Variable },
            { "class name", SourceKind.Class },
            { "struct name", SourceKind.Class },
            { "interface name", SourceKind.Class },
            { "enum name", SourceKind.Class },
            { "delegate name", SourceKind.Class },
            { "type parameter name", SourceKind.Class },
            { "module name", SourceKind.Class },
            { "method name", SourceKind.Method },
            { "extension method name", SourceKind.Method },
            { "enum member name", SourceKind.EnumMember },
            { "namespace name", SourceKind.Namespace },
            { "preprocessor keyword", SourceKind.PreprocessorKeyword },
            { "identifier", SourceKind.Identifier },
            { "keyword", SourceKind.Keyword },
        };

        private static readonly Dictionary<string, SourceKind> CppKinds = new Dictionary<string, SourceKind>(StringComparer.OrdinalIgnoreCase)
        {
            { "cppLocalVariable", SourceKind.Variable },
            { "cppParameter", SourceKind.Variable },
            { "cppMemberField", SourceKind.Variable },
            { "cppGlobalVariable", SourceKind.Variable },
            { "cppStaticMemberField", SourceKind.Variable },
            { "cppType", SourceKind.Class },
            { "cppRefType", SourceKind.Class },
            { "cppValueType", SourceKind.Class },
            { "cppFunction", SourceKind.Method },
            { "cppMemberFunction", SourceKind.Method },
            { "cppStaticMemberFunction", SourceKind.Method },
            { "cppMacro", SourceKind.Macro },
            { "cppEnumerator", SourceKind.EnumMember },
            { "cppNamespace", SourceKind.Namespace },
        };

        private readonly Dictionary<IClassificationType, SourceKind> cache = new Dictionary<IClassificationType, SourceKind>();
        private readonly bool isCpp;
        private readonly int capacity;

        /// <param name="contentType">The buffer's content type; C/C++ buffers also map the C++ semantic types.</param>
        /// <param name="services">The classifier services.</param>
        /// <param name="capacity">The number of types cached before the cache starts over.</param>
        public TokenColorCache(IContentType contentType, ClassifierServices services, int capacity)
        {
            isCpp = VaUtils.IsCppFileContentType(contentType);
            this.capacity = capacity;
        }

        public SourceKind GetVaTypeForClassificationType(IClassificationType classificationType)
        {
            if (classificationType == null)
                return SourceKind.Other;

            if (cache.TryGetValue(classificationType, out SourceKind kind))
                return kind;

            kind = Lookup(classificationType) ?? SourceKind.Other;

            if (cache.Count >= capacity)
                cache.Clear();
            cache[classificationType] = kind;

            return kind;
        }

        private SourceKind? Lookup(IClassificationType classificationType)
        {
            string name = classificationType.Classification;
            if (CommonKinds.TryGetValue(name, out SourceKind kind) || (isCpp && CppKinds.TryGetValue(name, out kind)))
                return kind;

            if (classificationType.BaseTypes != null)
            {
                foreach (var baseType in classificationType.BaseTypes)
                {
                    SourceKind? baseKind = Lookup(baseType);
                    if (baseKind != null)
                        return baseKind;
                }
            }

            return null;
        }

        public void Close()
        {
            cache.Clear();
        }
    }
}
