// Stand-in for System.ServiceProcess off Windows: the services are the subkeys of
// SYSTEM\CurrentControlSet\Services that have a Start value (2 automatic, 3 manual, 4 disabled), with
// the account in ObjectName and the run state in Status (a ServiceControllerStatus number, Stopped
// when absent). Start and Stop take effect at once.
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : ComponentModel.Component
    {
        internal const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        private const int Disabled = 4;

        private readonly string m_name;
        private ServiceControllerStatus? m_status;

        /// <summary>
        /// Only a service key name is found by this stub, whereas Windows also accepts a service's
        /// display name.
        /// </summary>
        public ServiceController(string name)
        {
            m_name = name;
        }

        /// <summary>
        /// Read once and kept until Refresh, as on Windows.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (m_status == null)
                {
                    using (RegistryKey key = OpenService(false))
                    {
                        m_status = ReadStatus(key);
                    }
                }
                return m_status.Value;
            }
        }

        public void Refresh()
        {
            m_status = null;
        }

        public void Start()
        {
            using (RegistryKey key = OpenService(true))
            {
                if (Convert.ToInt32(key.GetValue("Start")) == Disabled)
                {
                    throw new InvalidOperationException(string.Format("Cannot start service {0} on computer '.'. The service cannot be started because it is disabled.", m_name));
                }
                if (ReadStatus(key) != ServiceControllerStatus.Stopped)
                {
                    throw new InvalidOperationException(string.Format("Cannot start service {0} on computer '.'. An instance of the service is already running.", m_name));
                }
                key.SetValue("Status", (int)ServiceControllerStatus.Running);
            }
        }

        /// <summary>
        /// Only this service is stopped, whereas on Windows Stop first stops the services that
        /// depend on it.
        /// </summary>
        public void Stop()
        {
            using (RegistryKey key = OpenService(true))
            {
                if (ReadStatus(key) == ServiceControllerStatus.Stopped)
                {
                    throw new InvalidOperationException(string.Format("Cannot stop {0} service on computer '.'. The service has not been started.", m_name));
                }
                key.SetValue("Status", (int)ServiceControllerStatus.Stopped);
            }
        }

        internal static RegistryKey OpenServiceKey(string name, bool writable)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + name, writable);
            if (key != null && key.GetValue("Start") == null)
            {
                key.Close();
                return null;
            }
            return key;
        }

        private static ServiceControllerStatus ReadStatus(RegistryKey key)
        {
            return (ServiceControllerStatus)Convert.ToInt32(key.GetValue("Status", (int)ServiceControllerStatus.Stopped));
        }

        private RegistryKey OpenService(bool writable)
        {
            RegistryKey key = OpenServiceKey(m_name, writable);
            if (key == null)
            {
                throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", m_name));
            }
            return key;
        }
    }
}
