/*
 * Finds where the StorNext-style file system software is installed and reports its version from
 * the 64-bit registry view. It also stops the "default" file system through that install's cvadmin
 * tool and builds the path of the file system's .cfg file. The static methods read the registry
 * directly. The instance methods use the SnfsCommon helpers for the install directory and file
 * system name.
 */
using Microsoft.Win32;
using IxmeZo.Utility.SnfsCommonUtil;
using System;
using System.IO;
using System.ServiceProcess;
using System.Runtime.Remoting;

namespace IxmeZo.Utility.SANConfig.SANCfgCommonInterface
{
    /// <summary>
    ///   Class providing Snfs installation helper methods
    /// </summary>

    public class SNFSHelper
    {
        /// <summary>
        /// The registry location read under HKLM by the install directory and version lookups.
        /// </summary>
        public static string SNFS_REGISTRY_LOCATION = @"Software\ADIC\CentraVision File System\1";

        public static string SNFS_CLIENT_PARAMS_KEY = @"SYSTEM\CurrentControlSet\Services\Cvfs\Parameters\Fstab";

        public static string SNFS_CLIENT_KEY = @"SYSTEM\CurrentControlSet\Services\Cvfs\Parameters";

        public static string SNFS_CLIENT_SVCS_KEY = @"SYSTEM\CurrentControlSet\Services\Cvfs";



        /// <summary>
        /// Value names read from the key at SNFS_REGISTRY_LOCATION.
        /// </summary>
        public static string SNFS_REGISTRY_ROOT_KEY = "CvfsRoot";
        public static string SNFS_REGISTRY_REVISION_KEY = "CvfsRevision";

        private SnfsCommon snfsCommonLib = new SnfsCommon();

        /// <summary>
        ///   Class providing Snfs installation helper methods
        /// </summary>

        public SNFSHelper()
        {
        }

        /// <summary>
        ///    Find the location where SNFS is installed as this will help in parsing SNFS diagnostics and  configuration files
        /// </summary>
        /// <returns></returns>

        public static string GetSNFSInstallDirectory()
        {
            string retVal = string.Empty;

            // Opens the 64-bit registry view explicitly, so a 32-bit process reads the same key as
            // a 64-bit one.
            using (RegistryKey snfsRegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                if (snfsRegKey != null)
                {
                    using (RegistryKey key = snfsRegKey.OpenSubKey( SNFS_REGISTRY_LOCATION))
                    {
                        if (key != null)
                        {
                            // Returns an empty string if the key or value is missing; a value that
                            // is not a string gives null.
                            retVal = key.GetValue(SNFS_REGISTRY_ROOT_KEY, retVal) as string;
                        }
                    }
                }
            }

            return retVal;
        }

        public static string GetSNFSInstallVersion()
        {
              string retVal = string.Empty;

                using (RegistryKey snfsRegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    if (snfsRegKey != null)
                    {
                        using (RegistryKey key = snfsRegKey.OpenSubKey( SNFS_REGISTRY_LOCATION))
                        {
                            if (key != null)
                            {
                                retVal = key.GetValue(SNFS_REGISTRY_REVISION_KEY, retVal) as string;
                                //converting the registry output in an acceptable format for the logme control
                                string strSNFSInstallVersion = string.Empty;
                                // Each character below 32 becomes a dot and every other character
                                // is kept. For example, the stored characters '4', U+0000, '5'
                                // give "4.5".
                                foreach (char c in retVal)
                                {
                                    if (c < 32)
                                    {
                                        strSNFSInstallVersion += ".";
                                    }
                                    else
                                    {
                                        strSNFSInstallVersion += c.ToString();
                                    } // if
                                } // foreach

                                retVal = strSNFSInstallVersion;
                            }
                        }
                    }
                }

                return retVal;
        }

        public static void StopFileSystem()
        {
            try
            {
                // The tool path is built from the registry install directory and is run with
                // arguments that stop the file system named "default".
                IxmeZo.Utility.SANConfig.CommonLib.Utils.Execute(SNFSHelper.GetSNFSInstallDirectory() + @"\bin\cvadmin", "-H \"localhost\" -F \"default\" -e \"stop default\" -G");
            }
            catch (Exception exception)
            {
                // Wraps any failure in a plain Exception that carries only the original message.
                // The original exception is not attached as the inner exception.
                throw new Exception("Failed to stop the file system \"default\". " + exception.Message);
            }
        }

        public string GetFileSystemConfigFilePath()
        {
            string cvfsDir = SnfsCommon.GetSnfsInstallDir();
            // For example, install directory C:\SNFS and file system name fs1 give
            // C:\SNFS\config\fs1.cfg.
            return string.Format(@"{0}\{1}\{2}.cfg", cvfsDir, "config", GetFSName());
        }

        public string GetFSName()
        {
            return SnfsCommon.GetFileSystemName();
        }
    }
}
