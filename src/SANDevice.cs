using System;
using System.Security.Principal;
using System.Management;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SecurityLib;

namespace IxmeZo.Utility.SANConfig.SANCfgCommonInterface
{
	/// <summary>
	/// SAN Device - A class for IxmeZo Storage
	/// hardware device objects.
	/// </summary>
	///
	public class SANDevice : MarshalByRefObject, IDevice, IServiceController
	{
		Logger m_log;

		/// <summary>
		/// SAN Device Constructor
		/// </summary>
		///
		public SANDevice()
		{
			m_log = new Logger();
			m_log.CreateLog( "IxmeZo K2 Config" );
		}

		[DllImport("user32.dll", ExactSpelling=true, SetLastError=true)]
		private static extern bool ExitWindowsEx(uint flags, uint reason);

		/// <summary>
		/// Returns the network configuration as an xml string.
		/// </summary>
		/// <returns>network configuration as an xml string.</returns>
		public bool GetNetworkConfiguration(ref string networkConfiguration)
		{
			try
			{
				if (ConfigHelper.GetNetworkAdapterInformation(ref networkConfiguration))
				{
					return true;
				}
				return false;
			}
			catch (Exception ex)
			{
				m_log.Write(ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Set the network configuration.
		/// </summary>
		/// <param name="MACAddress">MAX address</param>
		/// <param name="IPAddress">IP address</param>
		/// <param name="subnetMask">subnet mask</param>
		/// <param name="enableDhcp">Enable DHCP if true otherwise disable DHCP</param>
		/// <param name="rebootRequired">set to true is the system needs to be rebooted for the configuration to take affect, false otherwise.</param>
		/// <returns>true if the configuration change was successful, false otherwise</returns>
		public bool SetNetworkConfiguration(string MACAddress, string IPAddress, string subnetMask, bool enableDhcp, out bool rebootRequired)
		{
			rebootRequired = false;
			try
			{
				if (ConfigHelper.SetNetworkConfiguration(MACAddress, IPAddress, subnetMask, enableDhcp, ref rebootRequired))
				{
					return true;
				}
				return false;
			}
			catch (Exception ex)
			{
				m_log.Write(ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Reboots the system.
		/// </summary>
		/// <returns>true if the reboot succeeds, false if not</returns>
		public bool Reboot()
		{
			// When the privilege cannot be enabled the reboot is not attempted and false is
			// returned.
			if ( TokenAdjuster.SetPrivilege( "SeShutdownPrivilege", true ) )
			{
				try
				{
					if (!ExitWindowsEx(7, 65535))	//EWX_REBOOT, application and operating system shutdown reason.
					{
						throw new Exception("Error code: " + Marshal.GetLastWin32Error() + ".");
					}
				}

				catch (Exception ex)
				{
					m_log.Write("Reboot: " + ex.ToString());
					return false;
				}
			}
			else
			{
				m_log.Write("Reboot: the call to TokenAdjuster.SetPrivilege failed.");
				return false;
			}

			return true;
		}


		/// <summary>
		/// Shuts down the system.
		/// </summary>
		/// <returns>true if the shut down succeeded, false if not.</returns>
		public bool Shutdown()
		{
			try
			{
				// When the privilege cannot be enabled no shutdown is attempted and false is
				// returned.
				if (TokenAdjuster.SetPrivilege("SeShutdownPrivilege", true))
				{
					if (!ExitWindowsEx(12, 65535))	//EWX_POWEROFF|EWX_FORCE
					{
						throw new Exception("Error code: " + Marshal.GetLastWin32Error() + ".");
					}
				}
				else
				{
					m_log.Write("Shutdown: the call to TokenAdjuster.SetPrivilege failed.");
					return false;
				}
			}
			catch (Exception e)
			{
				m_log.Write("Failed to shutdown the system. " + e.ToString());
				return false;
			}

			return true;
		}

		/// <summary>
		/// Check if K2StorageType is set or not
		/// </summary>
		///
		public static bool IsK2StorageTypeSet()
		{
			using( RegistryKey rkSubKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( @"Software\K2Personality" ) )
			{
				if( rkSubKey != null )
				{
					// A missing value defaults to "0"; only the exact string "1" counts as set,
					// and a non-string value would throw.
					if ( (rkSubKey.GetValue("TargetType", "0") as string).Equals("1") )
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Sets the K2StorageTye registry key value to indicate that
		/// this is a K2 Summit or Solo
		/// </summary>
		///
		public static bool SetK2StorageType()
		{
			// CreateSubKey opens the key or creates it if absent, so this can run repeatedly.
			using( RegistryKey rkSubKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey( @"Software\K2Personality" ) )
			{
				if( rkSubKey != null )
				{
					rkSubKey.SetValue("TargetType", "1");
				}
			}
			return true;
		}

		/// <summary>
		/// Sets the K2SystemType registry key value to indicate the system type
		/// this is a K2 Summit, Solo or Xstream.  This is used by the MSI installer.
		/// </summary>
		///
		public bool SetK2SystemType(string sysType)
		{
			using (RegistryKey rkSubKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\IxmeZo Group"))
			{
				if (rkSubKey != null)
				{
					// Any string is stored as given; no check is made on sysType.
					rkSubKey.SetValue("K2SystemType", sysType);
				}
			}
			return true;
		}

		/// <summary>
		/// Pings the device
		/// </summary>
		///
		public bool Ping(string address)
		{
			bool b1 = false;
			bool b2 = false;
			bool b3 = false;

			// All three pings are always sent, and a single failure makes the result false.
			b1 = Utils.Ping(address);
			b2 = Utils.Ping(address);
			b3 = Utils.Ping(address);

			// only if all of them are good assume its a go.
			if (b1 && b2 && b3)
			{
				return true;
			}

			return false;
		}
		
		public bool StopService(string serviceName)
		{
            bool bRet = true;

            // does service exist ?	
            if (!Utils.DoesServiceExist(serviceName))
                return false;

            ServiceController service = null;

            try
            {
                // test if already stopped
                service = new ServiceController(serviceName);
                // A service already stopping counts as success without waiting for it to finish.
                if (service.Status.Equals(ServiceControllerStatus.Stopped) ||
                    service.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    // if so return with true
                    return bRet;
                }
                        
                // if not, issue stop service command
                service.Stop();

                // wait for service stopping
                int nCount = 0;
                // Polls once a second and gives up after 30 checks, roughly 30 seconds, returning
                // false while the service may still be stopping.
                do
                {
                    System.Threading.Thread.Sleep(1000);
                    service.Refresh();
                    nCount++;
                    if (nCount == 30)
                    {
                        bRet = false;
                        break;
                    }
                } while (ServiceControllerStatus.Stopped != service.Status);
            }
            catch (Exception ex)
            {
                m_log.Write("Service " + serviceName + " did not stop " + ex.ToString());
                return false;
            }
            finally
            {
                if (service != null)
                    service.Dispose();
            }
            return bRet;
		}

		public bool StartService(string serviceName)
		{
            bool bRet = true;
            // does service exist ?	
            if (!Utils.DoesServiceExist(serviceName))
                return false;

            ServiceController service = null;

            try
            {
                // test if already started
                service = new ServiceController(serviceName);
                // Only Running counts as started; StartPending still issues Start, which may throw
                // and is then logged as a failure.
                if (service.Status.Equals(ServiceControllerStatus.Running))
                {
                    return bRet;
                }

                // if not, issue start service command
                service.Start();

                // wait for service starting
                int nCount = 0;
                // Same 30-second limit; a service stuck in StartPending makes this return false.
                do
                {
                    System.Threading.Thread.Sleep(1000);
                    service.Refresh();
                    nCount++;
                    if (nCount == 30)
                    {
                        bRet = false;
                        break;
                    }
                } while (ServiceControllerStatus.Running != service.Status);

            }
            catch (Exception ex)
            {
                m_log.Write("Service " + serviceName + " did not start " + ex.ToString());
                bRet = false;
            }
            finally
            {
                if (service != null)
                    service.Dispose();
            }

            return bRet;
		}

		public bool SetServiceStartupMode(string serviceName, string startupMode, bool bStartOnCompletion)
		{
			// does service exist ?	
			if (! Utils.DoesServiceExist(serviceName))
				return false;

			// The mode string is passed on unchecked; its valid values depend on
			// Utils.ChangeServiceStartMode.
			if ( !Utils.ChangeServiceStartMode(serviceName, startupMode, bStartOnCompletion) )
				return false;

			return true;
		}

	}
}
