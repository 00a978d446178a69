/*
 * Plans, runs and finishes conversions for one converter type. BuildPathSets fills pathSets with
 * one source and output pair per file, asking before it overwrites. ProcessJobs submits every
 * unfinished pair with an envelope built from the stored options, waits under a modal progress
 * dialog and copies the results to their output paths. When ProcessJobs returns false,
 * PromptForPasswords collects passwords for the pairs still open, and a second ProcessJobs call
 * resubmits only those. OfferLaunch then opens what was copied; since pathSets is the state all
 * these calls share, BuildPathSets must run first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using BelsaTra.App.Options;
using SolidFramework.Converters.Plumbing;
using SolidFramework.Forms;
using SolidFramework.Services;
using SolidFramework.Services.Plumbing;

namespace BelsaTra.Program
{
    /// <summary>
    /// Runs a conversion of the current file (a temporary copy of it) or, in batch mode, of every good file
    /// of the file list: one job each with the stored options, under a progress dialog; the outputs are
    /// copied to the output folder with the converter type's extension.
    /// </summary>
    public class SolidJobManager
    {
        /// <summary>
        /// Parent of every dialog shown here, and the source of the viewer's current file index,
        /// its popup title and the trial watermark.
        /// </summary>
        private readonly MainForm owner;
        private readonly ListView fileList;
        private readonly ConverterType converterType;
        private readonly bool batchMode;
        /// <summary>
        /// One entry per planned job; BuildPathSets fills it and every later call reads it.
        /// </summary>
        private readonly List<PathSet> pathSets = new List<PathSet>();

        public SolidJobManager(MainForm owner, ListView fileList, ConverterType converterType, bool batchMode)
        {
            this.owner = owner;
            this.fileList = fileList;
            this.converterType = converterType;
            this.batchMode = batchMode;
            // Stays Pending until ProcessJobs runs, so a caller can tell that no round has run
            // yet.
            LastStatus = JobStatus.Pending;
        }

        /// <summary>The status of the last job that did not simply finish, else Finished.</summary>
        public JobStatus LastStatus { get; private set; }

        /// <summary>
        /// Output extension for the converter type, used both to name the planned outputs and to
        /// find earlier suffixed outputs. Every type not listed gets .pdf, and CreateEnvelope
        /// builds a PDF/A envelope for those types.
        /// </summary>
        private string Extension
        {
            get
            {
                switch (converterType)
                {
                    case ConverterType.PDFtoWord: return ".rtf";
                    case ConverterType.PDFtoPowerPoint: return ".pptx";
                    case ConverterType.PDFtoExcel: return ".xlsx";
                    case ConverterType.PDFtoHTML: return ".html";
                    case ConverterType.PDFtoText: return ".txt";
                    case ConverterType.ExtractData: return ".csv";
                    case ConverterType.ExtractImages: return ".tif";
                    default: return ".pdf";
                }
            }
        }

        /// <summary>Works out source and output of each job, asking before an existing output is replaced.</summary>
        public DialogResult BuildPathSets(string originalPath, bool isUntitled, string tempPath, ref WordDocumentType wordDocumentType, string officeFileName)
        {
            // Cleared first so that a second call plans from scratch instead of appending.
            pathSets.Clear();
            if (!batchMode)
            {
                // The output is named after the Office file name if one is given, else after
                // Untitled or the original path. The job's source is still the temporary copy.
                string name = officeFileName ?? (isUntitled ? @global.UntitledDocument : originalPath);
                string password = null;
                // Takes the password of the file shown in the viewer, if the list holds data for
                // it.
                if (fileList.Items.Count > 0)
                {
                    FileListData data = CurrentData();
                    password = data == null ? null : data.Password;
                }
                // A No answer only skips this file; Cancel stops the whole plan.
                if (Add(tempPath, name, Path.GetDirectoryName(originalPath), isUntitled, password) == DialogResult.Cancel)
                {
                    return DialogResult.Cancel;
                }
            }
            else
            {
                // Bad items, items without FileListData and files that no longer exist are skipped
                // silently. Each file's own folder is passed as sourceDir.
                foreach (ListViewItem item in fileList.Items)
                {
                    FileListData data = item.Tag as FileListData;
                    if (data != null && !data.BadItem && File.Exists(data.Path)
                        && Add(data.Path, data.Path, Path.GetDirectoryName(data.Path), false, data.Password) == DialogResult.Cancel)
                    {
                        return DialogResult.Cancel;
                    }
                }
            }

            // Also returns Cancel when every file was skipped, for example when the user answered
            // No to each one, so the caller never runs an empty batch.
            return pathSets.Count == 0 ? DialogResult.Cancel : DialogResult.OK;
        }

        /// <summary>
        /// Finds the list entry for the viewer's current file. It returns null when the index is
        /// out of range (for example -1) or when the item's Tag is not FileListData.
        /// </summary>
        private FileListData CurrentData()
        {
            int index = owner.PdfViewer.GetCurrentFile();
            return index >= 0 && index < fileList.Items.Count ? fileList.Items[index].Tag as FileListData : null;
        }

        /// <summary>
        /// Plans one job, with the output in the chosen folder named as the name's stem plus
        /// Extension. It returns OK when the job is added, No when the user declined to overwrite
        /// (nothing is added) and Cancel to abort.
        /// </summary>
        private DialogResult Add(string source, string name, string sourceDir, bool isUntitled, string password)
        {
            OptionSettings settings = OptionsStorage.Current;
            string directory = OptionsStorage.GetOutputDirectory(settings.CreateTargetFolderList, settings.CreateCurrentSelectedFolder, sourceDir, isUntitled);
            string output = Path.Combine(directory, Path.GetFileNameWithoutExtension(name) + Extension);
            // The output also counts as existing when suffixed outputs from a multi-output run are
            // present. For name Report.pdf and extension .tif, this matches Report.tif or
            // Report_2.tif.
            bool exists = File.Exists(output) || Directory.GetFiles(directory, Path.GetFileNameWithoutExtension(name) + "_*" + Extension).Length > 0;
            if (exists)
            {
                SolidMessageBox box = new SolidMessageBox(owner);
                box.Content = SolidFramework.Plumbing.Utilities.ProcessResourceTags(@global.AlreadyExists_Question, output);
                box.Text = owner.PdfViewer.PopupTitle;
                box.Buttons = MessageBoxButtons.YesNoCancel;
                box.MessageIcon = MessageBoxIcon.Question;
                // A Yes answer falls through and plans the job, and CopyOutputs later overwrites
                // the existing file.
                switch (box.Execute())
                {
                    case DialogResult.Cancel:
                        return DialogResult.Cancel;
                    case DialogResult.No:
                        return DialogResult.No;
                }
            }

            PathSet set = new PathSet();
            set.Source = source;
            set.Output = output;
            set.Password = password;
            pathSets.Add(set);
            return DialogResult.OK;
        }

        /// <summary>Runs the jobs not done yet; false when one needs a password (PromptForPasswords, then call again).</summary>
        public bool ProcessJobs(SolidFramework.PageRange pageRange, SelectedAreas selectedAreas, Control dockControl, WordDocumentType wordDocumentType)
        {
            JobProcessor processor = new JobProcessor();
            // Holds only the sets submitted in this round; these are the ones examined afterwards
            // and whose envelopes are disposed.
            List<PathSet> running = new List<PathSet>();
            try
            {
                foreach (PathSet set in pathSets)
                {
                    // Sets that ended in an earlier round (converted, failed or cancelled) are not
                    // resubmitted; only sets blocked by a password come back.
                    if (set.Done)
                    {
                        continue;
                    }
                    // A fresh envelope is built each round, carrying any password that
                    // PromptForPasswords has just set.
                    set.Envelope = CreateEnvelope(pageRange, selectedAreas, wordDocumentType);
                    set.Envelope.SourcePath = set.Source;
                    set.Envelope.Password = set.Password;
                    processor.SubmitJob(set.Envelope);
                    running.Add(set);
                }

                bool cancelled;
                using (ProgressForm progress = new ProgressForm())
                {
                    progress.DockControl = dockControl;
                    progress.SetProgressByMultipleJobs(processor);
                    // The dialog is modal and returns when every job has ended or the user
                    // cancels, so the statuses read below are final.
                    progress.ShowDialog(owner);
                    cancelled = progress.Cancelled;
                }
                processor.Close();

                bool finished = true;
                // Reset each round, it ends as the status of the last running set that did not
                // finish cleanly. For example, Finished, PasswordRequired, Finished leaves
                // PasswordRequired.
                LastStatus = JobStatus.Finished;
                foreach (PathSet set in running)
                {
                    JobStatus status = set.Envelope.Status;
                    // Only a job stopped for a password stays open, and not even then after a
                    // cancel, so a cancelled run never leads into password prompts.
                    set.Done = status != JobStatus.PasswordRequired || cancelled;
                    finished &= set.Done;
                    // IncorrectlyTagged jobs still have their outputs copied, while LastStatus
                    // records that status.
                    if (status == JobStatus.Finished || status == JobStatus.IncorrectlyTagged)
                    {
                        CopyOutputs(set);
                    }
                    if (status != JobStatus.Finished)
                    {
                        LastStatus = status;
                    }
                }
                // false tells the caller to call PromptForPasswords and then call this method
                // again.
                return finished;
            }
            finally
            {
                // Runs after CopyOutputs has read OutputPaths, and the envelopes are disposed even
                // if copying throws.
                foreach (PathSet set in running)
                {
                    set.Envelope.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds the job description for the converter type from the stored options. Word output
        /// always drops headers and footers, and annotations convert natively only when the
        /// Annotations option is on. Every other type gets a PDF/A envelope carrying the owner's
        /// trial watermark text.
        /// </summary>
        private JobEnvelope CreateEnvelope(SolidFramework.PageRange pageRange, SelectedAreas selectedAreas, WordDocumentType wordDocumentType)
        {
            OptionSettings settings = OptionsStorage.Current;
            JobEnvelope envelope;
            switch (converterType)
            {
                case ConverterType.PDFtoWord:
                    PdfToWordJobEnvelope word = new PdfToWordJobEnvelope();
                    word.OutputType = wordDocumentType;
                    word.ReconstructionMode = settings.ReconstructionMode;
                    word.GraphicsAsImages = settings.VectorsAsImages;
                    word.AutoRotate = settings.AutoRotate;
                    word.KeepBackgroundColorText = settings.KeepBackgroundColorText;
                    word.KeepInvisibleText = settings.KeepInvisibleText;
                    word.HeaderAndFooterMode = HeaderAndFooterMode.Remove;
                    word.DetectLists = settings.DetectLists;
                    word.DetectTables = settings.DetectTables;
                    word.MarkupAnnotConversionType = settings.Annotations ? MarkupAnnotConversionType.Native : MarkupAnnotConversionType.None;
                    envelope = word;
                    break;
                case ConverterType.PDFtoPowerPoint:
                    envelope = new PdfToPowerPointJobEnvelope();
                    break;
                case ConverterType.PDFtoExcel:
                    PdfToExcelJobEnvelope excel = new PdfToExcelJobEnvelope();
                    excel.SingleSheet = settings.SingleSheet;
                    excel.ConvertContent = settings.ConvertContent;
                    envelope = excel;
                    break;
                case ConverterType.PDFtoHTML:
                    PdfToHtmlJobEnvelope html = new PdfToHtmlJobEnvelope();
                    html.HtmlNavigation = HtmlNavigation.Scroll;
                    html.Images = HtmlImages.Png;
                    envelope = html;
                    break;
                case ConverterType.PDFtoText:
                    PdfToTextJobEnvelope text = new PdfToTextJobEnvelope();
                    text.GraphicsAsImages = settings.VectorsAsImages;
                    text.AutoRotate = settings.AutoRotate;
                    text.KeepBackgroundColorText = settings.KeepBackgroundColorText;
                    text.KeepInvisibleText = settings.KeepInvisibleText;
                    text.Encoding = Encoding.UTF8;
                    text.LineLength = settings.TextLineLength;
                    text.LineTerminator = settings.TextTerminator;
                    envelope = text;
                    break;
                case ConverterType.ExtractData:
                    PdfToDataJobEnvelope data = new PdfToDataJobEnvelope();
                    data.Encoding = Encoding.UTF8;
                    data.LineTerminator = settings.TextTerminator;
                    data.Delimiter = DelimiterOptions.Auto;
                    envelope = data;
                    break;
                case ConverterType.ExtractImages:
                    PdfToImagesJobEnvelope images = new PdfToImagesJobEnvelope();
                    images.ConversionType = ImageConversionType.ExtractImages;
                    images.OutputType = ImageDocumentType.Tiff;
                    envelope = images;
                    break;
                default:
                    PdfToPdfAJobEnvelope pdfA = new PdfToPdfAJobEnvelope();
                    pdfA.ValidationMode = settings.PdfAValidationMode;
                    pdfA.TextWatermark = owner.GetTrialTextWatermark();
                    envelope = pdfA;
                    break;
            }

            // Applied after the switch so that every envelope type gets the caller's page range
            // and areas.
            envelope.PageRange = pageRange;
            envelope.SelectedAreas = selectedAreas;
            envelope.OcrMode = TextRecovery.Automatic;
            envelope.NseMode = settings.TextRecoveryNSE;
            return envelope;
        }

        /// <summary>One output goes to the set's output path; several keep their suffixes ("_2" ...) after its name.</summary>
        private static void CopyOutputs(PathSet set)
        {
            List<string> outputs = set.Envelope.OutputPaths;
            set.Outputs.Clear();
            string sourceName = Path.GetFileNameWithoutExtension(set.Source);
            foreach (string output in outputs)
            {
                string target = set.Output;
                string name = Path.GetFileNameWithoutExtension(output);
                // Example: source Report.pdf with outputs Report_1.tif and Report_2.tif and Output
                // D:\out\Report.tif. The part after Report, such as _1, is appended, giving
                // D:\out\Report_1.tif and D:\out\Report_2.tif. A single output always goes to
                // Output itself, whatever its name.
                if (outputs.Count > 1 && name.StartsWith(sourceName, StringComparison.OrdinalIgnoreCase))
                {
                    target = Path.Combine(Path.GetDirectoryName(set.Output),
                        Path.GetFileNameWithoutExtension(set.Output) + name.Substring(sourceName.Length) + Path.GetExtension(output));
                }
                // The copy overwrites, because Add already had the user agree to replace existing
                // files.
                File.Copy(output, target, true);
                set.Outputs.Add(target);
            }
        }

        /// <summary>Asks for the password of each file whose job needs one; Cancel when the user gives up.</summary>
        public DialogResult PromptForPasswords()
        {
            foreach (PathSet set in pathSets)
            {
                // After ProcessJobs has returned false, the sets that are not Done are exactly
                // those waiting for a password.
                if (set.Done)
                {
                    continue;
                }
                // The dialog names the output file, which in single mode carries the document's
                // name rather than the temporary source's name.
                PasswordForm form = new PasswordForm(Path.GetFileName(set.Output));
                if (form.ShowDialog(owner) != DialogResult.OK)
                {
                    // Passwords entered before the cancel stay on their sets.
                    return DialogResult.Cancel;
                }
                set.Password = form.Password;
            }
            return DialogResult.OK;
        }

        /// <summary>Opens the outputs with their programs when the options ask for it.</summary>
        public void OfferLaunch()
        {
            if (!OptionsStorage.Current.LaunchAssociated)
            {
                return;
            }
            foreach (PathSet set in pathSets)
            {
                foreach (string output in set.Outputs)
                {
                    try
                    {
                        // The file is opened through the shell with its associated program.
                        Process.Start(output);
                    }
                    catch (System.ComponentModel.Win32Exception e)
                    {
                        SolidMessageBox.Show(owner, e.Message, owner.PdfViewer.PopupTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // After the first failure the remaining outputs are not opened, so one
                        // error shows only one message.
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Holds the state of one planned job across rounds. Source goes to the converter and
        /// Output is the planned target; Done stops resubmission. Envelope lives only for one
        /// ProcessJobs call, and Outputs holds the files actually written.
        /// </summary>
        private class PathSet
        {
            public string Source;
            public string Output;
            public string Password;
            public bool Done;
            public JobEnvelope Envelope;
            public readonly List<string> Outputs = new List<string>();
        }
    }
}
