/*
 * Starts a TCP Remoting listener on the loopback address and the port given as the first argument,
 * and publishes SANDevice, FSClient and NASClient as singletons. It then gets proxies to them by
 * URL and calls them through the shared interfaces. The credentials for the NAS calls are
 * RSA-encrypted with the machine key, in the form that Crypto.DecryptData turns back into text.
 * The channel and the three types must be registered before the first proxy call, because the
 * proxies connect over that channel.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security.Cryptography;
using System.Text;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.SecurityLib;

/// <summary>
/// Publishes the device's objects over Remoting, then calls them through their interfaces as the
/// configuration tool does. Usage: Example.exe PORT
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        // The first argument is required; a missing or non-numeric port throws before anything is
        // registered.
        int port = int.Parse(args[0]);
        IDictionary properties = new Hashtable();
        properties["port"] = port;
        // The listener accepts connections only on the loopback interface, so the localhost URLs
        // below reach it.
        properties["bindTo"] = "127.0.0.1";
        ChannelServices.RegisterChannel(new TcpChannel(properties, null, null), false);
        // Singleton mode means one server object per URI serves every call, so the two FSClient
        // proxies below share one instance and its state.
        RemotingConfiguration.RegisterWellKnownServiceType(typeof(SANDevice), "SANDevice", WellKnownObjectMode.Singleton);
        RemotingConfiguration.RegisterWellKnownServiceType(typeof(FSClient), "FSClient", WellKnownObjectMode.Singleton);
        RemotingConfiguration.RegisterWellKnownServiceType(typeof(NASClient), "NASClient", WellKnownObjectMode.Singleton);

        string url = "tcp://localhost:" + port + "/";
        // GetObject only builds a proxy and does not contact the server; the first method call is
        // the first use of the channel.
        IDevice device = (IDevice)Activator.GetObject(typeof(IDevice), url + "SANDevice");
        IFileSystemClient fsClient = (IFileSystemClient)Activator.GetObject(typeof(IFileSystemClient), url + "FSClient");
        // This uses the same URI as the proxy above but a different interface, so it reaches the
        // same FSClient singleton.
        IDeviceState fsState = (IDeviceState)Activator.GetObject(typeof(IDeviceState), url + "FSClient");
        INASClient nasClient = (INASClient)Activator.GetObject(typeof(INASClient), url + "NASClient");
        Console.WriteLine("Remoting proxies: " + RemotingServices.IsTransparentProxy(device));

        string networkConfiguration = null;
        // The value starts as null and shows whatever the server writes back through the ref
        // parameter.
        Console.WriteLine("IDevice.GetNetworkConfiguration: " + device.GetNetworkConfiguration(ref networkConfiguration) + " " + networkConfiguration);

        Console.WriteLine("IFileSystemClient.CreateFileSystemClientParameters: " + fsClient.CreateFileSystemClientParameters(DeviceTypeEnum.K2Client, "V"));
        Console.WriteLine("IFileSystemClient.ValidateFileSystemClientConfiguration: " + fsClient.ValidateFileSystemClientConfiguration(DeviceTypeEnum.K2Client));
        Console.WriteLine("IDeviceState.IsOnline: " + fsState.IsOnline());

        // The tool sends the credentials encrypted with the device's machine key.
        string user = Encrypt("editor"), password = Encrypt("secret"), domain = Encrypt("");
        string message;
        // The result is kept as "failed", so true is printed as a failure; the server's text comes
        // back in message.
        bool failed = nasClient.SetHighResShare("MX", @"\\nas\media", user, password, domain, "media", out message);
        Console.WriteLine("INASClient.SetHighResShare: failed " + failed + ", " + message);
        failed = nasClient.CheckHighResShare("MX", @"\\nas\media", user, password, domain, "media", out message);
        Console.WriteLine("INASClient.CheckHighResShare: failed " + failed + ", " + message);
    }

    /// <summary>
    /// Opens the machine-store key container that Crypto.DecryptData also opens, encrypts the
    /// UTF-16 bytes with PKCS#1 v1.5, and returns Base64. For example, "editor" becomes 12 bytes
    /// before encryption, but the ciphertext is always one key-sized block, even for "".
    /// </summary>
    static string Encrypt(string text)
    {
        CspParameters cspParams = new CspParameters();
        cspParams.KeyContainerName = "StratusMachineKey";
        cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
        // If the container has no key yet, the provider creates one and keeps it there, so both
        // sides use the same key.
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cspParams))
        {
            return Convert.ToBase64String(Crypto.Encrypt(rsa, Encoding.Unicode.GetBytes(text)));
        }
    }
}
