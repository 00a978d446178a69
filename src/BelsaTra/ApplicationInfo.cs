using System.Reflection;

namespace BelsaTra.Program
{
    /// <summary>What a PDF is converted to.</summary>
    public enum ConverterType
    {
        PDFtoWord,
        PDFtoPowerPoint,
        PDFtoExcel,
        PDFtoHTML,
        PDFtoText,
        ExtractData,
        ExtractImages,
        PDFtoPDFA
    }

    /// <summary>How the program was started from an Office add-in (/office:word or /office:pdf).</summary>
    public enum OfficeCalledType
    {
        None,
        Word,
        Pdf
    }

    /// <summary>The product's name, version and registration state (MainForm's app).</summary>
    public class ApplicationInfo
    {
        public string ProductName
        {
            get { return "BelsaTra"; }
        }

        public string CompleteVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        /// <summary>The trial check: true only for a verified registration. None exists, so the trial stays in force.</summary>
        public bool VerifyUser()
        {
            return false;
        }
    }
}
