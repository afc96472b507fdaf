namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// The kinds of device the configuration tool sets up. K2Client has the number of
    /// SnfsDeviceTypeEnum.Workstation, since FSClient parses one into the other.
    /// </summary>
    public enum DeviceTypeEnum
    {
        K2Client = 1,
        IPVSServer,
        GeniusServer,
        GeniusLTServer,
        SAN_Client,
        Transcoder,
        EditControlPoint
    }
}
