// Stand-in for the native symbol engine behind VaManagedService (symbol colours, build output line
// colouring, state values, stored token colours, settings and reclassify requests), which cannot
// be had here. It knows no symbols and stores no colours: every text is left uncoloured, and the
// settings hold fixed values with colouring switched on.
using System;
using System.Collections.Generic;

using Microsoft.VisualStudio.TextManager.Interop;

namespace DradaVia.VisualAssist.Interop
{
    public class VaManagedService
    {
        private static readonly VaManagedService Instance = new VaManagedService();

        public static VaManagedService Get()
        {
            return Instance;
        }

        public VaSettings Settings { get; } = new VaSettings
        {
            IdeVersion = 17,
            VaEnabled = true,
            ActiveSyntaxColoring = true,
            ColorSourceWindows = true,
            ColorBuildOutput = true,
            ColorBuildOutputBg = -1,
            MaxLineClassifyLength = 1024,
        };

        public event EventHandler<ReclassifyEventArgs> OnReclassify;

        /// <summary>
        /// The engine calls this when it has new colours for a buffer.
        /// </summary>
        public void Reclassify(IVsTextBuffer vsTextBuffer)
        {
            OnReclassify?.Invoke(this, new ReclassifyEventArgs(vsTextBuffer));
        }

        /// <summary>
        /// The packed colour attribute of the symbol at index in lineText; 0 is no colour.
        /// </summary>
        public int GetSymbolColor(IVsTextBuffer textBuffer, string lineText, int index, int regionID, int lineID)
        {
            return 0;
        }

        /// <summary>
        /// Whether part of a build output line is coloured: from firstMatchedColumn up to
        /// matchLengthPlusOne, with customColor set for the build output colour.
        /// </summary>
        public bool ColourBuildOutputLine(string lineText, ref int firstMatchedColumn, ref int matchLengthPlusOne, ref bool customColor)
        {
            return false;
        }

        public uint GetDwordState(string name)
        {
            return 0;
        }

        /// <summary>
        /// Adds the stored token colours of lineCount lines from firstLine to tokens and returns
        /// their number.
        /// </summary>
        public int GetLineRangeTokenColorsFromDb(IVsTextBuffer textBuffer, int firstLine, int lineCount, List<ColoredToken> tokens)
        {
            return 0;
        }
    }
}
