using System;
using System.IO;
using System.Net;
using Microsoft.Win32;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using Xunit;

namespace SANConfig.Tests
{
    /// <summary>
    /// SANDevice and the helpers on the Windows host stand-ins.
    /// </summary>
    public class DeviceHostTests : Machine
    {
        private const string Interfaces = Services + @"Tcpip\Parameters\Interfaces\";
        private readonly SANDevice m_device = new SANDevice();
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own empty log file.
        /// </summary>
        private readonly string m_log = Path.GetTempFileName();

        public DeviceHostTests()
        {
            Environment.SetEnvironmentVariable("WINDOWS_HOST_LOG", m_log);
        }

        public override void Dispose()
        {
            File.Delete(m_log);
            base.Dispose();
        }

        private static void AddAdapter(string id, string mac, string name, string ip)
        {
            SetValue(Interfaces + id, "MACAddress", mac);
            SetValue(Interfaces + id, "NetConnectionId", name);
            SetValue(Interfaces + id, "Description", "Ethernet " + name);
            SetValue(Interfaces + id, "IPAddress", new[] { ip });
            SetValue(Interfaces + id, "SubnetMask", new[] { "255.255.255.0" });
        }

        [Fact]
        public void OperatingSystemInformation()
        {
            SetValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "Windows Server 2008 R2");
            SetValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentVersion", "6.1");
            SetValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", "7601");
            SetValue(@"SYSTEM\CurrentControlSet\Control\Windows", "CSDVersion", 0x100);

            string label = null, version = null, installed = null;
            Assert.True(ConfigHelper.GetOperatingSystemInformation(ref label, ref version, ref installed));
            Assert.Equal("Windows Server 2008 R2 Service Pack 1.0 (6.1.7601)", version);
            Assert.Equal("true", installed);
        }

        [Fact]
        public void NetworkConfigurationListsEachMacOnceWithTheHostAddressFirst()
        {
            // The first address DNS gives for this machine goes to adapter {3}, so that adapter is
            // expected to be listed before the others.
            string hostAddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0].ToString();
            AddAdapter("{1}", "00:11:22:33:44:01", "Port 1", "192.0.2.101");
            // Adapter {2} repeats the MAC of {1}. Subkeys are enumerated in name order, so {1}
            // comes first, and only its label and address appear in the expected output.
            AddAdapter("{2}", "00:11:22:33:44:01", "Port 1 copy", "192.0.2.102");
            AddAdapter("{3}", "00:11:22:33:44:03", "Port 3", hostAddress);

            string xml = null;
            Assert.True(m_device.GetNetworkConfiguration(ref xml));
            Assert.Equal("<NetworkConfiguration>" +
                "<NetworkAdapter Label=\"Port 3\" MACAddress=\"00:11:22:33:44:03\" IPAddress=\"" + hostAddress + "\" SubnetMask=\"255.255.255.0\" DHCPEnabled=\"False\" />" +
                "<NetworkAdapter Label=\"Port 1\" MACAddress=\"00:11:22:33:44:01\" IPAddress=\"192.0.2.101\" SubnetMask=\"255.255.255.0\" DHCPEnabled=\"False\" />" +
                "</NetworkConfiguration>", xml);
        }

        [Fact]
        public void StaticAddressThenDhcpAreSet()
        {
            AddAdapter("{1}", "00:11:22:33:44:01", "Port 1", "192.0.2.101");
            bool rebootRequired;

            // Setting a static address reports no reboot, and the next query shows the new address
            // and mask with DHCP off.
            Assert.True(m_device.SetNetworkConfiguration("00:11:22:33:44:01", "192.0.2.55", "255.255.0.0", false, out rebootRequired));
            Assert.False(rebootRequired);
            string xml = null;
            m_device.GetNetworkConfiguration(ref xml);
            Assert.Contains("IPAddress=\"192.0.2.55\" SubnetMask=\"255.255.0.0\" DHCPEnabled=\"False\"", xml);

            // With DHCP on, the address and the mask are passed as empty strings.
            Assert.True(m_device.SetNetworkConfiguration("00:11:22:33:44:01", "", "", true, out rebootRequired));
            m_device.GetNetworkConfiguration(ref xml);
            Assert.Contains("DHCPEnabled=\"True\"", xml);

            // Asked again, DHCP stays on.
            Assert.True(m_device.SetNetworkConfiguration("00:11:22:33:44:01", "", "", true, out rebootRequired));
            m_device.GetNetworkConfiguration(ref xml);
            Assert.Contains("DHCPEnabled=\"True\"", xml);
        }

        [Fact]
        public void RebootAndShutdownAreRequested()
        {
            Assert.True(m_device.Reboot());
            Assert.True(m_device.Shutdown());
            // The log gets one line per request, in call order: reboot first, then shutdown.
            Assert.Equal(new[] { "ExitWindowsEx 7 65535", "ExitWindowsEx 12 65535" }, File.ReadAllLines(m_log));
        }

        [Fact]
        public void ServiceIsStoppedStartedAndSetToManual()
        {
            AddService("Spooler", 2, 4);
            Assert.True(m_device.StopService("Spooler"));
            // Status 1 is Stopped and, below, 4 is Running on the ServiceControllerStatus scale.
            Assert.Equal(1, GetValue(Services + "Spooler", "Status"));
            Assert.True(m_device.StartService("Spooler"));
            Assert.Equal(4, GetValue(Services + "Spooler", "Status"));
            Assert.True(m_device.SetServiceStartupMode("Spooler", "Manual", false));
            Assert.Equal(3, GetValue(Services + "Spooler", "Start"));
        }

        [Fact]
        public void ServiceCallsFailForMissingDisabledServicesAndUnknownModes()
        {
            // A name with no service key fails both calls with false rather than throwing.
            Assert.False(m_device.StopService("Missing"));
            Assert.False(m_device.SetServiceStartupMode("Missing", "Manual", false));

            AddService("Spooler", 4, 1);
            // Start 4 is disabled, so the start is refused.
            Assert.False(m_device.StartService("Spooler"));
            Assert.False(m_device.SetServiceStartupMode("Spooler", "Sometimes", false));
            // An unknown mode name leaves Start at its old value of 4.
            Assert.Equal(4, GetValue(Services + "Spooler", "Start"));
        }

        [Fact]
        public void FileSystemIsStoppedWithItsAdminTool()
        {
            InstallSnfs("6.1");
            Exception e = Assert.Throws<Exception>(() => SNFSHelper.StopFileSystem());
            Assert.StartsWith("Failed to stop the file system \"default\".", e.Message);

            // The stand-in for the admin tool is stubs/bin/cvadmin.
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until it reaches the folder that holds
            // stubs/bin.
            while (!Directory.Exists(Path.Combine(stubs, "stubs", "bin")))
            {
                stubs = Path.GetDirectoryName(stubs.TrimEnd(Path.DirectorySeparatorChar));
            }
            SetValue(SNFSHelper.SNFS_REGISTRY_LOCATION, SNFSHelper.SNFS_REGISTRY_ROOT_KEY, Path.Combine(stubs, "stubs"));
            // Once the root points there, the same call must complete without throwing.
            SNFSHelper.StopFileSystem();
        }
    }
}
