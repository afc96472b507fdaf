/*
 * Collects host configuration from WMI, the registry and DNS and applies network settings through
 * WMI. Each software-information method fills label, version and installed through ref parameters
 * and returns true. GetNetworkAdapterInformation reads IP-enabled adapter configurations, skips
 * loopback and repeated MACs, and moves the adapter whose first IP equals the host name's first
 * DNS address to the front. GetNetworkAdapter then looks up each adapter's label, and
 * CreateNetworkAdapterNode appends one element per match under a NetworkConfiguration root, whose
 * XML is returned. SetNetworkConfiguration selects configurations by MAC and turns the WMI return
 * code into a reboot flag or an exception.
 */
using System;
using System.Xml;
using System.Net;
using System.Collections;
using System.Management;
using Microsoft.Win32;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SecurityLib;

namespace IxmeZo.Utility.SANConfig.SANCfgCommonInterface
{
	/// <summary>
	/// Helper class for IxmeZo Configuration objects.
	/// </summary>
	public class ConfigHelper
	{
		// Constructor
		public ConfigHelper()
		{
		}

        /// <summary>
        /// Creates an element owned by xdoc but not attached to it, so the caller must append it.
        /// The ref arguments are only read, never changed.
        /// </summary>
        public static XmlElement CreateSoftwareComponentNode(XmlDocument xdoc, ref string label,
                                                             ref string version, ref string installed)
        {
            XmlElement node = xdoc.CreateElement("SoftwareComponent");

            // "Label" attribute
            XmlAttribute nodeAttr = xdoc.CreateAttribute("Label");
            nodeAttr.Value = label;

            // "Version" attribute
            XmlAttribute nodeAttr2 = xdoc.CreateAttribute("Version");
            nodeAttr2.Value = version;

            // "Installed" attribute
            XmlAttribute nodeAttr3 = xdoc.CreateAttribute("Installed");
            nodeAttr3.Value = installed;

            // SetNamedItem replaces any attribute of the same name, so these calls only fix the
            // attribute order in the output.
            node.Attributes.SetNamedItem(nodeAttr);
            node.Attributes.SetNamedItem(nodeAttr2);
            node.Attributes.SetNamedItem(nodeAttr3);

            return node;
        }

		/// <summary>
		/// Same pattern as CreateSoftwareComponentNode; DHCPEnabled is written with
		/// bool.ToString(), giving "True" or "False".
		/// </summary>
		private static XmlElement CreateNetworkAdapterNode(XmlDocument xdoc, string strAdapter,
                                            string MACAddress, string IPAddress, string subnetMask, bool bDHCP)
		{
			XmlElement node = xdoc.CreateElement("NetworkAdapter");

			// "Label" attribute
			XmlAttribute nodeAttr = xdoc.CreateAttribute("Label");
			nodeAttr.Value = strAdapter;

			// "MACAddress" attribute
			XmlAttribute nodeAttr2 = xdoc.CreateAttribute("MACAddress");
			nodeAttr2.Value = MACAddress;

			// "IPAddress" attribute
			XmlAttribute nodeAttr3 = xdoc.CreateAttribute("IPAddress");
			nodeAttr3.Value = IPAddress;

			// "SubnetMask" attribute
			XmlAttribute nodeAttr4 = xdoc.CreateAttribute("SubnetMask");
			nodeAttr4.Value = subnetMask;

			// "DHCPEnabled" attribute
			XmlAttribute nodeAttr5 = xdoc.CreateAttribute("DHCPEnabled");
			nodeAttr5.Value = bDHCP.ToString();

			node.Attributes.SetNamedItem(nodeAttr);
			node.Attributes.SetNamedItem(nodeAttr2);
			node.Attributes.SetNamedItem(nodeAttr3);
			node.Attributes.SetNamedItem(nodeAttr4);
			node.Attributes.SetNamedItem(nodeAttr5);

			return node;
		}

		public static bool GetOperatingSystemInformation(ref string label, ref string version, ref string installed)
		{
			label = SoftwareDescription.OS;
			installed = "true";
			// Restricts the query to the primary operating system instance. If several rows come
			// back, the last one sets version; if none do, version keeps whatever the caller
			// passed in.
			SelectQuery query = new SelectQuery("select * from Win32_OperatingSystem WHERE Primary = 'TRUE'");
			ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

			foreach (ManagementObject queryObj in searcher.Get())
			{
				// Example: Caption "X", ServicePackMajorVersion 2, ServicePackMinorVersion 0 and
				// Version "5.2.3790" give "X Service Pack 2.0 (5.2.3790)".
				version = queryObj["Caption"] + " Service Pack " + queryObj["ServicePackMajorVersion"]+"." + queryObj["ServicePackMinorVersion"] + " (" + queryObj["Version"]+")";
			}
			return true;
		}

        public static bool GetFileSystemClientSoftwareInformation(ref string label, ref string version, ref string installed)
        {
	        label = SoftwareDescription.FSCLIENT;
            //  Get the file system client software, CVFS or MDFS, revision
            version = string.Empty;
            installed = "false";
            // Opens the 64-bit view explicitly, so a 32-bit process reads the same HKLM keys as a
            // 64-bit one instead of the redirected view.
            using (RegistryKey parentKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                if (parentKey != null)
                {
                    using (RegistryKey key = parentKey.OpenSubKey(SNFSHelper.SNFS_REGISTRY_LOCATION))
                    {
                        if (key != null)
                        {
                            // If CvfsRevision is absent, the default is the current version, which
                            // is the empty string set above.
                            version = key.GetValue("CvfsRevision", version) as string;
                            string strVersion = string.Empty;
                            // Any character below 32 becomes a dot, so control characters
                            // separating the parts of the stored value show up as dots; for
                            // example "5", U+0001, "1" becomes "5.1".
                            foreach (Char v in version)
                            {
                                if (v < 32)
                                    strVersion += ".";
                                else
                                    strVersion += v;
                            }
                            version = strVersion;
                            // Installed is "true" whenever the key exists, even if the
                            // CvfsRevision value is missing.
                            installed = "true";
                        }
                    }
                }
            }
	        return true;
        }
		
		public static bool GetSNMPSoftwareInformation(ref string label, ref string version, ref string installed)
		{
			label = SoftwareDescription.SNMP;
			version = "";
			installed = "false";
			
			string rootKeyString = @"SYSTEM\CurrentControlSet\Services\SNMP";

			// Only the presence of the service key is checked, in the process's default registry
			// view; version stays empty in both branches.
			using (RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(rootKeyString))
			{
				if (rootKey != null)
				{
					version = "";
					installed = "true";
				}
				else
				{
					version = "";
					installed = "false";
				}
			}
			return true;
		}

		public static bool GetNetworkAdapterInformation(ref string networkConfiguration)
		{
			// Cleared first. Because ref writes straight to the caller's variable, the caller sees
			// an empty string if a later WMI call throws.
			networkConfiguration = string.Empty;

			// first we build the xml document we'll fill with data
			XmlDocument xdoc = new XmlDocument();

			XmlElement root;

			root = xdoc.CreateElement("NetworkConfiguration");
			xdoc.AppendChild(root);

			string ipHostAddr = string.Empty;

			try
			{
				// Any DNS failure leaves ipHostAddr empty, and then no adapter is promoted to the
				// front of the list.
				IPHostEntry hip = Dns.GetHostEntry(Dns.GetHostName());
				if (hip.AddressList.Length > 0)
				{
					ipHostAddr = hip.AddressList[0].ToString();
				}
			}
			catch (Exception)
			{
				// eat the exception
			}

			ArrayList adpArr = new ArrayList();

			SelectQuery query = new SelectQuery("select * from Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'");
			ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
			ManagementObjectCollection adapterConfigs = searcher.Get();

			bool bHostMatched = false;
			NWAdapter NWAdp;
			// The struct must be fully assigned before it can be passed to Insert; these are the
			// values used only if no adapter matches.
			NWAdp.adapterIdx = 0;
			NWAdp.ip = string.Empty;
			NWAdp.mac = string.Empty;
			NWAdp.subnetmask = string.Empty;
			NWAdp.bDHCPEnabled = false;

			foreach (ManagementObject queryObj in adapterConfigs)
			{
				// ignore the microsoft loopback adapters
				if ((string.Compare(Convert.ToString(queryObj["Description"]).Trim(), "Microsoft Loopback Adapter", true) != 0))
				{
					string mac = Convert.ToString(queryObj["MACAddress"]);
					// Only the first entry of the IPAddress and IPSubnet arrays is used, so
					// additional addresses on an adapter are not reported.
					string ip = ((string[])queryObj["IPAddress"])[0];
					string subnetMask = ((string[])queryObj["IPSubnet"])[0];
					bool bDHCP = (bool)queryObj["DHCPEnabled"];
					uint iIndex = (uint)queryObj["Index"];

					bool bIsDuplicate = false;		// is this a duplicate of an existing adapter?
					// Duplicates are judged by MAC only, and the first configuration seen for a
					// MAC wins.
					foreach (NWAdapter nwa in adpArr)
					{
						if (mac == nwa.mac)
						{
							bIsDuplicate = true;
							break;
						}
					}

					// only enter it in the list if it doesn't already exist
					if (!bIsDuplicate)
					{
						// if the ip address matches our host name, record it and bump it to the top of the array
						if (ip == ipHostAddr)
						{
							// If more than one adapter matches the host address, the last one
							// overwrites the earlier ones.
							NWAdp.adapterIdx = iIndex;
							NWAdp.ip = ip;
							NWAdp.mac = mac;
							NWAdp.subnetmask = subnetMask;
							NWAdp.bDHCPEnabled = bDHCP;
							bHostMatched = true;
						}
						else
						{
							NWAdapter a;
							a.adapterIdx = iIndex;
							a.ip = ip;
							a.mac = mac;
							a.subnetmask = subnetMask;
							a.bDHCPEnabled = bDHCP;
							adpArr.Add(a);
						}
					}
				}
			}

			// if the host ip address was found, put it at the top of the list
			if (bHostMatched)
			{
				adpArr.Insert(0, NWAdp);
			}

			// Elements are appended to root in adpArr order; root is passed by ref but never
			// reassigned.
			GetNetworkAdapter(ref adpArr, xdoc, ref root);

			XmlNode node = xdoc.DocumentElement;
			// Returns the root element's markup only, with no XML declaration.
			networkConfiguration = node.OuterXml;
			return true;
		}

		private struct NWAdapter
		{
			public uint adapterIdx;
			public string mac;
			public string ip;
			public string subnetmask;
			public bool bDHCPEnabled;
		}

		/// <summary>
		/// Runs the Win32_NetworkAdapter query again for every listed adapter and stops at the
		/// first MAC match. An adapter with no match, or one with an empty NetConnectionId on other
		/// OS versions, gets no element.
		/// </summary>
		private static bool GetNetworkAdapter(ref ArrayList adpArr, XmlDocument xdoc, ref XmlElement root)
		{
			// find an adapter by MAC address
			SelectQuery query = new SelectQuery("select * from Win32_NetworkAdapter");
			ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

			// Advanced only when an element is written, so on version 5.0 the list [B, A] yields
			// "Port #0" for B and "Port #1" for A.
			int iPortIdx = 0;
			foreach (NWAdapter adp in adpArr)
			{
				foreach (ManagementObject queryObj in searcher.Get())
				{
					// On OS version 5.0 ports are labelled by position, for example "Port #0",
					// "Port #1", in list order.
					if (Environment.OSVersion.Version.ToString(2) == "5.0")
					{
						// if OS is win2000 use text index of ports rather than actual name
						if (adp.mac == Convert.ToString(queryObj["MACAddress"]))
						{
							string strPortIdx = string.Format("Port #{0}", iPortIdx);
							XmlElement node = CreateNetworkAdapterNode(xdoc, strPortIdx, adp.mac,
								adp.ip, adp.subnetmask, adp.bDHCPEnabled);
							root.AppendChild(node);
							iPortIdx++;
							break;
						}
					}
					else
					{
						if ((adp.mac == Convert.ToString(queryObj["MACAddress"])) &&
							(Convert.ToString(queryObj["NetConnectionId"]) != string.Empty))
						{
							XmlElement node = CreateNetworkAdapterNode(xdoc, Convert.ToString(queryObj["NetConnectionId"]), adp.mac,
								adp.ip, adp.subnetmask, adp.bDHCPEnabled);
							root.AppendChild(node);
							break;
						}
					}
				}
			}
			return true;
		}

		public static bool SetNetworkConfiguration(string MACAddress, string IPAddress, string subnetMask,
            bool enableDhcp, ref bool rebootRequired)
		{
			// Backslashes are doubled before quotes are escaped, so the backslashes added for
			// quotes are not doubled again. A null MAC becomes an empty literal.
			string escapedMACAddress = (MACAddress ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
			SelectQuery query = new SelectQuery("select * from Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE' AND MACAddress = '" + escapedMACAddress + "'");
			ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
			ManagementObjectCollection adapterConfigs = searcher.Get();

			// When nothing matches, the loop body never runs, rebootRequired is left untouched and
			// the method still returns true.
			foreach (ManagementObject queryObj in adapterConfigs)
			{
				ManagementBaseObject mboReturn = null;

				// DHCP is enabled whenever it is requested, even when it is already on; otherwise the
				// given static address and mask are applied.
				if (enableDhcp)
				{
					// Enable DHCP
					mboReturn = queryObj.InvokeMethod("EnableDHCP", null, null);
				}
				else
				{
					// Set static IP

					ManagementBaseObject mboParam = queryObj.GetMethodParameters("EnableStatic");
					// EnableStatic takes arrays, so exactly one address and one mask are passed.
					mboParam["IPAddress"] = new string[] {IPAddress};
					mboParam["SubnetMask"] = new string[] {subnetMask};
					mboReturn = queryObj.InvokeMethod("EnableStatic", mboParam, null);
				}

				// Each matched adapter overwrites rebootRequired. A code other than 0 or 1 throws,
				// and adapters already changed earlier in the loop keep their new settings.
				int nRes = Convert.ToInt32(mboReturn["ReturnValue"]);

				if (0 == nRes)		// success
				{
					rebootRequired = false;
				}
				else if (1 == nRes)		// Change effective after reboot.
				{
					rebootRequired = true;
				}
				else		// error
				{
					throw new ApplicationException("Attempt to set IP address or subnet mask returned " + Convert.ToString(nRes));
				}
			}

			return true;
		}


        /// <summary>
        /// Returns the currently installed SNFS or CVFS client file system version
        /// </summary>
        /// <returns>version</returns>
        public static string GetSnfsVersion()
        {
            string retLabel = string.Empty;
            string retVersion = string.Empty;
            string retInstalled = string.Empty;
	        // The label and installed outputs are discarded, so an absent registry key returns an
	        // empty string.
	        GetFileSystemClientSoftwareInformation(ref retLabel, ref retVersion, ref retInstalled);
            return retVersion;
        }
	}
}
