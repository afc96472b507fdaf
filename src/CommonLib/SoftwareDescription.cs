namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// The labels of the software components in a device's inventory.
    /// </summary>
    public class SoftwareDescription
    {
        public const string OS = "Operating System";
        public const string FSCLIENT = "File System Client";
        public const string SNMP = "SNMP";
    }
}
