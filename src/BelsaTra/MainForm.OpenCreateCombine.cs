 /*
  * Opens existing PDFs, builds PDFs from other file types and combines several files into one PDF,
  * all through the viewer control on this form. Files arrive from the startup list, from drops or
  * from the open and combine dialogs. PDFs go straight to OpenPDFFilesInViewer, while other types
  * pass through PromptForPDFOptions and CreatePDF before being opened. CreatePDF and CombinePDFUI
  * both finish with PostProcessPDF, which rewrites each output in place using the stored options,
  * OCR or PDF/A conversion and the trial watermark. These methods share form state:
  * scanOptimization is reset to FromSettings at the start of each flow, solidProcess holds
  * whichever operation is running, and combinePaths, combineProgress and combineResults connect
  * CombinePDFUI to its worker thread. Most flows wrap their work in
  * DisableCommands/EnableCommands, and some also wrap it in PushUIUpdate/PopUIUpdate.
  */
 using System;
                using System.Collections.Generic;
                using System.Drawing;
                using System.Globalization;
                using System.IO;
                using System.Windows.Forms;
                using SolidFramework.Model.Pdf.Pages;
                using Syncfusion.Windows.Forms.Tools;
                namespace BelsaTra.Program
                {
					public partial class MainForm : RibbonForm
                {
                    //
                    // you need to decide which panels are shown based on the Main window
                    // this puts the logic in one place, not all spread around View / Folder / etc
                    //
                    private App.Options.OptionPanels GetVisibleOptionsPanels()
                    {
                        // Builds the panel set for the current converter type as a combination of
                        // flags. ExtractImages is the only case without the General panel; it
                        // shows LoadImage alone.
                        switch (converterType)
                        {
                            case ConverterType.PDFtoWord:
                                {
                                    // For PDF-to-Word the Word-called type shows the DocToPDF
                                    // panel, and every other OfficeCalledType shows PdfToDoc; both
                                    // also show General and Load.
                                    if (OfficeCalledType == Program.OfficeCalledType.Word)
                                    {
                                        return App.Options.OptionPanels.General |
                                                App.Options.OptionPanels.Load |
                                                App.Options.OptionPanels.DocToPDF;
                                    }
                                    else
                                    {
                                        return App.Options.OptionPanels.General |
                                            App.Options.OptionPanels.Load |
                                            App.Options.OptionPanels.PdfToDoc;
                                    }
                                }
                            case ConverterType.PDFtoPowerPoint:
                                {
                                    return App.Options.OptionPanels.General |
                                                App.Options.OptionPanels.Load;
                                }
                            case ConverterType.PDFtoExcel:
                                {
                                    return App.Options.OptionPanels.General |
                                                App.Options.OptionPanels.Load |
                                                App.Options.OptionPanels.PdfToXls;
                                }
                            case ConverterType.PDFtoHTML:
                                {
                                    return App.Options.OptionPanels.General |
                                                    App.Options.OptionPanels.Load |
                                                    App.Options.OptionPanels.PdfToHTML;
                                }
                            case ConverterType.PDFtoText:
                                {
                                    return App.Options.OptionPanels.General |
                                                App.Options.OptionPanels.LoadOther;
                                }
                            case ConverterType.ExtractData:
                                {
                                    return App.Options.OptionPanels.General |
                                        App.Options.OptionPanels.LoadOther |
                                        App.Options.OptionPanels.ExtractData;
                                }
                            case ConverterType.ExtractImages:
                                {
                                    return App.Options.OptionPanels.LoadImage;
                                }
                            case ConverterType.PDFtoPDFA:
                                {
                                    return App.Options.OptionPanels.General |
                                        App.Options.OptionPanels.LoadPDFA;
                                }
                            // A converter type with no case here throws, so adding a ConverterType
                            // value needs a matching case before options can be shown for it.
                            default: throw new InvalidOperationException();
                        }

                    }

                    /// <summary>
                    /// Handles the startup file list in loadFiles. Files with a droppable extension
                    /// are accepted directly. Other files are accepted only if they exist and the
                    /// shell registers a Print verb for their type. All accepted files go to
                    /// HandleDroppedFiles as one batch.
                    /// </summary>
                    private void MainForm_Shown(object sender, EventArgs e)
                    {
                        if (loadFiles != null)
                        {
                            var acceptedFiles = new List<string>();
                            var droppables = GetDroppableTypes();

                            foreach (var loadFile in loadFiles)
                            {
                                // The extension is lower-cased with the invariant culture, so
                                // "Report.PDF" is looked up as ".pdf"; the droppable set must hold
                                // lower-case entries with the leading dot to match.
                                string extension = Path.GetExtension(loadFile).ToLower(CultureInfo.InvariantCulture);
                                if (droppables.Contains(extension))
                                {
                                    if (!string.IsNullOrEmpty(loadFile))
                                    {
                                        acceptedFiles.Add(loadFile);
                                    }
                                }
                                else
                                {
                                    // The ProcessStartInfo is built only to read the verbs
                                    // registered for the file; no process is started from it.
                                    var psi = new System.Diagnostics.ProcessStartInfo(loadFile);
                                    if (File.Exists(loadFile))
                                    {
                                        foreach (string v in psi.Verbs)
                                        {
                                            // Verbs are compared upper-cased, so any casing of
                                            // "print" matches; the first match accepts the file
                                            // and ends the scan of its verbs.
                                            if (v.ToUpperInvariant() == "PRINT")
                                            {
                                                acceptedFiles.Add(loadFile);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            // HandleDroppedFiles is called only when at least one file survived
                            // the filter, so it never starts with an empty batch.
                            if (acceptedFiles.Count > 0)
                            {
                                HandleDroppedFiles(acceptedFiles);
                            }
                        }
                    }

                    /// <summary>
                    /// Sorts the given files into PDFs, .sdam macro files and everything else. It
                    /// creates PDFs from the third group after the options prompt, opens the
                    /// created and dropped PDFs together, offers them to the MRU list and finally
                    /// launches a macro.
                    /// </summary>
                    private void HandleDroppedFiles(List<string> sources)
                    {
                        // Both the UI update push and the disabled commands are undone on the
                        // early cancel return and again at the normal end.
                        PushUIUpdate();
                        DisableCommands();

                        var unique = new List<string>();

                        var pdfs = new List<string>();
                        var createPDFs = new List<string>();
                        var macros = new List<string>();

                        foreach (var source in sources)
                        {
                            // The duplicate key is the lower-cased path with its extension
                            // replaced, so C:\a\Report.docx and C:\a\REPORT.pdf give the same key.
                            // Only the first of such files in the list is kept, whatever its type.
                            string duplicateKey = Path.ChangeExtension(source.ToLower(), "");
                            if (!unique.Contains(duplicateKey))
                            {
                                unique.Add(duplicateKey);

                                // Extensions compare upper-case, so ".pdf" and ".Pdf" both count
                                // as PDFs. Anything that is neither PDF nor SDAM, including
                                // unknown types, is sent to PDF creation.
                                string extension = Path.GetExtension(source).ToUpperInvariant();
                                if (extension == ".PDF")
                                {
                                    pdfs.Add(source);
                                }
                                else if (extension == ".SDAM")
                                {
                                    macros.Add(source);
                                }
                                else
                                {
                                    createPDFs.Add(source);
                                }
                            }
                        }

                        var opened = new List<string>();

                        bool proceed = true;

                        if (createPDFs.Count > 0)
                        {
                            // The options prompt appears only when there is something to create. A
                            // non-OK answer sets proceed to false, which skips creation and also
                            // skips opening the dropped PDFs, but macros below still run.
                            proceed = (PromptForPDFOptions(createPDFs) == DialogResult.OK);

                            if (proceed)
                            {
                                var results = CreatePDF(createPDFs);

                                // Only outputs whose final status is Success are opened;
                                // PostProcessPDF can replace an entry with a failure status.
                                foreach (var pair in results)
                                {
                                    if (pair.Value == SolidFramework.Converters.Plumbing.ConversionStatus.Success)
                                    {
                                        opened.Add(pair.Key);
                                    }
                                }
                            }
                        }

                        if (proceed)
                        {
                            // Dropped PDFs are appended after the created ones, so the viewer
                            // receives the created files first.
                            foreach (var pdf in pdfs)
                            {
                                opened.Add(pdf);
                            }

                            if (opened.Count > 0)
                            {
                                // Cancel here means the save offer for the current viewer document
                                // was cancelled. The method then restores commands and UI and
                                // returns without adding to the MRU list or launching macros.
                                if (OpenPDFFilesInViewer(opened) == System.Windows.Forms.DialogResult.Cancel)
                                {
                                    EnableCommands();
                                    PopUIUpdate(true);
                                    return;
                                }
                            }

                            // OfferToMRU is reached even when nothing was opened, with an empty
                            // list.
                            OfferToMRU(opened);
                        }

                        EnableCommands();
                        PopUIUpdate(true);

                        // Macros run only after commands and UI are restored. Only the first .sdam
                        // file of the batch is launched, and any further ones are ignored.
                        if (macros.Count > 0)
                        {
                            // The engine is activated and attached to this form only the first
                            // time. Later drops just launch the macro on the already active
                            // engine.
                            if (!App.MacroEngine.IsActive)
                            {
                                App.MacroEngine.IsActive = true;
                                App.MacroForm.Attach(this);
                                App.MacroEngine.Instance.SetCurrentForm(this, this.GetSurrogateButtons());
                            }

                            App.MacroEngine.Instance.LaunchMacro(macros[0]);
                        }
                    }

                    private void ShowStartPage()
                    {
                    }

                    /// <summary>
                    /// Wraps one path and its status in a single-entry dictionary and defers to the
                    /// dictionary overload, which returns the post-processed status for that path.
                    /// </summary>
                    private Dictionary<string, SolidFramework.Converters.Plumbing.ConversionStatus> PostProcessPDF(string path, SolidFramework.Converters.Plumbing.ConversionStatus status, bool createPDFAAlways, SolidFramework.Plumbing.ValidationMode validationMode)
                    {
                        var paths = new Dictionary<string, SolidFramework.Converters.Plumbing.ConversionStatus>();
                        paths.Add(path, status);

                        return PostProcessPDF(paths, createPDFAAlways, validationMode);
                    }

                    /// <summary>
                    /// Rewrites every PDF in paths in place. It first applies the stored options to
                    /// each file. Then it either converts each file to PDF/A, or runs OCR on files
                    /// with scanned pages and adds the trial watermark. Finally it reloads the
                    /// viewer if it shows one of the files. Incoming statuses are ignored: every
                    /// key is processed and starts as Success. Only a failed PDF/A conversion
                    /// lowers a status, while a failed OCR or watermark transform throws instead.
                    /// </summary>
                    private Dictionary<string, SolidFramework.Converters.Plumbing.ConversionStatus> PostProcessPDF(Dictionary<string, SolidFramework.Converters.Plumbing.ConversionStatus> paths, bool createPDFAAlways, SolidFramework.Plumbing.ValidationMode validationMode)
                    {
                        // The creator text is the product name followed by the complete version in
                        // parentheses; it is handed to ApplyOptions for every file.
                        var creator = string.Format("{0} ({1})", app.ProductName, app.CompleteVersion);
                        var results = new Dictionary<string, SolidFramework.Converters.Plumbing.ConversionStatus>();

                        foreach (var pair in paths)
                        {
                            string fullPath = pair.Key;
                            // Dictionary keys are unique, so this Add cannot collide.
                            results.Add(fullPath, SolidFramework.Converters.Plumbing.ConversionStatus.Success);

                            // solidProcess is a form field that holds the running operation only
                            // for the duration of that operation and is cleared right after it.
                            solidProcess = new SolidProcess(this);
                            solidProcess.ApplyOptions(fullPath, App.Options.OptionsStorage.Current, creator);
                            solidProcess = null;
                        }

                        string password = string.Empty;
                        // A password is needed only when the stored options encrypt output. It is
                        // used below to reopen each file and to reload the viewer.
                        if (App.Options.OptionsStorage.Current.SecurityEncryptionAlgorithm != SolidFramework.Pdf.EncryptionAlgorithm.None)
                        {

                            if (!string.IsNullOrEmpty(App.Options.OptionsStorage.Current.DocumentPassword))
                            {
                                password = App.Security.GetUnsecuredString(App.Options.OptionsStorage.Current.DocumentPassword);
                            }

                            if (!string.IsNullOrEmpty(App.Options.OptionsStorage.Current.PermissionsPassword))
                            {
                                // This is assigned after the document password, so when both
                                // passwords are set the permissions password is the one used.
                                password = App.Security.GetUnsecuredString(App.Options.OptionsStorage.Current.PermissionsPassword);
                            }
                        }

                        // With createPDFAAlways, a single PDF/A converter does conversion and OCR
                        // per file. Otherwise an OCR transformer runs on scanned files only,
                        // followed by a separate watermark pass.
                        if (createPDFAAlways)
                        {
                            using (var converter = new SolidFramework.Converters.PdfToPdfAConverter())
                            {
                                converter.ShowWarnings = false;
                                converter.ValidationMode = validationMode;
                                converter.ValidateOnly = false;

                                // Overwrite mode is required because each converted file is
                                // written back to the path it was read from.
                                converter.OverwriteMode = SolidFramework.Plumbing.OverwriteMode.Overwrite;

                                converter.OcrAutoRotate = true;
                                converter.OcrEngine = App.Options.OptionsStorage.Current.RecoveryEngine;

                                // The base OCR image compression is Jpeg when Optimize is on and
                                // FaxCcit4 otherwise. Any scanOptimization other than FromSettings
                                // overrides it below.
                                if (App.Options.OptionsStorage.Current.Optimize)
                                {
                                    converter.OcrImageCompression = SolidFramework.Imaging.Plumbing.ImageCompression.Jpeg;
                                }
                                else
                                {
                                    converter.OcrImageCompression = SolidFramework.Imaging.Plumbing.ImageCompression.FaxCcit4;
                                }


                                // Color maps to Jpeg, Gray to FlatePng and Bitonal to Jbig2. Any
                                // other value has no case, so the Optimize-based choice stays in
                                // effect.
                                if (scanOptimization != SolidFramework.Imaging.ImageType.FromSettings)
                                {
                                    switch (scanOptimization)
                                    {
                                        case SolidFramework.Imaging.ImageType.Color:
                                            converter.OcrImageCompression = SolidFramework.Imaging.Plumbing.ImageCompression.Jpeg;
                                            break;
                                        
                                        case SolidFramework.Imaging.ImageType.Gray:
                                            converter.OcrImageCompression = SolidFramework.Imaging.Plumbing.ImageCompression.FlatePng;
                                            break;

                                        case SolidFramework.Imaging.ImageType.Bitonal:
                                            converter.OcrImageCompression = SolidFramework.Imaging.Plumbing.ImageCompression.Jbig2;
                                            break;
                                        
                                    }
                                }

                                // The final compression choice is logged, which is the only record
                                // of which branch won.
                                SolidFramework.Plumbing.Logging.Instance.WriteLine("PostProcessPDF PdfToPdfAConverter using " +
                                    converter.OcrImageCompression.ToString() + " for compression.");

                                converter.TextWatermark = GetTrialTextWatermark();

                                // Searchable OCR also sets the configured language. Graphical OCR
                                // leaves the converter's language untouched.
                                if (App.Options.OptionsStorage.Current.PdfAAddSearchableLayer)
                                {
                                    converter.OcrType = SolidFramework.Converters.Plumbing.OcrType.Searchable;
                                    converter.OcrLanguage = App.Options.OptionsStorage.Current.OcrLanguageID;
                                }
                                else
                                {
                                    converter.OcrType = SolidFramework.Converters.Plumbing.OcrType.Graphical;
                                }

                                foreach (var pair in paths)
                                {
                                    string fullPath = pair.Key;

                                    // The converter is reused for all files, so its source list is
                                    // cleared first. That way Results should describe only this
                                    // file.
                                    converter.ClearSourceFiles();
                                    converter.AddSourceFile(fullPath);
                                    solidProcess = new SolidProcess(converter, this);
                                    // The converted output is written to fullPath, the same path
                                    // as the source file.
                                    solidProcess.ConvertTo(fullPath, true);
                                    solidProcess = null;

                                    // Exactly one result is expected. Success or WithWarnings
                                    // keeps the Success entry, any other status is copied into
                                    // results, and a result count other than one records
                                    // InternalError.
                                    var ok = converter.Results.Count == 1;
                                    if (ok)
                                    {
                                        ok = converter.Results[0].Status == SolidFramework.Converters.Plumbing.ConversionStatus.Success ||
                                                converter.Results[0].Status == SolidFramework.Converters.Plumbing.ConversionStatus.WithWarnings;
                                        if (!ok)
                                        {
                                            results[fullPath] = converter.Results[0].Status;
                                        }
                                    }
                                    else
                                    {
                                        results[fullPath] = SolidFramework.Converters.Plumbing.ConversionStatus.InternalError;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The OCR transformer gets the same compression rules as the converter
                            // above. Unlike the converter, it receives the OCR language even when
                            // the type is Graphical.
                            var transformer = new SolidFramework.Pdf.Transformers.OcrTransformer();
                            transformer.OcrAutoRotate = true;
                            transformer.OcrEngine = App.Options.OptionsStorage.Current.RecoveryEngine;

                             transformer.OcrType =
                                App.Options.OptionsStorage.Current.PdfAAddSearchableLayer ?
                                    SolidFramework.Converters.Plumbing.OcrType.Searchable :
                                    SolidFramework.Converters.Plumbing.OcrType.Graphical;
                            transformer.OcrLanguage = App.Options.OptionsStorage.Current.OcrLanguageID;

                            if (App.Options.OptionsStorage.Current.Optimize)
                            {
                                transformer.OcrImageCompression = SolidFramework.Imaging.Plumbing.ImageCompression.Jpeg;
                            }
                            else
                            {
                                transformer.OcrImageCompression = SolidFramework.Imaging.Plumbing.ImageCompression.FaxCcit4;
                            }

                            // One SolidProcess wraps this transformer for every file in the OCR
                            // loop below.
                            solidProcess = new SolidProcess(transformer, this);

                            if (scanOptimization != SolidFramework.Imaging.ImageType.FromSettings)
                            {
                                switch (scanOptimization)
                                {
                                    case SolidFramework.Imaging.ImageType.Color:
                                        transformer.OcrImageCompression = SolidFramework.Imaging.Plumbing.ImageCompression.Jpeg;
                                        break;

                                    case SolidFramework.Imaging.ImageType.Gray:
                                        transformer.OcrImageCompression = SolidFramework.Imaging.Plumbing.ImageCompression.FlatePng;
                                        break;

                                    case SolidFramework.Imaging.ImageType.Bitonal:
                                        transformer.OcrImageCompression = SolidFramework.Imaging.Plumbing.ImageCompression.Jbig2;
                                        break;

                                }
                            }

                            SolidFramework.Plumbing.Logging.Instance.WriteLine("PostProcessPDF OCRTransformer using " +
                                transformer.OcrImageCompression.ToString() + " for compression.");

                            // Each file is reopened with the password from the options. Only files
                            // with at least one scanned page are transformed and saved optimized
                            // over themselves; other files are left as they are.
                            foreach (var pair in paths)
                            {
                                string fullPath = pair.Key;

                                using (var document = new SolidFramework.Pdf.PdfDocument(fullPath))
                                {
                                    document.Open(password);

                                    bool hasScans = false;
                                    // The page scan stops at the first scanned page, because one
                                    // is enough to require OCR.
                                    foreach (var page in document.GetPages())
                                    {
                                        if (page.IsScanned)
                                        {
                                            hasScans = true;
                                            break;
                                        }
                                    }

                                    if (hasScans)
                                    {
                                        solidProcess.Transform(document);
                                        // A failed transform throws InvalidOperationException
                                        // before saving. That ends the whole loop, and later files
                                        // are not processed.
                                        if (solidProcess.TransformationResult.Status == SolidFramework.Interop.NativeError.SUCCESS)
                                        {
                                            document.SaveOptimizedAs(fullPath, SolidFramework.Plumbing.OverwriteMode.Overwrite);
                                        }
                                        else
                                        {
                                            throw new InvalidOperationException();
                                        }
                                    }
                                }
                            }

                            // The watermark runs as a second pass over every file after OCR. It is
                            // skipped entirely when GetTrialTextWatermark returns null.
                            var watermarkTransformer = new SolidFramework.Pdf.Transformers.TextWatermarkTransformer();
                            watermarkTransformer.TextWatermark = GetTrialTextWatermark();

                            if (watermarkTransformer.TextWatermark != null)
                            {
                                solidProcess = new SolidProcess(watermarkTransformer, this);

                                foreach (var pair in paths)
                                {
                                    string fullPath = pair.Key;

                                    using (var document = new SolidFramework.Pdf.PdfDocument(fullPath))
                                    {
                                        document.Open(password);

                                        solidProcess.Transform(document);
                                        // As in the OCR pass, a failed transform throws and skips
                                        // saving this file and the rest.
                                        if (solidProcess.TransformationResult.Status == SolidFramework.Interop.NativeError.SUCCESS)
                                        {
                                            document.SaveAs(fullPath, SolidFramework.Plumbing.OverwriteMode.Overwrite);
                                        }
                                        else
                                        {
                                            throw new InvalidOperationException();
                                        }
                                    }
                                }
                            }

                            solidProcess = null;
                            transformer = null;
                        }

                        // Paths are compared lower-cased, so a difference in case still counts as
                        // the open document. IsUntitled is read before Reload and written back
                        // after it, so a combined document marked untitled stays untitled.
                        if (pdfViewer1.OriginalPath != null)
                        {
                            // reload the active document if it's part of the set we just postprocessed
                            foreach (var pair in paths)
                            {
                                string fullPath = pair.Key;

                                if (fullPath.ToLower() == pdfViewer1.OriginalPath.ToLower() )
                                {
                                    bool untitled = pdfViewer1.Model.IsUntitled;
                                    pdfViewer1.Reload(password);
                                    pdfViewer1.Model.IsUntitled = untitled;
                                    break;
                                }
                            }
                        }

                        return results;
                    }

                    /// <summary>
                    /// Builds one PDF per input file in a single output folder, named after the
                    /// source with a .pdf extension. Existing targets are handled by the overwrite
                    /// option or a prompt. All created files are then post-processed together. The
                    /// result maps each created path to its status. A cancel at any file stops the
                    /// rest of the batch.
                    /// </summary>
                    private Dictionary<string, SolidFramework.Converters.Plumbing.ConversionStatus> CreatePDF(IList<string> paths)
                    {
                        // scanOptimization is reset before the empty check, so even an empty call
                        // leaves post-processing on settings-based compression.
                        scanOptimization = SolidFramework.Imaging.ImageType.FromSettings;

                        var results = new Dictionary<string, SolidFramework.Converters.Plumbing.ConversionStatus>();

                        var created = new List<string>();

                        if (paths.Count == 0)
                        {
                            return results;
                        }

                        // Only the first file's directory is passed to GetOutputDirectory, and the
                        // folder it returns is used for every file in the batch.
                        var sourcePath = Path.GetDirectoryName(paths[0]);

                        var outputDirectory = App.Options.OptionsStorage.GetOutputDirectory(
                            App.Options.OptionsStorage.Current.CreateTargetFolderList,
                            App.Options.OptionsStorage.Current.CreateCurrentSelectedFolder,
                            sourcePath,
                            false);

                        // result and forAllFiles live outside the loop. Once "do for all" is
                        // ticked, the last answer is reused for every later existing target
                        // without asking.
                        DialogResult result = DialogResult.OK;
                        bool forAllFiles = false;

                        foreach (var path in paths)
                        {
                            PagesModel model = null;
                            try
                            {
                                bool cancel = false;

                                model = new PagesModel();
                                model.OwnerForm = this;
                                model.PopupTitle = this.pdfViewer1.PopupTitle;
                                model.CreatorOptionsRequest += general_CreatorOptionsRequest;
                                // A fresh pages model loads the source file. Zero pages counts as
                                // cancel, which also stops the remaining files.
                                model.InsertRange(0, path, App.Options.OptionsStorage.Current.PdfACreateAlways);

                                if (model.Count == 0)
                                {
                                    cancel = true;
                                }

                                bool overwrite = true;

                                // For example, C:\in\Report.docx becomes Report.pdf inside
                                // outputDirectory.
                                var proposed = Path.GetFileName(Path.ChangeExtension(path, ".pdf"));
                                proposed = Path.Combine(outputDirectory, proposed);

                                // With CreateOverwrite set, an existing target is deleted without
                                // asking; otherwise the user decides per file or once for all.
                                if (System.IO.File.Exists(proposed) && !cancel)
                                {
                                    if (!App.Options.OptionsStorage.Current.CreateOverwrite)
                                    {
                                        overwrite = false;

                                        // we may already have been told to do for all
                                        if (!forAllFiles)
                                        {
                                            var mbox = new SolidFramework.Forms.SolidMessageBox(this);
                                            mbox.Content = SolidFramework.Plumbing.Utilities.ProcessResourceTags(
                                                @global.AlreadyExists_Question, proposed);
                                            mbox.Text = pdfViewer1.PopupTitle;
                                            mbox.Buttons = MessageBoxButtons.YesNoCancel;
                                            mbox.MessageIcon = MessageBoxIcon.Asterisk;
                                            // The "do for all" checkbox is offered only when more
                                            // than one file is being created.
                                            if (paths.Count > 1)
                                            {
                                                mbox.CheckBoxText = @global.DoForAllFiles;
                                            }
                                            result = mbox.Execute();
                                            forAllFiles = mbox.CheckBoxChecked;
                                        }

                                        // Cancel stops the batch and Yes overwrites. No opens a
                                        // save dialog for another name, where OK overwrites the
                                        // chosen path and Cancel stops the batch. With "do for
                                        // all" and No, that save dialog appears for each later
                                        // existing target.
                                        switch (result)
                                        {
                                            case DialogResult.Cancel:
                                                cancel = true;
                                                break;

                                            case DialogResult.No:
                                                var dlg = new SolidFramework.Forms.SolidSaveFileDialog(this);
                                                dlg.Filter = @global.ImportFileFilter;
                                                dlg.InitialDirectory = Path.GetDirectoryName(proposed);
                                                dlg.FileName = Path.GetFileName(proposed);
                                                var saveResult = dlg.ShowDialog();
                                                switch (saveResult)
                                                {
                                                    case DialogResult.Cancel:
                                                        cancel = true;
                                                        break;

                                                    case DialogResult.OK:
                                                        proposed = dlg.FileName;
                                                        overwrite = true;
                                                        break;
                                                }
                                                break;

                                            case DialogResult.Yes:
                                                overwrite = true;
                                                break;
                                        }

                                    }

                                    // The target is deleted before saving. If deletion fails, the
                                    // batch is cancelled. The delete also applies to a name picked
                                    // in the save dialog.
                                    if (overwrite && !FileDelete(proposed))
                                    {
                                        cancel = true;
                                    }
                                }

                                if (overwrite && !cancel)
                                {
                                    // Each page index from 0 to Count-1 is selected before Save.
                                    for (int i = 0; i < model.Count; i++)
                                    {
                                        model.Selection.Add(i);
                                    }
                                    model.Save(proposed, true);

                                    // created holds lower-cased paths, so two sources with the
                                    // same output name, such as report.doc and report.rtf, give
                                    // one entry. The later save still replaces the file but adds
                                    // no second entry.
                                    if (!created.Contains(proposed.ToLower()))
                                    {
                                        results.Add(proposed, SolidFramework.Converters.Plumbing.ConversionStatus.Success);
                                        created.Add(proposed.ToLower());
                                    }
                                }

                                // The model is closed and disposed, then set to null, so the catch
                                // block does not dispose it a second time.
                                model.Close();
                                model.Dispose();
                                model = null;

                                if (cancel)
                                {
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                                // Any exception for a file, including one raised while loading it,
                                // shows an "Unsupported file type" message. The loop then
                                // continues with the next file, which gets no entry in results.
                                if (model != null)
                                {
                                    model.Close();
                                    model.Dispose();
                                }

                                var mb = new SolidFramework.Forms.SolidMessageBox(this);
                                mb.Content = "Unsupported file type " + path;
                                mb.Text = pdfViewer1.PopupTitle;
                                mb.Buttons = MessageBoxButtons.OK;
                                mb.MessageIcon = MessageBoxIcon.Asterisk;
                                mb.Execute();
                            }
                        }

                        // Post-processing runs once over all created files, and only when at least
                        // one exists. Its statuses replace the Success entries.
                        if (results.Count > 0)
                        {
                            bool createPDFAAlways = App.Options.OptionsStorage.Current.PdfACreateAlways;
                            SolidFramework.Plumbing.ValidationMode validationMode = App.Options.OptionsStorage.Current.PdfAValidationMode;
                            results = PostProcessPDF(results, createPDFAAlways, validationMode);
                        }

                        return results;
                    }
                    /// <summary>
                    /// Chooses the options dialog's panels from the file types. The PowerPoint
                    /// panel is added only when every file is .pptx or .ppt, and the Word panel
                    /// only when every file is .docx, .doc, .rtf or .txt. Mixed or other types open
                    /// on PDFCreate. When prompting is off, OK is returned without showing
                    /// anything.
                    /// </summary>
                    private DialogResult PromptForPDFOptions(IList<string> paths)
                    {
                        bool isPowerPoint = true;
                        bool isWord = true;

                        foreach (string path in paths)
                        {
                            var s = Path.GetExtension(path).ToUpperInvariant();
                            switch (s)
                            {
                                case ".DOCX":
                                case ".DOC":
                                case ".RTF":
                                case ".TXT":
                                    {
                                        isPowerPoint = false;
                                        break;
                                    }
                                case ".PPTX":
                                case ".PPT":
                                    {
                                        isWord = false;
                                        break;
                                    }
                                default:
                                    {
                                        isPowerPoint = false;
                                        isWord = false;
                                        break;
                                    }
                            }
                        }

                        App.Options.OptionPanels initialPanel = App.Options.OptionPanels.PDFCreate;
                        App.Options.OptionPanels visiblePanels = App.Options.OptionPanels.General | App.Options.OptionPanels.Load | App.Options.OptionPanels.PDFCreate;

                        if (isPowerPoint)
                        {
                            initialPanel = App.Options.OptionPanels.PowerPoint;
                            visiblePanels |= App.Options.OptionPanels.PowerPoint;
                        }

                        // Word is checked last. For an empty list, where both flags stay true,
                        // Word becomes the initial panel and both extra panels are visible.
                        if (isWord)
                        {
                            initialPanel = App.Options.OptionPanels.Word;
                            visiblePanels |= App.Options.OptionPanels.Word;
                        }

                        if (App.Options.OptionsStorage.Current.CreatePromptforOptions)
                        {
                            return ShowOptions(initialPanel, visiblePanels);
                        }

                        return DialogResult.OK;
                    }

                    /// <summary>
                    /// Runs the interactive creation flow: file selection, options prompt, save
                    /// offer for the current document, CreatePDF, then opening of the successful
                    /// outputs. Every early exit re-enables commands.
                    /// </summary>
                    private void CreatePDFUI()
                    {
                        DisableCommands();

                        var dlg = new SolidFramework.Forms.SolidOpenFileDialog(this);
                        dlg.Multiselect = true;
                        dlg.Filter = SolidFramework.SolidEnvironment.GetSupportedFileFilters(true, ".pdf");
                        // Filter fields are separated by '|', so the pipe count plus one gives the
                        // number of fields, and half of that gives the number of filters.
                        // FilterIndex is 1-based, so this selects the last filter. For example,
                        // "A|*.a|B|*.b" has 3 pipes, count 4 and index 2.
                        int count = 1;
                        foreach (char c in dlg.Filter)
                        {
                            if (c == '|')
                            {
                                count++;
                            }
                        }

                        dlg.FilterIndex = count / 2;

                        if (dlg.ShowDialog() != DialogResult.OK)
                        {
                            EnableCommands();
                            return;
                        }

                        if (dlg.FileNames.Length == 0)
                        {
                            EnableCommands();
                            return;
                        }


                        if (PromptForPDFOptions(dlg.FileNames) != DialogResult.OK)
                        {
                            EnableCommands();
                            return;
                        }

                        // The save offer for the current document comes after options. Cancel
                        // there aborts before any PDF is created.
                        if (pdfViewer1.OfferSaveIfModified() == DialogResult.Cancel)
                        {
                            EnableCommands();
                            return;
                        }


                        var results = CreatePDF(dlg.FileNames);

                        var opened = new List<string>();

                        foreach (var pair in results)
                        {
                            if (pair.Value == SolidFramework.Converters.Plumbing.ConversionStatus.Success)
                            {
                                opened.Add(pair.Key);
                            }
                        }

                        // The open result is not checked. An empty list makes OpenPDFFilesInViewer
                        // return OK without doing anything.
                        OpenPDFFilesInViewer(opened);

                        EnableCommands();
                    }

                    private void pdfViewer1_OpenClicked(object sender, EventArgs e)
                    {
                        // BeginInvoke defers the open until after this click handler returns.
                        BeginInvoke(new MethodNoArguments(DoOpenFilesMultiple));
                    }

                    /// <summary>
                    /// Shows the open dialog in single or multiple mode. A non-OK dialog result is
                    /// returned unchanged; otherwise the result of opening the files in the viewer
                    /// is returned.
                    /// </summary>
                    private DialogResult OpenPDFFiles(bool multiple)
                    {
                        DisableCommands();

                        var dlg = new SolidFramework.Forms.SolidOpenFileDialog(this);
                        dlg.Filter = @global.ImportFileFilter;
                        dlg.Multiselect = multiple;
                        var result = dlg.ShowDialog();
                        if (result != DialogResult.OK)
                        {
                            EnableCommands();
                            return result;
                        }

                        scanOptimization = SolidFramework.Imaging.ImageType.FromSettings;

                        var list = new List<string>();
                        list.AddRange(dlg.FileNames);
                        result = OpenPDFFilesInViewer(list);

                        EnableCommands();
                        return result;
                    }

                    /// <summary>
                    /// An empty list returns OK with no effect. Otherwise the method offers to save
                    /// the current document and returns Cancel if that is cancelled. It then opens
                    /// all paths under a wait cursor, hides the viewer if nothing loaded, updates
                    /// the file list and offers the paths to the MRU list.
                    /// </summary>
                    private DialogResult OpenPDFFilesInViewer(List<string> paths, bool minimize = false)
                    {
                        if (paths.Count > 0)
                        {
                            if (pdfViewer1.OfferSaveIfModified() == DialogResult.Cancel)
                            {
                                return DialogResult.Cancel;
                            }

                            PushUIUpdate();
                            DisableCommands();

                            scanOptimization = SolidFramework.Imaging.ImageType.FromSettings;

                            using (new BelsaTra.App.WaitCursor())
                            {
                                pdfViewer1.OpenPDFFiles(paths);
                            }

                            // A null model or one with no pages means nothing was loaded, so the
                            // viewer is hidden.
                            if (pdfViewer1.Model == null || pdfViewer1.Model.Count == 0)
                            {
                                pdfViewer1.Hide();
                            }
                            else
                            {
                                if (paths.Count != pdfViewer1.FileList.Items.Count)
                                {
                                    // we have a file list with some files missing - these are previously opened ones...
                                    // it means the user opened a folder which had the same name as an open file or closed folder..

                                    string fullPath;

                                    foreach (ListViewItem item in pdfViewer1.FileList.Items)
                                    {
                                        fullPath = ((SolidFramework.Forms.FileListData)item.Tag).Path;

                                        foreach (var path in paths)
                                        {
                                            // Paths are compared upper-cased. The second column is
                                            // blanked for each list item whose path is among those
                                            // just opened.
                                            if (fullPath.ToUpperInvariant() == path.ToUpperInvariant())
                                            {
                                                if (!string.IsNullOrEmpty(item.SubItems[1].Text))
                                                {
                                                    item.SubItems[1].Text = string.Empty;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Commands and UI are restored before the MRU update and the bad-item
                            // check below.
                            EnableCommands();
                            PopUIUpdate(true);

                            OfferToMRU(paths);

                            // If the list holds exactly one item and that item is flagged BadItem,
                            // the whole list is cleared.
                            if (pdfViewer1.FileList.Items.Count == 1)
                            {
                                var data = pdfViewer1.FileList.Items[0].Tag as SolidFramework.Forms.FileListData;
                                if (data.BadItem)
                                {
                                    pdfViewer1.FileList.Items.Clear();
                                }
                            }
                        }

                        return DialogResult.OK;
                    }

                    /// <summary>
                    /// Combines the chosen files into one document. A worker thread inserts each
                    /// file into the viewer while a modal progress form is shown, then saves the
                    /// result. Afterwards the document is marked untitled and post-processed.
                    /// </summary>
                    private void CombinePDFUI()
                    {
                        scanOptimization = SolidFramework.Imaging.ImageType.FromSettings;

                        DisableCommands();

                        var dlg = new App.CombineDialog();
                        dlg.Filter = SolidFramework.SolidEnvironment.GetSupportedFileFilters(true);
                        dlg.OptionsButton.Click += new EventHandler(OptionsButton_Click);

                        if (dlg.ShowDialog(this) != DialogResult.OK)
                        {
                            EnableCommands();
                            return;
                        }

                        var paths = dlg.FileNames;

                        if (paths.Count == 0)
                        {
                            EnableCommands();
                            return;
                        }

                        if (PromptForPDFOptions(paths) != DialogResult.OK)
                        {
                            EnableCommands();
                            return;
                        }

                        // Open files are closed before combining; a Cancel from that step aborts.
                        if (CloseAllFiles() == DialogResult.Cancel)
                        {
                            EnableCommands();
                            return;
                        }

                        combineProgress = new SolidFramework.Forms.ProgressForm();
                        combineProgress.DockControl = dockControl;
                        // The maximum is the file count plus 2. DoCombine advances once per file
                        // and once after saving, so 3 files give a maximum of 5 and a final
                        // position of 4 before Finished is called.
                        combineProgress.SetMaximum(paths.Count + 2);
                        combineProgress.SetPosition(0);
                        // These are fields because the static DoCombine reads them through the
                        // MainForm passed as the thread argument.
                        combinePaths = paths;

                        combineResults = null;

                        var thread = new System.Threading.Thread(DoCombine);
                        thread.Name = "CombinePDFUI DoCombine";
                        thread.Start(this);

                        // The viewer stays silent while the worker runs, and is un-silenced on
                        // both the cancel and the normal path.
                        pdfViewer1.Silent = true;

                        PushUIUpdate();

                        // ShowDialog blocks until the progress form closes. The loop after it
                        // pumps messages until the worker has exited, so the model is read only
                        // after the worker finishes.
                        combineProgress.ShowDialog(this);

                        while (thread.IsAlive)
                        {
                            System.Windows.Forms.Application.DoEvents();
                            System.Threading.Thread.Sleep(10);
                        }

                        // On cancel, the partially combined file is closed and nothing is
                        // post-processed.
                        if (combineProgress.Cancelled)
                        {
                            CloseFile(true);
                            pdfViewer1.Silent = false;
                            EnableCommands();
                            PopUIUpdate(true);
                            return;
                        }

                        // IsUntitled is set before post-processing, and PostProcessPDF keeps it
                        // across its reload of this same path.
                        pdfViewer1.Model.IsUntitled = true;

                        bool createPDFAAlways = App.Options.OptionsStorage.Current.PdfACreateAlways;
                        SolidFramework.Plumbing.ValidationMode validationMode = App.Options.OptionsStorage.Current.PdfAValidationMode;
                        // Post-processes the path the worker saved to. Since that is the viewer's
                        // own path, PostProcessPDF reloads it afterwards.
                        combineResults = PostProcessPDF(pdfViewer1.OriginalPath, SolidFramework.Converters.Plumbing.ConversionStatus.Success,
                            createPDFAAlways, validationMode);
                        pdfViewer1.Silent = false;
                        pdfViewer1.Show();
                        EnableCommands();
                        PopUIUpdate(true);
                    }

                    /// <summary>
                    /// Runs on the worker thread. Each file is appended at the end of the model,
                    /// with progress advanced and cancel checked after each insert. The model is
                    /// then saved to the viewer's OriginalPath, progress advances once more, and
                    /// Finished is called unless cancelled.
                    /// </summary>
                    private static void DoCombine(object arguments)
                    {
                        var me = arguments as MainForm;

                        int position = 0;

                        foreach (var path in me.combinePaths)
                        {
                            // The insert position is the current page count, or 0 before any model
                            // exists, so each file's pages follow the previous file's pages.
                            int insertPosition = 0;
                            if (me.pdfViewer1.Model != null)
                            {
                                insertPosition = me.pdfViewer1.Model.Count;
                            }

                            bool createPDFAAlways = App.Options.OptionsStorage.Current.PdfACreateAlways;
                            me.pdfViewer1.InsertFile(insertPosition, path, createPDFAAlways, false);

                            position++;
                            me.combineProgress.SetPosition(position);

                            if (me.combineProgress.Cancelled)
                            {
                                return;
                            }
                        }

                        // IsUntitled is false only for the duration of the Save, then set back to
                        // true.
                        me.pdfViewer1.Model.IsUntitled = false;
                        var pdfPath = me.pdfViewer1.OriginalPath;
                        me.pdfViewer1.Save(pdfPath);
                        me.pdfViewer1.Model.IsUntitled = true;

                        position++;
                        me.combineProgress.SetPosition(position);

                        // A cancel seen after saving skips Finished; CombinePDFUI then closes the
                        // file.
                        if (me.combineProgress.Cancelled)
                        {
                            return;
                        }

                        me.combineProgress.Finished();
                    }

                    private void OptionsButton_Click(object sender, EventArgs e)
                    {
                        // BeginInvoke defers the options dialog until after the Options button's
                        // click handler has returned.
                        BeginInvoke(new MethodNoArguments(DoOptionsButton));
                    }

                    private void DoOptionsButton()
                    {
                        // Shows every creation panel, including both PowerPoint and Word,
                        // whichever files are listed. The dialog result is ignored.
                        ShowOptions(App.Options.OptionPanels.PDFCreate,
                            App.Options.OptionPanels.General |
                            App.Options.OptionPanels.Load |
                            App.Options.OptionPanels.PDFCreate |
                            App.Options.OptionPanels.PowerPoint |
                            App.Options.OptionPanels.Word);
                    }

                }
            }
