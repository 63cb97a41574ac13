// Stand-in for the native engine's C++ symbol table, which cannot be had here. No table is ever
// loaded and no buffer is parsed as C++, so every question gets "no".
using Microsoft.VisualStudio.TextManager.Interop;

namespace DradaVia.VisualAssist.Interop
{
    public static class CppSymbolTable
    {
        public static bool IsCppBuffer(IVsTextBuffer textBuffer)
        {
            return false;
        }

        public static bool IsLoaded()
        {
            return false;
        }

        public static bool IsTypeToken(string symbol)
        {
            return false;
        }

        public static bool IsMacroToken(string symbol)
        {
            return false;
        }

        public static bool IsScopeInferenceEnabled()
        {
            return false;
        }
    }
}
