/*
 * Drives FSClient against service and share entries written straight into the registry, then reads
 * the registry back to see what the client changed. Sharing the V drive can be repeated. Online
 * state follows the Status values and enablement follows the Start values of the port mapper
 * services. An old client revision fails to enable without the CvfsRPCPM service.
 */
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using Xunit;

namespace SANConfig.Tests
{
    /// <summary>
    /// FSClient's share and services on the Windows host stand-ins.
    /// </summary>
    public class FileSystemHostTests : Machine
    {
        private readonly FSClient m_client = new FSClient();

        [Fact]
        public void DriveIsSharedOnce()
        {
            Assert.True(m_client.ShareFSDrive());
            // The share is stored as a multi-string value named after the drive letter, holding
            // its path and a type of zero.
            Assert.Equal(new[] { @"Path=V:\", "Type=0" }, GetValue(Services + @"LanmanServer\Shares", "V"));
            // Already there.
            Assert.True(m_client.ShareFSDrive());
        }

        [Theory]
        [InlineData("6.1", 3)]
        [InlineData("3.1", 2)]
        public void OnlineStateAndStartModeFollowTheServices(string version, int portMapperStart)
        {
            InstallSnfs(version);
            AddService("CvfsPM", 3, 1);
            AddService("CvfsRPCPM", 3, 1);
            // Starts as true so that the later check that it turned false shows IsEnabled wrote
            // it.
            bool isEnabled = true;

            Assert.False(m_client.IsOnline());
            Assert.True(m_client.BringOnline());
            Assert.True(m_client.IsOnline());
            // Only the 3.1 case, whose expected start mode is automatic (2), also starts the RPC
            // port mapper (status 4, running); under 6.1 it stays stopped (1).
            Assert.Equal(portMapperStart == 2 ? 4 : 1, GetValue(Services + "CvfsRPCPM", "Status"));
            Assert.True(m_client.TakeOffline());
            Assert.False(m_client.IsOnline());
            Assert.Equal(1, GetValue(Services + "CvfsRPCPM", "Status"));

            Assert.True(m_client.IsEnabled(ref isEnabled) && !isEnabled);
            Assert.True(m_client.Enable());
            Assert.True(m_client.IsEnabled(ref isEnabled) && isEnabled);
            Assert.Equal(portMapperStart, GetValue(Services + "CvfsRPCPM", "Start"));
            // Enable leaves the client online even though TakeOffline ran just before.
            Assert.True(m_client.IsOnline());
            Assert.True(m_client.Disable());
            Assert.True(m_client.IsEnabled(ref isEnabled) && !isEnabled);
        }

        [Fact]
        public void OldClientNeedsItsPortMapper()
        {
            InstallSnfs("3.1");
            AddService("CvfsPM", 2, 1);
            bool isEnabled = false;

            Assert.False(m_client.Enable());
            Assert.False(m_client.IsEnabled(ref isEnabled));
        }

        [Fact]
        public void PendingOrDisabledServiceCannotChangeState()
        {
            InstallSnfs("6.1");
            // Status 3 is neither stopped (1) nor running (4), so both state changes are refused;
            // below, start mode 4 (disabled) blocks BringOnline as well.
            AddService("CvfsPM", 3, 3);
            Assert.False(m_client.TakeOffline());
            Assert.False(m_client.BringOnline());

            AddService("CvfsPM", 4, 1);
            Assert.False(m_client.BringOnline());
        }
    }
}
