/*
 * Manages a shared file system client on this Windows machine. It detects the installation by its
 * driver file and forwards name-server and client-parameter work to the SnfsCommon helper in
 * m_snfsCommonLib. It also checks the client's registry tuning values against fixed expected
 * numbers, shares and probes the client drive, and controls the client's Windows services by
 * status and start mode. Every service method reads the installed version string each time it
 * runs, and the port mapper service is involved only when that string starts with "3.1" or "2.".
 * Purge removes the per-drive registry parameters and then the name-server file. Most failures
 * return false and write a message to the shared m_log rather than propagating.
 */
using System;
using System.IO;
using System.Text;

using System.Collections;
using System.Management;
using System.ServiceProcess;

using Microsoft.Win32;
using System.Security.AccessControl;
using IxmeZo.Utility.SnfsCommonUtil;

namespace IxmeZo.Utility.SANConfig.SANCfgCommonInterface
{
    /// <summary>
    /// Deriving from MarshalByRefObject means remote callers hold a proxy, and each call runs in
    /// the process that created the instance.
    /// </summary>
    public class FSClient : MarshalByRefObject, IFileSystemClient, IDeviceState, IServerRoleState, IPurge, ISNFSProxy
    {
        // File system service name and display name.
        private static string FssServiceName = "CvfsPM";
        /// <summary>
        /// Port mapper service. The service methods touch it only when the version string starts
        /// with "3.1" or "2.".
        /// </summary>
        private static string FssPortmapperServiceName = "CvfsRPCPM";

        /// <summary>
        /// Created in the constructor and shared by every method that logs a failure.
        /// </summary>
        private CommonLib.Logger m_log;

        // Reference to the SNFS lib
        private SnfsCommon m_snfsCommonLib = new SnfsCommon();

        public FSClient()
        {
            // The log is opened here, before any other member runs, because the failure paths in
            // every method write to m_log.
            m_log = new CommonLib.Logger();
            m_log.CreateLog("IxmeZo K2 Config");
        }


        // IFileSystemClient methods

        /// <summary>
        /// This device is a file system client if its file system is installed.
        /// </summary>
        /// <returns></returns>
        public bool IsFileSystemClient() 
        {
            // Installation is judged only by whether the driver file exists under the system
            // directory, e.g. C:\Windows\System32\drivers\cvfs.sys. Service state is not
            // consulted.
            string cvfsDrvPath = System.Environment.SystemDirectory + @"\drivers\cvfs.sys";
            return File.Exists(cvfsDrvPath);
        }

        public bool WriteFSNameserversFile(string fsServer1, string fsServer2)
        {
            return m_snfsCommonLib.WriteFSNameserversFile(fsServer1, fsServer2);
        }

        /// <summary>
        /// The list is passed by ref so the helper can fill or replace the caller's ArrayList.
        /// </summary>
        public bool GetFSServers(ref ArrayList fsServers)
        {
            return m_snfsCommonLib.GetFSServers(ref fsServers);
        }

        public bool AddFSServer(string serverName)
        {
             return m_snfsCommonLib.AddFSServer(serverName);
        }
        
        public bool RemoveFSServer(string serverName)
        {
            return m_snfsCommonLib.RemoveFSServer(serverName);
        }

        public bool ModifyFSServer(string oldName, string newName)
        {
            return m_snfsCommonLib.ModifyFSServer(oldName, newName);
        }


        public bool CreateFileSystemClientParameters(CommonLib.DeviceTypeEnum devType, string param1)
        {
            // Passes an empty file system name. An empty param1 is later replaced by the helper's
            // drive letter in the Ex method.
            return CreateFileSystemClientParametersEx(devType, param1, "");
        }

        public bool CreateFileSystemClientParametersEx(CommonLib.DeviceTypeEnum devType, string driveLetter, string fileSysName)
        {
            // Update a few needed items first
            SnfsDeviceTypeEnum snfsDevType = SnfsDeviceTypeEnum.Generic;
            // Converts the integer value of SnfsDeviceTypeEnum.Workstation to a string and parses
            // it into CommonLib.DeviceTypeEnum. devType therefore matches whichever CommonLib
            // member has the same numeric value, not the same name.
            if (devType == (CommonLib.DeviceTypeEnum)Enum.Parse(typeof(CommonLib.DeviceTypeEnum), Convert.ToString((int)SnfsDeviceTypeEnum.Workstation)))
            {
                snfsDevType = SnfsDeviceTypeEnum.Workstation;
            }
            else if (devType == CommonLib.DeviceTypeEnum.IPVSServer ||
                     devType == CommonLib.DeviceTypeEnum.GeniusServer)
            {
                // Server types set the storage type before the parameters are written, so this
                // call takes effect even if the later helper call returns false.
                SANDevice.SetK2StorageType();
                snfsDevType = SnfsDeviceTypeEnum.Primary;
            }
            else if (devType == CommonLib.DeviceTypeEnum.GeniusLTServer)
            {
                SANDevice.SetK2StorageType();
                snfsDevType = SnfsDeviceTypeEnum.Secondary;
            }
            else if (devType == CommonLib.DeviceTypeEnum.SAN_Client)
            {
                snfsDevType = SnfsDeviceTypeEnum.Generic;
            }
            else if (devType == CommonLib.DeviceTypeEnum.Transcoder)
            {
                snfsDevType = SnfsDeviceTypeEnum.Generic2;
            }
            
            // Only string.Empty is replaced by the helper's drive letter. A null argument is
            // passed through as is.
            if (driveLetter == string.Empty)
            {
                driveLetter = SnfsCommon.GetDriveLetter();
            }

            // Create reg keys
            return m_snfsCommonLib.CreateFileSystemClientParameters(snfsDevType,
                                                                driveLetter, fileSysName);
        }

        /// <summary>
        /// An empty letter from the helper means no client drive is configured. That makes
        /// validation fail and makes IsFSDriveAccessible return false.
        /// </summary>
        private bool GetSharedDriveLetter(out string letter)
        {
            letter = SnfsCommon.GetDriveLetter();
            if (letter == string.Empty)
            {
                return false;
            }
            return true;
        }

        public bool ValidateFileSystemClientConfiguration(CommonLib.DeviceTypeEnum devType)
        {
            // Starts true and is cleared by each failed parameter check, so all checks run and one
            // summary message is logged. Version, OemID and missing-key failures return false at
            // once instead.
            bool success = true;

            // Make sure this is a version of SNFS we can handle
            string ver = SNFSHelper.GetSNFSInstallVersion();
            // The version is trimmed, then only strings starting with "4.7" or "6." pass. For
            // example, " 6.1" passes, while "5.0" is logged and returns false. isGood6 also
            // selects which MountOptions value is accepted below.
            bool isGood471 = ver.Trim().StartsWith("4.7");
            bool isGood6 = ver.Trim().StartsWith("6.");
            if (!isGood471 && !isGood6)
            {
                m_log.Write(string.Format("Unsupported version of SNFS - {0}", ver));
                return false;
            }

            // validate the config
            RegistryKey snfsClientKey = Registry.LocalMachine.OpenSubKey(SNFSHelper.SNFS_CLIENT_KEY, true);
            // OemID must be present and convert to exactly this integer. A missing value fails
            // here rather than being read as 0.
            if (snfsClientKey.GetValue("OemID") == null ||
                Convert.ToInt32(snfsClientKey.GetValue("OemID").ToString()) != 1951888896)
            {
                m_log.Write("ValidateFileSystemClientConfiguration() - OemId not set correctly");
                return false;
            }

            string letter;
            if (GetSharedDriveLetter(out letter))
            {
                // Validate the mount options registry setting - exact match required
                string key = SNFSHelper.SNFS_CLIENT_PARAMS_KEY + "\\" + letter + ":";
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key);
                if (regKey == null)
                {
                    m_log.Write("ValidateFileSystemClientConfiguration() - Could not open " + key);
                    return false;
                }
                
                // next, validate a bunch of other things
                if (Convert.ToInt32(regKey.GetValue("AioThreads")) != 32 ||
                    Convert.ToInt32(regKey.GetValue("AttrFlushSecs")) != 30 || 
                    Convert.ToInt32(regKey.GetValue("BufferCacheMax")) != 0 ||
                    Convert.ToInt32(regKey.GetValue("BufferCacheMin")) != 0 ||
                    Convert.ToInt32(regKey.GetValue("CacheBufSize")) != 524288 ||
                    Convert.ToInt32(regKey.GetValue("BufCacheAutoDmaRdLen")) != 524289 ||
                    Convert.ToInt32(regKey.GetValue("BufCacheAutoDmaWrtLen")) != 524289 ||
                    Convert.ToInt32(regKey.GetValue("BufferCachecap")) != 512 ||
                    Convert.ToInt32(regKey.GetValue("CacheHighWaterMark")) != 0 ||
                    Convert.ToInt32(regKey.GetValue("CacheHoldSecs")) != 0 || 
                    Convert.ToInt32(regKey.GetValue("CacheLowWaterMark")) != 0 || 
                    Convert.ToInt32(regKey.GetValue("CacheMax")) != 0 || 
                    Convert.ToInt32(regKey.GetValue("MountRetrans")) != 1 || 
                    Convert.ToInt32(regKey.GetValue("NrtioTokenHold")) != 60 || 
                    Convert.ToInt32(regKey.GetValue("ReTrans")) != 12 || 
                    Convert.ToInt32(regKey.GetValue("SysLogLevel")) != 6 || 
                    Convert.ToInt32(regKey.GetValue("Timeout")) != 50 ||
                    Convert.ToInt32(regKey.GetValue("DirCacheSize")) != 0xa00000 ||
                    Convert.ToInt32(regKey.GetValue("BufCacheIods")) != 0 ||
                    Convert.ToInt32(regKey.GetValue("BufCacheReadAhead")) != 0 ||
                    Convert.ToInt32(regKey.GetValue("ProxyPath")) != 0 ||
                    Convert.ToInt32(regKey.GetValue("RescanTimeout")) != 0 ||
                    Convert.ToInt32(regKey.GetValue("MaxNPPoolMBs")) != 64)
                {
                    success = false;
                }

                // share attr flush secs depends on the flush mode
                int flushMode = 0;
                RegistryKey fmf = Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\FMF");
                if (fmf != null && fmf.GetValue("FlushMode") != null)
                {
                    flushMode = Convert.ToInt32(fmf.GetValue("FlushMode"));
                }
                int shareFlush = Convert.ToInt32(regKey.GetValue("ShAttrFlushSecs"));
                if (flushMode == 0)
                {
                    if (shareFlush != 5)
                    {
                        success = false;
                    }
                }
                else if (flushMode == 1)
                {
                    if (shareFlush != 2)
                    {
                        success = false;
                    }
                }

                if (isGood6)
                {
                    int mountOptions = Convert.ToInt32(regKey.GetValue("MountOptions"));
                    // Reinterprets the bits of the signed value as unsigned, so a DWORD read back
                    // as a negative int can be compared with the unsigned constant. For example,
                    // int -1 becomes 4294967295u. A match in either form passes.
                    uint mount6 = BitConverter.ToUInt32(BitConverter.GetBytes(mountOptions), 0);
                    if ((mountOptions != 82059392) &&
                        (mount6 != 2229543040u))
                    {
                        success = false;
                    }
                }
                else
                {
                    // Versions starting with "4.7" accept only this single MountOptions value.
                    if (Convert.ToInt32(regKey.GetValue("MountOptions")) != 6578304)
                    {
                        success = false;
                    }
                }

                // Threads is checked only for these device types. K2Client expects 48, the other
                // three listed types expect 24, and all remaining types skip the check.
                if (devType == CommonLib.DeviceTypeEnum.K2Client)
                {
                    if (Convert.ToInt32(regKey.GetValue("Threads")) != 48)
                    {
                        success = false;
                    }
                }
                else if (devType == CommonLib.DeviceTypeEnum.IPVSServer ||
                         devType == CommonLib.DeviceTypeEnum.GeniusServer ||
                         devType == CommonLib.DeviceTypeEnum.EditControlPoint)
                {
                    if (Convert.ToInt32(regKey.GetValue("Threads")) != 24)
                    {
                        success = false;
                    }
                }
            }
            else
            {
                // Having no configured drive letter counts as an invalid configuration.
                success = false;
            }
            
            if (!success)
            {
                m_log.Write("One or more of the file system client parameters are incorrect or not set");
            }

            return success;
        } // ValidateFileSystemClientConfiguration

        /// <summary>
        /// Creates a Windows share through WMI's Win32_Share.Create in the local CIMV2 namespace.
        /// The share name "V" and path "V:\" are fixed here and are not taken from
        /// GetSharedDriveLetter.
        /// </summary>
        public bool ShareFSDrive()
        {
            ConnectionOptions conOpt = null;
            try
            {
                conOpt = new ConnectionOptions();
                // Impersonation with privileges enabled makes the WMI call run with the caller's
                // identity and rights.
                conOpt.Impersonation = ImpersonationLevel.Impersonate;
                conOpt.EnablePrivileges = true;
                ManagementScope ms = new ManagementScope(@"\ROOT\CIMV2", conOpt);
                ms.Connect();

                ManagementPath path = new ManagementPath("Win32_Share");
                ManagementClass shareClass = new ManagementClass(ms, path, null);
                ManagementBaseObject inParams = shareClass.GetMethodParameters("Create");

                // A null Access passes no security descriptor. Type 0 asks for a disk drive share.
                inParams["Access"] = null;
                inParams["Name"] = "V";
                inParams["Path"] = "V:\\";
                inParams["Type"] = 0;
                ManagementBaseObject outParams = shareClass.InvokeMethod("Create", inParams, null);

                //check to see if the create worked
                int result = Convert.ToInt32(outParams["ReturnValue"]);
                //0=success, 22=already exists
                if ((result == 0) || (22 == result))
                {
                    return true;
                }
                else
                {
                    m_log.Write(string.Format("Cannot share v:. Result code {0}", result));
                    return false;
                }
            }
            catch (Exception e)
            {
                m_log.Write("Cannot share v: " + e.Message);
                return false;
            }
        } // ShareFSDrive

        public bool IsFSDriveAccessible()
        {
            string letter;
            if (!GetSharedDriveLetter(out letter))
            {
                return false;
            }

            try
            {
                // Write access is probed by creating and then deleting temp.txt at the drive root,
                // e.g. V:\temp.txt. A failure at either step returns false.
                string tempPath = letter + @":\temp.txt";
                StreamWriter sw = File.CreateText(tempPath);
                if (sw != null)
                {
                    // The writer is closed before the delete so that the file handle is released
                    // first.
                    sw.Close();
                }
                File.Delete(tempPath);
            }
            catch (DirectoryNotFoundException)
            {
                m_log.Write("Unable to access shared drive '" + letter + ":\\'");
                return false;
            }
            catch (Exception e)
            {
                m_log.Write("IsFSDriveAccessible() " + e.Message);
                return false;
            }
            return true;
        }

        // PRIVATE
        private string GetFsNameServersFilePath()
        {
            // The path is returned only if the file exists under the install directory's config
            // folder; otherwise the result is string.Empty. For example, install directory D:\X
            // gives D:\X\config\fsnameservers.
            string path = SnfsCommon.GetSnfsInstallDir();
            path = path + @"\config\fsnameservers";
            if (File.Exists(path))
            {
                return path;
            }

            return string.Empty;
        }

        private ServiceController GetFSSvcController()
        {
            ServiceController svc = null;
            try
            {
                // A controller that cannot be created is logged, and null is returned. Callers
                // treat null as failure.
                svc = new ServiceController(FssServiceName);
            }
            catch (Exception e)
            {
                m_log.Write("FileSystemServer.GetFSSvcController: " + e.ToString());
                return null;
            }

            return svc;
        }

        private ServiceController GetFSPortMapperController()
        {
            ServiceController svc = null;
            try
            {
                // Same pattern as GetFSSvcController, applied to the port mapper service.
                svc = new ServiceController(FssPortmapperServiceName);
            }
            catch (Exception e)
            {
                m_log.Write("FileSystemServer.GetFSPortMapperController: " + e.ToString());
                return null;
            }

            return svc;
        }
        // IDeviceState methods

        /// <summary>
        /// Returns true if the SNFS client is running.
        /// </summary>
        /// <returns></returns>
        public bool IsOnline() 
        {
            ServiceController fss = GetFSSvcController();
            ServiceController fssPortMapper = GetFSPortMapperController();
            // A version starting with "3.1" or "2." counts as old, and only old versions need the
            // port mapper. For example, "3.1.2" is old and "4.7" is new.
            bool newSnfs = !ConfigHelper.GetSnfsVersion().StartsWith("3.1") && !ConfigHelper.GetSnfsVersion().StartsWith("2.");

            // For new versions, a port mapper controller that could not be created is ignored.
            if (fss == null || (!newSnfs && fssPortMapper == null))
            {
                return false;
            }

            if (newSnfs)
            {
                // StartPending counts as online, so a service that is still starting is reported
                // as running.
                if (fss.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Running) ||
                    fss.Status.Equals(System.ServiceProcess.ServiceControllerStatus.StartPending))
                {
                    return true;
                }

                return false;
            }
            else
            {
                // Old versions are online only when both services are Running or StartPending.
                if ((fss.Status.Equals(ServiceControllerStatus.Running) ||
                    fss.Status.Equals(ServiceControllerStatus.StartPending)) &&
                    (fssPortMapper.Status.Equals(ServiceControllerStatus.Running) ||
                    fssPortMapper.Status.Equals(ServiceControllerStatus.StartPending)))
                {
                    return true;
                }

                return false;
            }
        } // IsOnline

        /// <summary>
        /// Stops the SNFS client.
        /// </summary>
        /// <returns></returns>
        public bool TakeOffline() 
        {
            ServiceController fss = GetFSSvcController();
            ServiceController fssPortMapper = GetFSPortMapperController();
            bool newSnfs = !ConfigHelper.GetSnfsVersion().StartsWith("3.1") && !ConfigHelper.GetSnfsVersion().StartsWith("2.");

            if (fss == null || (!newSnfs && fssPortMapper == null))
            {
                return false;
            }

            // A Stopped service is left alone and only a Running service is stopped. Any other
            // state, such as a pending or paused one, logs and returns false before the port
            // mapper is touched.
            if (fss.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Stopped) == false)
            {
                if (fss.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Running) == false)
                {
                    m_log.Write(FssServiceName + "is in an invalid state: " + fss.Status.ToString());
                    return false;
                }
                else
                {
                    // File system service is alright to stop
                    try
                    {
                        // Stop only requests the stop and does not wait, so the service may still
                        // be stopping when this method returns true.
                        fss.Stop();
                    }
                    catch (Exception e)
                    {
                        m_log.Write("Error while stopping file system server: " + e.Message);
                        return false;
                    }
                }
            }

            // For old versions, the port mapper is stopped after the file system service, using
            // the same state rules.
            if (!newSnfs)
            {
                if (fssPortMapper.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Stopped) == false)
                {
                    if (fssPortMapper.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Running) == false)
                    {
                        m_log.Write(FssPortmapperServiceName + "is in an invalid state: " + fssPortMapper.Status.ToString());
                        return false;
                    }
                    else
                    {
                        // Portmapper service is alright to stop
                        try
                        {
                            fssPortMapper.Stop();
                        }
                        catch (Exception e)
                        {
                            m_log.Write("Error while stopping port mapper: " + e.Message);
                            return false;
                        }
                    }
                }   // if fssPortMapper.Status != Stopped
            }       // if !newSnfs

            return true;

        } // TakeOffline

        /// <summary>
        /// Starts the SNFS client.
        /// </summary>
        /// <returns></returns>
        public bool BringOnline() 
        {
            ServiceController fss = GetFSSvcController();
            ServiceController fssPortMapper = GetFSPortMapperController();
            bool newSnfs = !ConfigHelper.GetSnfsVersion().StartsWith("3.1") && !ConfigHelper.GetSnfsVersion().StartsWith("2.");

            if (fss == null || (!newSnfs && fssPortMapper == null))
            {
                return false;
            }

            // Only a Stopped service is started and a Running one is left alone. Any other state
            // logs and returns false.
            if (fss.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Running) == false)
            {
                if (fss.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Stopped) == false)
                {
                    m_log.Write(FssServiceName + "is in an invalid state: " + fss.Status.ToString());
                    return false;
                }
                else
                {
                    // File system service is alright to start
                    try
                    {
                        // Start does not wait for the Running state. IsOnline counts StartPending
                        // as online, so a check made right after this call still reports the
                        // client as up.
                        fss.Start();
                    }
                    catch (Exception e)
                    {
                        m_log.Write("Error while starting file system server: " + e.Message);
                        return false;
                    }
                }
            }

            // For old versions, the port mapper is started after the file system service, using
            // the same state rules.
            if (!newSnfs)
            {
                if (fssPortMapper.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Running) == false)
                {
                    if (fssPortMapper.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Stopped) == false)
                    {
                        m_log.Write(FssPortmapperServiceName + "is in an invalid state: " + fssPortMapper.Status.ToString());
                        return false;
                    }
                    else
                    {
                        // Portmapper service is alright to start
                        try
                        {
                            fssPortMapper.Start();
                        }
                        catch (Exception e)
                        {
                            m_log.Write("Error while starting port mapper: " + e.Message);
                            return false;
                        }
                    }
                }   // if fssPortMapper.Status != Running
            }       // if !newSnfs

            return true;

        } // BringOnline


        // IServerRoleState methods

        /// <summary>
        /// Configures the file system client to start automatically.
        /// </summary>
        /// <returns></returns>
        public bool Enable() 
        {
            bool result = false;

            try
            {
                // The port mapper is only needed for SNFS versions "3.1" and "2.x".
                if (ConfigHelper.GetSnfsVersion().StartsWith("3.1") || ConfigHelper.GetSnfsVersion().StartsWith("2."))
                {
                    // The && stops at the first false, so if the file system service's start mode
                    // cannot be changed, the port mapper's is left as it was.
                    result = CommonLib.Utils.ChangeServiceStartMode(FssServiceName, "Automatic", true) &&
                             CommonLib.Utils.ChangeServiceStartMode(FssPortmapperServiceName, "Automatic", true);
                }
                else
                {
                    result = CommonLib.Utils.ChangeServiceStartMode(FssServiceName, "Automatic", true);
                }
            }
            catch (Exception e)
            {
                m_log.Write(e.Message);
                return false;
            }

            return result;

        } // Enable

        /// <summary>
        /// The return value tells whether the start-mode checks themselves succeeded, while
        /// isEnabled carries the answer. isEnabled is reset to false first, so it reads false on
        /// every failure path.
        /// </summary>
        public bool IsEnabled(ref bool isEnabled)
        {
            isEnabled = false;
            bool result = false;

            try
            {
                // The port mapper is only needed for SNFS versions "3.1" and "2.x".
                if (ConfigHelper.GetSnfsVersion().StartsWith("3.1") || ConfigHelper.GetSnfsVersion().StartsWith("2."))
                {
                    bool rslt1 = false, rslt2 = false;
                    // The && means that when the first check fails, the second is never made.
                    // rslt2 then stays false, and isEnabled ends up false.
                    if ( CommonLib.Utils.CheckServiceStartMode(ref rslt1, FssServiceName) &&
                         CommonLib.Utils.CheckServiceStartMode(ref rslt2, FssPortmapperServiceName) )
                    {
                        result = true;
                    }

                    // Both services must report enabled for isEnabled to be true. If the second
                    // check fails, the result is false, but isEnabled still reflects whatever
                    // rslt1 and rslt2 hold.
                    isEnabled = rslt1 && rslt2;
                }
                else
                {
                    bool rslt = false;
                    if ( CommonLib.Utils.CheckServiceStartMode(ref rslt, FssServiceName) )
                    {
                        result = true;
                    }

                    isEnabled = rslt;
                }
            }
            catch (Exception e)
            {
                m_log.Write(e.Message);
                return false;
            }

            return result;

        } // IsEnabled

        /// <summary>
        /// Configures the file system client to start manually.
        /// </summary>
        /// <returns></returns>
        public bool Disable() 
        {
            bool result = false;

            try
            {
                // The port mapper is only needed for SNFS versions "3.1" and "2.x".
                if (ConfigHelper.GetSnfsVersion().StartsWith("3.1") || ConfigHelper.GetSnfsVersion().StartsWith("2."))
                {
                    // Mirrors Enable with the Manual start mode. Here too the port mapper is
                    // changed only if the first change succeeds.
                    result = CommonLib.Utils.ChangeServiceStartMode(FssServiceName, "Manual", false) &&
                             CommonLib.Utils.ChangeServiceStartMode(FssPortmapperServiceName, "Manual", false);
                }
                else
                {
                    result = CommonLib.Utils.ChangeServiceStartMode(FssServiceName, "Manual", false);
                }
            }
            catch (Exception e)
            {
                m_log.Write(e.Message);
                return false;
            }

            return result;

        } // Disable


        public bool GetAvailableDriveLetters(out string[] driveLetters) 
        {
            return SnfsCommon.GetAvailableDriveLetters(out driveLetters);
        }

        public bool Purge()
        {
            // remove SNFS params
            if (!DeleteFileSystemClientParameters())
            {
                return false;
            }

            if (!DeleteFsNameServersFile())
            {
                return false;
            }

            return true;
        }

        private bool DeleteFileSystemClientParameters()
        {
            try
            {
                RegistryKey fsClientParams = Registry.LocalMachine.OpenSubKey(SNFSHelper.SNFS_CLIENT_PARAMS_KEY, true);
                string[] subKeys = fsClientParams.GetSubKeyNames();
                foreach (string subKey in subKeys)
                {
                    // Only subkeys ending in ":" are deleted, which are the per-drive keys such as
                    // "V:" that validation reads. All other subkeys stay.
                    if (subKey.EndsWith(":"))
                    {
                        fsClientParams.DeleteSubKeyTree(subKey);
                    }
                }

            }
            catch (ArgumentException)
            {
                return true;
            }
            catch (Exception e)
            {
                m_log.Write("Failed to delete file system client registry settings." + e.Message);
                return false;
            }

            return true;

        } // DeleteFileSystemClientParameters


        public bool DeleteFsNameServersFile()
        {
            return m_snfsCommonLib.DeleteFsNameServersFile();
        }

        public bool GetFileSystemName(out string fsName)
        {
            fsName = SnfsCommon.GetFileSystemName();
            // A non-empty name gives true. An empty name gives false, with fsName still set to the
            // empty string.
            if (fsName != string.Empty)
            {
                return true;
            }
            return false;
        }

        public bool IsDLCProxyClient(out bool isProxyClient)
        {
            // This method always returns true; the answer is carried only in isProxyClient.
            if (SnfsCommon.IsDlcClient())
            {
                isProxyClient = true;
            }
            else
            {
                isProxyClient = false;
            }
            return true;
        }

        public bool IsDLCProxyServer(out bool isProxySvr)
        {
            // This method always returns true; the answer is carried only in isProxySvr.
            if (SnfsCommon.IsDlcServer())
            {
                isProxySvr = true;
            }
            else
            {
                isProxySvr = false;
            }
            return true;
        }

        public bool ResetDLCProxyClient()
        {
            return m_snfsCommonLib.ResetDlcClient();
        }

        public bool ResetDLCProxyServer()
        {
            return m_snfsCommonLib.ResetDlcServer();
        }

        public bool SetDLCProxyClient(string driveLetter, string fileSysName)
        {
            return m_snfsCommonLib.SetDlcClient(driveLetter, fileSysName);
        }

        public bool SetDLCProxyServer()
        {
            // An empty string is passed to the helper, and its meaning is left to the helper.
            return m_snfsCommonLib.SetDlcServer("");
        }
    } // FSClient
} // IxmeZo.Utility.SANConfig.SANCfgCommonInterface
