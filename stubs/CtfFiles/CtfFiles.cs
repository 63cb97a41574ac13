// Stand-in for the native engine's list of files whose colours it stores (read back through
// VaManagedService.GetLineRangeTokenColorsFromDb), which cannot be had here. It stores none.
using Microsoft.VisualStudio.TextManager.Interop;

namespace DradaVia.VisualAssist.Interop
{
    public static class CtfFiles
    {
        public static bool IsCtfFile(IVsTextBuffer textBuffer)
        {
            return false;
        }
    }
}
