using System;
using System.IO;
using System.Linq;

namespace VAOpsWinNet
{
    /// <summary>
    /// Help locations of the options pages: each page has an HTML help folder named after it in the
    /// Help folder beside this assembly.
    /// </summary>
    public static class OptionsHelp
    {
        public static bool TryGetFromPageName(string pageName, out string helpDir)
        {
            helpDir = null;
            if (string.IsNullOrEmpty(pageName) || !PageNames.Contains(pageName))
                return false;

            // "C/C++ Directories" -> "c-c---directories"
            helpDir = new string(pageName.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
            return true;
        }

        public static Uri GetHelpUri(string helpDir)
        {
            var root = Path.GetDirectoryName(typeof(OptionsHelp).Assembly.Location);
            return new Uri(Path.Combine(root, "Help", helpDir, "index.html"));
        }
    }
}
