/*
 * Configures and verifies, on the local machine, the accounts and registry settings used to reach
 * a shared file system over CIFS, and resets them. NASClient is a remoting object whose lease
 * never expires. SetHighResShare writes the settings, CheckHighResShare reads them back and
 * compares, and Purge removes the settings and returns services to LocalSystem. Set and Check both
 * pick their steps from the device type and both validate credentials first. They differ in when
 * the CIFS connection is tested: Set tests it before writing anything, and Check tests it last.
 * The static SecureString helpers move the decrypted credentials between plain strings and
 * SecureString.
 */
using System;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Text;

namespace IxmeZo.Utility.SANConfig.SANCfgCommonInterface
{
    using Microsoft.Win32;
    using IxmeZo.Utility.SANConfig.CommonLib;
    using SecurityLib;
    using System.Security;

    /// <summary>
    ///   Class providing methods to interface with remote clients
    /// </summary>
    public class NASClient : MarshalByRefObject, INASClient, IPurge
    {
        /// <summary>
        /// Proxy Service Registry Key.
        /// </summary>
        private const string m_proxyKey = @"Software\IxmeZo Group\proxy";

        /// <summary>
        /// VFS Registry Key.
        /// </summary>
        private const string m_VFSKey = @"Software\IxmeZo Group\MAN\vfs";

        /// <summary>
        /// Created in the constructor and written to only by Purge; SetHighResShare and
        /// CheckHighResShare report problems through their message argument instead.
        /// </summary>
        Logger m_log;

        /// <summary>
        /// Constructor
        /// </summary>
        public NASClient() : base()
        {
            m_log = new Logger();
            m_log.CreateLog("IxmeZo K2 Config");
        }

        /// <summary>
        /// Method used by .NET Remoting to tell the remoting system how long this object should live. Null means forever.
        /// </summary>
        /// <returns></returns>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Set the HighRes share information on a remote machine.
        /// </summary>
        /// <param name="deviceType"></param>
        /// <param name="shareName"></param>
        /// <param name="delegateUser"></param>
        /// <param name="delegatePassword"></param>
        /// <param name="domain"></param>
        /// <param name="fileSystemName"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool SetHighResShare(string deviceType, string shareName, string delegateUser, string delegatePassword, string domain, string fileSystemName, out string message)
        {
            // Returns true on failure and false on success, and always assigns message. Any
            // exception, including one from a null deviceType, is caught and reported as
            // "Unexpected error".
            try
            {
                // The three arguments arrive encrypted and are decrypted here. delegatePassword is
                // still used in its encrypted form later, when it is written to the registry.
                SecureString decryptedUserName = ToSecureStr(Crypto.DecryptData(delegateUser));
                SecureString decryptedPassword = ToSecureStr(Crypto.DecryptData(delegatePassword));
                SecureString decryptedDomain = ToSecureStr(Crypto.DecryptData(domain));

                bool fErr = false; // Whether we had an error?

                SecureString fullUser = ToSecureStr(string.Format(@".\{0}", ToString(decryptedUserName)));
                bool setsVFS = false;
                bool setsProxy = false;
                bool setsAppService = false;
                bool setsMetaData = false;
                bool setsFtpd = false;
                bool setsHttp = false;

                // The device type comparisons are exact and case-sensitive. An unrecognised type
                // leaves every flag false, so the method still validates and encrypts but changes
                // nothing and reports success. SetK2StorageType runs before credential validation,
                // so it stays applied even if a later step fails.
                if (deviceType.Equals("MX") || deviceType.Equals("Summit"))
                {
                    setsVFS = true;
                    setsAppService = true;
                    setsHttp = true;
                    SANDevice.SetK2StorageType();
                }
                else if (deviceType.Equals("GVIO"))
                {
                    setsVFS = true;
                    SANDevice.SetK2StorageType();
                }
                else if (deviceType.Equals("K2Server"))
                {
                    setsVFS = true;
                    setsAppService = true;
                    setsFtpd = true;
                    setsMetaData = true;
                }
                else if (deviceType.Equals("StratusServer"))
                {
                    setsVFS = true;
                    // The proxy settings are written only when the machine's ServerRoles registry
                    // values include "HttpServer".
                    setsProxy = IsServerRoleSet("HttpServer");
                }

                // Failed validation ends the method before the share is tested or anything is
                // written.
                bool isKnownUserName = IxmeZo.Utility.SANConfig.CommonLib.Utils.ValidateUserCredentials(ToString(decryptedUserName), ToString(decryptedPassword), ToString(decryptedDomain));
                if (!isKnownUserName)
                {
                    message = "Could not validate credentials on K2 Server.";
                    return true;
                }

                // puts a mapped drive to the MediaFiles share using user specified delegation credentials,
                // so we can validate that those credentials are valid for the file system
                uint err = IxmeZo.Utility.SANConfig.CommonLib.Utils.UNCHelper.VerifyCIFSConnection(shareName, ToString(decryptedDomain), ToString(decryptedUserName), ToString(decryptedPassword), false);
                // allow being already connected under different credentials, since we use domain\user to connect, 
                // but later will want to use .\username to use the local account credentials
                if (err != 0 && 1219 != err)
                {
                    // Any nonzero code except 1219 stops the method here, before any registry or
                    // service change. A bad share or bad credentials therefore leave the machine
                    // as it was. CheckHighResShare does not let 1219 through.
                    message = "Could not connect to CIFS share : " + shareName + " with supplied credentials. Error code " + err;
                    return true;
                }

                // For example, domain "LAB" and user "op" give "LAB\op"; an empty domain keeps
                // ".\op".
                if (!string.IsNullOrEmpty(ToString(decryptedDomain)))
                {
                    fullUser = ToSecureStr(string.Format("{0}\\{1}", ToString(decryptedDomain), ToString(decryptedUserName)));
                }

                // The full user name is encoded as UTF-16 and encrypted with the RSA key from the
                // machine-wide key store, in the named container. The Base64 result is what both
                // the VFS and proxy keys store as the user.
                byte[] fullUserData = System.Text.Encoding.Unicode.GetBytes(ToString(fullUser));
                System.Security.Cryptography.CspParameters cspParams = new System.Security.Cryptography.CspParameters();
                cspParams.KeyContainerName = "StratusMachineKey"; // override the default key.
                cspParams.Flags = System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore;
                string encryptedUser;
                // The provider is disposed after one use; only the Base64 string leaves this
                // block.
                using (System.Security.Cryptography.RSACryptoServiceProvider rsaProvider = new System.Security.Cryptography.RSACryptoServiceProvider(cspParams))
                {
                    encryptedUser = Convert.ToBase64String(Crypto.Encrypt(rsaProvider, fullUserData));
                }

                // Every recognised device type sets setsVFS, so these values are written for all
                // of them.
                if (setsVFS)
                {
                    using (RegistryKey vfsKey = Registry.LocalMachine.CreateSubKey(m_VFSKey))
                    {
                        if (vfsKey != null)
                        {
                            // Stored as upper-case "V:". CheckHighResShare compares this value
                            // without regard to case.
                            vfsKey.SetValue("0", "V:", RegistryValueKind.String);
                            vfsKey.SetValue("0FILESYSTEMNAME", fileSystemName, RegistryValueKind.String);
                            // The password is stored exactly as the caller passed it, encrypted.
                            // The user is stored as the RSA/Base64 form built above.
                            vfsKey.SetValue("0FsDelegatePwd", delegatePassword, RegistryValueKind.String);
                            vfsKey.SetValue("0FsDelegateUser", encryptedUser, RegistryValueKind.String);
                            vfsKey.SetValue("0unc", shareName, RegistryValueKind.String);
                            vfsKey.SetValue("DLC", 0, RegistryValueKind.DWord);
                        }
                        else
                        {
                            message = "Could not create registry key: " + m_VFSKey;
                            return true;
                        }
                    }
                }

                // "Stratus storage - Server types" - Stratus servers and web servers have a setting in the registry that gives 
                // them a union proxy user/pwd for fetching media from File repositories, or for TransferManager service to singly 
                // authenticate to proxy all for all transfers.
                if (setsProxy)
                {
                    // CreateSubKey opens the key if it exists or creates it. A null result is
                    // reported as an error.
                    using (RegistryKey proxyKey = Registry.LocalMachine.CreateSubKey(m_proxyKey))
                    {
                        if (proxyKey != null)
                        {
                            proxyKey.SetValue("ProxyPwd", delegatePassword, RegistryValueKind.String);
                            proxyKey.SetValue("ProxyUser", encryptedUser, RegistryValueKind.String);
                        }
                        else
                        {
                            message = "Could not create registry key: " + m_proxyKey;
                            return true;
                        }
                    }
                }

                if (setsAppService)
                {
                    // Each call's result is ORed into fErr, where true means that change failed.
                    // All selected services are attempted even after one fails. The final message
                    // does not name which service failed.
                    fErr |= IxmeZo.Utility.SANConfig.CommonLib.Utils.ChangeServiceCredentials(
                                            "IxmeZo AppService",
                                            ToString(decryptedUserName), ToString(decryptedPassword), ToString(decryptedDomain));
                }

                if (setsFtpd)
                {
                    fErr |= IxmeZo.Utility.SANConfig.CommonLib.Utils.ChangeServiceCredentials(
                                            "ftpd",
                                            ToString(decryptedUserName), ToString(decryptedPassword), ToString(decryptedDomain));
                }

                if (setsMetaData)
                {
                    fErr |= IxmeZo.Utility.SANConfig.CommonLib.Utils.ChangeServiceCredentials(
                                            "Metadataservice",
                                            ToString(decryptedUserName), ToString(decryptedPassword), ToString(decryptedDomain));
                }

                if (setsHttp)
                {
                    fErr |= IxmeZo.Utility.SANConfig.CommonLib.Utils.ChangeServiceCredentials(
                                            "httpfs",
                                            ToString(decryptedUserName), ToString(decryptedPassword), ToString(decryptedDomain));
                }


                // The result depends only on the service changes, because the registry steps above
                // return early on their own errors.
                if (fErr)
                {
                    message = "Error changing service credentials";
                }
                else
                {
                    message = "Successfully set the configuration for system " + Environment.MachineName;
                }
                return fErr;
            }
            catch (Exception e)
            {
                // Registry writes or service changes made before the exception are not undone.
                message = "Unexpected error: " + e.Message;
                return true;
            }
        }

        /// <summary>
        /// Verify the HighRes share information on a remote machine, most importantly to verify that the CIFS share is accessible.
        /// </summary>
        /// <param name="deviceType"></param>
        /// <param name="shareName"></param>
        /// <param name="delegateUser"></param>
        /// <param name="delegatePassword"></param>
        /// <param name="domain"></param>
        /// <param name="fileSystemName"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool CheckHighResShare(string deviceType, string shareName, string delegateUser, string delegatePassword, string domain, string fileSystemName, out string message)
        {
            // Uses the same convention as SetHighResShare: true with a message on the first failed
            // check, false with "Success" when all pass. The checks run in a fixed order: storage
            // type, credentials, registry values, service accounts, then the CIFS connection.
            try
            {
                SecureString decryptedUserName = ToSecureStr(Crypto.DecryptData(delegateUser));
                SecureString decryptedPassword = ToSecureStr(Crypto.DecryptData(delegatePassword));
                SecureString decryptedDomain = ToSecureStr(Crypto.DecryptData(domain));
                SecureString fullUser = ToSecureStr(string.Format(@".\{0}", ToString(decryptedUserName)));
                bool checkVFS = false;
                bool checkProxy = false;
                bool checkAppService = false;
                bool checkMetaData = false;
                bool checkHttp = false;
                bool checkFtpd = false;

                if (deviceType.Equals("MX") || deviceType.Equals("Summit"))
                {
                    checkVFS = true;
                    checkAppService = true;
                    checkHttp = true;

                    // Only reads the storage type. SetHighResShare is the method that sets it for
                    // these device types.
                    if (!SANDevice.IsK2StorageTypeSet())
                    {
                        message = "K2 storage type is not set correctly.";
                        return true;
                    }
                }
                else if (deviceType.Equals("GVIO"))
                {
                    checkVFS = true;

                    if (!SANDevice.IsK2StorageTypeSet())
                    {
                        message = "Storage type is not set correctly.";
                        return true;
                    }
                }
                else if (deviceType.Equals("K2Server"))
                {
                    checkVFS = true;
                    checkAppService = true;
                    checkFtpd = true;
                    checkMetaData = true;
                }
                else if (deviceType.Equals("StratusServer"))
                {
                    checkVFS = true;
                    checkProxy = IsServerRoleSet("HttpServer");
                }

                // A failed credential validation returns before any registry value is read.
                bool isKnownUserName = IxmeZo.Utility.SANConfig.CommonLib.Utils.ValidateUserCredentials(ToString(decryptedUserName), ToString(decryptedPassword), ToString(decryptedDomain));
                if (!isKnownUserName)
                {
                    message = "Could not validate credentials on K2 Server.";
                    return true;
                }

                if (!string.IsNullOrEmpty(ToString(decryptedDomain)))
                {
                    fullUser = ToSecureStr(string.Format("{0}\\{1}", ToString(decryptedDomain), ToString(decryptedUserName)));
                }

                if (checkVFS)
                {
                    // Opened read-only; a missing key is a failure for every recognised device
                    // type.
                    using (RegistryKey vfsKey = Registry.LocalMachine.OpenSubKey(m_VFSKey))
                    {
                        if (vfsKey == null)
                        {
                            message = "Could not open registry key: " + m_VFSKey + ".";
                            return true;
                        }
                        else
                        {
                            // RegQueryValueEx()
                            if (!(((vfsKey.GetValue("0", "not v:")) as string).Equals("v:", StringComparison.OrdinalIgnoreCase)
                                && Crypto.DecryptData((vfsKey.GetValue("0FsDelegatePwd", "not " + ToString(decryptedPassword))) as string).Equals(ToString(decryptedPassword))
                                && Crypto.DecryptData((vfsKey.GetValue("0FsDelegateUser", "not " + ToString(fullUser))) as string).Equals(ToString( fullUser))
                                && ((vfsKey.GetValue("0unc", "not " + shareName)) as string).Equals(shareName)
                                && ((vfsKey.GetValue("0FILESYSTEMNAME", "not " + fileSystemName)) as string).Equals(fileSystemName)
                             ))
                            {
                                // Reached when any of the five values differs. Each default is
                                // "not " plus the expected value, so a missing value fails the
                                // match rather than returning null. The stored password and user
                                // are passed through Crypto.DecryptData before they are compared.
                                // A value of a non-string registry type becomes null, throws, and
                                // ends in the catch.
                                message = "Registry values did not match expectations.";
                                return true;
                            }
                        }
                    }
                }
                if (checkProxy)
                {
                    using (RegistryKey proxyKey = Registry.LocalMachine.OpenSubKey(m_proxyKey))
                    {
                        if (proxyKey == null)
                        {
                            message = "Could not open registry key: " + m_proxyKey + ".";
                            return true;
                        }
                        else
                        {
                            // RegQueryValueEx()
                            if (!(Crypto.DecryptData((proxyKey.GetValue("ProxyPwd", "not " + ToString(decryptedPassword))) as string).Equals(ToString(decryptedPassword))
                              && Crypto.DecryptData((proxyKey.GetValue("ProxyUser", "not " + ToString(fullUser))) as string).Equals(ToString( fullUser))))
                            {
                                // The two proxy values are checked the same way as the VFS values,
                                // against the same decrypted password and full user name.
                                message = "Registry values did not match expectations.";
                                return true;
                            }
                        }
                    }
                }

                // CheckServiceCredentials returning true means the service does not run as the
                // given account. The first mismatching service ends the check.
                if (checkAppService)
                {
                    if (IxmeZo.Utility.SANConfig.CommonLib.Utils.CheckServiceCredentials("IxmeZo AppService", ToString(decryptedUserName), ToString(decryptedDomain)))
                    {
                        message = "AppService is not running as the appropriate user.";
                        return true;
                    }
                }

                if (checkFtpd)
                {
                    if (IxmeZo.Utility.SANConfig.CommonLib.Utils.CheckServiceCredentials("ftpd", ToString(decryptedUserName), ToString(decryptedDomain)))
                    {
                        message = "FTP Daemon is not running as the appropriate user.";
                        return true;
                    }
                }

                if (checkMetaData)
                {
                    if (IxmeZo.Utility.SANConfig.CommonLib.Utils.CheckServiceCredentials("Metadataservice", ToString(decryptedUserName), ToString(decryptedDomain)))
                    {
                        message = "MetaDataService is not running as the appropriate user.";
                        return true;
                    }
                }

                if (checkHttp)
                {
                    if (IxmeZo.Utility.SANConfig.CommonLib.Utils.CheckServiceCredentials("httpfs", ToString(decryptedUserName), ToString(decryptedDomain)))
                    {
                        message = "HTTP File Server is not running as the appropriate user.";
                        return true;
                    }
                }

                // Tested last, after the stored settings are known to match. Unlike in
                // SetHighResShare, code 1219 counts as a failure here, though it gets its own
                // message.
                uint err = IxmeZo.Utility.SANConfig.CommonLib.Utils.UNCHelper.VerifyCIFSConnection(shareName, ToString(decryptedDomain), ToString(decryptedUserName), ToString(decryptedPassword), false);
                if (err != 0)
                {
                    // if the access failed because a connection to the share is already established under another user account, 
                    // it may not need to be updated are that won't try to access it.
                    if (1219 == err)
                    {
                        message = "System is already connected to share using another user name.  Error code: " + err;
                    }
                    else
                    {
                        message = "Could not connect to CIFS share : " + shareName + " with supplied credentials. Error code " + err;
                    }
                    return true;
                }

                // The only path that returns false.
                message = "Success";
                return false;
            }
            catch (Exception e)
            {
                message = "Unexpected error: " + e.Message;
                return true;
            }
        }

        /// <summary>
        /// Purge HighRes Share configuration settings on a remote machine, Reset VFS keys and service credentials to LocalSystem.
        /// </summary>
        public bool Purge()
        {
            // Remove all mappings, should match any letter.
            bool retVal = true;

            // Unlike SetHighResShare and CheckHighResShare, this method returns true on success. A
            // failure is logged and clears retVal, but later steps still run.
            try
            {
                // DeleteSubKeyTree throws ArgumentException when the key is absent, so an already
                // purged machine is not an error.
                Registry.LocalMachine.DeleteSubKeyTree(m_VFSKey);
            }
            catch (ArgumentException)
            {
                // Nothing we need to do since the key does not exist.
            }
            catch (Exception e)
            {
                m_log.Write("Failed to delete the \"vfs\" registry key. " + e.Message);
                retVal = false;
            }

            // Reset the credentials of the windows services to LocalSystem so the system does not have a dependancy on the MAN credentials
            if (IxmeZo.Utility.SANConfig.CommonLib.Utils.DoesServiceExist("IxmeZo AppService"))
            {
                // A service is changed only when it exists and is not already running as
                // LocalSystem, which is passed with an empty domain and password. Calling Purge
                // again therefore leaves services alone.
                if (IxmeZo.Utility.SANConfig.CommonLib.Utils.CheckServiceCredentials("IxmeZo AppService", "LocalSystem", ""))
                {
                    if (IxmeZo.Utility.SANConfig.CommonLib.Utils.ChangeServiceCredentials("IxmeZo AppService", "LocalSystem", "", ""))
                    {
                        m_log.Write("Could not reset the credentials for IxmeZo AppService. ");
                        retVal = false;
                    }
                }
            }

            // The same three-step pattern repeats for ftpd, Metadataservice and httpfs,
            // independently of each other.
            if (IxmeZo.Utility.SANConfig.CommonLib.Utils.DoesServiceExist("ftpd"))
            {
                if (IxmeZo.Utility.SANConfig.CommonLib.Utils.CheckServiceCredentials("ftpd", "LocalSystem", ""))
                {
                    if (IxmeZo.Utility.SANConfig.CommonLib.Utils.ChangeServiceCredentials("ftpd", "LocalSystem", "", ""))
                    {
                        m_log.Write("Could not reset the credentials for FTP Daemon. ");
                        retVal = false;
                    }
                }
            }
            if (IxmeZo.Utility.SANConfig.CommonLib.Utils.DoesServiceExist("Metadataservice"))
            {
                if (IxmeZo.Utility.SANConfig.CommonLib.Utils.CheckServiceCredentials("Metadataservice", "LocalSystem", ""))
                {
                    if (IxmeZo.Utility.SANConfig.CommonLib.Utils.ChangeServiceCredentials("Metadataservice", "LocalSystem", "", ""))
                    {
                        m_log.Write("Could not reset the credentials for MetaDataService. ");
                        retVal = false;
                    }
                }
            }

            if (IxmeZo.Utility.SANConfig.CommonLib.Utils.DoesServiceExist("httpfs"))
            {
                if (IxmeZo.Utility.SANConfig.CommonLib.Utils.CheckServiceCredentials("httpfs", "LocalSystem", ""))
                {
                    if (IxmeZo.Utility.SANConfig.CommonLib.Utils.ChangeServiceCredentials("httpfs", "LocalSystem", "", ""))
                    {
                        m_log.Write("Could not reset the credentials for httpfs. ");
                        retVal = false;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Return true if the given role exists in this machines list of roles.
        /// </summary>
        /// <param name="role"></param>
        /// <returns></returns>
        private bool IsServerRoleSet( string role)
        {
            // Any exception while reading the key is swallowed and gives false, the same result as
            // a missing key or no match.
            bool retVal = false;
            RegistryKey rolesParentKey = null;
            try
            {
                string keyLoc = "Software\\IxmeZo Group\\MAN\\ServerRoles";
                rolesParentKey = Registry.LocalMachine.OpenSubKey(keyLoc);

                if (rolesParentKey != null)
                {
                    // Matches on the data of each value, not its name. The comparison is exact and
                    // case-sensitive. For example, a value of any name holding "HttpServer"
                    // matches the role "HttpServer".
                    string[] sNames = rolesParentKey.GetValueNames();

                    foreach (string name in sNames)
                    {
                        string value = rolesParentKey.GetValue(name) as string;
                        if (! string.IsNullOrEmpty(value) && value.Equals(role))
                        {
                            retVal = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The key is closed on every path, including when an exception was swallowed.
                if (rolesParentKey != null)
                {
                    rolesParentKey.Close();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Copies the SecureString into an unmanaged BSTR, builds a managed string from it, and
        /// then zeroes and frees the BSTR. Only the returned plain string remains afterwards.
        /// </summary>
        public static string ToString(SecureString ss)
        {
            IntPtr ptr = IntPtr.Zero;
            // Marks the following try/finally as a constrained execution region, so the cleanup in
            // the finally block is prepared before the try body runs.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                ptr = Marshal.SecureStringToBSTR(ss);
                return Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                // The BSTR is freed only if allocation succeeded, so a failed conversion does not
                // free a null pointer.
                if (ptr != IntPtr.Zero)
                    Marshal.ZeroFreeBSTR(ptr);
            }
        }

        /// <summary>
        /// Copies the string into a SecureString and then overwrites the source string in place.
        /// The caller's string object is changed, not just the copy.
        /// </summary>
        public static SecureString ToSecureStr(string source)
        {
            unsafe
            {
                RuntimeHelpers.PrepareConstrainedRegions();

                try
                {
                    // An empty string gives a new empty SecureString that is not made read-only.
                    if (string.IsNullOrEmpty(source))
                    {
                        return new SecureString();
                    }

                    SecureString tSecureString = null;

                    fixed (char* charsPtr = source)
                    {
                        // Copies exactly source.Length characters from the pinned string.
                        tSecureString = new SecureString(charsPtr, source.Length);
                    }
                    // The returned instance cannot be changed by its receivers.
                    tSecureString.MakeReadOnly();
                    return tSecureString;
                }
                finally
                {
                    // Runs after the return value is built. It pins the same string again and
                    // writes NUL over every character, so "op" becomes two NUL characters. Callers
                    // must not use the string after passing it in.
                    fixed (char* charsPtr = source)
                    {
                        // clobber clear text
                        for (int i = 0; i < source.Length; i++)
                        {
                            charsPtr[i] = '\0';
                        }
                    }
                }
            }
        }
    }
}
