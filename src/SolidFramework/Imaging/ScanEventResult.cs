namespace SolidFramework.Imaging
{
    /// <summary>
    /// How a scan or a capabilities request ended; the service sends its name after "Error=".
    /// </summary>
    public enum ScanEventResult
    {
        Successful,
        ScannerOffline,
        BadAqcuire,
        UserCancelled
    }
}
