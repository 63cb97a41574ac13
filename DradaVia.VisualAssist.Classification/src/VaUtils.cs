using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
    internal static class VaUtils
    {
        /// <summary>
        /// True for the editor's C/C++ content type and the types derived from it.
        /// </summary>
        public static bool IsCppFileContentType(IContentType contentType)
        {
            return contentType != null && contentType.IsOfType("C/C++");
        }
    }
}
