/*
 * Defines the user's settings as plain properties with defaults. Each property is tagged through
 * OptionPanelAttribute with the options-dialog pages it belongs to. OptionPanels is a bit-flag set
 * with one bit per page, so a setting shown on several pages ORs their bits. OptionsForm maps bit
 * i to tab title i and filters each page's properties by these bits. Clone gives the dialog a
 * working copy, so edits reach the live settings only when they are applied.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using SolidFramework.Converters.Plumbing;
using SolidFramework.Pdf;
using SolidFramework.Pdf.Converters.Plumbing;
using SolidFramework.Plumbing;

namespace BelsaTra.App.Options
{
    /// <summary>The pages of the options dialog; a setting is shown on each page its OptionPanel attribute names.</summary>
    [Flags]
    public enum OptionPanels
    {
        /// <summary>
        /// None is zero and cannot be tested with &amp;. OptionsForm treats a visiblePanels of None
        /// as "show every page".
        /// </summary>
        None = 0,
        /// <summary>
        /// Values are successive powers of two. OptionsForm builds page i as 1 &lt;&lt; i, so this
        /// order must match its Titles array; for example, Word = 4096 = 1 &lt;&lt; 12 is the
        /// thirteenth title.
        /// </summary>
        General = 1,
        Load = 2,
        LoadOther = 4,
        LoadImage = 8,
        LoadPDFA = 16,
        PdfToDoc = 32,
        PdfToXls = 64,
        PdfToHTML = 128,
        ExtractData = 256,
        DocToPDF = 512,
        PDFCreate = 1024,
        PowerPoint = 2048,
        Word = 4096
    }

    /// <summary>
    /// Allowed on properties only. A setting without it belongs to no page and never appears in the
    /// dialog.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class OptionPanelAttribute : Attribute
    {
        public OptionPanelAttribute(OptionPanels panels)
        {
            Panels = panels;
        }

        public OptionPanels Panels { get; private set; }
    }

    /// <summary>The user's settings, stored as XML by OptionsStorage.</summary>
    public class OptionSettings
    {
        /// <summary>
        /// ChoiceConverter turns this into a drop-down of the values OptionsForm registers under
        /// the property name "LanguageCode".
        /// </summary>
        [OptionPanel(OptionPanels.General), TypeConverter(typeof(ChoiceConverter))]
        public string LanguageCode { get; set; } = "en";

        [OptionPanel(OptionPanels.General)]
        public bool PromptForOptions { get; set; }

        [OptionPanel(OptionPanels.General)]
        public bool PromptForPageRange { get; set; }

        [OptionPanel(OptionPanels.General)]
        public bool LaunchAssociated { get; set; }

        /// <summary>
        /// The OR puts this setting on the Load, Load (text) and PDF/A tabs, and all three edit the
        /// same value.
        /// </summary>
        [OptionPanel(OptionPanels.Load | OptionPanels.LoadOther | OptionPanels.LoadPDFA), TypeConverter(typeof(ChoiceConverter))]
        public string OcrLanguageID { get; set; } = "en";

        /// <summary>
        /// With no initializer this starts at the enum's zero value, as do the other enum settings
        /// below that have none.
        /// </summary>
        [OptionPanel(OptionPanels.Load | OptionPanels.LoadOther | OptionPanels.LoadPDFA)]
        public TextRecoveryEngine RecoveryEngine { get; set; }

        [OptionPanel(OptionPanels.Load | OptionPanels.LoadOther)]
        public TextRecoveryNSE TextRecoveryNSE { get; set; } = TextRecoveryNSE.Automatic;

        [OptionPanel(OptionPanels.Load | OptionPanels.LoadOther)]
        public bool AutoRotate { get; set; } = true;

        [OptionPanel(OptionPanels.Load | OptionPanels.LoadOther)]
        public bool KeepBackgroundColorText { get; set; }

        [OptionPanel(OptionPanels.Load | OptionPanels.LoadOther)]
        public bool KeepInvisibleText { get; set; }

        [OptionPanel(OptionPanels.Load | OptionPanels.LoadOther)]
        public bool VectorsAsImages { get; set; }

        /// <summary>Characters per line of text output; 0 keeps the lines of the page.</summary>
        [OptionPanel(OptionPanels.LoadOther)]
        public int TextLineLength { get; set; }

        [OptionPanel(OptionPanels.LoadOther)]
        public LineTerminator TextTerminator { get; set; } = LineTerminator.Windows;

        [OptionPanel(OptionPanels.LoadImage)]
        public bool WarnNoImages { get; set; } = true;

        [OptionPanel(OptionPanels.LoadPDFA)]
        public ValidationMode PdfAValidationMode { get; set; } = ValidationMode.Pdf2_b;

        /// <summary>
        /// Appears on both the PDF/A and Create PDF pages; both edit one value.
        /// </summary>
        [OptionPanel(OptionPanels.LoadPDFA | OptionPanels.PDFCreate)]
        public bool PdfACreateAlways { get; set; }

        [OptionPanel(OptionPanels.LoadPDFA | OptionPanels.PDFCreate)]
        public bool PdfAAddSearchableLayer { get; set; }

        [OptionPanel(OptionPanels.PdfToDoc)]
        public ReconstructionMode ReconstructionMode { get; set; } = ReconstructionMode.Flowing;

        [OptionPanel(OptionPanels.PdfToDoc)]
        public WordDocumentType WordDocType { get; set; } = WordDocumentType.Rtf;

        [OptionPanel(OptionPanels.PdfToDoc)]
        public bool DetectLists { get; set; } = true;

        [OptionPanel(OptionPanels.PdfToDoc | OptionPanels.PdfToHTML)]
        public bool DetectTables { get; set; } = true;

        [OptionPanel(OptionPanels.PdfToDoc)]
        public bool Annotations { get; set; }

        [OptionPanel(OptionPanels.PdfToXls)]
        public bool SingleSheet { get; set; }

        [OptionPanel(OptionPanels.PdfToXls)]
        public bool ConvertContent { get; set; } = true;

        [OptionPanel(OptionPanels.PdfToXls | OptionPanels.ExtractData)]
        public bool WarnNoTables { get; set; } = true;

        [OptionPanel(OptionPanels.DocToPDF | OptionPanels.PDFCreate)]
        public bool IncludeDocumentProperties { get; set; } = true;

        [OptionPanel(OptionPanels.DocToPDF | OptionPanels.PDFCreate)]
        public bool Optimize { get; set; }

        /// <summary>Folders offered for created PDFs.</summary>
        [OptionPanel(OptionPanels.PDFCreate)]
        [Editor("System.Windows.Forms.Design.StringCollectionEditor, System.Design, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", typeof(System.Drawing.Design.UITypeEditor))]
        public List<string> CreateTargetFolderList { get; set; } = new List<string>();

        /// <summary>Index in CreateTargetFolderList of the folder for created PDFs; -1: the source's folder.</summary>
        [OptionPanel(OptionPanels.PDFCreate)]
        public int CreateCurrentSelectedFolder { get; set; } = -1;

        [OptionPanel(OptionPanels.PDFCreate)]
        public bool CreateOverwrite { get; set; }

        [OptionPanel(OptionPanels.PDFCreate)]
        public bool CreatePromptforOptions { get; set; }

        /// <summary>
        /// Starts at None, so created PDFs are not encrypted unless the user chooses an algorithm.
        /// </summary>
        [OptionPanel(OptionPanels.PDFCreate)]
        public EncryptionAlgorithm SecurityEncryptionAlgorithm { get; set; } = EncryptionAlgorithm.None;

        /// <summary>Stored protected (Security.GetSecuredString).</summary>
        [OptionPanel(OptionPanels.PDFCreate), PasswordPropertyText(true)]
        public string DocumentPassword { get; set; } = string.Empty;

        /// <summary>Stored protected (Security.GetSecuredString).</summary>
        [OptionPanel(OptionPanels.PDFCreate), PasswordPropertyText(true)]
        public string PermissionsPassword { get; set; } = string.Empty;

        [OptionPanel(OptionPanels.PowerPoint)]
        public bool CreateFromPowerPointFrameSlides { get; set; }

        [OptionPanel(OptionPanels.PowerPoint)]
        public HandoutOrder CreateFromPowerPointHandoutOrder { get; set; }

        [OptionPanel(OptionPanels.PowerPoint)]
        public bool CreateFromPowerPointIncludeHidden { get; set; }

        [OptionPanel(OptionPanels.PowerPoint)]
        public PowerPointOutput CreateFromPowerPointOutput { get; set; }

        [OptionPanel(OptionPanels.PowerPoint)]
        public int CreateFromPowerPointSlidesPerPage { get; set; } = 6;

        [OptionPanel(OptionPanels.PowerPoint)]
        public bool CreateFromPowerPointIncludeTags { get; set; }

        [OptionPanel(OptionPanels.Word)]
        public bool CreateFromWordBookmarks { get; set; } = true;

        [OptionPanel(OptionPanels.Word)]
        public bool CreateFromWordIncludeComments { get; set; }

        [OptionPanel(OptionPanels.Word)]
        public bool CreateFromWordIncludeTags { get; set; }

        /// <summary>Set when a setting changed since the last save.</summary>
        [XmlIgnore]
        public bool IsModified { get; set; }

        public OptionSettings Clone()
        {
            // MemberwiseClone copies every property value, including IsModified. The strings and
            // enums can be shared, but the list would be shared too, which is why it is copied
            // next.
            OptionSettings copy = (OptionSettings)MemberwiseClone();
            copy.CreateTargetFolderList = new List<string>(CreateTargetFolderList);
            return copy;
        }
    }
}
