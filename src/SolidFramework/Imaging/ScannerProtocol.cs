namespace SolidFramework.Imaging
{
    /// <summary>
    /// The driver protocol a scanner is reached through.
    /// </summary>
    public enum ScannerProtocol
    {
        WIA,
        Twain
    }
}
