using System.IO;

namespace FileAccessNativeMessaging
{
    /// <summary>
    /// Tells where the stored licence file is and whether the default licence slot is usable.
    /// </summary>
    internal class CommonLicenseManager
    {
        /// <summary>
        /// Gets the one shared instance.
        /// </summary>
        internal static CommonLicenseManager Instance { get; } = new CommonLicenseManager();

        /// <summary>
        /// Gets the path of the licence file stored in the settings.
        /// </summary>
        /// <returns>The stored path when that file exists, else an empty string.</returns>
        internal string GetIpsLicenseFilePath()
        {
            var licenseFilePath = RegistrySettings.GetLicenseKey();
            return File.Exists(licenseFilePath) ? licenseFilePath : string.Empty;
        }

        /// <summary>
        /// Tells whether the default licence slot names no existing file, so that a new licence
        /// goes to the alternate slot.
        /// </summary>
        /// <returns>True when the default licence file is missing.</returns>
        internal bool HasInvalidLicense()
        {
            return !File.Exists(RegistrySettings.GetDefaultLicenseKey());
        }
    }
}
