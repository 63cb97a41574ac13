using System;
using Microsoft.VisualStudio.TextManager.Interop;

namespace DradaVia.VisualAssist.Interop
{
    /// <summary>
    /// Asks the taggers of one buffer to colour it again.
    /// </summary>
    public class ReclassifyEventArgs : EventArgs
    {
        public ReclassifyEventArgs(IVsTextBuffer vsTextBuffer)
        {
            VsTextBuffer = vsTextBuffer;
        }

        public IVsTextBuffer VsTextBuffer { get; }
    }
}
