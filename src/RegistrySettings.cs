/*
 * Stores and reads this tool's per-user settings as string values under one subkey of the current
 * user's registry hive, always through the 32-bit registry view. Folder properties return a stored
 * path or, when none is stored, a subfolder of a product folder under the user's Documents. A
 * cached flag chooses which of two registry values holds the license key path. GetLicenseKey and
 * SetLicenseKey both read that flag, so changing it redirects later reads and writes to the other
 * value.
 */
using System;
using System.Globalization;
using System.IO;

namespace FileAccessNativeMessaging
{
    public static class RegistrySettings
    {
        /// <summary>
        /// Null means the flag has not been read yet. After the first get or a successful set it
        /// stays cached, so later registry edits are not seen.
        /// </summary>
        private static bool? _isUsingAlternateLicense;

        public static bool IsUsingAlternateLicense
        {
            get
            {
                if (!_isUsingAlternateLicense.HasValue)
                {
                    bool parsed;
                    // A missing, empty or unparseable value gives false. For example, "True" gives
                    // true, while "" (what GetSetting returns on any error) gives false.
                    _isUsingAlternateLicense =
                        bool.TryParse(GetSetting(Constants.AlternateBoolName), out parsed) && parsed;
                }

                return _isUsingAlternateLicense.Value;
            }
            set
            {
                // The bool is stored as "True" or "False", which bool.TryParse reads back. If the
                // write fails, the cached value is left unchanged.
                if (SetSetting(Constants.AlternateBoolName, value.ToString()))
                {
                    _isUsingAlternateLicense = value;
                }
            }
        }

        public static string AppDataPath
        {
            get
            {
                // SpecialFolder.Personal resolves to the user's Documents folder.
                string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                return Path.Combine(documentsPath, Constants.ProductName);
            }
        }

        public static string FolderMacros
        {
            get
            {
                // The name gets the "Folder" prefix, so this reads the "FolderMacros" value. A
                // missing or empty value falls through to the default path.
                string setting = GetFolderSetting(Constants.MacrosDir);
                if (string.IsNullOrEmpty(setting))
                {
                    setting = Path.Combine(AppDataPath, Constants.MacrosDir); // Default
                }

                return setting;
            }
        }

        public static string FolderDownloads
        {
            get
            {
                string setting = GetFolderSetting(Constants.DownloadsDir);
                if (string.IsNullOrEmpty(setting))
                {
                    setting = Path.Combine(AppDataPath, Constants.DownloadsDir); // Default
                }

                return setting;
            }
        }

        public static string FolderDatasources
        {
            get
            {
                string setting = GetFolderSetting(Constants.DataSourcesDir);
                if (string.IsNullOrEmpty(setting))
                {
                    setting = Path.Combine(AppDataPath, Constants.DataSourcesDir); // Default
                }

                return setting;
            }
        }

        public static string FolderLogs
        {
            get
            {
                string setting = GetFolderSetting(Constants.LogsDir);
                if (string.IsNullOrEmpty(setting))
                {
                    setting = Path.Combine(AppDataPath, Constants.LogsDir); // Default
                }

                return setting;
            }
        }

        public static string GetLicenseKey()
        {
            // The flag picks between the alternate and default value names, so the same call can
            // return different paths after SetLicenseKey.
            return GetSetting(IsUsingAlternateLicense ? Constants.AlternateLicense : Constants.DefaultLicense);
        }

        public static string GetDefaultLicenseKey()
        {
            return GetSetting(Constants.DefaultLicense);
        }

        /// <summary>
        /// With a non-empty path, the path is written to whichever name the flag now selects. If
        /// the flag is already on, that is the alternate name even when useAlternateLicense is
        /// false. SetLicenseKey("", true) turns the flag on, then off, and empties only the
        /// alternate value.
        /// </summary>
        public static bool SetLicenseKey(string filePath, bool useAlternateLicense = false)
        {
            // If they're using the alt license, activate the setting
            if (useAlternateLicense && !IsUsingAlternateLicense)
            {
                IsUsingAlternateLicense = useAlternateLicense;
            }

            // If there is no file path and they are using the alt license, remove our setting from the registry and clear the setting.
            if (string.IsNullOrEmpty(filePath) && IsUsingAlternateLicense)
            {
                IsUsingAlternateLicense = false;
                return SetSetting(Constants.AlternateLicense, string.Empty);
            }

            return SetSetting(IsUsingAlternateLicense ? Constants.AlternateLicense : Constants.DefaultLicense, filePath);
        }

        private static string GetSetting(string name)
        {
            try
            {
                // If the subkey does not exist, OpenSubKey returns null and GetValue throws. The
                // catch turns that into an empty string.
                var userRoot = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser,
                    Microsoft.Win32.RegistryView.Registry32);
                using (Microsoft.Win32.RegistryKey mKey = userRoot.OpenSubKey(Constants.AppPath))
                {
                    // Values that are not strings, such as DWORDs, become null here and are then
                    // returned as empty.
                    string value = mKey.GetValue(name) as string;
                    return value ?? string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static bool SetSetting(string name, string value)
        {
            try
            {
                var userRoot = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser,
                    Microsoft.Win32.RegistryView.Registry32);
                // CreateSubKey opens the subkey for writing, creating it first if needed.
                using (Microsoft.Win32.RegistryKey mKey = userRoot.CreateSubKey(Constants.AppPath))
                {
                    mKey.SetValue(name, value);
                    return true;
                }
            }
            catch (Exception)
            {
                // Any failure, such as denied access, is reported only as false.
                return false;
            }
        }

        // Gets the specific setting like DataSources, Macros, etc.
        private static string GetFolderSetting(string name)
        {
            return GetSetting(string.Format(CultureInfo.InvariantCulture, "Folder{0}", name));
        }

        /// <summary>
        /// These are registry value names, the subkey path and the default subfolder names.
        /// </summary>
        private static class Constants
        {
            public const string AppPath = @"Software\Priveren\iMacros";
            public const string ProductName = "iMacros";
            public const string MacrosDir = "Macros";
            public const string DataSourcesDir = "DataSources";
            public const string DownloadsDir = "Downloads";
            public const string LogsDir = "Logs";
            public const string SettingsDir = "Settings";
            public const string AlternateBoolName = "IsUsingAlternateLicense";
            public const string DefaultLicense = "LicenseKey";
            public const string AlternateLicense = "FileAccessLicense";
        }
    }
}
