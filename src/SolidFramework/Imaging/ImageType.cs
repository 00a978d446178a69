namespace SolidFramework.Imaging
{
    /// <summary>
    /// The colour depth a page is scanned or optimised in. FromSettings takes the scanner's stored setting.
    /// </summary>
    public enum ImageType
    {
        FromSettings,
        Color,
        Gray,
        Bitonal
    }
}
