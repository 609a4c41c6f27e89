/*
 * Activates or deactivates a license by running the external executable named by
 * Constants.Ipsactive and reading the activation.log found in the license folder. CallIpsactive
 * resolves that folder via GetLicenseFolder and copies the executable there from the assembly's
 * folder when it is missing. It then builds the command line, waits for the process, and hands the
 * log to ParseLog, which returns a status and key/value attributes. A successful activation
 * records the license file path through SaveIpsLicenseFilePath; a successful deactivation deletes
 * the file and clears the stored path.
 */
namespace FileAccessNativeMessaging
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System;
    using System.IO;
    using System.Reflection;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Performs license activation and deactivation through the native ipsactive.exe tool.
    /// </summary>
    internal static class IpsactiveHelper
    {
        /// <summary>
        /// Gets the default name for storing the license file.
        /// </summary>
        public static string LicenseFileName => Constants.LicenseFile;

        /// <summary>
        /// Gets the path of the assembly.
        /// </summary>
        /// <returns>Path of the assembly.</returns>
        private static string GetAssemblyPath()
        {
            string asmPath = Assembly.GetExecutingAssembly().Location;
            return Path.GetDirectoryName(asmPath);
        }


        /// <summary>
        /// Parses the activation log from ipsactive.
        /// </summary>
        /// <param name="logPath">Path of activation.log file.</param>
        /// <returns>List of key attributes and associated/parsed status of the activation.</returns>
        private static Dictionary<string, string> ParseLog(string logPath, out IpsactiveError status)
        {
            // Status starts as success and is overwritten below; a missing log returns no
            // attributes and Unknown.
            var attributes = new Dictionary<string, string>();
            status = IpsactiveError.SUCCESSFUL_ACTIVATION;
            if (!File.Exists(logPath))
            {
                status = IpsactiveError.Unknown;
                return attributes;
            }

            var description = new List<string>();
            // Captures the bracketed status at the start of a line, with an optional "Error:"
            // prefix; "[Error: A, B_C]" captures "A, B_C". The last matching line in the log wins.
            var statusRegex = new Regex(@"^\[(?:Error:\s*)?([A-Z_,\s]{1,})\]");
            string statusStr = string.Empty;
            using (StreamReader sr = new StreamReader(new FileStream(logPath, FileMode.Open, FileAccess.Read), Encoding.UTF8, true))
            {
                // Set on a line containing the return-buffer marker and cleared on the request-end
                // marker. Each new return buffer discards lines gathered from an earlier one, so
                // only the last buffer is kept.
                bool storeReturnBufferToDescription = false;

                while (!sr.EndOfStream)
                {
                    var fileString = sr.ReadLine();
                    if (fileString.Contains(Constants.ReturnBuffer))
                    {
                        storeReturnBufferToDescription = true;
                        description.Clear();
                    }

                    if (fileString.Contains(Constants.RequestEnd))
                    {
                        storeReturnBufferToDescription = false;
                    }

                    if (storeReturnBufferToDescription)
                    {
                        description.Add(fileString.Trim());
                    }

                    if (statusRegex.IsMatch(fileString))
                    {
                        statusStr = statusRegex.Match(fileString).Groups[1].Value;
                    }
                }
            }

            if (description.Count > 0)
            {
                // Pairs come from the lines strictly between the first and last dashed separators.
                // With no separator, mid is 0 and top is -2; with one separator at index k, mid is
                // k+1 and top is k-1. Either way the loop does not run.
                var mid = description.IndexOf("-----------------") + 1;
                var top = description.LastIndexOf("-----------------") - 1;
                for (var i = mid; i <= top; i++)
                {
                    // Each line is split on '=', so "KEY=VALUE" adds KEY mapped to VALUE.
                    var parsedLine = description[i].Split('=');

                    // Write out values.
                    attributes.Add(parsedLine[0], parsedLine[1]);
                }
            }

            // Only the token after the last comma names the status. If no status line was seen,
            // statusStr is empty, Enum.Parse throws, and the status becomes Unknown; a name not in
            // the enum does the same.
            var statusName = statusStr.Split(',').LastOrDefault();
            try
            {
                status = (IpsactiveError)Enum.Parse(typeof(IpsactiveError), statusName);
            }
            catch (Exception)
            {
                status = IpsactiveError.Unknown;
            }

            try
            {
                // The log is deleted only after a successful activation; every other outcome
                // leaves it in place.
                if (status == IpsactiveError.SUCCESSFUL_ACTIVATION)
                {
                    File.Delete(logPath);
                }
            }
            catch (Exception)
            {
                // Do not fail because of folder cleanup issues.
            }

            return attributes;
        }

        /// <summary>
        /// This method invokes ipsactive.exe native library.
        /// </summary>
        /// <param name="serial">Serial string.</param>
        /// <param name="attributes">Key attributes for activation.</param>
        /// <param name="activate">Do activate or deactivate.</param>
        /// <returns>Result/status of the operation.</returns>
        internal static IpsactiveError CallIpsactive(string serial, out Dictionary<string, string> attributes, bool activate = true)
        {
            // Assigned first because it is an out parameter and several paths return early.
            attributes = new Dictionary<string, string>();
            var licensePath = string.Empty;
            try
            {
                licensePath = GetLicenseFolder();
            }
            catch (Exception)
            {
                // A license folder that cannot be created is reported as CannotSaveLicenseFile.
                return IpsactiveError.CannotSaveLicenseFile;
            }

            var licenseFilePath = Path.Combine(licensePath, LicenseFileName);
            // The activation command line carries the serial and the license file path inside the
            // license folder.
            var arguments = string.Format("/rrn {0} /sn {1} /ss /a /pd \"iMacros\" /url \"http://license.example/pla/activation.aspx\" /lo \"{2}\"", "1441", serial,
                licenseFilePath);
            var ipsLibraryPath = Path.Combine(licensePath, Constants.Ipsactive);
            var sourceIpsactivePath = Path.Combine(GetAssemblyPath(), Constants.Ipsactive);
            // Copied, with overwrite, only when the license folder lacks the executable and the
            // assembly folder has it.
            if (!File.Exists(ipsLibraryPath) && File.Exists(sourceIpsactivePath))
            {
                File.Copy(sourceIpsactivePath, ipsLibraryPath, true);
            }
            
            // Deactivation ignores the serial and passes the license path stored by
            // CommonLicenseManager. Without one, it returns LICENSE_NOFILE before starting the
            // process.
            if (!activate)
            {
                licenseFilePath = CommonLicenseManager.Instance.GetIpsLicenseFilePath();
                if (string.IsNullOrEmpty(licenseFilePath))
                {
                    return IpsactiveError.LICENSE_NOFILE;
                }

                arguments = string.Format("/rrn {0} /ss /d /pd \"iMacros\" /url \"http://license.example/pla/activation.aspx\" /li \"{1}\"", "1441",
                    licenseFilePath);
            }

            // The tool runs with the license folder as its working directory, the same folder
            // ParseLog reads activation.log from.
            ProcessStartInfo processInfo = new ProcessStartInfo()
            {
                FileName = ipsLibraryPath,
                Arguments = arguments,
                UseShellExecute = false,
                WorkingDirectory = licensePath
            };

            if (File.Exists(processInfo.FileName))
            {
                var process = Process.Start(processInfo);
                // Blocks until the tool exits; no timeout is set.
                process.WaitForExit();
                var status = IpsactiveError.Unknown;

                attributes = ParseLog(Path.Combine(licensePath, "activation.log"), out status);
                if (status == IpsactiveError.SUCCESSFUL_ACTIVATION)
                {
                    // A successful activation is downgraded to Unknown when the path cannot be
                    // saved, which happens when the license file does not exist.
                    if ((activate && !SaveIpsLicenseFilePath(licenseFilePath)))
                    {
                        status = IpsactiveError.Unknown;
                    }
                }

                if (status == IpsactiveError.SUCCESSFUL_DEACTIVATION)
                {
                    // Deletes the license file and clears the stored path; the result is not
                    // checked.
                    SaveIpsLicenseFilePath(licenseFilePath, true);
                }

                return status;
            }

            // Reached when the executable is neither in the license folder nor in the assembly
            // folder to copy from.
            return IpsactiveError.IpsactiveNotInstalled;
        }

        /// <summary>
        /// Gets the license folder or creates it if it doesn't exist.
        /// </summary>
        /// <returns>Path of the license folder.</returns>
        internal static string GetLicenseFolder()
        {
            // Prefers a folder under LocalApplicationData. If creating it throws, it falls back to
            // a dot-folder under the user profile; an exception there propagates, and
            // CallIpsactive maps it to CannotSaveLicenseFile.
            string licenseFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Progress", "iMacros");
            try
            {
                Directory.CreateDirectory(licenseFolderPath);
            }
            catch (Exception)
            {
                var newPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".Progress");
                Directory.CreateDirectory(newPath);
                licenseFolderPath = newPath;
            }

            return licenseFolderPath;
        }


        /// <summary>
        /// Returns whether a value was written through RegistrySettings.SetLicenseKey. An empty
        /// path stores empty with the current IsUsingAlternateLicense flag. An existing file stores
        /// its path with CommonLicenseManager's invalid-license flag. A missing file stores nothing
        /// and returns false.
        /// </summary>
        internal static bool SaveIpsLicenseFilePath(string filePath, bool clear = false)
        {
            bool result = false;
            if (clear)
            {
                try
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }

                    // Cleared only after a successful delete; if deletion throws, filePath is
                    // unchanged and the checks below still run on it.
                    filePath = string.Empty;
                }
                catch
                {
                    result = false;
                }
            }

            if (filePath.Length == 0)
            {
                RegistrySettings.SetLicenseKey(filePath, RegistrySettings.IsUsingAlternateLicense);
                result = true;
            }
            else if (File.Exists(filePath))
            {
                RegistrySettings.SetLicenseKey(filePath, CommonLicenseManager.Instance.HasInvalidLicense());
                result = true;
            }

            return result;
        }

        #region Private Methods and Classes
        /// <summary>
        /// Constant strings used in this class.
        /// </summary>
        private static class Constants
        {
            /// <summary>
            /// ParseLog matches RequestEnd and ReturnBuffer against log lines with Contains, so
            /// other text on the same line does not matter.
            /// </summary>
            public const string RequestBegin = " ***************************************REQUEST BEGIN***********************************************************************";
            public const string RequestEnd = " ***************************************REQUEST END***********************************************************************";
            public const string ReturnBuffer = "Return buffer:";
            public const string MsgNoFile = "Activation was successful, but iMacros could not find {0}";

            /// <summary>
            /// Name of the ipsactive.exe library.
            /// </summary>
            public const string Ipsactive = "ipsactive.exe";

            /// <summary>
            /// Name of the license file.
            /// </summary>
            public const string LicenseFile = "iMacrosFileAccessLicense.txt";
        }
        #endregion Private Methods and Classes
    }
}
