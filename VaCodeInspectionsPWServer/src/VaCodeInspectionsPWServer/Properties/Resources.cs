using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.CodeDom.Compiler;

namespace VaCodeInspectionsPWServer.Properties
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [DebuggerNonUserCode]
    internal class Resources
    {
        private static ResourceManager resourceManager;

        private static CultureInfo resourceCulture;

        internal static ResourceManager ResourceManager()
        {
            if (object.ReferenceEquals(Resources.resourceManager, null))
                Resources.resourceManager = new("VaCodeInspectionsPWServer.Properties.c", typeof(Resources).Assembly);
            return Resources.resourceManager;
        }

        internal static CultureInfo Culture()
        {
            return Resources.resourceCulture;
        }

        internal static void SetCulture(CultureInfo culture)
        {
            Resources.resourceCulture = culture;
        }

        internal Resources()
        {
        }
    }
}
