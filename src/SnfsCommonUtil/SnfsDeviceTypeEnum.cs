namespace IxmeZo.Utility.SnfsCommonUtil
{
    /// <summary>
    /// The roles a file system client is configured for.
    /// </summary>
    public enum SnfsDeviceTypeEnum
    {
        Generic,
        Workstation,
        Primary,
        Secondary,
        Generic2
    }
}
