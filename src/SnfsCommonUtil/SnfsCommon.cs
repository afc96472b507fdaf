/*
 * Keeps the SNFS client's settings in two places. The name servers file in the install directory's
 * config folder holds one server a line; every edit reads the whole list, changes it in memory and
 * rewrites it. The registry holds an OemID and a DLC server value on the client key, and per-drive
 * subkeys named "<letter>:" under the parameters key. Readers find the drive through
 * GetDriveLetter, so with several drives the first in enumeration order is used. Registry
 * exceptions reach the caller; file writes are caught and give false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;

namespace IxmeZo.Utility.SnfsCommonUtil
{
    /// <summary>
    /// The SNFS client's install directory, name servers file and registry parameters.
    /// </summary>
    public class SnfsCommon
    {
        private const int OemId = 1951888896;
        private const string FileSystemNameValue = "FileSystemName";
        private const string ProxyPathValue = "ProxyPath";
        private const string DlcServerValue = "DlcServer";

        // The per-drive values that FSClient.ValidateFileSystemClientConfiguration checks.
        private static readonly KeyValuePair<string, int>[] s_clientParameters =
        {
            new KeyValuePair<string, int>("AioThreads", 32),
            new KeyValuePair<string, int>("AttrFlushSecs", 30),
            new KeyValuePair<string, int>("BufferCacheMax", 0),
            new KeyValuePair<string, int>("BufferCacheMin", 0),
            new KeyValuePair<string, int>("CacheBufSize", 524288),
            new KeyValuePair<string, int>("BufCacheAutoDmaRdLen", 524289),
            new KeyValuePair<string, int>("BufCacheAutoDmaWrtLen", 524289),
            new KeyValuePair<string, int>("BufferCachecap", 512),
            new KeyValuePair<string, int>("CacheHighWaterMark", 0),
            new KeyValuePair<string, int>("CacheHoldSecs", 0),
            new KeyValuePair<string, int>("CacheLowWaterMark", 0),
            new KeyValuePair<string, int>("CacheMax", 0),
            new KeyValuePair<string, int>("MountRetrans", 1),
            new KeyValuePair<string, int>("NrtioTokenHold", 60),
            new KeyValuePair<string, int>("ReTrans", 12),
            new KeyValuePair<string, int>("SysLogLevel", 6),
            new KeyValuePair<string, int>("Timeout", 50),
            new KeyValuePair<string, int>("DirCacheSize", 0xa00000),
            new KeyValuePair<string, int>("BufCacheIods", 0),
            new KeyValuePair<string, int>("BufCacheReadAhead", 0),
            new KeyValuePair<string, int>(ProxyPathValue, 0),
            new KeyValuePair<string, int>("RescanTimeout", 0),
            new KeyValuePair<string, int>("MaxNPPoolMBs", 64)
        };

        /// <summary>
        /// GetNameServersFilePath treats a null or empty directory as no installation.
        /// </summary>
        public static string GetSnfsInstallDir()
        {
            return SNFSHelper.GetSNFSInstallDirectory();
        }

        // Name servers file: one server a line.

        public bool WriteFSNameserversFile(string fsServer1, string fsServer2)
        {
            // Null or empty arguments are skipped, and the file is replaced in full. Two empty
            // arguments write an empty file, and ("a", "a") writes "a" twice.
            List<string> servers = new List<string>();
            foreach (string server in new string[] { fsServer1, fsServer2 })
            {
                if (!string.IsNullOrEmpty(server))
                {
                    servers.Add(server);
                }
            }
            return WriteServers(servers);
        }

        public bool GetFSServers(ref ArrayList fsServers)
        {
            // A null list means there is no installation or no file; fsServers then keeps the
            // caller's value.
            List<string> servers = ReadServers();
            if (servers == null)
            {
                return false;
            }
            // The entries are already trimmed, with blank lines dropped by ReadServers.
            fsServers = new ArrayList(servers);
            return true;
        }

        public bool AddFSServer(string serverName)
        {
            // A missing file starts an empty list, so adding a server creates the file. Contains
            // is case-sensitive, so "fs1" and "FS1" are both kept.
            List<string> servers = ReadServers() ?? new List<string>();
            if (!servers.Contains(serverName))
            {
                servers.Add(serverName);
            }
            return WriteServers(servers);
        }

        public bool RemoveFSServer(string serverName)
        {
            List<string> servers = ReadServers();
            // The result is false when there is no file, when the name is absent (compared
            // case-sensitively), or when the write fails. Only the first occurrence is removed,
            // and the file is untouched when nothing matched.
            return servers != null && servers.Remove(serverName) && WriteServers(servers);
        }

        public bool ModifyFSServer(string oldName, string newName)
        {
            List<string> servers = ReadServers();
            // The index is -1 for a missing file or name. Only the first match is replaced, and
            // newName is not checked against the other entries.
            int index = servers == null ? -1 : servers.IndexOf(oldName);
            if (index < 0)
            {
                return false;
            }
            servers[index] = newName;
            return WriteServers(servers);
        }

        /// <summary>
        /// True when the file is gone, including when there was none.
        /// </summary>
        public bool DeleteFsNameServersFile()
        {
            string path = GetNameServersFilePath();
            try
            {
                if (path != null && File.Exists(path))
                {
                    File.Delete(path);
                }
                // With no installation the result is false; a file that was already absent still
                // gives true.
                return path != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string GetNameServersFilePath()
        {
            string installDir = GetSnfsInstallDir();
            if (string.IsNullOrEmpty(installDir))
            {
                return null;
            }
            // The result is <install dir>\config\fsnameservers.
            return Path.Combine(installDir, "config", "fsnameservers");
        }

        private static List<string> ReadServers()
        {
            string path = GetNameServersFilePath();
            if (path == null || !File.Exists(path))
            {
                return null;
            }

            List<string> servers = new List<string>();
            // Read exceptions, such as a denied access, reach the caller, unlike in WriteServers.
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim() != string.Empty)
                {
                    servers.Add(line.Trim());
                }
            }
            return servers;
        }

        private static bool WriteServers(List<string> servers)
        {
            // With no installation the path is null; GetDirectoryName then returns null and
            // CreateDirectory throws, which the catch turns into false.
            string path = GetNameServersFilePath();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, servers.ToArray());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Client registry parameters.

        /// <summary>
        /// Writes the OemID and the drive's parameters that validation expects for this device
        /// type, the installed version and the flush mode.
        /// </summary>
        public bool CreateFileSystemClientParameters(SnfsDeviceTypeEnum devType, string driveLetter, string fileSysName)
        {
            if (string.IsNullOrEmpty(driveLetter))
            {
                return false;
            }

            // CreateSubKey opens the key or creates it; without write access to HKLM it throws to
            // the caller.
            using (RegistryKey clientKey = Registry.LocalMachine.CreateSubKey(SNFSHelper.SNFS_CLIENT_KEY))
            {
                clientKey.SetValue("OemID", OemId, RegistryValueKind.DWord);
            }

            int flushMode = 0;
            // A missing key or value leaves flushMode at 0.
            using (RegistryKey fmf = Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\FMF"))
            {
                if (fmf != null && fmf.GetValue("FlushMode") != null)
                {
                    flushMode = Convert.ToInt32(fmf.GetValue("FlushMode"));
                }
            }

            using (RegistryKey driveKey = Registry.LocalMachine.CreateSubKey(DriveKeyName(driveLetter)))
            {
                foreach (KeyValuePair<string, int> parameter in s_clientParameters)
                {
                    // ProxyPath is in the table with 0, so recreating the parameters clears a DLC
                    // client role set by SetDlcClient.
                    driveKey.SetValue(parameter.Key, parameter.Value, RegistryValueKind.DWord);
                }
                // Flush mode 1 gives 2 seconds; any other mode, including an absent one, gives 5.
                driveKey.SetValue("ShAttrFlushSecs", flushMode == 1 ? 2 : 5, RegistryValueKind.DWord);
                // The value depends only on whether the trimmed installed version starts with
                // "6.".
                driveKey.SetValue("MountOptions", SNFSHelper.GetSNFSInstallVersion().Trim().StartsWith("6.") ? 82059392 : 6578304, RegistryValueKind.DWord);
                // Workstation gets 48 threads; every other device type gets 24.
                driveKey.SetValue("Threads", devType == SnfsDeviceTypeEnum.Workstation ? 48 : 24, RegistryValueKind.DWord);
                // An empty name leaves any earlier FileSystemName value on the existing key
                // unchanged.
                if (!string.IsNullOrEmpty(fileSysName))
                {
                    driveKey.SetValue(FileSystemNameValue, fileSysName, RegistryValueKind.String);
                }
            }
            return true;
        }

        /// <summary>
        /// The letter, upper case and without its colon, of the drive that has client parameters;
        /// "" if none.
        /// </summary>
        public static string GetDriveLetter()
        {
            using (RegistryKey paramsKey = Registry.LocalMachine.OpenSubKey(SNFSHelper.SNFS_CLIENT_PARAMS_KEY))
            {
                if (paramsKey != null)
                {
                    foreach (string name in paramsKey.GetSubKeyNames())
                    {
                        // A subkey "v:" gives "V"; names without a trailing colon are skipped.
                        if (name.EndsWith(":"))
                        {
                            return name.TrimEnd(':').ToUpperInvariant();
                        }
                    }
                }
            }
            return string.Empty;
        }

        public static string GetFileSystemName()
        {
            // Convert.ToString of null gives "", so no drive or no value yields an empty name.
            return Convert.ToString(GetDriveValue(FileSystemNameValue));
        }

        /// <summary>
        /// The letters that no drive uses.
        /// </summary>
        public static bool GetAvailableDriveLetters(out string[] driveLetters)
        {
            List<string> letters = new List<string>();
            for (char letter = 'A'; letter <= 'Z'; letter++)
            {
                // A letter counts as free when its root does not exist as a directory, so a drive
                // that is present but not ready is listed as free too.
                if (!Directory.Exists(letter + ":" + Path.DirectorySeparatorChar))
                {
                    letters.Add(letter.ToString());
                }
            }
            driveLetters = letters.ToArray();
            return true;
        }

        // DLC proxy roles: a client is the drive's ProxyPath, a server a value of the client key.

        public static bool IsDlcClient()
        {
            // Convert.ToInt32 of null is 0, so no drive or no value reads as not a client; any
            // non-zero value counts as one.
            return Convert.ToInt32(GetDriveValue(ProxyPathValue)) != 0;
        }

        public static bool IsDlcServer()
        {
            using (RegistryKey clientKey = Registry.LocalMachine.OpenSubKey(SNFSHelper.SNFS_CLIENT_KEY))
            {
                // Only the presence of the value counts, not its content, so an empty string still
                // marks a server.
                return clientKey != null && clientKey.GetValue(DlcServerValue) != null;
            }
        }

        public bool SetDlcClient(string driveLetter, string fileSysName)
        {
            if (string.IsNullOrEmpty(driveLetter))
            {
                return false;
            }

            using (RegistryKey driveKey = Registry.LocalMachine.CreateSubKey(DriveKeyName(driveLetter)))
            {
                // Only ProxyPath and the name are written; the other drive parameters are not
                // created here.
                driveKey.SetValue(ProxyPathValue, 1, RegistryValueKind.DWord);
                if (!string.IsNullOrEmpty(fileSysName))
                {
                    driveKey.SetValue(FileSystemNameValue, fileSysName, RegistryValueKind.String);
                }
            }
            return true;
        }

        public bool ResetDlcClient()
        {
            // This resets the drive found by GetDriveLetter, not a letter the caller chooses.
            string letter = GetDriveLetter();
            if (letter == string.Empty)
            {
                return false;
            }

            using (RegistryKey driveKey = Registry.LocalMachine.OpenSubKey(DriveKeyName(letter), true))
            {
                driveKey.SetValue(ProxyPathValue, 0, RegistryValueKind.DWord);
            }
            return true;
        }

        /// <summary>
        /// Marks this client a DLC proxy server, keeping the given options.
        /// </summary>
        public bool SetDlcServer(string options)
        {
            using (RegistryKey clientKey = Registry.LocalMachine.CreateSubKey(SNFSHelper.SNFS_CLIENT_KEY))
            {
                // A null option becomes "", which keeps the value present, since IsDlcServer tests
                // presence.
                clientKey.SetValue(DlcServerValue, options ?? string.Empty, RegistryValueKind.String);
            }
            return true;
        }

        public bool ResetDlcServer()
        {
            using (RegistryKey clientKey = Registry.LocalMachine.OpenSubKey(SNFSHelper.SNFS_CLIENT_KEY, true))
            {
                if (clientKey != null)
                {
                    // Passing false means an absent value raises no error, so resetting twice
                    // still returns true.
                    clientKey.DeleteValue(DlcServerValue, false);
                }
            }
            return true;
        }

        private static string DriveKeyName(string driveLetter)
        {
            // The caller passes the letter without its colon; "V" becomes "<params key>\V:".
            return SNFSHelper.SNFS_CLIENT_PARAMS_KEY + "\\" + driveLetter + ":";
        }

        private static object GetDriveValue(string name)
        {
            string letter = GetDriveLetter();
            if (letter == string.Empty)
            {
                return null;
            }

            using (RegistryKey driveKey = Registry.LocalMachine.OpenSubKey(DriveKeyName(letter)))
            {
                // A key removed after GetDriveLetter saw it yields null.
                return driveKey == null ? null : driveKey.GetValue(name);
            }
        }
    }
}
