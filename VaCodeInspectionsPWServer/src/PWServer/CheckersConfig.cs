using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TelvoVan.VaCodeInspections.PWServer {
    /// <summary>
    /// Configuration of checkers actions
    /// </summary>
    internal class CheckersConfig {
        #region Properties

        /// <summary>
        /// List of filters for checks
        /// </summary>
        public List<string> checkFilter { get; set; } = null;

        /// <summary>
        /// List of filters for warnings
        /// </summary>
        public List<string> warningFilter { get; set; } = null;

        /// <summary>
        /// Checker specific options
        /// </summary>
        public Dictionary<string, string> checkerOptions { get; set; } = null;

        #endregion Properties

        public string ComputeHashId() {
            // options are sorted by key so that different ordering
            // of the same options would produce the same hash
            StringBuilder builder = new StringBuilder();

            // A null list and an empty list both append nothing, so they give the same hash.
            if (checkFilter != null) {
                builder.Append(string.Join(";", checkFilter));
            }
            // Separators are written even for missing sections so that a value cannot shift into a
            // neighbouring section, e.g. filters "a" with no warnings give "a||".
            builder.Append('|');
            if (warningFilter != null) {
                builder.Append(string.Join(";", warningFilter));
            }
            builder.Append('|');
            if (checkerOptions != null) {
                // Only the options are sorted; the order of both filter lists still changes the
                // hash.
                foreach (KeyValuePair<string, string> option in checkerOptions.OrderBy(kv => kv.Key)) {
                    builder.Append(option.Key).Append('=').Append(option.Value).Append(';');
                }
            }

            return ServerUtils.ComputeSha256Folded(builder.ToString());
        }
    }
}
