using System.Globalization;
using System.Resources;

namespace TopologyCheckerUI.Properties
{
    /// <summary>
    /// Strongly typed access to the strings in Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager? _resourceManager;

        internal static ResourceManager ResourceManager => _resourceManager ??= new ResourceManager("TopologyCheckerUI.Properties.Resources", typeof(Resources).Assembly);

        internal static CultureInfo? Culture { get; set; }

        internal static string Title => ResourceManager.GetString("Title", Culture);

        internal static string Info_Version => ResourceManager.GetString("Info_Version", Culture);

        internal static string Info_Licensed => ResourceManager.GetString("Info_Licensed", Culture);

        internal static string Info_NotLicensed => ResourceManager.GetString("Info_NotLicensed", Culture);

        internal static string Filter_LicenseFiles => ResourceManager.GetString("Filter_LicenseFiles", Culture);

        internal static string Filter_TextFiles => ResourceManager.GetString("Filter_TextFiles", Culture);

        internal static string Demo_NoParallel => ResourceManager.GetString("Demo_NoParallel", Culture);

        internal static string Demo_Limitation => ResourceManager.GetString("Demo_Limitation", Culture);

        internal static string Error_SecureInterfaceNotYetSupported => ResourceManager.GetString("Error_SecureInterfaceNotYetSupported", Culture);

        internal static string LicenseException_InvalidSignature => ResourceManager.GetString("LicenseException_InvalidSignature", Culture);

        internal static string LicenseException_NotForThisMachine => ResourceManager.GetString("LicenseException_NotForThisMachine", Culture);

        internal static string LicenseException_Expired => ResourceManager.GetString("LicenseException_Expired", Culture);
    }
}
