namespace SolidFramework.Imaging
{
    /// <summary>
    /// Whether a scanner scans both sides, and in one pass or two.
    /// </summary>
    public enum ScannerDuplexTypes
    {
        None,
        OnePass,
        TwoPass
    }
}
