// Stand-in for System.Management (WMI) off Windows: the root\cimv2 classes that src/ uses, read from and
// written to the registry where Windows keeps the machine:
//   Win32_OperatingSystem             SOFTWARE\Microsoft\Windows NT\CurrentVersion (ProductName,
//                                     CurrentVersion, CurrentBuildNumber) and the service pack in
//                                     SYSTEM\CurrentControlSet\Control\Windows (CSDVersion, 0x0100 = 1.0)
//   Win32_NetworkAdapter(Configuration) one subkey an adapter of SYSTEM\CurrentControlSet\Services\Tcpip\
//                                     Parameters\Interfaces (MACAddress, NetConnectionId, Description,
//                                     IPAddress and SubnetMask as multi-strings, EnableDHCP)
//   Win32_Service                     SYSTEM\CurrentControlSet\Services, as System.ServiceProcess reads it
//   Win32_Share                       SYSTEM\CurrentControlSet\Services\LanmanServer\Shares
// Queries are WQL "select * from Class [WHERE Property = 'value' [AND ...]]"; methods answer with WMI's
// return codes.
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using Microsoft.Win32;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Default,
        Anonymous,
        Identify,
        Impersonate,
        Delegate
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class ManagementScope
    {
        private readonly string m_path;

        public ManagementScope(string path, ConnectionOptions options)
        {
            m_path = path;
        }

        /// <summary>
        /// Only root\cimv2 is served.
        /// </summary>
        public void Connect()
        {
            if (!string.Equals(m_path.TrimStart('\\'), @"ROOT\CIMV2", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid namespace " + m_path);
            }
        }
    }

    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A property that was never given reads as null, as a method parameter left out does.
        /// </summary>
        public object this[string propertyName]
        {
            // Any name can be stored and read here, unlike System.Management, where reading or
            // writing a property the WMI class does not define throws ManagementException.
            get
            {
                object value;
                m_properties.TryGetValue(propertyName, out value);
                return value;
            }
            set
            {
                m_properties[propertyName] = value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal string ClassName;
        internal string KeyName;

        /// <summary>
        /// Gives an empty property bag whatever the method name, where the real class returns the
        /// method's declared in-parameters and throws for a method the class lacks.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParams, InvokeMethodOptions options)
        {
            ManagementBaseObject outParams = new ManagementBaseObject();
            outParams["ReturnValue"] = Cimv2.Invoke(this, methodName, inParams ?? new ManagementBaseObject());
            return outParams;
        }
    }

    public class ManagementClass : ManagementObject
    {
        /// <summary>
        /// The scope and the options are ignored, and the path string is used as the class name.
        /// </summary>
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            ClassName = path.Path;
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly SelectQuery m_query;

        public ManagementObjectSearcher(SelectQuery query)
        {
            m_query = query;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Cimv2.Select(m_query.QueryString));
        }
    }

    /// <summary>
    /// Only enumeration is offered, while the real collection also has Count, CopyTo and Dispose.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> m_objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            m_objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }
    }

    /// <summary>
    /// The root\cimv2 classes over the registry.
    /// </summary>
    internal static class Cimv2
    {
        private const string InterfacesKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
        private const string SharesKey = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares";
        private const uint Success = 0;
        private const uint InvalidParameter = 21;
        private const uint DuplicateShare = 22;

        // Start values 0 to 4 of a service key.
        private static readonly string[] s_startModes = { "Boot", "System", "Auto", "Manual", "Disabled" };

        /// <summary>
        /// Only "select *" with an optional WHERE made of property = 'value' tests joined by AND is
        /// parsed. Other WQL that Windows accepts, such as OR, LIKE or a property list, throws
        /// "Invalid query" here.
        /// </summary>
        private static readonly Regex s_select = new Regex(@"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(.+))?$", RegexOptions.IgnoreCase);
        private static readonly Regex s_condition = new Regex(@"^\s*(\w+)\s*=\s*'((?:[^'\\]|\\.)*)'\s*$");

        internal static List<ManagementObject> Select(string wql)
        {
            Match match = s_select.Match(wql);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }

            List<ManagementObject> result = new List<ManagementObject>();
            foreach (ManagementObject obj in Instances(match.Groups[1].Value))
            {
                if (Matches(obj, match.Groups[2].Value))
                {
                    result.Add(obj);
                }
            }
            return result;
        }

        private static bool Matches(ManagementObject obj, string where)
        {
            if (where == string.Empty)
            {
                return true;
            }

            foreach (string condition in Regex.Split(where, @"\s+AND\s+", RegexOptions.IgnoreCase))
            {
                Match match = s_condition.Match(condition);
                if (!match.Success)
                {
                    throw new ManagementException("Invalid query");
                }

                string expected = Regex.Replace(match.Groups[2].Value, @"\\(.)", "$1");
                if (!string.Equals(Convert.ToString(obj[match.Groups[1].Value]), expected, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        private static List<ManagementObject> Instances(string className)
        {
            List<ManagementObject> objects = new List<ManagementObject>();
            switch (className.ToLowerInvariant())
            {
                case "win32_operatingsystem":
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    using (RegistryKey windows = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Windows"))
                    {
                        if (key != null)
                        {
                            int servicePack = windows == null ? 0 : Convert.ToInt32(windows.GetValue("CSDVersion", 0));
                            ManagementObject os = NewObject(className, null);
                            os["Caption"] = key.GetValue("ProductName");
                            os["Version"] = key.GetValue("CurrentVersion") + "." + key.GetValue("CurrentBuildNumber");
                            os["ServicePackMajorVersion"] = (ushort)(servicePack >> 8);
                            os["ServicePackMinorVersion"] = (ushort)(servicePack & 0xff);
                            os["Primary"] = true;
                            objects.Add(os);
                        }
                    }
                    break;

                case "win32_networkadapter":
                case "win32_networkadapterconfiguration":
                    foreach (string name in SubKeyNames(InterfacesKey))
                    {
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(InterfacesKey + "\\" + name))
                        {
                            ManagementObject adapter = NewObject(className, InterfacesKey + "\\" + name);
                            // Index counts adapters from 0 in subkey name order, where Windows
                            // gives each adapter its own fixed index.
                            adapter["Index"] = (uint)objects.Count;
                            adapter["MACAddress"] = key.GetValue("MACAddress");
                            adapter["NetConnectionId"] = key.GetValue("NetConnectionId");
                            adapter["Description"] = key.GetValue("Description");
                            adapter["IPAddress"] = key.GetValue("IPAddress");
                            adapter["IPSubnet"] = key.GetValue("SubnetMask");
                            adapter["IPEnabled"] = key.GetValue("IPAddress") != null;
                            adapter["DHCPEnabled"] = Convert.ToInt32(key.GetValue("EnableDHCP", 0)) != 0;
                            objects.Add(adapter);
                        }
                    }
                    break;

                case "win32_service":
                    foreach (string name in SubKeyNames(ServiceController.ServicesKey))
                    {
                        using (RegistryKey key = ServiceController.OpenServiceKey(name, false))
                        {
                            if (key != null)
                            {
                                ManagementObject service = NewObject(className, name);
                                service["Name"] = name;
                                service["StartMode"] = s_startModes[Convert.ToInt32(key.GetValue("Start"))];
                                service["StartName"] = key.GetValue("ObjectName", "LocalSystem");
                                objects.Add(service);
                            }
                        }
                    }
                    break;

                default:
                    throw new ManagementException("Invalid class " + className);
            }
            return objects;
        }

        internal static uint Invoke(ManagementObject obj, string methodName, ManagementBaseObject inParams)
        {
            switch (obj.ClassName.ToLowerInvariant() + "." + methodName.ToLowerInvariant())
            {
                case "win32_networkadapterconfiguration.enablestatic":
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(obj.KeyName, true))
                    {
                        // The address and the mask are stored without any check, and the call
                        // answers 0, where Windows returns an error code for an invalid address or
                        // mask.
                        key.SetValue("IPAddress", (string[])inParams["IPAddress"], RegistryValueKind.MultiString);
                        key.SetValue("SubnetMask", (string[])inParams["SubnetMask"], RegistryValueKind.MultiString);
                        key.SetValue("EnableDHCP", 0, RegistryValueKind.DWord);
                    }
                    return Success;

                case "win32_networkadapterconfiguration.enabledhcp":
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(obj.KeyName, true))
                    {
                        key.SetValue("EnableDHCP", 1, RegistryValueKind.DWord);
                    }
                    return Success;

                case "win32_service.changestartmode":
                    int start = Array.IndexOf(new[] { "Boot", "System", "Automatic", "Manual", "Disabled" }, inParams["StartMode"]);
                    if (start < 0)
                    {
                        return InvalidParameter;
                    }
                    using (RegistryKey key = ServiceController.OpenServiceKey(obj.KeyName, true))
                    {
                        key.SetValue("Start", start, RegistryValueKind.DWord);
                    }
                    return Success;

                case "win32_service.change":
                    // Only StartName is applied and every other Change parameter, the password
                    // included, is ignored, unlike Windows, which applies each parameter that is
                    // given.
                    if (inParams["StartName"] != null)
                    {
                        using (RegistryKey key = ServiceController.OpenServiceKey(obj.KeyName, true))
                        {
                            key.SetValue("ObjectName", inParams["StartName"], RegistryValueKind.String);
                        }
                    }
                    return Success;

                case "win32_share.create":
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SharesKey))
                    {
                        string name = Convert.ToString(inParams["Name"]);
                        if (key.GetValue(name) != null)
                        {
                            return DuplicateShare;
                        }
                        // Only Path and Type are kept and the folder is not checked, where Windows
                        // refuses a share on a folder that does not exist.
                        key.SetValue(name, new[] { "Path=" + inParams["Path"], "Type=" + inParams["Type"] }, RegistryValueKind.MultiString);
                    }
                    return Success;

                default:
                    throw new ManagementException("Invalid method " + obj.ClassName + "." + methodName);
            }
        }

        private static ManagementObject NewObject(string className, string keyName)
        {
            ManagementObject obj = new ManagementObject();
            obj.ClassName = className;
            obj.KeyName = keyName;
            return obj;
        }

        private static string[] SubKeyNames(string keyName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
            {
                // Windows enumerates subkeys in name order.
                string[] names = key == null ? new string[0] : key.GetSubKeyNames();
                Array.Sort(names, StringComparer.OrdinalIgnoreCase);
                return names;
            }
        }
    }
}
