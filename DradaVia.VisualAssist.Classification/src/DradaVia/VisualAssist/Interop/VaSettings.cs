using System;

namespace DradaVia.VisualAssist.Interop
{
    /// <summary>
    /// The option values the classifiers read. The engine fills them and calls
    /// RaiseSettingsChanged when the user changes them.
    /// </summary>
    public class VaSettings
    {
        public int IdeVersion { get; set; }
        public bool VaEnabled { get; set; }
        public bool ActiveSyntaxColoring { get; set; }
        public bool ColorSourceWindows { get; set; }
        public bool ColorBuildOutput { get; set; }
        /// <summary>
        /// The user's build output background colour, or -1 for none (the theme decides).
        /// </summary>
        public int ColorBuildOutputBg { get; set; } = -1;
        /// <summary>
        /// Tokens that start past this column are not coloured.
        /// </summary>
        public int MaxLineClassifyLength { get; set; }

        public event EventHandler OnSettingsChanged;

        public void RaiseSettingsChanged()
        {
            OnSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
