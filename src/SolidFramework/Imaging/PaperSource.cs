namespace SolidFramework.Imaging
{
    /// <summary>
    /// Where the pages come from: the glass, or the feeder one side or both sides at a time.
    /// </summary>
    public enum PaperSource
    {
        Flatbed,
        FeederSimplex,
        FeederDuplex
    }
}
