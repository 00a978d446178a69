/*
 * Implements the main form's document commands: inserting PDF or image files into the open
 * document, opening files from a dialog or a recent-files list, saving in place or to a new path
 * with optional PDF/A conversion, closing one or all files, and copying, cutting and pasting pages
 * or page areas. Most commands wrap their work in DisableCommands and EnableCommands. When a file
 * is opened or reopened, PushUIUpdate and PopUIUpdate surround a wait cursor. Saving passes from
 * SaveFile or SaveFileAs into RevalidatePDFA or PostSaveProcessing; these rewrite the saved file
 * at the same path and reopen it, and a failed revalidation falls back to RemovePDFA. Commands
 * that load content set the scanOptimization field to Color, and closing a model sets it back to
 * Bitonal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;

using BelsaTra.App;
using BelsaTra.App.Options;
using BelsaTra.Program.Properties;

using SolidFramework;
using SolidFramework.Converters;
using SolidFramework.Converters.Plumbing;
using SolidFramework.Imaging;
using SolidFramework.Model.Pdf.Pages;
using SolidFramework.Pdf;
using SolidFramework.Pdf.Plumbing;
using SolidFramework.Plumbing;
using SolidFramework.Forms;

using Syncfusion.Windows.Forms.Tools;
using System.Windows.Forms;


namespace BelsaTra.Program
{
    /// <summary>
    /// MainForm
    /// </summary>
    public partial class MainForm : RibbonForm
    {
        /// <summary>
        /// Insert a PDF file into the current file - from the ribbon file menu command
        /// </summary>
        private void InsertPDF()
        {
            // Several files can be inserted at once, one after another in the order the dialog
            // returns them. A cancelled dialog returns before commands are disabled, so the
            // document is untouched.
            SolidOpenFileDialog dlg = new SolidOpenFileDialog(this);
            dlg.Multiselect = true;
            dlg.Filter = Resources.ImportFileFilter;
            if (dlg.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            // Commands stay disabled for the whole batch and are re-enabled only after the last
            // file and the final page selection have been handled.
            this.DisableCommands();
            // Inserted file content is treated as color rather than the bitonal default set when a
            // model is closed.
            this.scanOptimization = ImageType.Color;

            bool reselect;
            int count;

            // The first file goes at the selected thumbnail's index when one is selected,
            // otherwise after the last page. count holds the page count that the next step
            // compares against.
            int insertPosition = this.GetInsertPosition(out reselect, out count);
            foreach (string path in dlg.FileNames)
            {
                // Inserting at a position pushes the pages at and after it further down, so a page
                // that was selected ends up after everything inserted.
                this.pdfViewer1.InsertFile(insertPosition, path, OptionsStorage.Current.PdfACreateAlways, false);
                // Moves past the pages this file added. Example: with 10 pages and thumbnail 3
                // selected, a 2-page file goes in at 3, the model grows to 12, and the next file
                // goes in at 5.
                insertPosition = this.GetNextInsertPosition(insertPosition, ref count);
            }

            // A negative position means no model existed after an insert, so there is no page to
            // show or reselect.
            if (insertPosition >= 0)
            {
                this.FinishInsertion(insertPosition, reselect);
            }

            this.EnableCommands();
        }

        /// <summary>
        /// Insert an image file into the current file - from the ribbon
        /// </summary>
        private void InsertImage()
        {
            // Follows the same flow as PDF insertion; only the file filter offered in the dialog
            // differs.
            SolidOpenFileDialog dlg = new SolidOpenFileDialog(this);
            dlg.Multiselect = true;
            dlg.Filter = Resources.ImportImageFilter;
            if (dlg.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            this.DisableCommands();
            this.scanOptimization = ImageType.Color;

            bool reselect;
            int count;

            int insertPosition = this.GetInsertPosition(out reselect, out count);
            foreach (string path in dlg.FileNames)
            {
                // Each image path is passed to the viewer with the same PDF/A creation option used
                // for PDF files.
                this.pdfViewer1.InsertFile(insertPosition, path, OptionsStorage.Current.PdfACreateAlways, false);
                insertPosition = this.GetNextInsertPosition(insertPosition, ref count);
            }

            if (insertPosition >= 0)
            {
                this.FinishInsertion(insertPosition, reselect);
            }

            this.EnableCommands();
        }
        /// <summary>
        /// Receives the position just past the last inserted page, so CurrentPage lands on the
        /// final inserted page. Continuing the insertion example, position 5 shows page index 4 and
        /// reselects item 5, which is the page that was selected before the insertion.
        /// </summary>
        private void FinishInsertion(int position, bool reselect)
        {
            this.pdfViewer1.CurrentPage = position - 1;
            if (reselect)
            {
                this.pdfViewer1.Thumbnails.Items[position].Selected = true;
            }
        }
        /// <summary>
        /// Returns where the first file goes: 0 without a model, the page count to append, or the
        /// selected thumbnail's index to insert before it. reselect is true only in the last case,
        /// and count starts at the current page count, or 0 without a model.
        /// </summary>
        private int GetInsertPosition(out bool reselect, out int count)
        {
            reselect = false;
            count = 0;

            int insertPosition = 0;
            if (this.pdfViewer1.Model != null)
            {
                insertPosition = this.pdfViewer1.Model.Count;
                count = this.pdfViewer1.Model.Count;

                if (this.pdfViewer1.Thumbnails.SelectedItems.Count > 0)
                {
                    ListViewItem selectedThumbnail = this.pdfViewer1.Thumbnails.SelectedItems[0];
                    insertPosition = selectedThumbnail.Index; // 0-based
                    reselect = true;
                }
            }

            return insertPosition;
        }
        /// <summary>
        /// Works out the next position from how many pages the last insert added to the model,
        /// rather than from the inserted file itself. Returns -1 when no model exists, and updates
        /// count so the following call compares against the new total.
        /// </summary>
        private int GetNextInsertPosition(int position, ref int count)
        {
            if (this.pdfViewer1.Model == null)
            {
                return -1;
            }

            // assumes that insert file has grown the model
            int deltaCount = this.pdfViewer1.Model.Count - count;
            count = this.pdfViewer1.Model.Count;

            position += deltaCount;
            return position;
        }        

        /// <summary>
        /// pdf file open requested by the user from a file dialog
        /// </summary>
        /// <returns>status of action</returns>
        private DialogResult OpenPdfFileForWord()
        {
            // In thumbnails-only mode the shared multi-file open is used and its result is reduced
            // to OK or Cancel. In the full viewer a single file is opened here and then offered to
            // the recent list.
            if (this.ThumbnailsOnly)
            {
                if (this.OpenFilesFromDialog(Resources.ImportFileFilter) != DialogResult.OK)
                {
                    return DialogResult.Cancel;
                }
            }
            else
            {
                SolidOpenFileDialog dlg = new SolidOpenFileDialog(this);

                dlg.Filter = Resources.ImportFileFilter;
                dlg.Multiselect = false;
                if (dlg.ShowDialog() != DialogResult.OK)
                {
                    return DialogResult.Cancel;
                }

                // PushUIUpdate and PopUIUpdate surround the open so the interface is refreshed
                // afterwards; the wait cursor is shown only while the file loads.
                this.PushUIUpdate();
                using (new WaitCursor())
                {
                    this.pdfViewer1.OpenPDFFiles(dlg.FileNames);
                }

                this.PopUIUpdate(true);
                this.OfferToMRU(dlg.FileName, false);
            }

            return DialogResult.OK;
        }

        // handler from MRU from start up user control
        private void startupControl_MRUClicked(object sender, EventArgs e)
        {
            // Cancelling the save prompt for the current document abandons the open before
            // anything changes.
            DialogResult result = this.pdfViewer1.OfferSaveIfModified();
            if (result == DialogResult.Cancel)
            {
                return;
            }

            this.PushUIUpdate();
            this.DisableCommands();

            this.scanOptimization = ImageType.Color;

            // The clicked start-page button carries the file path in its Tag.
            Button detailButton = sender as Button;
            using (new WaitCursor())
            {
                this.pdfViewer1.OpenPDFFile(detailButton.Tag as string, null);
            }

            // When the list holds exactly one entry and it is flagged BadItem, meaning the file
            // was missing or could not be opened, the list is cleared so the viewer does not keep
            // that entry.
            if (this.pdfViewer1.FileList.Items.Count == 1)
            {
                FileListData fileListData = this.pdfViewer1.FileList.Items[0].Tag as SolidFramework.Forms.FileListData;
                if (fileListData.BadItem)
                {
                    // MRU bad item - not there or can't open
                    this.pdfViewer1.FileList.Items.Clear();
                }
            }

            this.EnableCommands();
            this.PopUIUpdate(true);
        }

        /// <summary>
        /// select PDF document from MRU
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MRUItem_Click(object sender, EventArgs e)
        {
            // BeginInvoke queues DoMRUItem on the form's UI thread and returns at once, so the
            // file is opened after this click handler has finished rather than inside it.
            MethodSender ms = new MethodSender(this.DoMRUItem);
            this.BeginInvoke(ms, sender);
        }
        private void DoMRUItem(object sender)
        {
            DialogResult result = this.pdfViewer1.OfferSaveIfModified();
            if (result == DialogResult.Cancel)
            {
                return;
            }

            this.PushUIUpdate();
            this.DisableCommands();

            this.scanOptimization = ImageType.Color;
            // Recent-list buttons also keep the file path in Tag. Unlike the start-page handler,
            // this one offers the path back to the recent list after opening.
            ToolStripButton button = sender as ToolStripButton;
            using (new WaitCursor())
            {
                this.pdfViewer1.OpenPDFFile(button.Tag as string, null);
            }

            this.OfferToMRU(button.Tag as string, false);

            if (this.pdfViewer1.FileList.Items.Count == 1)
            {
                FileListData fileListData = this.pdfViewer1.FileList.Items[0].Tag as SolidFramework.Forms.FileListData;
                if (fileListData.BadItem)
                {
                    // MRU bad item - not there or can't open
                    this.pdfViewer1.FileList.Items.Clear();
                }
            }

            this.EnableCommands();
            this.PopUIUpdate(true);
        }

        /// <summary>
        /// Save document back to the file it was opened from.
        /// </summary>
        private void SaveFile()
        {
            // Thumbnails-only mode has its own save routine. A model that is still present
            // afterwards is read as the save not having been cancelled, and only then is the UI
            // refreshed.
            if (this.ThumbnailsOnly)
            {
                this.DisableCommands();
                this.DoThumbnailsSave();
                this.EnableCommands();

                if (this.thumbnailsView.Model != null) // if not cancelled
                {
                    this.UpdateUI();
                }
            }
            else
            {
                // A document never saved to disk has no path to write back to, so the command
                // becomes Save As.
                if (pdfViewer1.Model.IsUntitled)
                {
                    this.SaveFileAs();
                    return;
                }

                this.DisableCommands();
                // Writes over the path the document was opened from. On failure, commands are
                // restored and no PDF/A work follows.
                bool isSaved = this.pdfViewer1.Save(pdfViewer1.Model.OriginalPath, false);
                if (!isSaved)
                {
                    this.EnableCommands();
                    this.UpdateUI();
                    return;
                }

                this.EnableCommands();
                this.UpdateUI();

                // Chooses the level to restore: normally the level the file already claims. When
                // the model reports visible new scanned pages and PDF/A creation is always on, the
                // level set in options is used instead. Example: a plain file with new scans and
                // that option on is converted; without new scans it stays plain.
                ValidationMode mode = this.pdfViewer1.Model.ClaimedValidationMode;
                if (this.pdfViewer1.Model.HasVisibleNewScannedPages()
                && OptionsStorage.Current.PdfACreateAlways)
                {
                    mode = OptionsStorage.Current.PdfAValidationMode;
                }

                // don't want to claim PDFA tags for a non-PDFA file if no special setting
                if (mode != ValidationMode.None)
                {
                    this.RevalidatePDFA(mode);
                }
            }
        }

        /// <summary>
        /// Runs after Save As. For documents that were untitled or gained scanned pages, the saved
        /// file at the model's path is post-processed, optionally to PDF/A, and reopened so the
        /// viewer shows the result. Other documents only have their claimed PDF/A level
        /// revalidated.
        /// </summary>
        private void PostSaveProcessing(PagesModel pagesModel, bool wasCreatedOrScanned, bool createPDFAAlways, ValidationMode validationMode)
        {
            if (this.pdfViewer1.Model != pagesModel)
            {
                throw new InvalidOperationException();
            }

            if (wasCreatedOrScanned)
            {
                string saveAsPath = this.pdfViewer1.Model.OriginalPath;
                Dictionary<string, ConversionStatus> statusList = this.PostProcessPDF(saveAsPath, ConversionStatus.Success, createPDFAAlways, validationMode);
                // Success needs exactly one status entry, and it must be Success. A single OCR
                // error is shown as a warning, and the file is still reopened below.
                if (statusList.Count != 1
                || !statusList.ContainsValue(ConversionStatus.Success))
                {
                    if (statusList.Count == 1
                    && statusList.ContainsValue(ConversionStatus.OcrError))
                    {
                        string errorMessage = string.Format(Resources.FailedToSaveAs,
                                                            Path.GetFileName(saveAsPath),
                                                            validationMode.ToString()
                                                            );

                        SolidFramework.Forms.SolidMessageBox.Show(this,
                            errorMessage,
                            this.app.ProductName,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                    else
                    {
                        throw new NotImplementedException("TODO : report error in save as");
                    }
                }

                this.PushUIUpdate();
                using (new WaitCursor())
                {
                    // Reloads from disk because post-processing rewrote the file that the model
                    // was saved to.
                    this.pdfViewer1.OpenPDFFile(saveAsPath, null);
                }
                if (this.pdfViewer1.Model.Count == 0)
                {
                    throw new NotImplementedException("TODO : report error in save as");
                }

                this.PopUIUpdate(true);
            }
            else
            {
                if (this.pdfViewer1.Model.ClaimedValidationMode != ValidationMode.None)
                {
                    this.RevalidatePDFA(this.pdfViewer1.Model.ClaimedValidationMode);
                }
            }
        }

        /// <summary>
        /// Removes the PDF/A claim from the file at the model's path by clearing the catalog
        /// metadata and saving it in place, then reopens it. The file is rewritten only when the
        /// catalog has a Metadata entry, and the document is marked dirty before saving.
        /// </summary>
        private void RemovePDFA()
        {
            string path = this.pdfViewer1.Model.OriginalPath;
            // The library work runs inside a ThreadLock scope, and the document is disposed before
            // the file is reopened below.
            using (new SolidFramework.ThreadLock())
            {
                using (PdfDocument pdfDocument = new PdfDocument(path))
                {
                    pdfDocument.Open();

                    PdfDictionary catalogDictionary = pdfDocument.CatalogDictionary;
                    if (catalogDictionary.ContainsKey("Metadata"))
                    {
                        catalogDictionary.ClearMetadata();

                        pdfDocument.Dirty = true;
                        pdfDocument.Save();
                    }
                }
            }
            // Model read-only information is maintained but claimed validation mode is not
            // this way we can continue to work with the originals
            this.pdfViewer1.Model.ClaimedValidationMode = ValidationMode.None;

            this.PushUIUpdate();
            using (new WaitCursor())
            {
                this.pdfViewer1.OpenPDFFile(path, null);
            }

            this.PopUIUpdate(true);
        }

        /// <summary>
        /// Converts the file at the model's path to the given PDF/A level, writing the result over
        /// the same path, and reopens it on success. On failure the user is warned, and RemovePDFA
        /// clears the metadata so the file no longer claims that level.
        /// </summary>
        private void RevalidatePDFA(ValidationMode mode)
        {
            string revalidateAsPath = this.pdfViewer1.Model.OriginalPath;
            using (PdfToPdfAConverter converter = new PdfToPdfAConverter())
            {
                converter.ShowWarnings = false;
                converter.ValidationMode = mode;
                converter.ValidateOnly = false;
                converter.OcrType = OcrType.HiddenText;
                converter.TextWatermark = this.GetTrialTextWatermark();
                converter.OverwriteMode = OverwriteMode.AlwaysOverwrite;
                converter.OcrAutoRotate = true;
                converter.OcrEngine = OptionsStorage.Current.RecoveryEngine;
                // The OCR mode follows the searchable-layer option: ScannedText in the configured
                // language when it is on, HiddenText otherwise.
                if (OptionsStorage.Current.PdfAAddSearchableLayer)
                {
                    converter.OcrType = OcrType.ScannedText;
                    converter.OcrLanguage = OptionsStorage.Current.OcrLanguageID;
                }
                else
                {
                    converter.OcrType = OcrType.HiddenText;
                }

                // Source and target are the same path, which is why the overwrite mode is set to
                // always overwrite.
                converter.AddSourceFile(revalidateAsPath);
                // The running process is kept in solidProcess only while this conversion runs and
                // is cleared once it is done.
                this.solidProcess = new SolidProcess(converter, this);
                this.solidProcess.ConvertTo(revalidateAsPath, true);

                // Success means exactly one result whose status is Success or PasswordProtected.
                // Zero results or several results count as failure.
                bool success = converter.Results.Count == 1;
                if (success)
                {
                    success &= converter.Results[0].Status == ConversionStatus.Success 
                            || converter.Results[0].Status == ConversionStatus.PasswordProtected;
                }

                if (success)
                {
                    this.PushUIUpdate();
                    using (new WaitCursor())
                    {
                        this.pdfViewer1.OpenPDFFile(revalidateAsPath, null);
                    }
                    this.PopUIUpdate(true);

                    // When the report says the structure tree root was missing, a warning names
                    // the file, the product and the validation level.
                    if (converter.Report.MissingStructTreeRoot)
                    {
                        string warnMessage = String.Format(Resources.TaggedByUs, 
                                                            Path.GetFileName(revalidateAsPath), 
                                                            this.app.ProductName,
                                                            Utilities.ValidationModeToString(mode));

                        SolidFramework.Forms.SolidMessageBox.Show(this,
                            warnMessage,
                            this.app.ProductName,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    string errorMessage = String.Format(Resources.FailedToRevalidateAs,
                                                        Path.GetFileName(revalidateAsPath),
                                                        Utilities.ValidationModeToString(mode));

                    SolidFramework.Forms.SolidMessageBox.Show(this,
                        errorMessage,
                        this.app.ProductName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    this.RemovePDFA();
                }

                this.solidProcess = null;
            }
        }

        /// <summary>
        /// Save document back to a file user picks.
        /// </summary>
        private void SaveFileAs()
        {
            // Commands stay disabled through the dialog and any save or conversion work. Each
            // early return re-enables them.
            this.DisableCommands();

            SolidSaveFileDialog dlg = new SolidSaveFileDialog(this);
            string filter = Resources.ImportFileFilter;
            dlg.Filter = filter;
            dlg.FilterIndex = 1;

            EncryptionAlgorithm encryptionAlgorithm = this.pdfViewer1.Model.ReadOnlyInfo.EncryptionAlgorithm;
            // PDF/A choices are added only for unencrypted documents when the PDF-to-PDF/A
            // capability is present. Otherwise only the plain filter at index 1 exists.
            if (encryptionAlgorithm == EncryptionAlgorithm.None
            && this.capabilities.PDFtoPDFA)
            {
                // Each variant copies the base filter with "PDF " replaced by the mode's label.
                // This order fixes FilterIndex 2 to 9 as Pdf1_b, Pdf1_a, Pdf2_b, Pdf2_a, Pdf2_u,
                // Pdf3_b, Pdf3_a and Pdf3_u, and both the preselection below and the switch after
                // the dialog rely on it.
                dlg.Filter += "|" + filter.Replace("PDF ", Utilities.ValidationModeToString(ValidationMode.Pdf1_b) + " ");
                dlg.Filter += "|" + filter.Replace("PDF ", Utilities.ValidationModeToString(ValidationMode.Pdf1_a) + " ");

                dlg.Filter += "|" + filter.Replace("PDF ", Utilities.ValidationModeToString(ValidationMode.Pdf2_b) + " ");
                dlg.Filter += "|" + filter.Replace("PDF ", Utilities.ValidationModeToString(ValidationMode.Pdf2_a) + " ");
                dlg.Filter += "|" + filter.Replace("PDF ", Utilities.ValidationModeToString(ValidationMode.Pdf2_u) + " ");

                dlg.Filter += "|" + filter.Replace("PDF ", Utilities.ValidationModeToString(ValidationMode.Pdf3_b) + " ");
                dlg.Filter += "|" + filter.Replace("PDF ", Utilities.ValidationModeToString(ValidationMode.Pdf3_a) + " ");
                dlg.Filter += "|" + filter.Replace("PDF ", Utilities.ValidationModeToString(ValidationMode.Pdf3_u) + " ");

                ValidationMode mode;
                // Preselects a filter. New or scanned documents get the options level when PDF/A
                // creation is always on, otherwise plain PDF; opened documents keep the level they
                // already claim. A mode with no matching branch leaves index 1.
                if (this.pdfViewer1.Model.IsUntitled
                || this.pdfViewer1.Model.HasVisibleNewScannedPages())
                {
                    mode = ValidationMode.None;
                    if (OptionsStorage.Current.PdfACreateAlways)
                    {
                        mode = OptionsStorage.Current.PdfAValidationMode;
                    }
                }
                else
                {
                    mode = this.pdfViewer1.Model.ClaimedValidationMode;
                }

                if (mode == ValidationMode.Pdf1_b)
                {
                    dlg.FilterIndex = 2;
                }
                else if (mode == ValidationMode.Pdf1_a)
                {
                    dlg.FilterIndex = 3;
                }
                else if (mode == ValidationMode.Pdf2_b)
                {
                    dlg.FilterIndex = 4;
                }
                else if (mode == ValidationMode.Pdf2_a)
                {
                    dlg.FilterIndex = 5;
                }
                else if (mode == ValidationMode.Pdf2_u)
                {
                    dlg.FilterIndex = 6;
                }
                else if (mode == ValidationMode.Pdf3_b)
                {
                    dlg.FilterIndex = 7;
                }
                else if (mode == ValidationMode.Pdf3_a)
                {
                    dlg.FilterIndex = 8;
                }
                else if (mode == ValidationMode.Pdf3_u)
                {
                    dlg.FilterIndex = 9;
                }
            }

            // A saved document suggests its own folder and file name. An untitled one gets the
            // configured output folder and no name.
            if (!this.pdfViewer1.Model.IsUntitled)
            {
                dlg.InitialDirectory = Path.GetDirectoryName(this.pdfViewer1.Model.OriginalPath);
                dlg.FileName = Path.GetFileName(this.pdfViewer1.Model.OriginalPath);
            }
            else
            {
                string initialDirectory = OptionsStorage.GetOutputDirectory(
                    OptionsStorage.Current.CreateTargetFolderList,
                    OptionsStorage.Current.CreateCurrentSelectedFolder,
                    Path.GetDirectoryName(this.pdfViewer1.Model.OriginalPath),
                    this.pdfViewer1.Model.IsUntitled);

                dlg.InitialDirectory = initialDirectory;
            }
            if (dlg.ShowDialog() != DialogResult.OK)
            {
                this.EnableCommands();
                return;
            }

            // wasCreatedOrScanned is captured before IsUntitled is cleared; clearing it first
            // would make an untitled document look like an opened one.
            bool claimUntitled = this.pdfViewer1.Model.IsUntitled;
            bool wasCreatedOrScanned = claimUntitled
                                    || this.pdfViewer1.Model.HasVisibleNewScannedPages();

            if (claimUntitled)
            {
                // The flag is cleared before saving and restored if Save fails, so a failed save
                // leaves the model as it was.
                this.pdfViewer1.Model.IsUntitled = false;
            }
            bool isSaved = this.pdfViewer1.Save(dlg.FileName, false);
            if (!isSaved)
            {
                this.pdfViewer1.Model.IsUntitled = claimUntitled;
                this.EnableCommands();
                return;
            }

            // FilterIndex is 1-based, and the cases follow the filter order built above. Index 1
            // means plain PDF, so a claimed PDF/A level is removed from the newly saved file.
            ValidationMode currentMode = ValidationMode.None;
            switch (dlg.FilterIndex)
            {
                case 1:
                    if (this.pdfViewer1.Model.ClaimedValidationMode != ValidationMode.None)
                    {
                        this.RemovePDFA();
                    }
                    break;

                case 2:
                    currentMode = ValidationMode.Pdf1_b;
                    break;

                case 3:
                    currentMode = ValidationMode.Pdf1_a;
                    break;

                case 4:
                    currentMode = ValidationMode.Pdf2_b;
                    break;

                case 5:
                    currentMode = ValidationMode.Pdf2_a;
                    break;

                case 6:
                    currentMode = ValidationMode.Pdf2_u;
                    break;

                case 7:
                    currentMode = ValidationMode.Pdf3_b;
                    break;

                case 8:
                    currentMode = ValidationMode.Pdf3_a;
                    break;

                case 9:
                    currentMode = ValidationMode.Pdf3_u;
                    break;
            }

            // Opened documents with a chosen level are revalidated. The exception is when the
            // model reports the OwnerPasswordUserFairPlay mode: those get a warning instead and
            // are left as saved.
            if (!wasCreatedOrScanned)
            {
                if (currentMode != ValidationMode.None)
                {
                    if (this.pdfViewer1.Model.ReadOnlyInfo != null
                    && this.pdfViewer1.Model.ReadOnlyInfo.AuthenticationMode == AuthenticationModeType.OwnerPasswordUserFairPlay)
                    {
                        string cannotRevalidate = string.Format(Resources.PdfAConversionFailureErrorProtected,
                                                                Path.GetFileName(this.pdfViewer1.Model.OriginalPath),
                                                                Utilities.ValidationModeToString(currentMode)
                                                               );

                        SolidFramework.Forms.SolidMessageBox.Show(this,
                            cannotRevalidate,
                            this.app.ProductName,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                    else
                    {
                        this.RevalidatePDFA(currentMode);
                    }
                }
            }
            else
            {
                // New or scanned documents are converted when a level was picked in the dialog.
                // They are also converted when plain PDF was picked but PDF/A creation is always
                // on, using the options level. Example: plain filter chosen, option on with level
                // Pdf2_b, gives a Pdf2_b conversion.
                bool convertToPDFA = false;
                if (currentMode == ValidationMode.None)
                {
                    convertToPDFA = OptionsStorage.Current.PdfACreateAlways;
                    if (convertToPDFA)
                    {
                        currentMode = OptionsStorage.Current.PdfAValidationMode;
                    }
                }
                else
                {
                    convertToPDFA = true;
                }

                this.PostSaveProcessing(this.pdfViewer1.Model, wasCreatedOrScanned, convertToPDFA, currentMode);
            }

            this.EnableCommands();

            this.UpdateUI();
        }

        /// <summary>
        /// Close the current open document
        /// </summary>
        private void CloseFile()
        {
            // Resolves to the overload below with the save prompt enabled.
            this.CloseFile(false);
        }

        /// <summary>
        /// Passing true for wasCancelled skips the save prompt. After the prompt, the method throws
        /// if no model is open.
        /// </summary>
        private void CloseFile(bool wasCancelled = false)
        {
            if (!wasCancelled)
            {
                DialogResult result = this.pdfViewer1.OfferSaveIfModified();
                if (result == DialogResult.Cancel)
                {
                    return;
                }
            }

            if (this.pdfViewer1.Model != null)
            {
                // capture details - they go away when Model is closed
                bool wasUntitled = this.pdfViewer1.Model.IsUntitled;
                string path = this.pdfViewer1.Model.OriginalPath;

                this.pdfViewer1.Model.Close();
                this.pdfViewer1.Model = null;

                this.scanOptimization = ImageType.Bitonal; //set to bitonal as default.

                // A titled document is removed from the file list by a case-insensitive path
                // match, stopping at the first match. The first remaining file is then shown, or
                // the start page when none is left.
                if (!wasUntitled)
                {
                    foreach (ListViewItem item in this.pdfViewer1.FileList.Items)
                    {
                        if ((item.Tag as SolidFramework.Forms.FileListData).Path.ToUpperInvariant() == path.ToUpperInvariant())
                        {
                            this.pdfViewer1.FileList.Items.Remove(item);
                            break;
                        }
                    }

                    if (this.pdfViewer1.FileList.Items.Count == 0)
                    {
                        this.pdfViewer1.Hide();
                        this.UpdateUI();
                        this.ShowStartPage();
                        return;
                    }

                    this.pdfViewer1.SetCurrentFile(0);

                    this.UpdateUI();
                    return;
                }

                // Untitled documents skip the path match. The first entry is dropped, and the
                // start page is shown whatever else is still listed.
                if (this.pdfViewer1.FileList.Items.Count > 0)
                {
                    // Only remove recently created/scanned files from the list on closure
                    this.pdfViewer1.FileList.Items.RemoveAt(0);
                }

                this.pdfViewer1.Hide();
                this.UpdateUI();
                this.ShowStartPage();
                return;
            }

            throw new InvalidOperationException();
        }

        /// <summary>
        /// Prompts once to save the current document, then closes its model, empties the file list
        /// and hides the viewer. The model is detached from the viewer before it is closed. Returns
        /// Cancel without any change if the prompt is cancelled.
        /// </summary>
        private DialogResult CloseAllFiles()
        {
            DialogResult result = this.pdfViewer1.OfferSaveIfModified();
            if (result == DialogResult.Cancel)
            {
                return DialogResult.Cancel;
            }

            PagesModel model = this.pdfViewer1.Model;
            if (model != null)
            {
                this.pdfViewer1.Model = null;
                this.scanOptimization = ImageType.Bitonal;

                model.Close();
            }

            // The list is cleared even when no model was open.
            this.pdfViewer1.FileList.Items.Clear();
            this.pdfViewer1.Hide();
            this.UpdateUI();

            return DialogResult.OK;
        }

        /// <summary>
        /// Copies selected pages.
        /// </summary>
        /// <note>Since PDFViewer control has no selterion events, it's up to 
        /// UI to decide which type of selection is active. PageSelections != null 
        /// sgnifies active area selection.</note>
        private void Copy()
        {
            // Area selection takes precedence over page selection. With neither selection, the
            // call throws.
            if (this.pdfViewer1.Model.PageSelections != null && this.pdfViewer1.Model.PageSelections.Count > 0)
            {
                this.DoCopyAreaToClipBoard();
            }
            else if (this.pdfViewer1.Model.Selection.Count > 0)
            {
                this.DoCopyToClipBoard(true);
            }
            else
            {
                throw new InvalidOperationException();
            }

            this.UpdateUI();
        }

        /// <summary>
        /// Cuts the selected thumbnail pages.
        /// </summary>
        private void Cut()
        {
            this.pdfViewer1.Thumbnails.Cut();
            this.UpdateUI();
        }

        /// <summary>
        /// Complements the Cut and Copy methods. Pastes the clipboard pages
        /// into the thumbnails.
        /// </summary>
        private void Paste()
        {
            this.pdfViewer1.Thumbnails.Paste();
            this.UpdateUI();
        }

        /// <summary>
        /// Only documents in the OwnerPasswordUserFairPlay mode can need the owner password. For
        /// those, it is needed exactly when the Copy bit is absent from the access permissions:
        /// masking then gives 0, so needOwner is true.
        /// </summary>
        private bool GetNeedOwnerForConversion(bool isSelectedArea)
        {
            bool needOwner = false;
            if (this.pdfViewer1.Model.ReadOnlyInfo.AuthenticationMode == AuthenticationModeType.OwnerPasswordUserFairPlay)
            {
                if (isSelectedArea)
                {
                    // The copy permission is tested, and the owner password is needed when it is
                    // not granted. Both branches currently test the same permission.
                    needOwner = (0 == (this.pdfViewer1.Model.ReadOnlyInfo.AccessPermissions & AccessPermissions.Copy));
                }
                else
                {
                    needOwner = (0 == (this.pdfViewer1.Model.ReadOnlyInfo.AccessPermissions & AccessPermissions.Copy));
                }
            }
            
            return needOwner;
        }

        /// <summary>
        /// Opens a temporary copy of the file and prompts for the owner password until the copy
        /// opens in an accepted mode or the prompt is cancelled. Returns OK on success and Cancel
        /// otherwise. password ends up holding the last value tried, and only the copy is opened as
        /// a PdfDocument.
        /// </summary>
        private DialogResult VerifyOwnerPassword(string pdfPath, ref string password)
        {
            DialogResult result = DialogResult.Cancel;

            // A null password is treated as empty, which opens the copy without a password.
            if (password == null)
            {
                password = string.Empty;
            }

            // The temporary copy is deleted once the loop ends.
            string tempFilePath = Utilities.CreateUniqueTempFileName(".pdf");
            Utilities.FileCopy(pdfPath, tempFilePath, true);

            while (true)
            {
                using (PdfDocument pdfDocument = new PdfDocument(tempFilePath))
                {
                    Boolean verifyOwner = false;
                    try
                    {
                        if (string.IsNullOrEmpty(password))
                        {
                            pdfDocument.Open();
                        }
                        else
                        {
                            pdfDocument.Open(password);
                        }
                        AuthenticationModeType mode = pdfDocument.AuthenticationMode;
                        // None and OwnerPasswordUserStandard end the loop with OK, and
                        // OwnerPasswordUserFairPlay leads to the owner password prompt. Any other
                        // mode throws, and the catch below rethrows that exception because its
                        // message lacks the password phrase.
                        switch (mode)
                        {
                            case AuthenticationModeType.None:
                                result = DialogResult.OK;
                                break;

                            case AuthenticationModeType.OwnerPasswordUserStandard:
                                result = DialogResult.OK;
                                break;

                            case AuthenticationModeType.OwnerPasswordUserFairPlay:
                                verifyOwner = true;
                                break;

                            default:
                                throw new InvalidOperationException();
                        }
                    }
                    catch (InvalidOperationException e)
                    {
                        // An open that fails because the file is password protected also leads to
                        // the prompt; any other InvalidOperationException propagates.
                        if (e.Message.Contains("file is password protected"))
                        {
                            verifyOwner = true;
                        }
                        else
                        {
                            // follow chain of blame
                            throw e;
                        }
                    }

                    if (verifyOwner)
                    {
                        string fileName = Path.GetFileName(pdfPath);
                        PasswordForm form = new PasswordForm(fileName);
                        form.Prompt = Utilities.ProcessResourceTags(Resources.Cmn_Label_OwnerPasswordColon);
                        // Cancelling the prompt leaves the loop with result still Cancel.
                        // Otherwise the entered password is retried on a fresh open of the copy.
                        DialogResult formResult = form.ShowDialog(this);
                        if (formResult != DialogResult.OK)
                        {
                            break;
                        }

                        password = form.Password;
                        // and loop
                        continue;
                    }
                }

                // Reached once the copy has opened in an accepted mode, with no further prompt
                // needed.
                break;
            }

            File.Delete(tempFilePath);
            return result;
        }

        /// <summary>
        /// Checks the selection of pages and places them in clipboard for later pasting.
        /// </summary>
        /// <note>Since PDFViewer control has no selterion events, it's up to 
        /// UI to decide which type of selection is active. PageSelections != null 
        /// sgnifies active area selection.</note>
        private void DoCopyPagesToClipBoard()
        {
            // Requires a page selection and no active area selection. It is the page-mode
            // counterpart of the area copy below and passes true for page mode.
            if (this.pdfViewer1.Model.Selection.Count == 0)
            {
                throw new InvalidOperationException();
            }

            if (this.pdfViewer1.Model.PageSelections != null && this.pdfViewer1.Model.PageSelections.Count > 0)
            {
                throw new InvalidOperationException();
            }

            this.DoCopyToClipBoard(true);
            return;
        }

        /// <summary>
        /// Copies the selected page areas to the clipboard.
        /// </summary>
        private void DoCopyAreaToClipBoard()
        {
            // Requires an area selection with no page selection, then copies in area mode.
            if (this.pdfViewer1.Model.PageSelections == null || this.pdfViewer1.Model.PageSelections.Count == 0)
            {
                throw new InvalidOperationException();
            }

            if (this.pdfViewer1.Model.Selection.Count > 0)
            {
                throw new InvalidOperationException();
            }

            this.DoCopyToClipBoard(false);
        }
        
        /// <summary>
        /// Turns view-space selection rectangles into 1-based page numbers with rectangles in
        /// unrotated PDF coordinates, measured from the bottom-left. Returns null for null input
        /// and an empty collection for an empty one. The int casts drop fractional coordinates.
        /// </summary>
        private SelectedAreas ConvertToSelectedAreas(ReadOnlyCollection<PageSelection> pageSelections)
        {
            SelectedAreas result = null;
            if (pageSelections != null)
            {
                result = new SelectedAreas();
                foreach (PageSelection selection in pageSelections)
                {
                    int pageHeight = (int)selection.Page.Height;
                    int pageWidth = (int)selection.Page.Width;
                    int width = (int)selection.Area.Size.Width;
                    int height = (int)selection.Area.Size.Height;

                    // convert to PDF untransformed coordinates and orientation
                    int left = (int)selection.Area.Location.X;
                    // Flips the y axis, because the view measures from the top and PDF from the
                    // bottom. Example: page height 600 and an area at y 100 that is 80 high gives
                    // bottom 600 - 180 = 420.
                    int bottom = pageHeight - (int)(selection.Area.Location.Y + height);
                    // The combined page and view rotation decides how the rectangle is mapped
                    // back. Only 0, 90, 180 and 270 are accepted; anything else throws.
                    int rotation = PagesModel.NormalizeRotation(selection.Page.OriginalPdfPageRotation + selection.Page.ViewRotate);
                    switch (rotation)
                    {
                        // A quarter turn swaps the axes and the width and height. Continuing the
                        // example with left 50 and width 200: left becomes 600 - (420 + 80) = 100,
                        // bottom becomes 50, width becomes 80 and height 200.
                        case 90:
                            {
                                int x = left;
                                left = pageHeight - (bottom + height);
                                bottom = x;
                                int y = height;
                                height = width;
                                width = y;
                            }
                            break;

                        case 180:
                            // A half turn mirrors both axes. With page width 400, left 50 and
                            // width 200 give left 400 - 250 = 150, and bottom 420 gives 600 - 500
                            // = 100.
                            left = pageWidth - (left + width);
                            bottom = pageHeight - (bottom + height);
                            break;

                        case 270:
                            {
                                // A three-quarter turn mirrors the quarter turn: the old bottom
                                // becomes left, and the new bottom is measured back from the page
                                // width.
                                int x = bottom;
                                bottom = pageWidth - (left + width);
                                left = x;
                                int y = height;
                                height = width;
                                width = y;
                            }
                            break;

                        case 0:
                            break;

                        default:
                            throw new InvalidOperationException();
                    }
                    // For PDF-backed pages the rectangle is shifted by the visible box origin, so
                    // a box that does not start at 0,0 moves the area by the same amount.
                    PdfPageHolder pageHolder = selection.Page as PdfPageHolder;
                    if (pageHolder != null)
                    {
                        left += (int)pageHolder.PdfVisibleBox.X;
                        bottom += (int)pageHolder.PdfVisibleBox.Y;
                    }
                    // SelectedArea takes a 1-based page number, hence CurrentIndex + 1.
                    SelectedArea area = new SelectedArea(selection.Page.CurrentIndex + 1, left, bottom, width, height);
                    result.Add(area);
                }
            }
            return result;
        }
    }
}
