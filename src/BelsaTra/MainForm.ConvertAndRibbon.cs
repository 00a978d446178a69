/*
 * Converts the open PDF through a job manager and connects the ribbon, backstage menu,
 * quick-access toolbar and option controls to the shared options store and the viewer's page
 * model. A conversion takes a snapshot of the document in a temporary PDF. It then settles
 * passwords and decides the page range or selected areas, and may show the options dialog. Jobs
 * run until they finish or the password prompt is cancelled, the result is reported, and the
 * snapshot is deleted. Many click handlers queue their work with BeginInvoke, so it runs after the
 * click event has returned. Option handlers write to OptionsStorage.Current and mark it modified
 * only when inUpdateUI is zero.
 */
namespace BelsaTra.Program
{
    using System;
    using System.Collections.ObjectModel;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;

    using Microsoft.Win32;

    using Syncfusion.Windows.Forms.Tools;

    using BelsaTra.App;
    using BelsaTra.App.Options;
    using BelsaTra.Program.Properties;

    using SolidFramework;
    using SolidFramework.Converters.Plumbing;
    using SolidFramework.Forms;
    using SolidFramework.Imaging;
    using SolidFramework.Imaging.Plumbing;
    using SolidFramework.Model.Pdf.Pages;
    using SolidFramework.Pdf.Converters;
    using SolidFramework.Plumbing;

    using OptionSettings = BelsaTra.App.Options.OptionSettings;
    using Utilities = SolidFramework.Plumbing.Utilities;
    using SolidFramework.Pdf.Converters.Plumbing;
    using System.Collections.Generic;

    public partial class MainForm : Syncfusion.Windows.Forms.Tools.RibbonForm
    {
        #region Conversion

        /// <summary>
        /// Runs a single interactive conversion of the current document, with commands disabled for
        /// the whole run, including its dialogs and jobs.
        /// </summary>
        private void DoConvert()
        {
            DisableCommands();
            DoConvert(false);
            EnableCommands();
        }

        /// <summary>
        /// Runs the conversion in stages: snapshot, passwords (interactive only), page range or
        /// selection, options, then jobs. A cancel at the password, page range, options or output
        /// path stage deletes the temporary snapshot and returns before any job runs. Batch mode
        /// skips the password and page range steps and the result message boxes.
        /// </summary>
        private void DoConvert(bool batchMode, bool selection = false)
        {
            // The converter input is a temporary copy of the document, so jobs read a snapshot
            // rather than the file the viewer has open.
            string tempOutputPath = Utilities.CreateUniqueTempFileName(".pdf");

            // A modified or untitled document has no up-to-date file on disk, so the in-memory
            // model is saved to the temp path. Otherwise the original file is copied.
            if ((pdfViewer1.Model.Modified == true) || (pdfViewer1.Model.IsUntitled == true))
            {
                pdfViewer1.Model.Save(tempOutputPath, false, true);
            }
            else
            {
                try
                {
                    Utilities.FileCopy(pdfViewer1.Model.OriginalPath, tempOutputPath, true);
                    // Clears flags such as read-only that the copy may carry over from the
                    // original, so the temporary file can later be deleted.
                    File.SetAttributes(tempOutputPath, FileAttributes.Normal);
                }
                catch (FileNotFoundException)
                {
                    // The original file has gone missing, so the user is told and no conversion
                    // runs.
                    string message = string.Format(@global.FileNotFound, pdfViewer1.Model.OriginalPath);

                    SolidMessageBox box = new SolidMessageBox(this);
                    box.Content = message;
                    box.Text = app.ProductName;
                    box.Buttons = MessageBoxButtons.OK;
                    box.MessageIcon = MessageBoxIcon.Hand;
                    box.Execute();
                    return;
                }
            }

            // Password handling applies only to the document on view, so batch runs skip it. Any
            // unresolved passwords surface later through the job manager's prompt loop.
            if (batchMode == false)
            {
                // first check exclusive conditions

                // if the file is password protected then use it, if not - bad luck
                bool needsOwner = GetNeedOwnerForConversion(false);

                // The password stored on the current file's list item is offered to
                // VerifyOwnerPassword. On OK, the possibly edited value is written back to the
                // same item. The job manager is later built from this FileList, so the item is how
                // the password reaches the conversion.
                if (needsOwner == true)
                {
                    // GetCurrentFile gives the index of the document on view within the file list.
                    ListViewItem selectedItem = pdfViewer1.FileList.Items[pdfViewer1.GetCurrentFile()];

                    string ownerPassword = (selectedItem.Tag as FileListData).Password;
                    DialogResult result = VerifyOwnerPassword(pdfViewer1.Model.OriginalPath, ref ownerPassword);

                    if (result == DialogResult.Cancel)
                    {
                        File.Delete(tempOutputPath);
                        return;
                    }

                    (selectedItem.Tag as FileListData).Password = ownerPassword;
                }
                else
                {
                    // if the document already has a user password then we need to use that for exports so that the recipient can decrypt as much as is permitted...
                    if ((pdfViewer1.Model.ReadOnlyInfo != null) && (!string.IsNullOrEmpty(pdfViewer1.Model.ReadOnlyInfo.OpenPassword)))
                    {
                        // The document's open password is copied onto its list item so the
                        // exported output can be opened with the same password.
                        ListViewItem selectedItem = pdfViewer1.FileList.Items[pdfViewer1.GetCurrentFile()];

                        (selectedItem.Tag as FileListData).Password = pdfViewer1.Model.ReadOnlyInfo.OpenPassword;
                    }
                }
            }

            // Set again because the save branch above never cleared the attributes of the saved
            // snapshot.
            File.SetAttributes(tempOutputPath, FileAttributes.Normal);

            // Both stay null unless selection mode or the page range dialog sets them.
            SolidFramework.PageRange pageRange = null;
            ReadOnlyCollection<PageSelection> selectedArea = null;
            // The page range dialog is offered only in interactive runs, only when the user option
            // allows it, and never for PDF/A.
            bool prompt = !batchMode;

            prompt &= OptionsStorage.Current.PromptForPageRange;
            prompt &= converterType != ConverterType.PDFtoPDFA;

            // check selection mode
            if (selection == true)
            {
                // Marquee selections win over a selected page range. If neither exists, both
                // values stay null.
                if (pdfViewer1.Model.PageSelections != null && pdfViewer1.Model.PageSelections.Count > 0)
                {
                    selectedArea = pdfViewer1.Model.PageSelections;
                }
                else if (pdfViewer1.Model.SelectedPageRange != null)
                {
                    pageRange = pdfViewer1.Model.SelectedPageRange;
                }
            }
            else if (prompt == true)
            {
                // A document with a marquee selection always gets the dialog, so the user can
                // choose between the area and a page range.
                bool showDialog = true;

                // if we do not have a marquee selection then defer to the page range dialog
                if (pdfViewer1.Model.PageSelections == null || pdfViewer1.Model.PageSelections.Count <= 0)
                {
                    // A one-page document with no marquee selection skips the dialog and uses
                    // range "1". For example, a single-page file with prompting on converts page 1
                    // with no dialog.
                    if (pdfViewer1.Model.Count == 1)
                    {
                        showDialog = false;
                        SolidFramework.PageRange.TryParse("1", out pageRange);
                    }
                }

                if (showDialog == true)
                {
                    PageRangeForm dlg = new PageRangeForm();
                    MacroForm.Attach(dlg);

                    dlg.Model = pdfViewer1.Model;

                    DialogResult result = dlg.ShowDialog(this);

                    if (result != DialogResult.OK)
                    {
                        File.Delete(tempOutputPath);
                        return;
                    }

                    // The dialog's page range is always taken. The marquee areas are added only
                    // when the user asks for the selected area.
                    pageRange = dlg.PageRange;

                    if (dlg.UseSelectedArea == true)
                    {
                        selectedArea = pdfViewer1.Model.PageSelections;
                    }
                }
            }
            else
            {
                // Without selection mode or a prompt, the viewer's selections are cleared, and the
                // page range and areas stay null.
                pdfViewer1.ClearSelections();
            }

            // Marquee selections are turned into the SelectedAreas form that ProcessJobs takes.
            SelectedAreas areas = ConvertToSelectedAreas(selectedArea);
            bool promptForOptions = OptionsStorage.Current.PromptForOptions;

            promptForOptions &= converterType != ConverterType.PDFtoPDFA;

            // ShowOptions is called only when prompting is on. It also returns Cancel when a
            // language change closes the form for a restart, which abandons the conversion here.
            if (promptForOptions == true && ShowOptions(GetDefaultOptionsPanel(), GetVisibleOptionsPanels()) != DialogResult.OK)
            {
                File.Delete(tempOutputPath);
                return;
            }

            // Only the listed converter types run jobs. Any other type goes straight to the UI
            // refresh and temp file cleanup below.
            switch (converterType)
            {
                case ConverterType.PDFtoWord:
                case ConverterType.PDFtoPowerPoint:
                case ConverterType.PDFtoExcel:
                case ConverterType.PDFtoText:
                case ConverterType.PDFtoHTML:
                case ConverterType.ExtractData:
                case ConverterType.ExtractImages:
                case ConverterType.PDFtoPDFA:

                    {
                        // The manager works over the whole file list, so in batch mode every
                        // listed file becomes a job.
                        SolidJobManager manager = new SolidJobManager(this, pdfViewer1.FileList, converterType, batchMode);
                        // A local copy is passed by ref, so BuildPathSets can change the Word
                        // output type for this run without writing it back to the options.
                        WordDocumentType wordDocType = OptionsStorage.Current.WordDocType;

                        // BuildPathSets works out where output goes; Cancel there abandons the
                        // run.
                        if (manager.BuildPathSets(pdfViewer1.OriginalPath, pdfViewer1.Model.IsUntitled, tempOutputPath, ref wordDocType, officeFileName) == DialogResult.Cancel)
                        {
                            File.Delete(tempOutputPath);
                            return;
                        }
                        ClearStatus();

                        // get the author from the top document...
                        string author = "<" + @global.UntitledDocument + ">";

                        if (pdfViewer1.Model.IsUntitled == false)
                        {
                            author = Path.GetFileName(pdfViewer1.Model.OriginalPath);
                        }

                        bool finished = false;

                        // ProcessJobs returns false while jobs are unfinished. The user is then
                        // asked for passwords and the jobs run again. The loop ends when they
                        // finish or the prompt is cancelled, and a cancel still falls through to
                        // the status report below.
                        do
                        {
                            finished = manager.ProcessJobs(pageRange, areas, dockControl, wordDocType);

                            // if we are not finished then there is a problem so prompt for more info
                            if (finished == false)
                            {
                                if (manager.PromptForPasswords() == DialogResult.Cancel)
                                {
                                    break;
                                }
                            }
                        }
                        while (finished == false);

                        if (batchMode == false)
                        {
                            // Processes pending window messages before the message box is built,
                            // so the form can repaint after the job run.
                            Application.DoEvents();

                            string message = string.Empty;
                            SolidMessageBox box;
                            string checkText = string.Empty;
                            MessageBoxIcon icon = MessageBoxIcon.Asterisk;

                            // LastStatus picks the message. The table and image warnings appear
                            // only while their warn flags are on, and they carry a "don't show
                            // again" check box. The three failure statuses always show, and only
                            // IncorrectlyTagged changes the icon. Any other status leaves the
                            // message empty, so no box appears.
                            switch (manager.LastStatus)
                            {
                                case SolidFramework.Services.Plumbing.JobStatus.NotFound:
                                    if (OptionsStorage.Current.WarnNoTables == true)
                                    {
                                        message = string.Format(@global.TableNotFoundToExtract, author);
                                        checkText = @global.DontShowMeAgain;
                                    }
                                    break;

                                case SolidFramework.Services.Plumbing.JobStatus.NoImages:
                                    if (OptionsStorage.Current.WarnNoImages == true)
                                    {
                                        message = string.Format(@global.ImageNotFoundToExtract, author);
                                        checkText = @global.DontShowMeAgain;
                                    }
                                    break;

                                case SolidFramework.Services.Plumbing.JobStatus.IncorrectlyTagged:
                                    message = string.Format(@global.TaggedByUs, author, app.ProductName, Utilities.ValidationModeToString(OptionsStorage.Current.PdfAValidationMode));
                                    icon = MessageBoxIcon.Exclamation;
                                    break;

                                case SolidFramework.Services.Plumbing.JobStatus.PdfAError:
                                    message = string.Format(@global.PdfAConversionFailureError, author, Utilities.ValidationModeToString(OptionsStorage.Current.PdfAValidationMode));
                                    break;

                                case SolidFramework.Services.Plumbing.JobStatus.ConversionFailure:
                                    message = string.Format(@global.ConversionFailureError, author, app.ProductName);
                                    break;
                            }

                            if (string.IsNullOrEmpty(message) == false)
                            {
                                box = new SolidMessageBox(this);
                                box.Content = message;
                                box.Text = app.ProductName;
                                box.Buttons = MessageBoxButtons.OK;
                                box.MessageIcon = icon;

                                if (string.IsNullOrEmpty(checkText) == false)
                                {
                                    box.CheckBoxText = checkText;
                                }

                                box.Execute();

                                // Only NotFound and NoImages offer the check box, so only those
                                // warnings can be turned off. IsModified makes sure the changed
                                // flag is saved.
                                if (box.CheckBoxChecked == true)
                                {
                                    switch (manager.LastStatus)
                                    {
                                        case SolidFramework.Services.Plumbing.JobStatus.NotFound:
                                            OptionsStorage.Current.WarnNoTables = false;
                                            OptionsStorage.Current.IsModified = true;
                                            break;

                                        case SolidFramework.Services.Plumbing.JobStatus.NoImages:
                                            OptionsStorage.Current.WarnNoImages = false;
                                            OptionsStorage.Current.IsModified = true;
                                            break;

                                        default:
                                            break;
                                    }
                                }
                            }
                        }

                        // Called whether the jobs finished or the password prompt was cancelled,
                        // in both batch and interactive runs.
                        manager.OfferLaunch();
                    }
                    break;
            }

            // Reached only when no cancel path returned early. The UI is refreshed and the
            // temporary snapshot deleted.
            UpdateUI();
            File.Delete(tempOutputPath);

            // When the form was started from Office for PDF creation, it closes after the one
            // conversion.
            if (this.OfficeCalledType == OfficeCalledType.Pdf)
            {
                Exit();
            }
        }

        #endregion

        /// <summary>
        /// Returns null when app.VerifyUser passes, so callers must allow for no watermark.
        /// Otherwise it builds a diagonal (45 degree) stroked text watermark with no background,
        /// whose text is the trial resource string with the product name filled in.
        /// </summary>
        public TextWatermark GetTrialTextWatermark()
        {
            TextWatermark watermark = null;

            if (app.VerifyUser() == false)
            {
                watermark = new TextWatermark();
                watermark.Angle = 45;
                watermark.Color = Color.FromArgb(170, 202, 223);
                watermark.Text = Utilities.ProcessResourceTags(@global.TrialWatermarkText, app.ProductName);
                watermark.Url = "http://www.converter-vendor.example/";
                watermark.Stroke = true;
                watermark.LineWeight = 3.0f;
                watermark.SerifFont = false;
                watermark.Background = false;
            }

            return watermark;
        }

        /// <summary>
        /// Keeps trying until the directory is gone. A path that does not exist counts as deleted
        /// and returns true. IO and access errors show a Retry/Cancel box: Retry loops, and Cancel
        /// returns false with the directory still in place. Other exception types are not caught.
        /// </summary>
        private bool DirectoryDelete(string path, bool recursive)
        {
            bool deleted = false;

            while (deleted == false)
            {
                try
                {
                    if (Directory.Exists(path) == true)
                    {
                        Directory.Delete(path, recursive);
                    }

                    deleted = true;
                }
                catch (IOException ex)
                {
                    if (SolidMessageBox.Show(this, ex.Message, pdfViewer1.PopupTitle, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Cancel)
                    {
                        return false;
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    if (SolidMessageBox.Show(this, ex.Message, pdfViewer1.PopupTitle, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Cancel)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Same retry pattern as DirectoryDelete, for one file. A missing file counts as success,
        /// and Cancel on an IO or access error returns false.
        /// </summary>
        private bool FileDelete(string path)
        {
            bool deleted = false;

            while (deleted == false)
            {
                try
                {
                    if (File.Exists(path) == true)
                    {
                        File.Delete(path);
                    }

                    deleted = true;
                }
                catch (IOException ex)
                {
                    if (SolidMessageBox.Show(this, ex.Message, pdfViewer1.PopupTitle, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Cancel)
                    {
                        return false;
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    if (SolidMessageBox.Show(this, ex.Message, pdfViewer1.PopupTitle, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Cancel)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        #region Event Handlers

        /// <summary>
        /// Both converters report progress through the shared DoProgress.
        /// </summary>
        private void solidConverterPdf_Progress(object sender, ProgressEventArgs e)
        {
            DoProgress(e);
        }

        private void pdfToPdfAConverter_Progress(object sender, ProgressEventArgs e)
        {
            DoProgress(e);
        }

        private void solidConverterPdf_Warning(object sender, WarningEventArgs e)
        {
            DoWarnings(e);
        }

        /// <summary>
        /// PDF/A warnings go to their own handler, DoPdfAWarnings, while the general converter's
        /// warnings use DoWarnings.
        /// </summary>
        private void pdfToPdfAConverter_Warning(object sender, WarningEventArgs e)
        {
            DoPdfAWarnings(e);
        }

        #endregion

        #region Implementation

        /// <summary>
        /// Shows the options dialog and returns its result. When the user changes the interface
        /// language, it returns Cancel even though the dialog was accepted, because the form is
        /// closing for a restart.
        /// </summary>
        private DialogResult ShowOptions(OptionPanels defaultPanel = OptionPanels.None, OptionPanels visiblePanels = OptionPanels.None)
        {
            ICollection<string> installedOCRLanguages = null;

            // only need to check the languages for the export edition since this is the only edition to support OCR...
            if (capabilities.SolidApplication == SolidApplication.Export)
            {
                // Other editions pass null, so the dialog gets no installed OCR language list.
                installedOCRLanguages = SolidFramework.Imaging.Ocr.Languages;
            }

            OptionsForm dlg = OptionsForm.Create(capabilities, defaultPanel, visiblePanels, Properties.Resources.options_feature_image, installedOCRLanguages);
            DialogResult result = dlg.ShowDialog(this);

            if (result == DialogResult.OK)
            {
                // language is applied at startup, so have to reload on this change...
                if (myLanguage != OptionsStorage.Current.LanguageCode)
                {
                    // The OCR language is reset alongside the interface language change and
                    // flagged for saving before the restart.
                    OptionsStorage.Current.OcrLanguageID = "au";
                    OptionsStorage.Current.IsModified = true;

                    SolidMessageBox.Show(this, @global.RestartWarning, app.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    // bShouldRestart marks that this close is for a restart. Returning Cancel
                    // stops callers such as DoConvert from going on with a closing form.
                    bShouldRestart = true;
                    Close();
                    return DialogResult.Cancel;
                }

                UpdateUI();
            }

            return result;
        }

        private void Exit()
        {
            Close();
        }

        /// <summary>
        /// Delegate types matching each handler's signature, so a call raised off the UI thread can
        /// be re-posted through BeginInvoke with the same arguments.
        /// </summary>
        private delegate void MethodThumbnails_SelectedIndexChanged(object sender, EventArgs e);

        /// <summary>
        /// If raised off the UI thread, the call is queued to re-run on the UI thread and this call
        /// returns. The queued call then reaches UpdateUI. The two handlers below follow the same
        /// pattern.
        /// </summary>
        private void Thumbnails_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.InvokeRequired == true)
            {
                BeginInvoke(new MethodThumbnails_SelectedIndexChanged(Thumbnails_SelectedIndexChanged), new object[] { sender, e });
                return;
            }

            UpdateUI();
        }

        private void Thumbnails_ClipboardChanged(object sender, ClipboardEventArgs e)
        {
            UpdateUI();
        }

        private delegate void MethodpdfViewer1_PagesChanged(object sender, PagesChangedEventArgs e);

        private void pdfViewer1_PagesChanged(object sender, PagesChangedEventArgs e)
        {
            if (this.InvokeRequired == true)
            {
                BeginInvoke(new MethodpdfViewer1_PagesChanged(pdfViewer1_PagesChanged), new object[] { sender, e });
                return;
            }

            UpdateUI();
        }

        private delegate void MethodpdfViewer1_Changed(object sender, ModelChangedEventArgs e);

        private void pdfViewer1_Changed(object sender, ModelChangedEventArgs e)
        {
            if (this.InvokeRequired == true)
            {
                BeginInvoke(new MethodpdfViewer1_Changed(pdfViewer1_Changed), new object[] { sender, e });
                return;
            }

            UpdateUI();
        }

        private void pdfViewer1_MarqueeSelected(object sender, MarqueEventArgs e)
        {
            UpdateUI();
        }

        /// <summary>
        /// Applies saved creation options to the Office-to-PDF converter before it runs. The common
        /// settings apply to any converter given. PowerPoint and Word converters also get their own
        /// settings, while other converter types get only the common ones.
        /// </summary>
        private void general_CreatorOptionsRequest(object sender, CreatorOptionsRequestArgs e)
        {
            OfficeToPdfConverter converter = e.Converter;

            if (converter != null)
            {
                converter.DocumentProperties = OptionsStorage.Current.IncludeDocumentProperties;
                converter.OptimizeForSize = OptionsStorage.Current.Optimize;
            }

            PowerPointToPdfConverter pptPdfConverter = e.Converter as PowerPointToPdfConverter;

            if (pptPdfConverter != null)
            {
                pptPdfConverter.Frames = OptionsStorage.Current.CreateFromPowerPointFrameSlides;
                pptPdfConverter.HandoutOrder = OptionsStorage.Current.CreateFromPowerPointHandoutOrder;
                pptPdfConverter.IncludeHiddenSlides = OptionsStorage.Current.CreateFromPowerPointIncludeHidden;
                pptPdfConverter.PowerPointOutput = OptionsStorage.Current.CreateFromPowerPointOutput;
                pptPdfConverter.SlidesPerPage = OptionsStorage.Current.CreateFromPowerPointSlidesPerPage;
                pptPdfConverter.Tagged = OptionsStorage.Current.CreateFromPowerPointIncludeTags;
            }

            WordToPdfConverter wordPdfConverter = e.Converter as WordToPdfConverter;

            if (wordPdfConverter != null)
            {
                wordPdfConverter.Bookmarks = OptionsStorage.Current.CreateFromWordBookmarks;
                wordPdfConverter.Comments = OptionsStorage.Current.CreateFromWordIncludeComments;
                wordPdfConverter.Tagged = OptionsStorage.Current.CreateFromWordIncludeTags;
            }
        }

        #endregion

        #region All File Menu Commands

        /// <summary>
        /// Thumbnails-only mode opens files through the import filter dialog; otherwise PDF files
        /// are opened. Commands stay disabled while the dialog is up.
        /// </summary>
        private void DoOpenClick()
        {
            DisableCommands();

            if (ThumbnailsOnly == true)
            {
                OpenFilesFromDialog(@global.ImportFileFilter);
            }
            else
            {
                OpenPDFFiles(true);
            }

            EnableCommands();
        }

        private void MenuPanelButtonOpen_Click(object sender, EventArgs e)
        {
            // Queued on the message loop so the open dialog runs after the menu click handler has
            // returned, as do the other deferred menu actions here.
            BeginInvoke(new MainForm.MethodDoOpenClick(DoOpenClick));
        }

        private void MenuPanelButtonSave_Click(object sender, EventArgs e)
        {
            BeginInvoke(new MainForm.MethodSaveFile(SaveFile));
        }

        private void MenuPanelButtonSaveAs_Click(object sender, EventArgs e)
        {
            BeginInvoke(new MainForm.MethodSaveFileAs(SaveFileAs));
        }

        private void MenuPanelButtonClose_Click(object sender, EventArgs e)
        {
            // Thumbnails-only mode closes the thumbnails model instead of the current PDF file.
            if (ThumbnailsOnly == true)
            {
                BeginInvoke(new MainForm.MethodCloseThumbnailsModel(CloseThumbnailsModel));
                return;
            }

            BeginInvoke(new MainForm.MethodCloseFile(CloseFile));
        }

        /// <summary>
        /// If the user cancels closing any file, nothing else happens. Otherwise the start page
        /// replaces the closed documents.
        /// </summary>
        private void DoCloseAll()
        {
            if (CloseAllFiles() == DialogResult.Cancel)
            {
                return;
            }

            ShowStartPage();
        }

        private void MenuPanelButtonCloseAll_Click(object sender, EventArgs e)
        {
            BeginInvoke(new MainForm.MethodDoCloseAll(DoCloseAll));
        }

        private void BackStageButtonPrint_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Chooses the panels to show: Office-launched sessions get the default and visible panels
        /// for the current converter, and thumbnails-only mode gets the default panel with visible
        /// panels left as None. Otherwise both are None.
        /// </summary>
        private void DoShowOptions()
        {
            if (OfficeCalledType != OfficeCalledType.None)
            {
                this.ShowOptions(GetDefaultOptionsPanel(), GetVisibleOptionsPanels());
            }
            else
            {
                if (ThumbnailsOnly == true)
                {
                    this.ShowOptions(GetDefaultOptionsPanel(), OptionPanels.None);
                }
                else
                {
                    this.ShowOptions(OptionPanels.None, OptionPanels.None);
                }
            }
        }

        private void MenuPanelButtonOptions_Click(object sender, EventArgs e)
        {
            BeginInvoke(new MainForm.MethodDoShowOptions(DoShowOptions));
        }

        private void MenuPanelButtonExit_Click(object sender, EventArgs e)
        {
            BeginInvoke(new MainForm.MethodNoArguments(Exit));
        }

        #endregion

        #region Quick Access Toolbar Events

        /// <summary>
        /// Falls back to the thumbnails model when the viewer has no model. A click on the
        /// drop-down arrow is left to the drop-down handlers, so only the button face redoes one
        /// step.
        /// </summary>
        private void quickRedoButton_Click(object sender, EventArgs e)
        {
            PagesModel model = pdfViewer1.Model;

            if (model == null)
            {
                model = thumbnailsView.Model;
            }

            if (QuickToolStripSplitButtonRedo.DropDownButtonPressed == false)
            {
                model.Redo();
                UpdateUI();
            }
        }

        private void quickUndoButton_Click(object sender, EventArgs e)
        {
            PagesModel model = pdfViewer1.Model;

            if (model == null)
            {
                model = thumbnailsView.Model;
            }

            if (QuickToolStripSplitButtonUndo.DropDownButtonPressed == false)
            {
                model.Undo();
                UpdateUI();
            }
        }

        /// <summary>
        /// The list is rebuilt on every opening, one entry per transaction collection named after
        /// its operation, in UndoStack enumeration order.
        /// </summary>
        private void quickUndoButton_DropDownOpening(object sender, EventArgs e)
        {
            QuickToolStripSplitButtonUndo.DropDownItems.Clear();
            PagesModel model = pdfViewer1.Model;
            if (model == null)
            {
                model = thumbnailsView.Model;
            }

            foreach (TransactionCollection collection in model.UndoStack)
            {
                Operation op = collection.Operation;
                QuickToolStripSplitButtonUndo.DropDownItems.Add(op.Name);
            }
        }

        /// <summary>
        /// Undoes up to and including the chosen entry. count is the selected item's index, and
        /// Undo runs count + 1 times. For example, picking the third entry gives count 2 and three
        /// undos. This relies on the items being in UndoStack order, as built when the list opened.
        /// </summary>
        private void quickUndoButton_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            PagesModel model = pdfViewer1.Model;

            if (model == null)
            {
                model = thumbnailsView.Model;
            }

            int count = 0;

            foreach (ToolStripItem item in QuickToolStripSplitButtonUndo.DropDownItems)
            {
                if (item.Selected == true)
                {
                    break;
                }

                count++;
            }

            for (int i = 0; i <= count; i++)
            {
                model.Undo();
            }

            UpdateUI();
        }

        /// <summary>
        /// Same as the undo list, built from RedoStack.
        /// </summary>
        private void quickRedoButton_DropDownOpening(object sender, EventArgs e)
        {
            PagesModel model = pdfViewer1.Model;

            if (model == null)
            {
                model = thumbnailsView.Model;
            }

            QuickToolStripSplitButtonRedo.DropDownItems.Clear();

            foreach (TransactionCollection collection in model.RedoStack)
            {
                Operation op = collection.Operation;
                QuickToolStripSplitButtonRedo.DropDownItems.Add(op.Name);
            }
        }

        /// <summary>
        /// Redoes up to and including the chosen entry: index 1 gives count 1 and two redos.
        /// </summary>
        private void quickRedoButton_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            PagesModel model = pdfViewer1.Model;

            if (model == null)
            {
                model = thumbnailsView.Model;
            }

            int count = 0;

            foreach (ToolStripItem item in QuickToolStripSplitButtonRedo.DropDownItems)
            {
                if (item.Selected == true)
                {
                    break;
                }

                count++;
            }

            for (int i = 0; i <= count; i++)
            {
                model.Redo();
            }

            UpdateUI();
        }

        private void quickSaveButton_Click(object sender, EventArgs e)
        {
            BeginInvoke(new MainForm.MethodNoArguments(SaveFile));
        }

        #endregion

        #region Edit Tab Command Click

        private void ToolStripButtonPaste_Click(object sender, EventArgs e)
        {
            Paste();
        }

        private void ToolStripButtonCut_Click(object sender, EventArgs e)
        {
            Cut();
        }

        private void ToolStripButtonCopy_Click(object sender, EventArgs e)
        {
            // Copy is queued to run after the click; paste and cut run at once.
            BeginInvoke(new MainForm.MethodNoArguments(Copy));
        }

        #endregion

        #region Props Click (used by gizmo plugin)

        private void ToolStripButtonSearch_Click(object sender, EventArgs e)
        {
            pdfViewer1.ShowSearchToolbar();
        }

        private void ToolStripButtonProperties_Click(object sender, EventArgs e)
        {
            pdfViewer1.DocumentProperties(SolidFramework.Forms.DocumentPropertiesTab.General);
        }

        #endregion

        #region Convert Events

        private void batchConvertButton_Click(object sender, EventArgs e)
        {
            // Queued so the batch run starts after the click handler returns.
            BeginInvoke(new MainForm.MethodNoArguments(DoBatchConvertButton));
        }

        /// <summary>
        /// Batch run: no password check, no page range dialog, viewer selections cleared and no
        /// result message boxes, with commands disabled throughout.
        /// </summary>
        private void DoBatchConvertButton()
        {
            DisableCommands();
            DoConvert(true, false);
            EnableCommands();
        }

        #endregion

        #region OCR Events

        /// <summary>
        /// Only an OcrComboItem changes the language. IsModified is set only outside UpdateUI
        /// (inUpdateUI zero), so UpdateUI setting the control does not count as a user edit. The
        /// handlers below follow the same rule.
        /// </summary>
        private void ToolStripComboBoxOCR_SelectedIndexChanged(object sender, EventArgs e)
        {
            OcrComboItem ocrItem = ToolStripComboBoxOCR.SelectedItem as OcrComboItem;

            if (ocrItem != null)
            {
                OptionsStorage.Current.OcrLanguageID = ocrItem.Code;
            }

            if (inUpdateUI == 0)
            {
                OptionsStorage.Current.IsModified = true;
            }
        }

        private void ToolStripComboBoxReconstructionMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 0 maps to Layout, 1 to FormatText and 2 to Text. Any other index, such as -1
            // when nothing is selected, leaves the mode unchanged.
            switch (ToolStripComboBoxReconstructionMode.SelectedIndex)
            {
                case 0:
                    OptionsStorage.Current.ReconstructionMode = SolidFramework.Converters.Plumbing.ReconstructionMode.Layout;
                    break;

                case 1:
                    OptionsStorage.Current.ReconstructionMode = SolidFramework.Converters.Plumbing.ReconstructionMode.FormatText;
                    break;

                case 2:
                    OptionsStorage.Current.ReconstructionMode = SolidFramework.Converters.Plumbing.ReconstructionMode.Text;
                    break;
            }

            if (inUpdateUI == 0)
            {
                OptionsStorage.Current.IsModified = true;
            }
        }

        #endregion

        #region Options Tab

        private void ToolStripCheckBoxPromptOptions_CheckedChanged(object sender, EventArgs e)
        {
            OptionsStorage.Current.PromptForOptions = ToolStripCheckBoxPromptOptions.Checked;

            if (inUpdateUI == 0)
            {
                OptionsStorage.Current.IsModified = true;
            }
        }

        private void ToolStripCheckBoxPromptPageRange_CheckedChanged(object sender, EventArgs e)
        {
            OptionsStorage.Current.PromptForPageRange = ToolStripCheckBoxPromptPageRange.Checked;

            if (inUpdateUI == 0)
            {
                OptionsStorage.Current.IsModified = true;
            }
        }

        private void ToolStripCheckBoxDetectTables_CheckedChanged(object sender, EventArgs e)
        {
            OptionsStorage.Current.DetectTables = ToolStripCheckBoxDetectTables.Checked;

            if (inUpdateUI == 0)
            {
                OptionsStorage.Current.IsModified = true;
            }
        }

        /// <summary>
        /// The Word, HTML, PowerPoint and Excel launch check boxes all write the one
        /// LaunchAssociated setting, so the most recent change wins for every format.
        /// </summary>
        private void ToolStripCheckBoxLaunchWord_CheckedChanged(object sender, EventArgs e)
        {
            OptionsStorage.Current.LaunchAssociated = ToolStripCheckBoxLaunchWord.Checked;

            if (inUpdateUI == 0)
            {
                OptionsStorage.Current.IsModified = true;
            }
        }

        private void ToolStripCheckBoxLaunchHtml_CheckedChanged(object sender, EventArgs e)
        {
            OptionsStorage.Current.LaunchAssociated = ToolStripCheckBoxLaunchHtml.Checked;

            if (inUpdateUI == 0)
            {
                OptionsStorage.Current.IsModified = true;
            }
        }

        private void ToolStripCheckBoxLaunchPowerPoint_CheckedChanged(object sender, EventArgs e)
        {
            OptionsStorage.Current.LaunchAssociated = ToolStripCheckBoxLaunchPowerPoint.Checked;

            if (inUpdateUI == 0)
            {
                OptionsStorage.Current.IsModified = true;
            }
        }

        private void ToolStripCheckBoxNonTableContent_CheckedChanged(object sender, EventArgs e)
        {
            OptionsStorage.Current.ConvertContent = ToolStripCheckBoxNonTableContent.Checked;

            if (inUpdateUI == 0)
            {
                OptionsStorage.Current.IsModified = true;
            }
        }

        private void ToolStripCheckBoxTablesSingleSheet_CheckedChanged(object sender, EventArgs e)
        {
            OptionsStorage.Current.SingleSheet = ToolStripCheckBoxTablesSingleSheet.Checked;

            if (inUpdateUI == 0)
            {
                OptionsStorage.Current.IsModified = true;
            }
        }

        private void ToolStripCheckBoxLaunchExcel_CheckedChanged(object sender, EventArgs e)
        {
            OptionsStorage.Current.LaunchAssociated = ToolStripCheckBoxLaunchExcel.Checked;

            if (inUpdateUI == 0)
            {
                OptionsStorage.Current.IsModified = true;
            }
        }

        /// <summary>
        /// Sets the validation mode shared with the scan compliance box below and used in the PDF/A
        /// result messages.
        /// </summary>
        private void ToolStripComboBoxPDFACompliance_SelectedIndexChanged(object sender, EventArgs e)
        {
            PdfAComplianceComboItem item = ToolStripComboBoxPDFACompliance.SelectedItem as PdfAComplianceComboItem;

            if (item != null)
            {
                OptionsStorage.Current.PdfAValidationMode = item.Mode;
            }

            if (inUpdateUI == 0)
            {
                OptionsStorage.Current.IsModified = true;
            }
        }

        /// <summary>
        /// None turns off PdfACreateAlways and keeps the stored validation mode. Any other mode
        /// turns it on and also replaces the shared validation mode, so choosing a level here
        /// changes the value the other compliance box sets.
        /// </summary>
        private void ToolStripComboBoxScanPDFACompliance_SelectedIndexChanged(object sender, EventArgs e)
        {
            PdfAComplianceComboItem item = ToolStripComboBoxScanPDFACompliance.SelectedItem as PdfAComplianceComboItem;

            if (item != null)
            {
                if (item.Mode == ValidationMode.None)
                {
                    OptionsStorage.Current.PdfACreateAlways = false;
                }
                else
                {
                    OptionsStorage.Current.PdfACreateAlways = true;
                    OptionsStorage.Current.PdfAValidationMode = item.Mode;
                }
            }

            if (inUpdateUI == 0)
            {
                OptionsStorage.Current.IsModified = true;
            }
        }

        #endregion
    }
}
