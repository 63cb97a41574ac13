using System;

namespace VAOpsWinNet
{
    /// <summary>
    /// Creates the host's chrome window type, which this assembly only knows at run time.
    /// </summary>
    public static class ChromeWindowOverrider
    {
        /// <summary>
        /// Returns null when type does not derive from T.
        /// </summary>
        public static T CreateInstance<T>(Type type) where T : class
        {
            if (type == null || !typeof(T).IsAssignableFrom(type))
                return null;
            return (T)Activator.CreateInstance(type);
        }
    }
}
