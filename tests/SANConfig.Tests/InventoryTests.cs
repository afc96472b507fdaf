/*
 * Checks what ConfigHelper and SANDevice read from and write to the registry: the file system
 * client and SNMP entries in the software inventory, the storage and system type values, and ping
 * results.
 */
using System.Xml;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using Xunit;

namespace SANConfig.Tests
{
    public class InventoryTests : Machine
    {
        [Fact]
        public void SoftwareComponentsAreReportedFromTheRegistry()
        {
            // Null before the first call; the lookups fill them through ref, and the same values
            // then feed the XML node.
            string label = null, version = null, installed = null;
            ConfigHelper.GetFileSystemClientSoftwareInformation(ref label, ref version, ref installed);
            Assert.Equal("false", installed);
            Assert.Equal("", ConfigHelper.GetSnfsVersion());

            // The revision is stored with control characters between its parts, so the reported
            // 6.2.1 shows ConfigHelper turning them back into dots.
            InstallSnfs("6.2.1");
            // An automatic start value (2) on the SNMP service is enough for SNMP to be reported
            // installed.
            SetValue(Services + "SNMP", "Start", 2);
            ConfigHelper.GetFileSystemClientSoftwareInformation(ref label, ref version, ref installed);
            XmlDocument xdoc = new XmlDocument();
            XmlElement node = ConfigHelper.CreateSoftwareComponentNode(xdoc, ref label, ref version, ref installed);
            Assert.Equal("<SoftwareComponent Label=\"" + SoftwareDescription.FSCLIENT + "\" Version=\"6.2.1\" Installed=\"true\" />", node.OuterXml);
            Assert.Equal("6.2.1", ConfigHelper.GetSnfsVersion());

            ConfigHelper.GetSNMPSoftwareInformation(ref label, ref version, ref installed);
            Assert.Equal(SoftwareDescription.SNMP, label);
            Assert.Equal("true", installed);
        }

        [Fact]
        public void K2StorageAndSystemTypeAreSet()
        {
            Assert.False(SANDevice.IsK2StorageTypeSet());
            Assert.True(SANDevice.SetK2StorageType());
            Assert.True(SANDevice.IsK2StorageTypeSet());

            Assert.True(new SANDevice().SetK2SystemType("Summit"));
            Assert.Equal("Summit", Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\IxmeZo Group").GetValue("K2SystemType"));
        }

        [Fact]
        public void PingAnswersForThisMachineOnly()
        {
            SANDevice device = new SANDevice();
            Assert.True(device.Ping("localhost"));
            // The .invalid suffix is reserved and never resolves, so this ping must fail.
            Assert.False(device.Ping("no-such-host.invalid"));
        }
    }
}
