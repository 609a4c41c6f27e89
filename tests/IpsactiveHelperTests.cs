using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace FileAccessNativeMessaging.Tests
{
    /// <summary>
    /// Licence activation and deactivation through IpsactiveHelper.CallIpsactive, as the licence
    /// window calls it, with the stand-in from stubs/ beside the assembly; the stand-in always
    /// refuses. Each test starts and ends with no licence path stored.
    /// </summary>
    public class IpsactiveHelperTests : IDisposable
    {
        private readonly string licenseFolder = IpsactiveHelper.GetLicenseFolder();
        private readonly List<string> files = new List<string>();

        public IpsactiveHelperTests()
        {
            ClearLicenseSettings();
            File.Delete(Path.Combine(licenseFolder, "ipsactive.exe"));
            File.Delete(Path.Combine(licenseFolder, "activation.log"));
        }

        public void Dispose()
        {
            ClearLicenseSettings();
            files.ForEach(File.Delete);
        }

        [Fact]
        public void ActivationIsRefusedAndStoresNoLicence()
        {
            Dictionary<string, string> attributes;
            var status = IpsactiveHelper.CallIpsactive("1234-5678", out attributes, true);

            Assert.Equal(IpsactiveError.SERVER_FAILURE_INVALID_CREDENTIALS, status);
            Assert.Equal("activation", attributes["Request"]);
            Assert.True(File.Exists(Path.Combine(licenseFolder, "ipsactive.exe")));
            Assert.Equal(string.Empty, RegistrySettings.GetLicenseKey());
            Assert.False(File.Exists(Path.Combine(licenseFolder, IpsactiveHelper.LicenseFileName)));
        }

        [Fact]
        public void DeactivationNeedsAStoredLicenceAndIsRefused()
        {
            Dictionary<string, string> attributes;
            Assert.Equal(IpsactiveError.LICENSE_NOFILE, IpsactiveHelper.CallIpsactive(string.Empty, out attributes, false));

            var license = NewFile();
            RegistrySettings.SetLicenseKey(license);
            Assert.Equal(IpsactiveError.SERVER_FAILURE_INVALID_CREDENTIALS, IpsactiveHelper.CallIpsactive(string.Empty, out attributes, false));
            Assert.Equal("deactivation", attributes["Request"]);
            Assert.Equal(license, CommonLicenseManager.Instance.GetIpsLicenseFilePath());
        }

        [Fact]
        public void AnswersNotInstalledWithoutTheTool()
        {
            var tool = Path.Combine(Path.GetDirectoryName(typeof(IpsactiveHelper).Assembly.Location), "ipsactive.exe");
            File.Move(tool, tool + ".away");
            try
            {
                Dictionary<string, string> attributes;
                Assert.Equal(IpsactiveError.IpsactiveNotInstalled, IpsactiveHelper.CallIpsactive("1234-5678", out attributes, true));
            }
            finally
            {
                File.Move(tool + ".away", tool);
            }
        }

        [Fact]
        public void KeepsLicencePathInDefaultOrAlternateSlot()
        {
            // The default slot names no file: the path goes to the alternate slot.
            var first = NewFile();
            Assert.True(IpsactiveHelper.SaveIpsLicenseFilePath(first));
            Assert.True(RegistrySettings.IsUsingAlternateLicense);
            Assert.Equal(string.Empty, RegistrySettings.GetDefaultLicenseKey());
            Assert.Equal(first, CommonLicenseManager.Instance.GetIpsLicenseFilePath());

            // Clearing it, as a deactivation does, deletes the file and empties the slot.
            Assert.True(IpsactiveHelper.SaveIpsLicenseFilePath(first, true));
            Assert.False(File.Exists(first));
            Assert.False(RegistrySettings.IsUsingAlternateLicense);
            Assert.Equal(string.Empty, CommonLicenseManager.Instance.GetIpsLicenseFilePath());

            // The default slot names an existing file: the new path replaces it there.
            RegistrySettings.SetLicenseKey(NewFile());
            var second = NewFile();
            Assert.True(IpsactiveHelper.SaveIpsLicenseFilePath(second));
            Assert.False(RegistrySettings.IsUsingAlternateLicense);
            Assert.Equal(second, RegistrySettings.GetDefaultLicenseKey());

            Assert.False(IpsactiveHelper.SaveIpsLicenseFilePath(first));
        }

        private string NewFile()
        {
            var path = Path.GetTempFileName();
            files.Add(path);
            return path;
        }

        /// <summary>
        /// The first call leaves the alternate slot, the second empties the default one.
        /// </summary>
        private static void ClearLicenseSettings()
        {
            RegistrySettings.SetLicenseKey(string.Empty);
            RegistrySettings.SetLicenseKey(string.Empty);
        }
    }
}
