/*
 * Supplies the program's user-facing English strings as read-only properties, each returning a
 * constant. Strings holding {0}, {1} or {2} are templates that callers fill in order, as
 * SolidJobManager does when it passes an output path into AlreadyExists_Question through
 * ProcessResourceTags.
 */
namespace BelsaTra.Program
{
    /// <summary>The program's general texts (English). A translation replaces this class's values.</summary>
    public static class @global
    {
        /// <summary>
        /// {0} receives the full output path of the file that would be replaced.
        /// </summary>
        public static string AlreadyExists_Question { get { return "The file {0} already exists. Do you want to replace it?"; } }
        public static string DoForAllFiles { get { return "Do this for all files"; } }
        /// <summary>
        /// The filter is display text, a bar, then the pattern, the format WinForms file dialogs
        /// expect.
        /// </summary>
        public static string ImportFileFilter { get { return "PDF Files (*.pdf)|*.pdf"; } }
        public static string FileNotFound { get { return "The file {0} could not be found."; } }
        /// <summary>
        /// It also becomes the output's base name for an untitled document, giving for example
        /// Untitled.pdf.
        /// </summary>
        public static string UntitledDocument { get { return "Untitled"; } }
        public static string TableNotFoundToExtract { get { return "No tables were found to extract in {0}."; } }
        public static string ImageNotFoundToExtract { get { return "No images were found to extract in {0}."; } }
        public static string DontShowMeAgain { get { return "Don't show this message again"; } }
        public static string TaggedByUs { get { return "{0} had no structure tags of its own, so {1} tagged it to meet {2}."; } }
        public static string PdfAConversionFailureError { get { return "{0} could not be converted to {1}."; } }
        public static string ConversionFailureError { get { return "{0} could not be converted by {1}."; } }
        public static string TrialWatermarkText { get { return "Created with a trial version of {0}"; } }
        public static string RestartWarning { get { return "The new language takes effect after a restart. The program will now restart."; } }
    }
}
