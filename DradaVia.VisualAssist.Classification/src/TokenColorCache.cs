using System;
using System.Collections.Generic;

using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
    /// <summary>
    /// Maps the editor's classification types to the <see cref="SourceKind" /> that
    /// ClassificationTagger colours them with: Unspecified variable, Primary class, Secondary method,
    /// Tertiary macro, Quaternary enum member, Quinary namespace, Senary preprocessor keyword,
    /// Septenary a plain identifier (the stored symbol colour decides), Nonary keyword, and
    /// Octonary anything the editor keeps colouring itself. A type not named in the table takes the
    /// kind of its first base type that is; results are cached per type.
    /// </summary>
    internal class TokenColorCache
    {
        private static readonly Dictionary<string, SourceKind> CommonKinds = new Dictionary<string, SourceKind>(StringComparer.OrdinalIgnoreCase)
        {
            { "local name", SourceKind.Unspecified },
            { "parameter name", SourceKind.Unspecified },
            { "field name", SourceKind.Unspecified },
            { "constant name", SourceKind.Unspecified },
            { "property name", SourceKind.Unspecified },
            { "event name", SourceKind.Unspecified },
            { "class name", SourceKind.Primary },
            { "struct name", SourceKind.Primary },
            { "interface name", SourceKind.Primary },
            { "enum name", SourceKind.Primary },
            { "delegate name", SourceKind.Primary },
            { "type parameter name", SourceKind.Primary },
            { "module name", SourceKind.Primary },
            { "method name", SourceKind.Secondary },
            { "extension method name", SourceKind.Secondary },
            { "enum member name", SourceKind.Quaternary },
            { "namespace name", SourceKind.Quinary },
            { "preprocessor keyword", SourceKind.Senary },
            { "identifier", SourceKind.Septenary },
            { "keyword", SourceKind.Nonary },
        };

        private static readonly Dictionary<string, SourceKind> CppKinds = new Dictionary<string, SourceKind>(StringComparer.OrdinalIgnoreCase)
        {
            { "cppLocalVariable", SourceKind.Unspecified },
            { "cppParameter", SourceKind.Unspecified },
            { "cppMemberField", SourceKind.Unspecified },
            { "cppGlobalVariable", SourceKind.Unspecified },
            { "cppStaticMemberField", SourceKind.Unspecified },
            { "cppType", SourceKind.Primary },
            { "cppRefType", SourceKind.Primary },
            { "cppValueType", SourceKind.Primary },
            { "cppFunction", SourceKind.Secondary },
            { "cppMemberFunction", SourceKind.Secondary },
            { "cppStaticMemberFunction", SourceKind.Secondary },
            { "cppMacro", SourceKind.Tertiary },
            { "cppEnumerator", SourceKind.Quaternary },
            { "cppNamespace", SourceKind.Quinary },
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
                return SourceKind.Octonary;

            if (cache.TryGetValue(classificationType, out SourceKind kind))
                return kind;

            kind = Lookup(classificationType) ?? SourceKind.Octonary;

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
