/*
 * Exercises NASClient's high-res share setup and check against a host description file, which the
 * WINDOWS_HOST variable points to and which lists accounts and shares, plus service entries in the
 * registry. Secrets go in as Base64 RSA ciphertext from the machine key store. SetHighResShare and
 * CheckHighResShare report failure by returning true and success by returning false, with the
 * reason in the out message. A Set must succeed before a Check can open the vfs key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.SecurityLib;
using Xunit;

namespace SANConfig.Tests
{
    /// <summary>
    /// The high-res share on the Windows host stand-ins: accounts and shares come from the file that
    /// WINDOWS_HOST names.
    /// </summary>
    public class NASClientTests : Machine
    {
        private const string Share = @"\\nas\media";
        private const string Vfs = @"Software\IxmeZo Group\MAN\vfs";
        private readonly NASClient m_nas = new NASClient();
        private readonly string m_host = Path.GetTempFileName();

        public NASClientTests()
        {
            // Two local accounts and one share; a UNC path not written here, such as the one in
            // the share test, is refused.
            File.WriteAllText(m_host, "account .\\editor secret\naccount .\\other pass\nshare " + Share + "\n");
            Environment.SetEnvironmentVariable("WINDOWS_HOST", m_host);
            // The app service and httpfs start automatically and are running; ftpd is manual and
            // stopped.
            AddService("IxmeZo AppService", 2, 4);
            AddService("httpfs", 2, 4);
            AddService("ftpd", 3, 1);
        }

        public override void Dispose()
        {
            File.Delete(m_host);
            base.Dispose();
        }

        /// <summary>
        /// As the configuration tool sends it: encrypted with the machine key, in Base64.
        /// </summary>
        private static string Encrypt(string text)
        {
            // The key container lives in the machine key store rather than the user's, and the
            // text is encoded as UTF-16 before encryption.
            CspParameters cspParams = new CspParameters();
            cspParams.KeyContainerName = "StratusMachineKey";
            cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cspParams))
            {
                return Convert.ToBase64String(Crypto.Encrypt(rsa, Encoding.Unicode.GetBytes(text)));
            }
        }

        private bool Set(string deviceType, string password, out string message)
        {
            // Only the user name and password vary between calls; the third secret is an encrypted
            // empty string in both helpers and the last argument is media.
            return m_nas.SetHighResShare(deviceType, Share, Encrypt("editor"), Encrypt(password), Encrypt(""), "media", out message);
        }

        private bool Check(string deviceType, string password, out string message)
        {
            return m_nas.CheckHighResShare(deviceType, Share, Encrypt("editor"), Encrypt(password), Encrypt(""), "media", out message);
        }

        [Fact]
        public void HighResShareIsSetThenChecked()
        {
            string message;
            Assert.False(Set("MX", "secret", out message));
            Assert.Equal("Successfully set the configuration for system " + Environment.MachineName, message);
            // Setting for MX runs httpfs under the account, given in the .\ local form.
            Assert.Equal(@".\editor", GetValue(Services + "httpfs", "ObjectName"));

            Assert.False(Check("MX", "secret", out message));
            Assert.Equal("Success", message);
        }

        [Fact]
        public void WrongCredentialsAndChangedSettingsAreRefused()
        {
            string message;
            Assert.True(Set("MX", "wrong", out message));
            Assert.Equal("Could not validate credentials on K2 Server.", message);
            Assert.True(Check("MX", "secret", out message));
            // The storage type is set before the credentials are validated.
            Assert.Equal("Could not open registry key: " + Vfs + ".", message);

            Assert.False(Set("MX", "secret", out message));
            Assert.True(Check("MX", "wrong", out message));
            Assert.Equal("Could not validate credentials on K2 Server.", message);
            // The ftpd service is configured for a K2Server only.
            Assert.True(Check("K2Server", "secret", out message));
            Assert.Equal("FTP Daemon is not running as the appropriate user.", message);
        }

        [Fact]
        public void EmptyUserNameLeavesLaterAccountsWhole()
        {
            string message;
            Assert.True(m_nas.SetHighResShare("MX", Share, Encrypt(""), Encrypt("secret"), Encrypt(""), "media", out message));
            Assert.False(Set("MX", "secret", out message));
            // The delegate user is stored encrypted; decrypting it shows the later valid set kept
            // the account whole after the rejected empty name.
            Assert.Equal(@".\editor", Crypto.DecryptData((string)GetValue(Vfs, "0FsDelegateUser")));
        }

        [Fact]
        public void ShareMustBeKnownAndFreeOfOtherUsers()
        {
            string message;
            // A share not listed in the host file fails with Windows error 67, the network name
            // not being found.
            Assert.True(m_nas.SetHighResShare("GVIO", @"\\nas\other", Encrypt("editor"), Encrypt("secret"), Encrypt(""), "media", out message));
            Assert.EndsWith("Error code 67", message);

            // Held under another account, the share still takes the settings but fails the check.
            Assert.Equal(0u, Utils.UNCHelper.VerifyCIFSConnection(Share, "", "other", "pass", true));
            try
            {
                Assert.False(Set("GVIO", "secret", out message));
                Assert.True(Check("GVIO", "secret", out message));
                Assert.Equal("System is already connected to share using another user name.  Error code: 1219", message);
            }
            finally
            {
                // Connecting again as the same account, without keeping it, drops the connection.
                Utils.UNCHelper.VerifyCIFSConnection(Share, "", "other", "pass", false);
            }
        }

        [Fact]
        public void PurgeResetsServicesToLocalSystem()
        {
            string message;
            // The result is not checked; the test only needs the services switched to the account.
            Set("K2Server", "secret", out message);
            Assert.Equal(@".\editor", GetValue(Services + "ftpd", "ObjectName"));

            // Purge returns true on success, unlike Set, and removes the share value under vfs.
            Assert.True(m_nas.Purge());
            Assert.Null(GetValue(Vfs, "0unc"));
            foreach (string service in new[] { "IxmeZo AppService", "ftpd" })
            {
                Assert.Equal("LocalSystem", GetValue(Services + service, "ObjectName"));
            }
        }
    }
}
