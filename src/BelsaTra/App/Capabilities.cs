namespace BelsaTra.App
{
    /// <summary>The product editions.</summary>
    public enum SolidApplication
    {
        Export
    }

    /// <summary>What this edition of the program may do.</summary>
    public class Capabilities
    {
        public SolidApplication SolidApplication
        {
            get { return SolidApplication.Export; }
        }

        public bool PDFtoPDFA
        {
            get { return true; }
        }

        public bool PDFtoExcel
        {
            get { return true; }
        }

        public bool PDFtoWord
        {
            get { return true; }
        }

        /// <summary>The activation code shipped with the program: none ships.</summary>
        public string GetLorumIpsum()
        {
            return string.Empty;
        }
    }
}
