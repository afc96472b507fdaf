/*
 * Exercises FSClient and SNFSHelper on a machine set up through the Machine base. Most tests
 * install a given file system version and create client parameters for a drive letter and a device
 * type. They then check what is read back: install facts, detection of the client driver, edits to
 * the fsnameservers file, validation across versions, device types and changed values, drive
 * access and free letters, purge, and the DLC proxy roles. xUnit builds a new instance per test,
 * so each test starts with a fresh m_client.
 */
using System.Collections;
using System.IO;
using Microsoft.Win32;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using Xunit;

namespace SANConfig.Tests
{
    public class FileSystemClientTests : Machine
    {
        private readonly FSClient m_client = new FSClient();

        [Fact]
        public void InstallFactsComeFromTheRegistry()
        {
            InstallSnfs("4.7.2");
            // The Ex form also names the file system, "media", which GetFSName and the config file
            // path then reflect.
            m_client.CreateFileSystemClientParametersEx(DeviceTypeEnum.K2Client, "V", "media");

            SNFSHelper helper = new SNFSHelper();
            Assert.Equal(InstallDir, SNFSHelper.GetSNFSInstallDirectory());
            Assert.Equal("4.7.2", SNFSHelper.GetSNFSInstallVersion());
            Assert.Equal("media", helper.GetFSName());
            // The config path is the install folder, then config, then the file system name with
            // ".cfg" added.
            Assert.Equal(InstallDir + @"\config\media.cfg", helper.GetFileSystemConfigFilePath());
        }

        [Fact]
        public void FileSystemClientIsKnownByItsDriver()
        {
            // Under Mono the system directory is "", so the driver is looked for in /drivers.
            string driver = Path.Combine(Path.DirectorySeparatorChar + "drivers", "cvfs.sys");
            Assert.False(m_client.IsFileSystemClient());
            // Records whether /drivers already existed, so that the finally block removes only a
            // folder this test made.
            bool newFolder = !Directory.Exists(Path.GetDirectoryName(driver));
            Directory.CreateDirectory(Path.GetDirectoryName(driver));
            try
            {
                // An empty file is enough, since the test only needs the driver file to be
                // present.
                File.WriteAllText(driver, "");
                Assert.True(m_client.IsFileSystemClient());
            }
            finally
            {
                File.Delete(driver);
                if (newFolder)
                {
                    Directory.Delete(Path.GetDirectoryName(driver));
                }
            }
        }

        [Fact]
        public void NameServersFileIsEdited()
        {
            InstallSnfs("6.0");
            ArrayList servers = null;
            // With no fsnameservers file written yet, reading the servers fails.
            Assert.False(m_client.GetFSServers(ref servers));

            // Traced: fs1, fs2 → add fs3 gives fs1, fs2, fs3 → remove fs1 gives fs2, fs3 → a
            // second removal of fs1 fails → fs2 becomes fs4, giving fs4, fs3 → changing fs2 again
            // fails because it is gone.
            Assert.True(m_client.WriteFSNameserversFile("fs1", "fs2"));
            Assert.True(m_client.AddFSServer("fs3"));
            Assert.True(m_client.RemoveFSServer("fs1"));
            Assert.False(m_client.RemoveFSServer("fs1"));
            Assert.True(m_client.ModifyFSServer("fs2", "fs4"));
            Assert.False(m_client.ModifyFSServer("fs2", "fs5"));
            Assert.True(m_client.GetFSServers(ref servers));
            Assert.Equal(new object[] { "fs4", "fs3" }, servers.ToArray());
            // Carriage returns are stripped so that the check holds with either line ending.
            Assert.Equal("fs4\nfs3\n", File.ReadAllText(Path.Combine(InstallDir, "config", "fsnameservers")).Replace("\r", ""));

            Assert.True(m_client.DeleteFsNameServersFile());
            // After the file is deleted, reading fails again, as it did before the file existed.
            Assert.False(m_client.GetFSServers(ref servers));
        }

        /// <summary>
        /// Covers both supported version lines, 6.1 and 4.7.1, crossed with a client type and a
        /// server type.
        /// </summary>
        [Theory]
        [InlineData("6.1", DeviceTypeEnum.K2Client)]
        [InlineData("6.1", DeviceTypeEnum.IPVSServer)]
        [InlineData("4.7.1", DeviceTypeEnum.K2Client)]
        [InlineData("4.7.1", DeviceTypeEnum.IPVSServer)]
        public void CreatedClientParametersValidate(string version, DeviceTypeEnum devType)
        {
            InstallSnfs(version);
            Assert.True(m_client.CreateFileSystemClientParameters(devType, "V"));
            Assert.True(m_client.ValidateFileSystemClientConfiguration(devType));
        }

        [Fact]
        public void ValidationRejectsChangedParametersAndUnsupportedVersions()
        {
            InstallSnfs("6.1");
            m_client.CreateFileSystemClientParameters(DeviceTypeEnum.K2Client, "V");
            // The server types want 24 threads, a K2 client 48.
            Assert.False(m_client.ValidateFileSystemClientConfiguration(DeviceTypeEnum.IPVSServer));

            // Once FlushMode is set, validation fails until the parameters are created again.
            // After that, the same check passes.
            SetValue(@"Software\IxmeZo Group\FMF", "FlushMode", 1);
            Assert.False(m_client.ValidateFileSystemClientConfiguration(DeviceTypeEnum.K2Client));
            m_client.CreateFileSystemClientParameters(DeviceTypeEnum.K2Client, "V");
            Assert.True(m_client.ValidateFileSystemClientConfiguration(DeviceTypeEnum.K2Client));

            // A missing mount option is invalid, not an error.
            using (RegistryKey drive = Registry.LocalMachine.OpenSubKey(SNFSHelper.SNFS_CLIENT_PARAMS_KEY + @"\V:", true))
            {
                // Removes one value from the drive's parameter subkey, which the parameters just
                // created for V hold.
                drive.DeleteValue("MountOptions");
            }
            Assert.False(m_client.ValidateFileSystemClientConfiguration(DeviceTypeEnum.K2Client));

            // Reinstalling as 5.4 leaves the parameters in place, yet validation fails for that
            // version.
            InstallSnfs("5.4");
            Assert.False(m_client.ValidateFileSystemClientConfiguration(DeviceTypeEnum.K2Client));
        }

        [Fact]
        public void SharedDriveIsAccessibleWhenItExists()
        {
            InstallSnfs("6.1");
            m_client.CreateFileSystemClientParameters(DeviceTypeEnum.K2Client, "Q");
            // Until a Q: folder exists, the drive is reported as not accessible.
            Assert.False(m_client.IsFSDriveAccessible());

            // Under Mono a drive letter is a folder of the working directory.
            Directory.CreateDirectory("Q:");
            try
            {
                Assert.True(m_client.IsFSDriveAccessible());
            }
            finally
            {
                // The recursive flag removes the folder even if the drive check left something in
                // it.
                Directory.Delete("Q:", true);
            }
        }

        [Fact]
        public void AvailableDriveLettersAndFileSystemName()
        {
            string fsName;
            // Before any client parameters exist, no file system name can be read.
            Assert.False(m_client.GetFileSystemName(out fsName));

            Directory.CreateDirectory("R:");
            try
            {
                string[] letters;
                Assert.True(m_client.GetAvailableDriveLetters(out letters));
                // R is taken by the folder just made, while S stays free.
                Assert.Contains("S", letters);
                Assert.DoesNotContain("R", letters);
            }
            finally
            {
                Directory.Delete("R:");
            }

            InstallSnfs("6.1");
            m_client.CreateFileSystemClientParametersEx(DeviceTypeEnum.SAN_Client, "V", "media");
            Assert.True(m_client.GetFileSystemName(out fsName));
            Assert.Equal("media", fsName);
        }

        [Fact]
        public void PurgeRemovesDriveParametersAndNameServers()
        {
            InstallSnfs("6.1");
            m_client.CreateFileSystemClientParameters(DeviceTypeEnum.K2Client, "V");
            m_client.WriteFSNameserversFile("fs1", "");
            // Adds an unrelated subkey under the client parameters, which Purge must leave in
            // place.
            SetValue(SNFSHelper.SNFS_CLIENT_PARAMS_KEY + @"\Other", "Kept", 1);

            Assert.True(m_client.Purge());
            // Only "Other" is expected to remain. The comparer ignores case, so "other" matches
            // the key as it was written.
            Assert.Equal(new[] { "other" }, Registry.LocalMachine.OpenSubKey(SNFSHelper.SNFS_CLIENT_PARAMS_KEY).GetSubKeyNames(), System.StringComparer.OrdinalIgnoreCase);
            Assert.False(File.Exists(Path.Combine(InstallDir, "config", "fsnameservers")));
        }

        [Fact]
        public void PurgeFailsWithoutClientParameters()
        {
            // Purge with no client parameters at all reports failure.
            Assert.False(m_client.Purge());
        }

        [Fact]
        public void DlcProxyRolesAreSetAndReset()
        {
            InstallSnfs("6.1");
            m_client.CreateFileSystemClientParameters(DeviceTypeEnum.K2Client, "V");
            bool isClient, isServer;

            // Sets both roles on drive V for "media". The queries then return true and report each
            // role as set.
            Assert.True(m_client.SetDLCProxyClient("V", "media"));
            Assert.True(m_client.SetDLCProxyServer());
            Assert.True(m_client.IsDLCProxyClient(out isClient) && isClient);
            Assert.True(m_client.IsDLCProxyServer(out isServer) && isServer);
            // A DLC client's proxy path is what validation otherwise refuses.
            Assert.False(m_client.ValidateFileSystemClientConfiguration(DeviceTypeEnum.K2Client));

            // Resetting both roles makes the queries report them unset, and validation passes
            // again.
            Assert.True(m_client.ResetDLCProxyClient());
            Assert.True(m_client.ResetDLCProxyServer());
            Assert.True(m_client.IsDLCProxyClient(out isClient) && !isClient);
            Assert.True(m_client.IsDLCProxyServer(out isServer) && !isServer);
            Assert.True(m_client.ValidateFileSystemClientConfiguration(DeviceTypeEnum.K2Client));
        }
    }
}
