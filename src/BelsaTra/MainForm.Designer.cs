using System;
using System.Drawing;
using System.Windows.Forms;
using BelsaTra.App;
using SolidFramework.Plumbing;

namespace BelsaTra.Program
{
    /// <summary>
    /// MainForm's controls: the ribbon (File menu, quick access bar, tabs of ToolStrips), the viewer over
    /// the start page, the thumbnails-only view and the status bar. Every item has a Name that macros use.
    /// </summary>
    public partial class MainForm
    {
        private System.ComponentModel.IContainer components;

        // The surrogate buttons stand for ribbon parts that have no control of their own (macros press them).
        private readonly Button surrogateHelpButton = new Button();
        private readonly Button surrogateConvertOptionsLauncherButton = new Button();
        private readonly Button surrogateConvertToWordOptionsLauncherButton = new Button();
        private readonly Button surrogateScanToPDFOptionsLauncherButton = new Button();
        private readonly Button surrogateScanToWordOptionsLauncherButton = new Button();

        private readonly SolidFramework.Forms.PdfViewer pdfViewer1 = new SolidFramework.Forms.PdfViewer();
        private readonly SolidFramework.Forms.Thumbnails thumbnailsView = new SolidFramework.Forms.Thumbnails();
        private readonly StartupControl startupControl = new StartupControl();
        private readonly Panel dockControl = new Panel();

        private MenuStrip menuStrip;
        private ToolStripMenuItem MenuPanelFile;
        private ToolStripMenuItem MenuPanelButtonSave;
        private ToolStripMenuItem MenuPanelButtonSaveAs;
        private ToolStripMenuItem MenuPanelButtonClose;
        private ToolStripMenuItem MenuPanelButtonCloseAll;
        private ToolStripMenuItem BackStageButtonPrint;
        private ToolStripMenuItem MenuPanelRecentFiles;
        private ToolStrip quickAccessToolStrip;
        private ToolStripButton QuickToolStripButtonSave;
        private ToolStripSplitButton QuickToolStripSplitButtonUndo;
        private ToolStripSplitButton QuickToolStripSplitButtonRedo;
        private TabControl ribbonTabs;
        private ToolStrip createToolStrip;
        private ToolStrip convertToolStrip;
        private ToolStrip editToolStrip;
        private ToolStripButton ButtonInsertPDF;
        private ToolStripButton ButtonInsertImage;
        private ToolStripButton ButtonConvertSelection;
        private ToolStripButton ButtonBatchConvert;
        private ToolStripButton ToolStripButtonCut;
        private ToolStripButton ToolStripButtonCopy;
        private ToolStripButton ToolStripButtonCopyPages;
        private ToolStripButton ToolStripButtonPaste;
        private ToolStripButton ToolStripButtonSearch;
        private ToolStripButton ToolStripButtonProperties;
        private ToolStripComboBox ToolStripComboBoxOCR;
        private ToolStripComboBox ToolStripComboBoxReconstructionMode;
        private ToolStripComboBox ToolStripComboBoxPDFACompliance;
        private ToolStripComboBox ToolStripComboBoxScanPDFACompliance;
        private ToolStripButton ToolStripCheckBoxPromptOptions;
        private ToolStripButton ToolStripCheckBoxPromptPageRange;
        private ToolStripButton ToolStripCheckBoxDetectTables;
        private ToolStripButton ToolStripCheckBoxLaunchWord;
        private ToolStripButton ToolStripCheckBoxLaunchHtml;
        private ToolStripButton ToolStripCheckBoxLaunchPowerPoint;
        private ToolStripButton ToolStripCheckBoxNonTableContent;
        private ToolStripButton ToolStripCheckBoxTablesSingleSheet;
        private ToolStripButton ToolStripCheckBoxLaunchExcel;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusLabel;
        private ToolStripProgressBar statusProgress;

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            SuspendLayout();

            // File menu (the menu panel)
            MenuPanelFile = new ToolStripMenuItem("&File");
            MenuPanelFile.Name = "MenuPanelFile";
            MenuPanelRecentFiles = NewMenuItem("MenuPanelRecentFiles", "&Recent Files", null);
            MenuPanelButtonSave = NewMenuItem("MenuPanelButtonSave", "&Save", MenuPanelButtonSave_Click);
            MenuPanelButtonSaveAs = NewMenuItem("MenuPanelButtonSaveAs", "Save &As...", MenuPanelButtonSaveAs_Click);
            MenuPanelButtonClose = NewMenuItem("MenuPanelButtonClose", "&Close", MenuPanelButtonClose_Click);
            MenuPanelButtonCloseAll = NewMenuItem("MenuPanelButtonCloseAll", "Close A&ll", MenuPanelButtonCloseAll_Click);
            BackStageButtonPrint = NewMenuItem("BackStageButtonPrint", "&Print", BackStageButtonPrint_Click);
            MenuPanelFile.DropDownItems.AddRange(new ToolStripItem[]
            {
                NewMenuItem("MenuPanelButtonOpen", "&Open...", MenuPanelButtonOpen_Click),
                MenuPanelButtonSave, MenuPanelButtonSaveAs, MenuPanelButtonClose, MenuPanelButtonCloseAll, BackStageButtonPrint,
                new ToolStripSeparator(), MenuPanelRecentFiles,
                NewMenuItem("MenuPanelButtonOptions", "Op&tions...", MenuPanelButtonOptions_Click),
                new ToolStripSeparator(),
                NewMenuItem("MenuPanelButtonExit", "E&xit", MenuPanelButtonExit_Click)
            });
            menuStrip = new MenuStrip();
            menuStrip.Name = "MenuStripFile";
            menuStrip.Items.Add(MenuPanelFile);

            // Quick access bar
            QuickToolStripButtonSave = NewButton("QuickToolStripButtonSave", "Save", quickSaveButton_Click);
            QuickToolStripSplitButtonUndo = NewSplitButton("QuickToolStripSplitButtonUndo", "Undo", quickUndoButton_Click,
                quickUndoButton_DropDownOpening, quickUndoButton_DropDownItemClicked);
            QuickToolStripSplitButtonRedo = NewSplitButton("QuickToolStripSplitButtonRedo", "Redo", quickRedoButton_Click,
                quickRedoButton_DropDownOpening, quickRedoButton_DropDownItemClicked);
            ToolStripButton help = NewButton("QuickToolStripButtonHelp", "Help", surrogateHelpButton_Click);
            help.Alignment = ToolStripItemAlignment.Right;
            quickAccessToolStrip = NewToolStrip("QuickAccessToolStrip",
                QuickToolStripButtonSave, QuickToolStripSplitButtonUndo, QuickToolStripSplitButtonRedo, help);

            // Ribbon tabs
            ButtonInsertPDF = NewButton("ButtonInsertPDF", "Insert PDF", delegate { InsertPDF(); });
            ButtonInsertImage = NewButton("ButtonInsertImage", "Insert Image", delegate { InsertImage(); });
            createToolStrip = NewToolStrip("CreateToolStrip",
                NewButton("ButtonCreatePDF", "Create PDF", delegate { CreatePDFUI(); }),
                NewButton("ButtonCombine", "Combine", delegate { CombinePDFUI(); }),
                new ToolStripSeparator(), ButtonInsertPDF, ButtonInsertImage);

            ToolStripComboBoxOCR = NewCombo("ToolStripComboBoxOCR", 110, ToolStripComboBoxOCR_SelectedIndexChanged);
            foreach (string code in SolidFramework.Imaging.Ocr.Languages)
            {
                ToolStripComboBoxOCR.Items.Add(new OcrComboItem(code));
            }
            ToolStripComboBoxReconstructionMode = NewCombo("ToolStripComboBoxReconstructionMode", 100, ToolStripComboBoxReconstructionMode_SelectedIndexChanged);
            ToolStripComboBoxReconstructionMode.Items.AddRange(new object[] { "Layout", "Format text", "Text" });
            ButtonConvertSelection = NewButton("ButtonConvertSelection", "Convert Selection", ConvertSelectionButton_Click);
            ButtonBatchConvert = NewButton("ButtonBatchConvert", "Batch Convert", batchConvertButton_Click);
            convertToolStrip = NewToolStrip("ConvertToolStrip",
                NewConvertButton("ButtonConvertToWord", "Word", ConverterType.PDFtoWord),
                NewConvertButton("ButtonConvertToPowerPoint", "PowerPoint", ConverterType.PDFtoPowerPoint),
                NewConvertButton("ButtonConvertToExcel", "Excel", ConverterType.PDFtoExcel),
                NewConvertButton("ButtonConvertToHtml", "HTML", ConverterType.PDFtoHTML),
                NewConvertButton("ButtonConvertToText", "Text", ConverterType.PDFtoText),
                NewConvertButton("ButtonExtractData", "Data", ConverterType.ExtractData),
                NewConvertButton("ButtonExtractImages", "Images", ConverterType.ExtractImages),
                NewConvertButton("ButtonConvertToPdfA", "PDF/A", ConverterType.PDFtoPDFA),
                new ToolStripSeparator(), ButtonConvertSelection, ButtonBatchConvert);
            ToolStrip convertToolStrip2 = NewToolStrip("ConvertToolStrip2",
                NewButton("ButtonOpenPdfForWord", "Open PDF...", delegate { OpenPdfFileForWord(); }),
                NewButton("ButtonConvertOptions", "Options...", surrogateConvertOptionsLauncherButton_Click),
                NewButton("ButtonConvertToWordOptions", "Word Options...", surrogateConvertToWordOptionsLauncherButton_Click),
                new ToolStripSeparator(), NewLabel("LabelOCR", "OCR:"), ToolStripComboBoxOCR,
                NewLabel("LabelReconstructionMode", "Word layout:"), ToolStripComboBoxReconstructionMode);

            ToolStripButtonCut = NewButton("ToolStripButtonCut", "Cut", ToolStripButtonCut_Click);
            ToolStripButtonCopy = NewButton("ToolStripButtonCopy", "Copy", ToolStripButtonCopy_Click);
            ToolStripButtonCopyPages = NewButton("ToolStripButtonCopyPages", "Copy Pages", delegate { DoCopyPagesToClipBoard(); });
            ToolStripButtonPaste = NewButton("ToolStripButtonPaste", "Paste", ToolStripButtonPaste_Click);
            ToolStripButtonSearch = NewButton("ToolStripButtonSearch", "Search", ToolStripButtonSearch_Click);
            ToolStripButtonProperties = NewButton("ToolStripButtonProperties", "Properties", ToolStripButtonProperties_Click);
            editToolStrip = NewToolStrip("EditToolStrip", ToolStripButtonCut, ToolStripButtonCopy, ToolStripButtonCopyPages,
                ToolStripButtonPaste, new ToolStripSeparator(), ToolStripButtonSearch, ToolStripButtonProperties);

            ToolStripCheckBoxPromptOptions = NewCheck("ToolStripCheckBoxPromptOptions", "Prompt for Options", ToolStripCheckBoxPromptOptions_CheckedChanged);
            ToolStripCheckBoxPromptPageRange = NewCheck("ToolStripCheckBoxPromptPageRange", "Prompt for Pages", ToolStripCheckBoxPromptPageRange_CheckedChanged);
            ToolStripCheckBoxDetectTables = NewCheck("ToolStripCheckBoxDetectTables", "Detect Tables", ToolStripCheckBoxDetectTables_CheckedChanged);
            ToolStripCheckBoxLaunchWord = NewCheck("ToolStripCheckBoxLaunchWord", "Open Word", ToolStripCheckBoxLaunchWord_CheckedChanged);
            ToolStripCheckBoxLaunchHtml = NewCheck("ToolStripCheckBoxLaunchHtml", "Open HTML", ToolStripCheckBoxLaunchHtml_CheckedChanged);
            ToolStripCheckBoxLaunchPowerPoint = NewCheck("ToolStripCheckBoxLaunchPowerPoint", "Open PowerPoint", ToolStripCheckBoxLaunchPowerPoint_CheckedChanged);
            ToolStripCheckBoxNonTableContent = NewCheck("ToolStripCheckBoxNonTableContent", "Non-table Content", ToolStripCheckBoxNonTableContent_CheckedChanged);
            ToolStripCheckBoxTablesSingleSheet = NewCheck("ToolStripCheckBoxTablesSingleSheet", "Single Sheet", ToolStripCheckBoxTablesSingleSheet_CheckedChanged);
            ToolStripCheckBoxLaunchExcel = NewCheck("ToolStripCheckBoxLaunchExcel", "Open Excel", ToolStripCheckBoxLaunchExcel_CheckedChanged);
            ToolStripComboBoxPDFACompliance = NewCombo("ToolStripComboBoxPDFACompliance", 90, ToolStripComboBoxPDFACompliance_SelectedIndexChanged);
            ToolStripComboBoxScanPDFACompliance = NewCombo("ToolStripComboBoxScanPDFACompliance", 90, ToolStripComboBoxScanPDFACompliance_SelectedIndexChanged);
            foreach (ValidationMode mode in Enum.GetValues(typeof(ValidationMode)))
            {
                if (mode != ValidationMode.None)
                {
                    ToolStripComboBoxPDFACompliance.Items.Add(new PdfAComplianceComboItem(mode));
                }
                ToolStripComboBoxScanPDFACompliance.Items.Add(new PdfAComplianceComboItem(mode));
            }
            ToolStrip optionsToolStrip = NewToolStrip("OptionsToolStrip", ToolStripCheckBoxPromptOptions, ToolStripCheckBoxPromptPageRange,
                ToolStripCheckBoxDetectTables, ToolStripCheckBoxNonTableContent, ToolStripCheckBoxTablesSingleSheet);
            ToolStrip optionsToolStrip2 = NewToolStrip("OptionsToolStrip2",
                ToolStripCheckBoxLaunchWord, ToolStripCheckBoxLaunchPowerPoint, ToolStripCheckBoxLaunchExcel, ToolStripCheckBoxLaunchHtml,
                new ToolStripSeparator(), NewLabel("LabelPDFACompliance", "PDF/A:"), ToolStripComboBoxPDFACompliance,
                NewLabel("LabelScanPDFACompliance", "Created PDFs:"), ToolStripComboBoxScanPDFACompliance);

            ribbonTabs = new TabControl();
            ribbonTabs.Name = "RibbonTabs";
            ribbonTabs.Dock = DockStyle.Top;
            ribbonTabs.Height = 82;
            AddTab("TabCreate", "Create", createToolStrip);
            AddTab("TabConvert", "Convert", convertToolStrip, convertToolStrip2);
            AddTab("TabEdit", "Edit", editToolStrip);
            AddTab("TabOptions", "Options", optionsToolStrip, optionsToolStrip2);

            // Work area: the viewer in front of the start page; in thumbnails-only mode the thumbnails view.
            pdfViewer1.Name = "PdfViewer";
            pdfViewer1.Dock = DockStyle.Fill;
            pdfViewer1.Visible = false;
            pdfViewer1.OpenClicked += pdfViewer1_OpenClicked;
            pdfViewer1.PagesChanged += pdfViewer1_PagesChanged;
            pdfViewer1.Changed += pdfViewer1_Changed;
            pdfViewer1.MarqueeSelected += pdfViewer1_MarqueeSelected;
            pdfViewer1.Thumbnails.SelectedIndexChanged += Thumbnails_SelectedIndexChanged;
            pdfViewer1.Thumbnails.ClipboardChanged += Thumbnails_ClipboardChanged;
            thumbnailsView.Name = "ThumbnailsView";
            thumbnailsView.Dock = DockStyle.Fill;
            thumbnailsView.Visible = ThumbnailsOnly;
            thumbnailsView.SelectedIndexChanged += Thumbnails_SelectedIndexChanged;
            thumbnailsView.ClipboardChanged += Thumbnails_ClipboardChanged;
            startupControl.Dock = DockStyle.Fill;
            startupControl.Visible = !ThumbnailsOnly;
            startupControl.MRUClicked += startupControl_MRUClicked;
            dockControl.Name = "WorkArea";
            dockControl.Dock = DockStyle.Fill;
            dockControl.Controls.Add(pdfViewer1);
            dockControl.Controls.Add(thumbnailsView);
            dockControl.Controls.Add(startupControl);

            statusLabel = new ToolStripStatusLabel();
            statusLabel.Name = "StatusLabel";
            statusLabel.Spring = true;
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            statusProgress = new ToolStripProgressBar();
            statusProgress.Name = "StatusProgress";
            statusProgress.Visible = false;
            statusStrip = new StatusStrip();
            statusStrip.Name = "StatusStrip";
            statusStrip.MinimumSize = new Size(0, 22);
            statusStrip.Items.AddRange(new ToolStripItem[] { statusLabel, statusProgress });

            // Docked last to first: the File menu outermost at the top.
            Controls.Add(dockControl);
            Controls.Add(statusStrip);
            Controls.Add(ribbonTabs);
            Controls.Add(quickAccessToolStrip);
            Controls.Add(menuStrip);
            MainMenuStrip = menuStrip;

            Name = "MainForm";
            Text = app.ProductName;
            ClientSize = new Size(1000, 700);
            StartPosition = FormStartPosition.CenterScreen;
            Load += delegate { PopUIUpdate(true); };
            Shown += MainForm_Shown;
            Shown += MainForm_ShownStart;
            FormClosing += MainForm_FormClosing;
            FormClosed += MainForm_FormClosed;
            ResumeLayout(false);
            PerformLayout();
        }

        private ToolStripButton NewButton(string name, string text, EventHandler click)
        {
            ToolStripButton button = new ToolStripButton(text);
            button.Name = name;
            button.Click += click;
            return button;
        }

        private ToolStripButton NewConvertButton(string name, string text, ConverterType type)
        {
            ToolStripButton button = NewButton(name, text, ConvertButton_Click);
            button.Tag = type;
            return button;
        }

        private ToolStripButton NewCheck(string name, string text, EventHandler checkedChanged)
        {
            ToolStripButton button = new ToolStripButton(text);
            button.Name = name;
            button.CheckOnClick = true;
            button.CheckedChanged += checkedChanged;
            // The four launch toggles share one option: show the change on all of them.
            button.Click += delegate { UpdateUI(); };
            return button;
        }

        private static ToolStripLabel NewLabel(string name, string text)
        {
            ToolStripLabel label = new ToolStripLabel(text);
            label.Name = name;
            return label;
        }

        private static ToolStripSplitButton NewSplitButton(string name, string text, EventHandler click, EventHandler opening,
            ToolStripItemClickedEventHandler itemClicked)
        {
            ToolStripSplitButton button = new ToolStripSplitButton(text);
            button.Name = name;
            button.ButtonClick += click;
            button.DropDownOpening += opening;
            button.DropDownItemClicked += itemClicked;
            // An empty drop-down would not open; the list is filled when it opens.
            button.DropDownItems.Add(string.Empty);
            return button;
        }

        private static ToolStripComboBox NewCombo(string name, int width, EventHandler selectedIndexChanged)
        {
            ToolStripComboBox combo = new ToolStripComboBox(name);
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.Width = width;
            combo.SelectedIndexChanged += selectedIndexChanged;
            return combo;
        }

        private static ToolStripMenuItem NewMenuItem(string name, string text, EventHandler click)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.Name = name;
            if (click != null)
            {
                item.Click += click;
            }
            return item;
        }

        private static ToolStrip NewToolStrip(string name, params ToolStripItem[] items)
        {
            ToolStrip strip = new ToolStrip();
            strip.Name = name;
            strip.Items.AddRange(items);
            strip.GripStyle = ToolStripGripStyle.Hidden;
            return strip;
        }

        /// <summary>A ribbon tab with a row per ToolStrip, the first at the top.</summary>
        private void AddTab(string name, string text, params ToolStrip[] rows)
        {
            TabPage page = new TabPage(text);
            page.Name = name;
            for (int i = rows.Length - 1; i >= 0; i--)
            {
                rows[i].Dock = DockStyle.Top;
                page.Controls.Add(rows[i]);
            }
            ribbonTabs.TabPages.Add(page);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
