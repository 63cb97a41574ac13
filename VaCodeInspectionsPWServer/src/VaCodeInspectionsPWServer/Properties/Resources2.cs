using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.CodeDom.Compiler;

namespace VaCodeInspectionsPWServer.Properties
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [DebuggerNonUserCode]
    internal class Resources2
    {
        private static ResourceManager resourceManager;

        private static CultureInfo resourceCulture;

        internal static ResourceManager ResourceManager()
        {
            if (object.ReferenceEquals(Resources2.resourceManager, null))
                Resources2.resourceManager = new("VaCodeInspectionsPWServer.Properties.c", typeof(Resources2).Assembly);
            return Resources2.resourceManager;
        }

        internal static CultureInfo Culture()
        {
            return Resources2.resourceCulture;
        }

        internal static void SetCulture(CultureInfo culture)
        {
            Resources2.resourceCulture = culture;
        }

        internal Resources2()
        {
        }
    }
}
