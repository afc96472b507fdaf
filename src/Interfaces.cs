using System.Collections;

namespace IxmeZo.Utility.SANConfig.SANCfgCommonInterface
{
    /// <summary>
    /// A storage device: its network, power, system type and reachability.
    /// </summary>
    public interface IDevice
    {
        bool GetNetworkConfiguration(ref string networkConfiguration);
        bool SetNetworkConfiguration(string MACAddress, string IPAddress, string subnetMask, bool enableDhcp, out bool rebootRequired);
        bool Reboot();
        bool Shutdown();
        bool SetK2SystemType(string sysType);
        bool Ping(string address);
    }

    /// <summary>
    /// The Windows services of a device.
    /// </summary>
    public interface IServiceController
    {
        bool StopService(string serviceName);
        bool StartService(string serviceName);
        bool SetServiceStartupMode(string serviceName, string startupMode, bool bStartOnCompletion);
    }

    /// <summary>
    /// The file system client of a device.
    /// </summary>
    public interface IFileSystemClient
    {
        bool IsFileSystemClient();
        bool WriteFSNameserversFile(string fsServer1, string fsServer2);
        bool GetFSServers(ref ArrayList fsServers);
        bool AddFSServer(string serverName);
        bool RemoveFSServer(string serverName);
        bool ModifyFSServer(string oldName, string newName);
        bool CreateFileSystemClientParameters(CommonLib.DeviceTypeEnum devType, string param1);
        bool CreateFileSystemClientParametersEx(CommonLib.DeviceTypeEnum devType, string driveLetter, string fileSysName);
        bool ValidateFileSystemClientConfiguration(CommonLib.DeviceTypeEnum devType);
        bool ShareFSDrive();
        bool IsFSDriveAccessible();
        bool GetAvailableDriveLetters(out string[] driveLetters);
        bool DeleteFsNameServersFile();
        bool GetFileSystemName(out string fsName);
    }

    /// <summary>
    /// Whether a device's role is running.
    /// </summary>
    public interface IDeviceState
    {
        bool IsOnline();
        bool TakeOffline();
        bool BringOnline();
    }

    /// <summary>
    /// Whether a device's role starts with the system.
    /// </summary>
    public interface IServerRoleState
    {
        bool Enable();
        bool IsEnabled(ref bool isEnabled);
        bool Disable();
    }

    /// <summary>
    /// Removes a role's configuration from a device.
    /// </summary>
    public interface IPurge
    {
        bool Purge();
    }

    /// <summary>
    /// The DLC proxy client and server roles of a file system client.
    /// </summary>
    public interface ISNFSProxy
    {
        bool IsDLCProxyClient(out bool isProxyClient);
        bool IsDLCProxyServer(out bool isProxySvr);
        bool ResetDLCProxyClient();
        bool ResetDLCProxyServer();
        bool SetDLCProxyClient(string driveLetter, string fileSysName);
        bool SetDLCProxyServer();
    }

    /// <summary>
    /// The high-res CIFS share of a device.
    /// </summary>
    public interface INASClient
    {
        bool SetHighResShare(string deviceType, string shareName, string delegateUser, string delegatePassword, string domain, string fileSystemName, out string message);
        bool CheckHighResShare(string deviceType, string shareName, string delegateUser, string delegatePassword, string domain, string fileSystemName, out string message);
    }
}
