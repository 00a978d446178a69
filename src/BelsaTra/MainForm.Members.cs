/*
 * Holds the main window's shared state and the helpers the rest of the form relies on. Two nesting
 * counts do most of the work: one batches UI refreshes, and the other keeps the command surfaces
 * off while posted work waits. UpdateUI reads the current page model and the stored options, then
 * sets every enabled flag, check box, combo selection, the recent-files menu and the window title
 * from them. Opening, saving and closing the thumbnails-only document all go through
 * OfferThumbnailsSave before a model is replaced, and each success ends in OfferToMRU, which
 * refreshes the UI. Convert clicks disable commands, post the conversion with BeginInvoke and
 * re-enable afterwards, while status and progress calls move themselves onto the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BelsaTra.App;
using BelsaTra.App.Options;
using BelsaTra.Program.Properties;
using SolidFramework.Converters.Plumbing;
using SolidFramework.Forms;
using SolidFramework.Model.Pdf.Pages;
using SolidFramework.Plumbing;

namespace BelsaTra.Program
{
    /// <summary>MainForm's constructor, state, UI updating, status bar and the helpers the other parts call.</summary>
    public partial class MainForm
    {
        /// <summary>
        /// Supplies the product name and version used in window titles and message boxes.
        /// </summary>
        private readonly ApplicationInfo app = new ApplicationInfo();
        /// <summary>
        /// The recent-files list as it was last drawn. RefreshRecentFiles compares the manager's
        /// list against it and skips the rebuild when nothing changed.
        /// </summary>
        private readonly List<string> shownRecentFiles = new List<string>();
        private Capabilities capabilities;
        private MRUManager mruManager;
        /// <summary>
        /// The conversion picked by the last convert command; it starts as PDF to Word.
        /// GetDefaultOptionsPanel maps it to the options panel that opens first.
        /// </summary>
        private ConverterType converterType = ConverterType.PDFtoWord;
        private SolidFramework.Imaging.ImageType scanOptimization = SolidFramework.Imaging.ImageType.FromSettings;
        private SolidProcess solidProcess;
        private ProgressForm combineProgress;
        private List<string> combinePaths;
        private Dictionary<string, ConversionStatus> combineResults;
        /// <summary>
        /// The options' language code as it stood when this form was constructed.
        /// </summary>
        private string myLanguage;
        /// <summary>
        /// Backing field of ShouldRestart.
        /// </summary>
        private bool bShouldRestart;
        /// <summary>
        /// Nesting count of PushUIUpdate calls. UpdateUI also raises it while it runs, so a refresh
        /// requested during a refresh is deferred instead of reentering.
        /// </summary>
        private int inUpdateUI;
        /// <summary>
        /// Set when UpdateUI is asked for while the count is above zero. PopUIUpdate runs the
        /// deferred refresh once the count returns to zero.
        /// </summary>
        private bool updatePending;
        /// <summary>
        /// Nesting count of DisableCommands. Commands return only when every DisableCommands call
        /// has been matched by an EnableCommands call.
        /// </summary>
        private int commandsDisabled;
        private string officeFileName;
        /// <summary>
        /// The constructor puts its files into exactly one of loadFiles and thumbnailFiles, chosen
        /// by thumbnailsOnly, and leaves the other null.
        /// </summary>
        private string[] loadFiles;
        private string[] thumbnailFiles;

        /// <summary>
        /// Signatures used for posting calls with BeginInvoke; MethodNoArguments wraps DoConvert
        /// and the anonymous methods in this part.
        /// </summary>
        private delegate void MethodNoArguments();
        private delegate void MethodSender(object sender);
        private delegate void MethodDoOpenClick();
        private delegate void MethodSaveFile();
        private delegate void MethodSaveFileAs();
        private delegate void MethodCloseThumbnailsModel();
        private delegate void MethodCloseFile();
        private delegate void MethodDoCloseAll();
        private delegate void MethodDoShowOptions();

        /// <summary>
        /// Opens nothing, is not thumbnails-only and was not started from Office.
        /// </summary>
        public MainForm()
            : this(null, false, OfficeCalledType.None, null)
        {
        }

        /// <param name="files">Files to open (or convert to PDF) once the window shows.</param>
        /// <param name="officeFileName">The document an Office add-in passed, or null.</param>
        public MainForm(string[] files, bool thumbnailsOnly, OfficeCalledType officeCalledType, string officeFileName)
        {
            ThumbnailsOnly = thumbnailsOnly;
            OfficeCalledType = officeCalledType;
            this.officeFileName = officeFileName;
            // Thumbnail files are opened in MainForm_ShownStart once the window shows.
            if (thumbnailsOnly)
            {
                thumbnailFiles = files;
            }
            else
            {
                loadFiles = files;
            }
            myLanguage = OptionsStorage.Current.LanguageCode;

            // The surrogate buttons exist already (field initializers); the push is popped on Load.
            PreInitialize();
            InitializeComponent();
        }

        public OfficeCalledType OfficeCalledType { get; private set; }

        /// <summary>Set when the window closed for a language change: the program starts again.</summary>
        internal bool ShouldRestart
        {
            get { return bShouldRestart; }
        }

        // The converter events SolidProcess subscribes to.
        internal EventHandler<ProgressEventArgs> ConverterProgressHandler
        {
            get { return solidConverterPdf_Progress; }
        }

        internal EventHandler<WarningEventArgs> ConverterWarningHandler
        {
            get { return solidConverterPdf_Warning; }
        }

        internal EventHandler<ProgressEventArgs> PdfAProgressHandler
        {
            get { return pdfToPdfAConverter_Progress; }
        }

        internal EventHandler<WarningEventArgs> PdfAWarningHandler
        {
            get { return pdfToPdfAConverter_Warning; }
        }

        /// <summary>
        /// The document the commands act on: the thumbnails view's model in thumbnails-only mode,
        /// otherwise the viewer's. Either can be null when nothing is open.
        /// </summary>
        private PagesModel CurrentModel
        {
            get { return ThumbnailsOnly ? thumbnailsView.Model : pdfViewer1.Model; }
        }

        #region UI state

        /// <summary>
        /// Each push must be paired with PopUIUpdate. OpenThumbnailsFiles pushes before swapping
        /// models, so the moment with no model never reaches the UI.
        /// </summary>
        private void PushUIUpdate()
        {
            inUpdateUI++;
        }

        /// <summary>
        /// The count never drops below zero, and only the outermost pop refreshes: when the caller
        /// asks, or when an UpdateUI was deferred meanwhile. Example: push, push, then UpdateUI is
        /// deferred and sets pending. pop(false) leaves the count at 1 with no refresh; the next
        /// pop(false) reaches 0 and refreshes because pending is set.
        /// </summary>
        private void PopUIUpdate(bool update)
        {
            if (inUpdateUI > 0)
            {
                inUpdateUI--;
            }
            if (inUpdateUI == 0 && (update || updatePending))
            {
                UpdateUI();
            }
        }

        /// <summary>
        /// Switches the surfaces off at once rather than through UpdateUI, so they are off before
        /// any posted work runs. While the count is above zero, UpdateUI keeps them off.
        /// </summary>
        private void DisableCommands()
        {
            commandsDisabled++;
            SetCommandsEnabled(false);
        }

        // The menus' drop-downs are not children of the menu bar: their items stay enabled unless they are disabled too.
        private void SetCommandsEnabled(bool enabled)
        {
            menuStrip.Enabled = enabled;
            MenuPanelFile.DropDown.Enabled = enabled;
            MenuPanelRecentFiles.DropDown.Enabled = enabled;
            quickAccessToolStrip.Enabled = enabled;
            ribbonTabs.Enabled = enabled;
        }

        /// <summary>
        /// Calls made while the count is already zero are ignored. Releasing the last level runs
        /// the full UpdateUI rather than simply re-enabling, so items the document state rules out
        /// stay disabled.
        /// </summary>
        private void EnableCommands()
        {
            if (commandsDisabled > 0)
            {
                commandsDisabled--;
            }
            if (commandsDisabled == 0)
            {
                UpdateUI();
            }
        }

        /// <summary>Sets every command, toggle and list from the document state and the options; waits while updates are pushed.</summary>
        private void UpdateUI()
        {
            // Requested during a push or while already running: it is only recorded here, and
            // PopUIUpdate replays it.
            if (inUpdateUI > 0)
            {
                updatePending = true;
                return;
            }
            updatePending = false;
            // Raising the count while running defers any UpdateUI triggered from handlers of the
            // values set below, such as combo index changes.
            inUpdateUI++;
            try
            {
                PagesModel model = CurrentModel;
                // hasArea means page regions are selected, which is separate from whole-page
                // selection. viewer means pages are open in the full viewer and gates the editing
                // and conversion commands.
                bool hasPages = model != null && model.Count > 0;
                bool hasSelection = hasPages && model.Selection.Count > 0;
                bool hasArea = hasPages && model.PageSelections != null && model.PageSelections.Count > 0;
                bool viewer = hasPages && !ThumbnailsOnly;
                bool enabled = commandsDisabled == 0;

                // The viewer is shown once it has pages; nothing here hides it again.
                if (viewer && !pdfViewer1.Visible)
                {
                    pdfViewer1.Show();
                }
                // Applies the disabled count to the menu bar, its drop-downs, the quick access bar
                // and the ribbon together.
                SetCommandsEnabled(enabled);

                MenuPanelButtonSave.Enabled = hasPages;
                MenuPanelButtonSaveAs.Enabled = viewer;
                MenuPanelButtonClose.Enabled = model != null;
                // Close All and Batch Convert depend on the viewer's file list, not on the current
                // model, and are always off in thumbnails-only mode.
                MenuPanelButtonCloseAll.Enabled = !ThumbnailsOnly && pdfViewer1.FileList.Items.Count > 0;
                BackStageButtonPrint.Enabled = hasPages;
                QuickToolStripButtonSave.Enabled = hasPages;
                QuickToolStripSplitButtonUndo.Enabled = model != null && HasAny(model.UndoStack);
                QuickToolStripSplitButtonRedo.Enabled = model != null && HasAny(model.RedoStack);

                createToolStrip.Enabled = !ThumbnailsOnly;
                ButtonInsertPDF.Enabled = viewer;
                ButtonInsertImage.Enabled = viewer;
                // Only items tagged with a ConverterType count as conversion buttons;
                // ConvertButton_Click reads the same tag. Other items in this strip are left
                // untouched.
                foreach (ToolStripItem item in convertToolStrip.Items)
                {
                    if (item.Tag is ConverterType)
                    {
                        item.Enabled = viewer;
                    }
                }
                // Cut needs whole pages selected, and Copy accepts either pages or an area. Copy
                // Pages needs pages and no area, so any region selection turns it off.
                ButtonConvertSelection.Enabled = viewer && (hasSelection || hasArea);
                ButtonBatchConvert.Enabled = !ThumbnailsOnly && pdfViewer1.FileList.Items.Count > 0;
                ToolStripButtonCut.Enabled = viewer && hasSelection;
                ToolStripButtonCopy.Enabled = viewer && (hasSelection || hasArea);
                ToolStripButtonCopyPages.Enabled = viewer && hasSelection && !hasArea;
                ToolStripButtonPaste.Enabled = viewer && PagesModel.CanPaste;
                ToolStripButtonSearch.Enabled = viewer;
                ToolStripButtonProperties.Enabled = viewer;

                OptionSettings settings = OptionsStorage.Current;
                ToolStripCheckBoxPromptOptions.Checked = settings.PromptForOptions;
                ToolStripCheckBoxPromptPageRange.Checked = settings.PromptForPageRange;
                ToolStripCheckBoxDetectTables.Checked = settings.DetectTables;
                ToolStripCheckBoxNonTableContent.Checked = settings.ConvertContent;
                ToolStripCheckBoxTablesSingleSheet.Checked = settings.SingleSheet;
                ToolStripCheckBoxLaunchWord.Checked = settings.LaunchAssociated;
                // All four launch check boxes mirror the single LaunchAssociated option.
                ToolStripCheckBoxLaunchPowerPoint.Checked = settings.LaunchAssociated;
                ToolStripCheckBoxLaunchExcel.Checked = settings.LaunchAssociated;
                ToolStripCheckBoxLaunchHtml.Checked = settings.LaunchAssociated;
                // Each combo selects the first item matching the stored option; when nothing
                // matches, the selection is cleared to index -1.
                SelectComboItem(ToolStripComboBoxOCR, delegate (object item) { return ((OcrComboItem)item).Code == settings.OcrLanguageID; });
                SelectComboItem(ToolStripComboBoxPDFACompliance, delegate (object item) { return ((PdfAComplianceComboItem)item).Mode == settings.PdfAValidationMode; });
                // The scan combo shows the validation mode only when PDF/A creation is always on.
                // Example: with a mode set but PdfACreateAlways false, the combo shows None.
                ValidationMode created = settings.PdfACreateAlways ? settings.PdfAValidationMode : ValidationMode.None;
                SelectComboItem(ToolStripComboBoxScanPDFACompliance, delegate (object item) { return ((PdfAComplianceComboItem)item).Mode == created; });
                // Maps the stored mode to its position in Layout, FormatText, Text, so this order
                // must match the combo's item order. A mode outside the list gives -1 and clears
                // the selection.
                int reconstruction = Array.IndexOf(new[] { ReconstructionMode.Layout, ReconstructionMode.FormatText, ReconstructionMode.Text }, settings.ReconstructionMode);
                if (ToolStripComboBoxReconstructionMode.SelectedIndex != reconstruction)
                {
                    ToolStripComboBoxReconstructionMode.SelectedIndex = reconstruction;
                }

                RefreshRecentFiles();
                string name = null;
                if (model != null)
                {
                    // Untitled documents show the localized untitled name in angle brackets;
                    // titled ones show the file name without its folder.
                    name = model.IsUntitled ? "<" + @global.UntitledDocument + ">" : Path.GetFileName(model.OriginalPath);
                }
                // With no model the title is just the product name. Example: report.pdf becomes
                // "report.pdf - " followed by the product name.
                Text = name == null ? app.ProductName : name + " - " + app.ProductName;
            }
            finally
            {
                inUpdateUI--;
            }
        }

        /// <summary>
        /// True when the sequence yields at least one element. Only the first MoveNext runs, so the
        /// stack is never walked.
        /// </summary>
        private static bool HasAny(System.Collections.IEnumerable items)
        {
            return items != null && items.GetEnumerator().MoveNext();
        }

        /// <summary>
        /// A linear scan stops at the first match. The index is written only when it differs, so
        /// SelectedIndexChanged is not raised for an unchanged value.
        /// </summary>
        private static void SelectComboItem(ToolStripComboBox combo, Predicate<object> match)
        {
            int index = -1;
            for (int i = 0; i < combo.Items.Count && index < 0; i++)
            {
                if (match(combo.Items[i]))
                {
                    index = i;
                }
            }
            if (combo.SelectedIndex != index)
            {
                combo.SelectedIndex = index;
            }
        }

        /// <summary>Rebuilds the recent-files menu and the start page when the recent files changed.</summary>
        private void RefreshRecentFiles()
        {
            // Compares count first, then each path in order. A reordered list counts as changed
            // and is rebuilt.
            IList<string> files = mruManager.Files;
            bool same = files.Count == shownRecentFiles.Count;
            for (int i = 0; same && i < files.Count; i++)
            {
                same = files[i] == shownRecentFiles[i];
            }
            // In the thumbnails-only view a recent file would open in the hidden viewer.
            MenuPanelRecentFiles.Enabled = files.Count > 0 && !ThumbnailsOnly;
            // The enabled state is set before this return, so entering or leaving thumbnails mode
            // takes effect even when the list is unchanged.
            if (same)
            {
                return;
            }
            shownRecentFiles.Clear();
            shownRecentFiles.AddRange(files);
            // Rebuilt from scratch with captions numbered from 1 that show only the file name. The
            // full path goes in Tag, for MRUItem_Click, and in the tooltip.
            MenuPanelRecentFiles.DropDownItems.Clear();
            for (int i = 0; i < files.Count; i++)
            {
                ToolStripButton item = NewButton("MenuPanelRecentFile" + (i + 1), (i + 1) + " " + Path.GetFileName(files[i]), MRUItem_Click);
                item.Tag = files[i];
                item.ToolTipText = files[i];
                MenuPanelRecentFiles.DropDownItems.Add(item);
            }
            // The start page receives the same list as the menu.
            startupControl.SetFiles(files);
        }

        /// <summary>
        /// Paths that no longer exist on disk are skipped. UpdateUI runs once after all additions,
        /// which also redraws the recent-files menu.
        /// </summary>
        private void OfferToMRU(List<string> paths)
        {
            foreach (string path in paths)
            {
                if (File.Exists(path))
                {
                    mruManager.Add(path);
                }
            }
            UpdateUI();
        }

        /// <summary>Adds an existing file to the recent files; an untitled document is not offered.</summary>
        private void OfferToMRU(string path, bool isUntitled)
        {
            // UpdateUI runs even when nothing is added, so callers get a refresh after any open or
            // save.
            if (!isUntitled && File.Exists(path))
            {
                mruManager.Add(path);
            }
            UpdateUI();
        }

        /// <summary>The extensions (lower case, with the dot) that may be dropped or passed on the command line.</summary>
        private List<string> GetDroppableTypes()
        {
            // The filter string alternates descriptions and patterns separated by '|', so odd
            // indexes hold ';'-separated patterns. Example: "Word|*.docx;*.doc" adds .docx and
            // .doc. A "*.*" pattern gives ".*" and is skipped, duplicates are dropped, and .pdf
            // and .sdam always come first.
            List<string> types = new List<string> { ".pdf", ".sdam" };
            string[] parts = SolidFramework.SolidEnvironment.GetSupportedFileFilters(true).Split('|');
            for (int i = 1; i < parts.Length; i += 2)
            {
                foreach (string pattern in parts[i].Split(';'))
                {
                    string extension = Path.GetExtension(pattern.Trim()).ToLowerInvariant();
                    if (extension.Length > 1 && extension != ".*" && !types.Contains(extension))
                    {
                        types.Add(extension);
                    }
                }
            }
            return types;
        }

        /// <summary>The controls a macro may press that are not on the form.</summary>
        private IList<Control> GetSurrogateButtons()
        {
            // A new array is built on every call.
            return new Control[]
            {
                surrogateHelpButton, surrogateConvertOptionsLauncherButton, surrogateConvertToWordOptionsLauncherButton,
                surrogateScanToPDFOptionsLauncherButton, surrogateScanToWordOptionsLauncherButton
            };
        }

        /// <summary>
        /// When started from Word, the PDF-to-Word case opens DocToPDF instead. Each other type has
        /// its own panel, and any unlisted type falls back to Load.
        /// </summary>
        private OptionPanels GetDefaultOptionsPanel()
        {
            switch (converterType)
            {
                case ConverterType.PDFtoWord:
                    return OfficeCalledType == OfficeCalledType.Word ? OptionPanels.DocToPDF : OptionPanels.PdfToDoc;
                case ConverterType.PDFtoExcel:
                    return OptionPanels.PdfToXls;
                case ConverterType.PDFtoHTML:
                    return OptionPanels.PdfToHTML;
                case ConverterType.PDFtoText:
                    return OptionPanels.LoadOther;
                case ConverterType.ExtractData:
                    return OptionPanels.ExtractData;
                case ConverterType.ExtractImages:
                    return OptionPanels.LoadImage;
                case ConverterType.PDFtoPDFA:
                    return OptionPanels.LoadPDFA;
                default:
                    return OptionPanels.Load;
            }
        }

        #endregion

        #region Opening, saving and closing

        private void MainForm_ShownStart(object sender, EventArgs e)
        {
            if (thumbnailFiles != null && thumbnailFiles.Length > 0)
            {
                OpenThumbnailsFiles(thumbnailFiles);
            }

            // Started by an Office add-in with a PDF: convert it to Word, then exit (DoConvert).
            if (OfficeCalledType == OfficeCalledType.Pdf && pdfViewer1.Model != null)
            {
                converterType = ConverterType.PDFtoWord;
                // Posted so the conversion starts after this Shown handler returns. It only runs
                // when the viewer already holds a model.
                BeginInvoke(new MethodNoArguments(DoConvert));
            }
        }

        /// <summary>
        /// Cancel, or OK with no files chosen, returns Cancel. In thumbnails mode the result is OK
        /// once opening has been attempted; OpenThumbnailsFiles reports its own errors.
        /// </summary>
        private DialogResult OpenFilesFromDialog(string filter)
        {
            SolidOpenFileDialog dlg = new SolidOpenFileDialog(this);
            dlg.Filter = filter;
            dlg.Multiselect = true;
            DialogResult result = dlg.ShowDialog();
            if (result != DialogResult.OK || dlg.FileNames.Length == 0)
            {
                return DialogResult.Cancel;
            }

            if (ThumbnailsOnly)
            {
                OpenThumbnailsFiles(dlg.FileNames);
                return DialogResult.OK;
            }
            return OpenPDFFilesInViewer(new List<string>(dlg.FileNames));
        }

        private void DoOpenFilesMultiple()
        {
            OpenPDFFiles(true);
        }

        /// <summary>Opens the files as one document in the thumbnails view (several files: untitled).</summary>
        private void OpenThumbnailsFiles(IList<string> paths)
        {
            // If the user cancels the save offer, the current document stays. A failed or
            // abandoned save also reaches here as Cancel through OfferThumbnailsSave.
            if (thumbnailsView.Model != null && OfferThumbnailsSave() == DialogResult.Cancel)
            {
                return;
            }

            PushUIUpdate();
            PagesModel old = thumbnailsView.Model;
            thumbnailsView.Model = null;
            if (old != null)
            {
                // The old model is closed before the new one is built, so only one thumbnails
                // document is open at a time.
                old.Close();
            }

            PagesModel model = new PagesModel();
            model.OwnerForm = this;
            model.PopupTitle = app.ProductName;
            model.CreatorOptionsRequest += general_CreatorOptionsRequest;
            try
            {
                using (new WaitCursor())
                {
                    // Only the first path decides the base. A PDF is opened and the remaining
                    // paths are appended from index 1; otherwise every path is inserted into an
                    // empty model. Example: [a.pdf, b.jpg] opens a.pdf and appends b.jpg, and is
                    // untitled because there are two paths; [a.pdf] alone stays titled.
                    bool isPdf = Path.GetExtension(paths[0]).ToLowerInvariant() == ".pdf";
                    if (isPdf)
                    {
                        model.OpenPDF(paths[0]);
                    }
                    for (int i = isPdf ? 1 : 0; i < paths.Count; i++)
                    {
                        // Inserting at model.Count appends after the last page. The third argument
                        // passes the PdfACreateAlways option.
                        model.InsertRange(model.Count, paths[i], OptionsStorage.Current.PdfACreateAlways);
                    }
                    model.IsUntitled = !isPdf || paths.Count > 1;
                }
                // The model reaches the view only after everything has loaded. On any exception
                // the half-built model is closed and the view is left without a model.
                thumbnailsView.Model = model;
                // Only the first path is offered, and an untitled result offers nothing.
                OfferToMRU(paths[0], model.IsUntitled);
            }
            catch (Exception e)
            {
                model.Close();
                SolidMessageBox.Show(this, e.Message, app.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Runs on both success and failure, and always refreshes.
            PopUIUpdate(true);
        }

        /// <summary>Saves the thumbnails view's document (an untitled one under a name the user picks).</summary>
        private void DoThumbnailsSave()
        {
            PagesModel model = thumbnailsView.Model;
            if (model == null)
            {
                return;
            }

            // A titled document is saved back to OriginalPath without a dialog. For an untitled
            // one, cancelling the dialog leaves it modified, which OfferThumbnailsSave turns into
            // Cancel.
            string path = model.OriginalPath;
            if (model.IsUntitled)
            {
                SolidSaveFileDialog dlg = new SolidSaveFileDialog(this);
                dlg.Filter = Resources.ImportFileFilter;
                if (dlg.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                path = dlg.FileName;
            }

            using (new WaitCursor())
            {
                model.Save(path, false);
            }
            // Once saved under a chosen name the document counts as titled, so later saves skip
            // the dialog.
            model.IsUntitled = false;
            OfferToMRU(path, false);
        }

        /// <summary>
        /// Returns No when there is nothing to save, so callers go ahead. A Yes whose save left the
        /// model modified becomes Cancel, so closing stops instead of dropping changes.
        /// </summary>
        private DialogResult OfferThumbnailsSave()
        {
            PagesModel model = thumbnailsView.Model;
            if (model == null || !model.Modified)
            {
                return DialogResult.No;
            }

            string name = model.IsUntitled ? @global.UntitledDocument : Path.GetFileName(model.OriginalPath);
            DialogResult result = SolidMessageBox.Show(this, string.Format(Resources.SaveChangesQuestion, name), app.ProductName,
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                DoThumbnailsSave();
                if (model.Modified)
                {
                    return DialogResult.Cancel;
                }
            }
            return result;
        }

        private void CloseThumbnailsModel()
        {
            PagesModel model = thumbnailsView.Model;
            if (model == null || OfferThumbnailsSave() == DialogResult.Cancel)
            {
                return;
            }
            // The view is detached before the model closes, and UpdateUI then disables the
            // document commands.
            thumbnailsView.Model = null;
            model.Close();
            UpdateUI();
        }

        // The convert commands are disabled at once, so that nothing else starts before the posted conversion runs.
        private void ConvertButton_Click(object sender, EventArgs e)
        {
            // The clicked item's Tag must hold a ConverterType, as the items checked in UpdateUI
            // do.
            converterType = (ConverterType)((ToolStripItem)sender).Tag;
            DisableCommands();
            // EnableCommands runs in the same posted call after DoConvert returns, balancing the
            // DisableCommands above.
            BeginInvoke(new MethodNoArguments(delegate { DoConvert(); EnableCommands(); }));
        }

        private void ConvertSelectionButton_Click(object sender, EventArgs e)
        {
            DisableCommands();
            // Uses the same disable, post and re-enable pattern as ConvertButton_Click and keeps
            // the current converterType.
            BeginInvoke(new MethodNoArguments(delegate { DoConvert(false, true); EnableCommands(); }));
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancel from the save offer keeps the window open; Yes or No let it close.
            DialogResult result = ThumbnailsOnly ? OfferThumbnailsSave() : pdfViewer1.OfferSaveIfModified();
            e.Cancel = result == DialogResult.Cancel;
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // This process's worker folder: job outputs and the images of HTML copies to the clipboard.
            DirectoryDelete(Utilities.GetWorkerTempFolder(Process.GetCurrentProcess().Id), true);
        }

        #endregion

        #region Status bar

        private void ClearStatus()
        {
            statusLabel.Text = string.Empty;
            statusProgress.Visible = false;
        }

        /// <summary>
        /// Reposts itself when called from another thread. Maximum is at least 1 and the value is
        /// clamped into range, because ProgressBar throws on an out-of-range Value. Example:
        /// Position 3 of 10 shows a visible bar at 3. Maximum 0 becomes 1 with value 0, hidden
        /// because 0 is not below 0.
        /// </summary>
        private void DoProgress(ProgressEventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<ProgressEventArgs>(DoProgress), e);
                return;
            }
            statusProgress.Maximum = Math.Max(1, e.Maximum);
            statusProgress.Value = Math.Max(0, Math.Min(e.Position, statusProgress.Maximum));
            statusProgress.Visible = e.Position < e.Maximum;
            // Forces an immediate repaint instead of waiting for the next paint message.
            statusStrip.Refresh();
        }

        /// <summary>
        /// Shows only the file name, without its folder, followed by the message; ShowStatus
        /// handles the thread switch.
        /// </summary>
        private void DoWarnings(WarningEventArgs e)
        {
            ShowStatus(Path.GetFileName(e.Path) + ": " + e.Message);
        }

        private void DoPdfAWarnings(WarningEventArgs e)
        {
            ShowStatus("PDF/A - " + Path.GetFileName(e.Path) + ": " + e.Message);
        }

        /// <summary>
        /// BeginInvoke lets a worker thread post the text without waiting for the UI thread.
        /// </summary>
        private void ShowStatus(string text)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(ShowStatus), text);
                return;
            }
            statusLabel.Text = text;
            statusStrip.Refresh();
        }

        #endregion

        #region Surrogate buttons

        private void surrogateHelpButton_Click(object sender, EventArgs e)
        {
            // Shows the product name with its complete version.
            SolidMessageBox.Show(this, app.ProductName + " " + app.CompleteVersion, app.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void surrogateConvertOptionsLauncherButton_Click(object sender, EventArgs e)
        {
            // Opens the panel for the current converterType, among the panels
            // GetVisibleOptionsPanels allows.
            ShowOptions(GetDefaultOptionsPanel(), GetVisibleOptionsPanels());
        }

        private void surrogateConvertToWordOptionsLauncherButton_Click(object sender, EventArgs e)
        {
            ShowOptions(OptionPanels.PdfToDoc, OptionPanels.General | OptionPanels.Load | OptionPanels.PdfToDoc);
        }

        private void surrogateScanToPDFOptionsLauncherButton_Click(object sender, EventArgs e)
        {
            ShowOptions(OptionPanels.PDFCreate, OptionPanels.General | OptionPanels.LoadPDFA | OptionPanels.PDFCreate);
        }

        private void surrogateScanToWordOptionsLauncherButton_Click(object sender, EventArgs e)
        {
            // Opens the same panels as the Convert to Word launcher.
            ShowOptions(OptionPanels.PdfToDoc, OptionPanels.General | OptionPanels.Load | OptionPanels.PdfToDoc);
        }

        #endregion

        #region Win32 (the clipboard copy)

        /// <summary>
        /// Only the values these imports use are declared; SRCCOPY copies source pixels straight to
        /// the destination.
        /// </summary>
        [Flags]
        private enum GlobalMemoryFlags : uint
        {
            GMEM_DDESHARE = 0x2000
        }

        private enum TernaryRasterOperations : uint
        {
            SRCCOPY = 0x00CC0020
        }

        [DllImport("user32.dll")]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll")]
        private static extern bool EmptyClipboard();

        [DllImport("user32.dll")]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll")]
        private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

        /// <summary>
        /// Returns the system-wide identifier for a named clipboard format, passing the name as an
        /// ANSI string.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private static extern uint RegisterClipboardFormatA(string lpszFormat);

        /// <summary>
        /// GlobalAlloc, GlobalLock and GlobalUnlock prepare a movable memory block for
        /// SetClipboardData. Once SetClipboardData succeeds, the system owns the block.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalAlloc(GlobalMemoryFlags uFlags, uint dwBytes);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr hMem);

        /// <summary>
        /// The GDI calls draw into a compatible bitmap: create a memory DC, select the bitmap into
        /// it, BitBlt, then release both with DeleteDC and DeleteObject.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int nWidth, int nHeight);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport("gdi32.dll")]
        private static extern bool BitBlt(IntPtr hdc, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, TernaryRasterOperations dwRop);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        #endregion
    }
}
