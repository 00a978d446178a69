namespace SolidFramework.Imaging
{
    /// <summary>
    /// The paper size a page is scanned at.
    /// </summary>
    public enum PaperSize
    {
        Letter,
        Legal,
        A4
    }
}
