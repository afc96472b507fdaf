using System;
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// Process, network, service and account helpers of the device.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// With a network logon, LogonUser only proves the credentials; ValidateUserCredentials
        /// closes the token right away.
        /// </summary>
        private const int LOGON32_LOGON_NETWORK = 3;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("Kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Runs a program and waits for it; throws when it cannot start or exits non-zero.
        /// </summary>
        public static void Execute(string file, string args)
        {
            // With UseShellExecute off, the file is started as an executable, not opened through a
            // file association.
            ProcessStartInfo startInfo = new ProcessStartInfo(file, args);
            startInfo.UseShellExecute = false;
            using (Process process = Process.Start(startInfo))
            {
                // There is no timeout, so a program that never exits blocks the caller.
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new Exception(string.Format("{0} exited with code {1}.", file, process.ExitCode));
                }
            }
        }

        /// <summary>
        /// Sends one echo request; false on any failure.
        /// </summary>
        public static bool Ping(string address)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    // The wait is 1000 ms, and any status other than Success, such as TimedOut,
                    // gives false. Exceptions, for example from an unresolvable name, are caught
                    // below.
                    return ping.Send(address, 1000).Status == IPStatus.Success;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool DoesServiceExist(string serviceName)
        {
            return GetService(serviceName) != null;
        }

        /// <summary>
        /// Sets the start mode ("Automatic" or "Manual") and starts the service when asked.
        /// </summary>
        public static bool ChangeServiceStartMode(string serviceName, string startMode, bool startOnCompletion)
        {
            try
            {
                // WMI exceptions from the lookup or the invoke land in the catch and give false.
                ManagementObject service = GetService(serviceName);
                if (service == null)
                {
                    return false;
                }

                ManagementBaseObject inParams = service.GetMethodParameters("ChangeStartMode");
                // Win32_Service.ChangeStartMode takes "Automatic", while the StartMode property
                // reads back as "Auto"; that is why CheckServiceStartMode compares with "Auto".
                inParams["StartMode"] = startMode;
                // A non-zero ReturnValue is a WMI error code; the service is then not started.
                if (Convert.ToInt32(service.InvokeMethod("ChangeStartMode", inParams, null)["ReturnValue"]) != 0)
                {
                    return false;
                }

                if (startOnCompletion)
                {
                    ServiceController controller = new ServiceController(serviceName);
                    // Start only requests the start and does not wait for the Running state.
                    if (controller.Status != ServiceControllerStatus.Running)
                    {
                        controller.Start();
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The return value says whether the start mode could be read.
        /// </summary>
        public static bool CheckServiceStartMode(ref bool isAutomatic, string serviceName)
        {
            ManagementObject service = GetService(serviceName);
            if (service == null)
            {
                return false;
            }

            // Only "Auto" counts as automatic, so Manual, Disabled and every other mode give
            // false. When the service is missing, isAutomatic keeps the caller's value.
            isAutomatic = Convert.ToString(service["StartMode"]) == "Auto";
            return true;
        }

        /// <summary>
        /// Makes the service run as the account; true means it FAILED.
        /// </summary>
        public static bool ChangeServiceCredentials(string serviceName, string user, string password, string domain)
        {
            ManagementObject service = GetService(serviceName);
            if (service == null)
            {
                return true;
            }

            ManagementBaseObject inParams = service.GetMethodParameters("Change");
            // For example, user "svc" with an empty domain gives ".\svc", and domain "CORP" gives
            // "CORP\svc".
            inParams["StartName"] = AccountName(user, domain);
            inParams["StartPassword"] = password;
            // A non-zero ReturnValue gives true, meaning failure. Unlike ChangeServiceStartMode,
            // WMI exceptions reach the caller here.
            return Convert.ToInt32(service.InvokeMethod("Change", inParams, null)["ReturnValue"]) != 0;
        }

        /// <summary>
        /// True means the service does NOT run as the account.
        /// </summary>
        public static bool CheckServiceCredentials(string serviceName, string user, string domain)
        {
            ManagementObject service = GetService(serviceName);
            // A missing service counts as a mismatch, and the account names are compared without
            // regard to case.
            return service == null ||
                   !string.Equals(Convert.ToString(service["StartName"]), AccountName(user, domain), StringComparison.OrdinalIgnoreCase);
        }

        public static bool ValidateUserCredentials(string user, string password, string domain)
        {
            IntPtr token;
            // Any logon failure, such as a bad password or a locked account, gives false; the
            // reason stays in the last Win32 error.
            if (!LogonUser(user, domain, password, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out token))
            {
                return false;
            }
            CloseHandle(token);
            return true;
        }

        private static string AccountName(string user, string domain)
        {
            if (user == "LocalSystem")
            {
                return user;
            }
            // A null or empty domain becomes ".", which stands for the local machine.
            return (string.IsNullOrEmpty(domain) ? "." : domain) + "\\" + user;
        }

        private static ManagementObject GetService(string serviceName)
        {
            // Backslashes and single quotes are escaped for the WQL string literal, so O'Svc
            // becomes O\'Svc. Service names are unique, so the loop returns at most one object.
            SelectQuery query = new SelectQuery("select * from Win32_Service WHERE Name = '" + serviceName.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
            foreach (ManagementObject service in new ManagementObjectSearcher(query).Get())
            {
                return service;
            }
            return null;
        }

        /// <summary>
        /// Connections to CIFS shares.
        /// </summary>
        public class UNCHelper
        {
            private const int RESOURCETYPE_DISK = 1;

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            private class NETRESOURCE
            {
                public int dwScope;
                public int dwType;
                public int dwDisplayType;
                public int dwUsage;
                public string lpLocalName;
                public string lpRemoteName;
                public string lpComment;
                public string lpProvider;
            }

            [DllImport("mpr.dll", CharSet = CharSet.Auto)]
            private static extern uint WNetAddConnection2(NETRESOURCE netResource, string password, string userName, uint flags);

            [DllImport("mpr.dll", CharSet = CharSet.Auto)]
            private static extern uint WNetCancelConnection2(string name, uint flags, bool force);

            /// <summary>
            /// Connects to the share as the account and returns the Win32 error (0 ok, 1219
            /// already connected as another user); the connection is dropped unless keep.
            /// </summary>
            public static uint VerifyCIFSConnection(string share, string domain, string user, string password, bool keep)
            {
                // The other fields stay zero or null; with no lpLocalName, the connection maps no
                // drive letter.
                NETRESOURCE netResource = new NETRESOURCE();
                netResource.dwType = RESOURCETYPE_DISK;
                netResource.lpRemoteName = share;
                // An empty domain sends the bare user name, unlike AccountName, which uses ".".
                string account = string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;
                // Flags 0 makes the connection last only for this logon session.
                uint err = WNetAddConnection2(netResource, password, account, 0);
                if (err == 0 && !keep)
                {
                    // The connection is dropped only when it succeeded; force drops it even when
                    // files are open.
                    WNetCancelConnection2(share, 0, true);
                }
                return err;
            }
        }
    }
}
