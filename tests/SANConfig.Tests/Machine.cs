using System;
using System.IO;
using Microsoft.Win32;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SANConfig.Tests
{
    /// <summary>
    /// Each test starts on a machine whose keys this library uses are cleared.
    /// </summary>
    public abstract class Machine : IDisposable
    {
        protected const string Services = @"SYSTEM\CurrentControlSet\Services\";

        private static readonly string[] s_keys =
        {
            @"Software\ADIC", @"Software\K2Personality", @"Software\IxmeZo Group",
            Services
        };

        protected readonly string InstallDir = Path.Combine(Path.GetTempPath(), "snfs-" + Guid.NewGuid().ToString("N"));

        protected Machine()
        {
            foreach (string key in s_keys)
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }

        /// <summary>
        /// Installs the file system as its installer records it: the revision's parts are
        /// separated by control characters.
        /// </summary>
        protected void InstallSnfs(string revision)
        {
            Directory.CreateDirectory(InstallDir);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SNFSHelper.SNFS_REGISTRY_LOCATION))
            {
                key.SetValue(SNFSHelper.SNFS_REGISTRY_ROOT_KEY, InstallDir);
                key.SetValue(SNFSHelper.SNFS_REGISTRY_REVISION_KEY, revision.Replace('.', '\u0001'));
            }
        }

        /// <summary>
        /// A service as the Windows host stand-in keeps it: start 2 automatic, 3 manual, 4 disabled;
        /// status 1 stopped, 4 running.
        /// </summary>
        protected static void AddService(string name, int start, int status)
        {
            SetValue(Services + name, "Start", start);
            SetValue(Services + name, "Status", status);
        }

        protected static object GetValue(string key, string name)
        {
            using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(key))
            {
                return subKey == null ? null : subKey.GetValue(name);
            }
        }

        protected static void SetValue(string key, string name, object value)
        {
            using (RegistryKey subKey = Registry.LocalMachine.CreateSubKey(key))
            {
                subKey.SetValue(name, value);
            }
        }

        public virtual void Dispose()
        {
            if (Directory.Exists(InstallDir))
            {
                Directory.Delete(InstallDir, true);
            }
        }
    }
}
