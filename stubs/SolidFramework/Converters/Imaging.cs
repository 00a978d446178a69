// Stand-in for the SolidFramework SDK (not served): image compression choices and the OCR languages.
using System.Collections.Generic;

namespace SolidFramework.Imaging.Plumbing
{
    public enum ImageCompression { Jpeg, FaxCcit4, FlatePng, Jbig2 }
}

namespace SolidFramework.Imaging
{
    /// <summary>The language codes the OCR stand-in offers (MainForm's "au" means automatic); it recognises nothing in any.</summary>
    public static class Ocr
    {
        private static readonly string[] codes = { "en", "de", "fr", "es", "it", "nl", "pt", "sv", "da", "pl" };

        public static ICollection<string> Languages
        {
            get { return new List<string>(codes); }
        }
    }
}
