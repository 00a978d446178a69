/*
 * Copies the current PDF selection to the Windows clipboard in several formats at once. The
 * document is first written to a temp PDF: the original file is copied as is, or the model is
 * saved when it has been changed. For scanned pages, the temp file is cut down to the selected
 * pages and run through OCR before anything else. Text, image, data, HTML and RTF conversions are
 * then queued on one job processor behind a modal progress form. Each finished output is placed on
 * the open clipboard under its own format, and a finally block releases the clipboard, envelopes,
 * processors and temp file.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using BelsaTra.App.Options;
using SolidFramework;
using SolidFramework.Converters;
using SolidFramework.Converters.Plumbing;
using SolidFramework.Forms;
using SolidFramework.Plumbing;
using SolidFramework.Services;
using SolidFramework.Services.Plumbing;
using Syncfusion.Windows.Forms.Tools;

namespace BelsaTra.Program
{
    public partial class MainForm : RibbonForm
    {
        /// <summary>
        /// copyPages true copies whole selected pages, including the viewer's private clipboard
        /// format; false copies the rectangular areas selected on pages. Every result is placed on
        /// the clipboard, and nothing is returned. The early returns before the try block do their
        /// own cleanup; returns inside it rely on the finally block.
        /// </summary>
        private void DoCopyToClipBoard(bool copyPages)
        {
            Logging.Instance.WriteLine("Entering DoCopyToClipBoard");

            // check if any part of the PDF is scanned
            var hasScanned = PdfViewer.Model.HasSelectedScannedPages();

            // save up the current pages to a temp file
            var tempPath = Utilities.CreateUniqueTempFileName(".pdf");
            // An unmodified model matches the file on disk, so a plain file copy is enough;
            // otherwise the model is saved so that rotations and deletions reach the conversions.
            if (!pdfViewer1.Modified)
            {
                // copy the original file
                try
                {
                    // The copy overwrites the unique temp name created just above.
                    Utilities.FileCopy(PdfViewer.Model.OriginalPath, tempPath, true);
                }
                catch (FileNotFoundException)
                {
                    // The resource string is formatted with the missing path, so the user sees
                    // which file could not be found.
                    var markText = string.Format(@global.FileNotFound, pdfViewer1.Model.OriginalPath);
                    var markDialog = new SolidMessageBox(this)
                    {
                        Content = markText,
                        Text = app.ProductName,
                        Buttons = MessageBoxButtons.OK,
                        MessageIcon = MessageBoxIcon.Hand
                    };
                    // Returning here happens before any job processor exists, so there is nothing
                    // further to release.
                    markDialog.Execute();
                    // the original file is missing, don't try to copy to clipboard
                    return;
                }
            }
            else
            {
                // we've done rotations/deletions, etc, save the changes
                pdfViewer1.Model.Save(tempPath, false, true, true);
                // Resets whatever attributes the save left on the file, so the later overwrites of
                // this path and the final delete work on a plain file.
                File.SetAttributes(tempPath, FileAttributes.Normal);
            }

            Logging.Instance.WriteLine("After Save Copy: " + Path.GetFileName(tempPath));
            // check if the document is encrypted, if there is an open password, ask for it so we can do the conversion, otherwise just copy to clipboard the image
            var needOwnerForConversion = GetNeedOwnerForConversion(true);
            if (needOwnerForConversion)
            {
                // The stored password comes from the FileListData kept in the Tag of the currently
                // open file's list item; it is passed by ref, so the prompt can replace it.
                var item = pdfViewer1.FileList.Items[pdfViewer1.GetCurrentFile()];
                var fileData = item.Tag as FileListData;
                var password = fileData.Password;
                if (VerifyOwnerPassword(PdfViewer.Model.OriginalPath, ref password) == DialogResult.Cancel)
                {
                    // The temp file is deleted by hand here because the finally block further down
                    // has not been entered yet.
                    File.Delete(tempPath);
                    return;
                }
            }

            // if the PDF has been separated, save only the pages we need
            PageRange copyRange = null;
            SelectedAreas copySelectedAreas = null;
            // Without scanned pages, the full temp file is converted and the conversions are
            // narrowed by copyRange or copySelectedAreas. With scanned pages, copyRange stays null
            // and the temp file itself is reduced, so that OCR only processes the selected pages.
            if (!hasScanned)
            {
                if (copyPages)
                {
                    // Page mode passes the viewer's selected range straight to every conversion.
                    copyRange = pdfViewer1.Model.SelectedPageRange;
                }
                else
                {
                    // Area mode leaves copyRange null; the areas alone tell the converters what to
                    // extract.
                    copySelectedAreas = ConvertToSelectedAreas(pdfViewer1.Model.PageSelections);
                }
            }
            else
            {
                // we must save to the temp file the selected pages
                var tempModel = new SolidFramework.Model.Pdf.Pages.PagesModel();
                // The reduced copy is built from the temp file just saved, not from the viewer's
                // model; its Selection decides which pages the save further down keeps.
                tempModel.OpenPDF(tempPath);
                if (copyPages)
                {
                    // The default selection is cleared first, so only the viewer's selected page
                    // indexes end up in the reduced file.
                    tempModel.Selection.Clear();
                    foreach (var i in pdfViewer1.Model.Selection)
                    {
                        tempModel.Selection.Add(i);
                    }
                }
                else
                {
                    copySelectedAreas = ConvertToSelectedAreas(pdfViewer1.Model.PageSelections);
                    // Maps a zero-based original page index to its position in the reduced file,
                    // in the order the pages are first seen. For example, selections on indexes 4,
                    // 4 and 7 give 4→0 and 7→1.
                    var newPage = new Dictionary<int, int>();
                    // Tracks areas that have already been renumbered. For example, an area moved
                    // from page 2 to page 1 must not be matched again when a later selection lies
                    // on original page 1.
                    var remapped = new HashSet<SelectedArea>();
                    var p = 0;
                    foreach (var selection in pdfViewer1.Model.PageSelections)
                    {
                        // Several selections can sit on the same page; only the first one assigns
                        // that page a new position.
                        if (!newPage.ContainsKey(selection.Page.CurrentIndex))
                        {
                            newPage[selection.Page.CurrentIndex] = p;
                            p++;
                        }

                        // Keeps each page index in the reduced selection only once, even when it
                        // holds several areas.
                        if (!tempModel.Selection.Contains(selection.Page.CurrentIndex))
                        {
                            tempModel.Selection.Add(selection.Page.CurrentIndex);
                        }

                        // Selected areas use 1-based page numbers, so an area on original page 5
                        // (index 4) becomes page 1 of the reduced temp file. Each area is moved once,
                        // so that its new number is not taken for a later selection's page.
                        foreach (var area in copySelectedAreas)
                        {
                            // The area's page is 1-based while CurrentIndex is zero-based, hence
                            // the +1 on the index.
                            if (area.Page == selection.Page.CurrentIndex + 1 && !remapped.Contains(area))
                            {
                                // Following the example above, areas on index 4 get page 0 + 1 =
                                // 1, and areas on index 7 get page 2.
                                area.Page = newPage[selection.Page.CurrentIndex] + 1;
                                remapped.Add(area);
                            }
                        }
                    }
                }

                Logging.Instance.WriteLine("Before Save: " + Path.GetFileName(tempPath));
                // Overwrites the same temp path the model was opened from, so every later job
                // reads the reduced file.
                tempModel.Save(tempPath, true, false, true);
                // Closing the model before the OCR job is submitted means it no longer holds the
                // file that the job reads.
                tempModel.Close();
            }

            Logging.Instance.WriteLine("After Save Selection");

            // copy to clipboard
            Bitmap image = null;
            // Two processors are used so that OCR runs and finishes on its own before the
            // conversion batch is queued against its output.
            var ocrJob = new JobProcessor();
            var conversionsJob = new JobProcessor();
            var ocrJobEnvelope = new ToFullOcrPdfJobEnvelope();
            var textJobEnvelope = new PdfToTextJobEnvelope();
            var imagesJobEnvelope = new PdfToImagesJobEnvelope();
            var dataJobEnvelope = new PdfToDataJobEnvelope();
            var htmlJobEnvelope = new PdfToHtmlJobEnvelope();
            var wordJobEnvelope = new PdfToWordJobEnvelope();
            try
            {
                var hasData = false;
                var hasWord = false;
                // Set before any job is submitted; each envelope's Status and OutputPaths are read
                // only after its progress form has closed.
                ocrJob.KeepJobs = true;
                conversionsJob.KeepJobs = true;
                // only 1 worker, conversions are done after OCRING so no worker is avaialble
                ocrJob.WorkerCount = 1;
                // OCR is only needed when the selection contains scanned pages; otherwise
                // ocrJobEnvelope stays unused and is only disposed.
                if (hasScanned)
                {
                    // we should OCR the file, OCR makes use in this case of all cores
                    ocrJobEnvelope.SourcePath = tempPath;
                    // to have OCR available for copy as text, but cancel the rest of conversions we need to lock the user until OCR is finished
                    ocrJobEnvelope.OcrLanguage = OptionsStorage.Current.OcrLanguageID;
                    // Both the OCR language and the engine come from the current user options.
                    ocrJobEnvelope.OcrEngine = OptionsStorage.Current.RecoveryEngine;
                    ocrJob.SubmitJob(ocrJobEnvelope);

                    // OCR can be cancelled, so the UI must freeze for this reason too
                    var progress = new ProgressForm();
                    progress.DockControl = dockControl;
                    // The progress form follows every job on ocrJob, and ShowDialog blocks the
                    // method until they end or the user cancels.
                    progress.SetProgressByMultipleJobs(ocrJob);
                    progress.ShowDialog(this);
                    if (progress.Cancelled)
                    {
                        // This return is inside the try block, so the finally block still disposes
                        // the envelopes, closes both processors and deletes the temp file.
                        return;
                    }

                    Logging.Instance.WriteLine("After OCR");

                    // finally copy the new file
                    if (ocrJobEnvelope.Status == JobStatus.Finished)
                    {
                        // The OCR result overwrites the temp file, so every later conversion reads
                        // the recognised text. If OCR did not finish, they read the unrecognised
                        // file instead.
                        Utilities.FileCopy(ocrJobEnvelope.OutputPaths[0], tempPath, true);
                    }

                    Logging.Instance.WriteLine("After Copy");
                }

                // copy text is always possible
                textJobEnvelope.GraphicsAsImages = OptionsStorage.Current.VectorsAsImages;
                textJobEnvelope.SelectedAreas = copySelectedAreas;
                textJobEnvelope.PageRange = copyRange;
                textJobEnvelope.AutoRotate = OptionsStorage.Current.AutoRotate;
                textJobEnvelope.KeepBackgroundColorText = OptionsStorage.Current.KeepBackgroundColorText;
                textJobEnvelope.KeepInvisibleText = OptionsStorage.Current.KeepInvisibleText;
                // OcrMode is Never on every conversion, because any OCR has already been done by
                // the dedicated job above.
                textJobEnvelope.OcrMode = TextRecovery.Never;
                textJobEnvelope.NseMode = OptionsStorage.Current.TextRecoveryNSE;
                // The output is read back below with the same encoding.
                textJobEnvelope.Encoding = Encoding.UTF8;
                textJobEnvelope.LineLength = OptionsStorage.Current.TextLineLength;
                textJobEnvelope.LineTerminator = OptionsStorage.Current.TextTerminator;
                textJobEnvelope.SourcePath = tempPath;
                // The text job is queued whatever the mode or capabilities; it is the only
                // conversion that is not gated.
                conversionsJob.SubmitJob(textJobEnvelope);

                // copy as image, only if the page selection has 1 page, otherwise skip it because the resulting image might be too large
                var copyImage = !copyPages && copySelectedAreas.Count == 1;
                copyImage |= copyPages && pdfViewer1.Model.Selection.Count == 1;
                if (copyImage)
                {
                    imagesJobEnvelope.SourcePath = tempPath;
                    imagesJobEnvelope.PageRange = copyRange;
                    // With a single area, the range becomes that area's 1-based page, already
                    // renumbered for scanned files. An area on page 3, for instance, parses the
                    // range "3".
                    if (!copyPages && copySelectedAreas.Count == 1)
                    {
                        // restrict the page range to the selected page so it exports only that page
                        imagesJobEnvelope.PageRange = PageRange.Parse(copySelectedAreas[0].Page.ToString());
                    }

                    // The whole page is rendered to TIFF at 300 DPI. The crop below derives its
                    // scale from the bitmap width, so it does not repeat this DPI.
                    imagesJobEnvelope.ConversionType = ImageConversionType.RenderPage;
                    imagesJobEnvelope.OutputType = ImageDocumentType.Tiff;
                    imagesJobEnvelope.PageDPI = 300;
                    conversionsJob.SubmitJob(imagesJobEnvelope);
                }
                else
                {
                    // we skip this conversion
                    hasWord = true;
                }

                // copy as data
                if (capabilities.PDFtoExcel)
                {
                    dataJobEnvelope.SelectedAreas = copySelectedAreas;
                    dataJobEnvelope.PageRange = copyRange;
                    dataJobEnvelope.SourcePath = tempPath;
                    dataJobEnvelope.Encoding = Encoding.UTF8;
                    // The data output uses Windows line endings, and its delimiter is left to
                    // automatic detection.
                    dataJobEnvelope.LineTerminator = LineTerminator.Windows;
                    dataJobEnvelope.Delimiter = DelimiterOptions.Auto;
                    dataJobEnvelope.OcrMode = TextRecovery.Never;
                    dataJobEnvelope.NseMode = OptionsStorage.Current.TextRecoveryNSE;
                    conversionsJob.SubmitJob(dataJobEnvelope);
                }

                // copy as html
                if (!copyPages && capabilities.PDFtoWord)
                {
                    htmlJobEnvelope.SourcePath = tempPath;
                    htmlJobEnvelope.SelectedAreas = copySelectedAreas;
                    htmlJobEnvelope.PageRange = copyRange;
                    htmlJobEnvelope.HtmlNavigation = HtmlNavigation.Scroll;
                    htmlJobEnvelope.Images = HtmlImages.Png;
                    htmlJobEnvelope.OcrMode = TextRecovery.Never;
                    htmlJobEnvelope.NseMode = OptionsStorage.Current.TextRecoveryNSE;
                    conversionsJob.SubmitJob(htmlJobEnvelope);
                }

                // copy as RTF
                if (capabilities.PDFtoWord)
                {
                    wordJobEnvelope.SourcePath = tempPath;
                    wordJobEnvelope.SelectedAreas = copySelectedAreas;
                    wordJobEnvelope.PageRange = copyRange;
                    wordJobEnvelope.OutputType = WordDocumentType.Rtf;
                    wordJobEnvelope.ReconstructionMode = ReconstructionMode.Flowing;
                    wordJobEnvelope.GraphicsAsImages = false;
                    wordJobEnvelope.OcrMode = TextRecovery.Never;
                    wordJobEnvelope.NseMode = OptionsStorage.Current.TextRecoveryNSE;
                    wordJobEnvelope.AutoRotate = OptionsStorage.Current.AutoRotate;
                    wordJobEnvelope.KeepBackgroundColorText = OptionsStorage.Current.KeepBackgroundColorText;
                    wordJobEnvelope.KeepInvisibleText = OptionsStorage.Current.KeepInvisibleText;
                    wordJobEnvelope.HeaderAndFooterMode = HeaderAndFooterMode.Remove;
                    wordJobEnvelope.DetectLists = OptionsStorage.Current.DetectLists;
                    wordJobEnvelope.DetectTables = OptionsStorage.Current.DetectTables;
                    // Annotations are converted natively only when the Annotations option is on;
                    // otherwise they are left out.
                    wordJobEnvelope.MarkupAnnotConversionType = OptionsStorage.Current.Annotations ? MarkupAnnotConversionType.Native : MarkupAnnotConversionType.None;
                    conversionsJob.SubmitJob(wordJobEnvelope);
                }

                // freeze the UI until all conversions are done
                var conversionsProgress = new ProgressForm();
                conversionsProgress.DockControl = dockControl;
                conversionsProgress.SetProgressByMultipleJobs(conversionsJob);
                // This blocks until every queued conversion has ended or the user cancels.
                conversionsProgress.ShowDialog(this);

                // On cancel, nothing is put on the clipboard; the finally block still releases
                // everything.
                if (!conversionsProgress.Cancelled)
                {
                    Logging.Instance.WriteLine("After Conversions");

                    // If the clipboard cannot be opened, no format is written, but the finally
                    // block still cleans up.
                    if (OpenClipboard(Handle))
                    {
                        // Clears the previous contents before the formats below are added, one by
                        // one, under the same open session.
                        EmptyClipboard();

                        // copy pages to it's private format
                        if (copyPages)
                        {
                            // Only page copies get the viewer's private format, which lets pages
                            // be pasted back as pages.
                            pdfViewer1.Model.ToClipboard("Copy");
                        }

                        Logging.Instance.WriteLine("After Copy Private");

                        // copy text
                        if (textJobEnvelope.Status == JobStatus.Finished)
                        {
                            // An empty or whitespace-only result places no text and leaves hasData
                            // false, which also suppresses the CSV and HTML steps below.
                            var text = File.ReadAllText(textJobEnvelope.OutputPaths[0], Encoding.UTF8).Trim();
                            if (text.Length > 0)
                            {
                                hasData = true;
                                // put 2 \0 so the text end and won't get garbage after it
                                var bytes = new byte[text.Length * 2 + 2];
                                var j = 0;
                                foreach (var t in text)
                                {
                                    bytes[j] = (byte)(t & 0xff);
                                    bytes[j + 1] = (byte)((t & 0xff00) >> 8);
                                    j = j + 2;
                                }

                                bytes[j] = 0;
                                bytes[j + 1] = 0;

                                // CF_UNICODETEXT
                                uint cfUnicodeText = 13;
                                var dwBytes = (uint)bytes.Length;
                                // After SetClipboardData succeeds, the system owns this memory, so
                                // the handle is not freed here.
                                var hClip = GlobalAlloc(GlobalMemoryFlags.GMEM_DDESHARE, dwBytes);
                                // Locking yields a pointer for the copy; the block is unlocked
                                // again before it is handed to the clipboard.
                                var pClip = GlobalLock(hClip);
                                Marshal.Copy(bytes, 0, pClip, bytes.Length);
                                GlobalUnlock(hClip);
                                SetClipboardData(cfUnicodeText, hClip);
                            }
                        }

                        Logging.Instance.WriteLine("After Copy Text");

                        // copy image only if images have been extracted
                        if (imagesJobEnvelope.Status == JobStatus.Finished)
                        {
                            // extract here the image, because the job will be discarded and erased
                            var outFile = imagesJobEnvelope.OutputPaths[0];
                            if (copyPages)
                            {
                                // In page mode, the rendered page bitmap is used uncropped.
                                image = Image.FromFile(outFile) as Bitmap;
                            }
                            else
                            {
                                // copyImage guarantees exactly one area here, so the first area
                                // and the first page selection describe the same single selection.
                                var selectedArea = copySelectedAreas[0];
                                var currentSelectedPage = pdfViewer1.Model.PageSelections[0].Page;
                                var holder = currentSelectedPage as SolidFramework.Model.Pdf.Pages.PdfPageHolder;

                                // Only the view rotation is used unless the page is a
                                // PdfPageHolder; then the page's own rotation is added and the sum
                                // is normalised.
                                var rotationTotalDegrees = currentSelectedPage.ViewRotate;
                                if (holder != null)
                                {
                                    // move the selected region relative to the visible box of the page
                                    selectedArea = new SelectedArea(
                                        selectedArea.Page,
                                        selectedArea.Location.X - (int)holder.PdfVisibleBox.X,
                                        selectedArea.Location.Y - (int)holder.PdfVisibleBox.Y,
                                        selectedArea.Width, selectedArea.Height);

                                    rotationTotalDegrees += holder.OriginalPdfPageRotation;

                                    // These loops bring the sum into the range -360 to 360. For
                                    // example, 270 + 180 = 450 becomes 90, and -450 becomes -90.
                                    while (rotationTotalDegrees > 360)
                                    {
                                        rotationTotalDegrees = rotationTotalDegrees - 360;
                                    }

                                    while (rotationTotalDegrees < -360)
                                    {
                                        rotationTotalDegrees = rotationTotalDegrees + 360;
                                    }
                                }

                                var bmpSrc = Image.FromFile(outFile);

                                // Scale from selection units to bitmap pixels, taken as the
                                // rendered width over the page width; it is applied to both axes
                                // below.
                                float ratioFromSelectionToImage = bmpSrc.Width / currentSelectedPage.Width;

                                // rotate selection1 to the same angle as the PDF page to make the math easier

                                // crop exactly to the selection https://stackoverflow.com/questions/734930/how-to-crop-an-image-using-c
                                var bitx = (int)(ratioFromSelectionToImage * selectedArea.Location.X);
                                var bity = (int)(ratioFromSelectionToImage * selectedArea.Location.Y);
                                var bitwidth = (int)(ratioFromSelectionToImage * selectedArea.Width);
                                var bitheight = (int)(ratioFromSelectionToImage * selectedArea.Height);

                                // For a rotated page, the rectangle's corners are turned about the
                                // bitmap centre and then reduced back to a top-left corner and a
                                // size. The cases cover 90, 270/-90 and 180/-180; every other
                                // angle, such as 0, 360 or -270, takes the default and only flips
                                // Y.
                                switch (rotationTotalDegrees)
                                {
                                    case 90:
                                        {
                                            // use a matrix from center
                                            var mtxCenterShift = new System.Drawing.Drawing2D.Matrix(1, 0, 0, 1, -bmpSrc.Height / 2, -bmpSrc.Width / 2);
                                            // Append applies each matrix after the previous one:
                                            // shift the centre to the origin, rotate with x' = y
                                            // and y' = -x, then shift back. The 90 and 270 cases
                                            // shift by half the height in x and half the width in
                                            // y.
                                            mtxCenterShift.Multiply(new System.Drawing.Drawing2D.Matrix(0, -1, 1, 0, 0, 0), System.Drawing.Drawing2D.MatrixOrder.Append);
                                            mtxCenterShift.Multiply(new System.Drawing.Drawing2D.Matrix(1, 0, 0, 1, bmpSrc.Width / 2, bmpSrc.Height / 2), System.Drawing.Drawing2D.MatrixOrder.Append);
                                            var rectangle = new Point[] { new Point(bitx, bity), new Point(bitx + bitwidth, bity + bitheight) };
                                            mtxCenterShift.TransformPoints(rectangle);
                                            // Rotation can swap the corners, so the top-left
                                            // corner is rebuilt from the minimums and the size
                                            // from the absolute differences.
                                            bitx = Math.Min(rectangle[0].X, rectangle[1].X);
                                            bity = Math.Min(rectangle[0].Y, rectangle[1].Y);
                                            bitwidth = Math.Abs(rectangle[0].X - rectangle[1].X);
                                            bitheight = Math.Abs(rectangle[0].Y - rectangle[1].Y);
                                            // because Y is inversed in coordinates
                                            bity = bmpSrc.Height - (bity + bitheight);
                                            break;
                                        }

                                    case 270:
                                    case -90:
                                        {
                                            var mtxCenterShift = new System.Drawing.Drawing2D.Matrix(1, 0, 0, 1, -bmpSrc.Height / 2, -bmpSrc.Width / 2);
                                            // The same shift-rotate-shift as the 90 case, but with
                                            // the opposite turn: x' = -y and y' = x.
                                            mtxCenterShift.Multiply(new System.Drawing.Drawing2D.Matrix(0, 1, -1, 0, 0, 0), System.Drawing.Drawing2D.MatrixOrder.Append);
                                            mtxCenterShift.Multiply(new System.Drawing.Drawing2D.Matrix(1, 0, 0, 1, bmpSrc.Width / 2, bmpSrc.Height / 2), System.Drawing.Drawing2D.MatrixOrder.Append);
                                            var rectangle = new Point[] { new Point(bitx, bity), new Point(bitx + bitwidth, bity + bitheight) };
                                            mtxCenterShift.TransformPoints(rectangle);
                                            bitx = Math.Min(rectangle[0].X, rectangle[1].X);
                                            bity = Math.Min(rectangle[0].Y, rectangle[1].Y);
                                            bitwidth = Math.Abs(rectangle[0].X - rectangle[1].X);
                                            bitheight = Math.Abs(rectangle[0].Y - rectangle[1].Y);
                                            // because Y is inversed in coordinates
                                            bity = bmpSrc.Height - (bity + bitheight);
                                            break;
                                        }

                                    case 180:
                                    case -180:
                                        {
                                            // use a matrix from center
                                            var mtxCenterShift = new System.Drawing.Drawing2D.Matrix(1, 0, 0, 1, -bmpSrc.Width / 2, -bmpSrc.Height / 2);
                                            // Worked example for 180: a 100x200 bitmap with
                                            // corners (10,20) and (40,60) maps to (90,180) and
                                            // (60,140). That gives x 60, y 140 and size 30x40, and
                                            // the flip then makes y = 200 - 180 = 20.
                                            mtxCenterShift.Multiply(new System.Drawing.Drawing2D.Matrix(-1, 0, 0, -1, 0, 0), System.Drawing.Drawing2D.MatrixOrder.Append);
                                            mtxCenterShift.Multiply(new System.Drawing.Drawing2D.Matrix(1, 0, 0, 1, bmpSrc.Width / 2, bmpSrc.Height / 2), System.Drawing.Drawing2D.MatrixOrder.Append);
                                            var rectangle = new Point[] { new Point(bitx, bity), new Point(bitx + bitwidth, bity + bitheight) };
                                            mtxCenterShift.TransformPoints(rectangle);
                                            bitx = Math.Min(rectangle[0].X, rectangle[1].X);
                                            bity = Math.Min(rectangle[0].Y, rectangle[1].Y);
                                            bitwidth = Math.Abs(rectangle[0].X - rectangle[1].X);
                                            bitheight = Math.Abs(rectangle[0].Y - rectangle[1].Y);
                                            // because Y is inversed in coordinates
                                            bity = bmpSrc.Height - (bity + bitheight);
                                            break;
                                        }

                                    default:
                                        {
                                            // because Y is inversed in coordinates
                                            bity = bmpSrc.Height - (bity + bitheight);
                                            break;
                                        }
                                }

                                // Source and destination share the same size, so DrawImage copies
                                // the region pixel for pixel without scaling.
                                var cropRectangle = new Rectangle(bitx, bity, bitwidth, bitheight);
                                var cropRectangleCopy = new Rectangle(0, 0, bitwidth, bitheight);
                                // The crop is stored in the outer image variable, so the finally
                                // block disposes it on every path.
                                image = new Bitmap(bitwidth, bitheight);
                                var grfImg = Graphics.FromImage(image);
                                grfImg.DrawImage(bmpSrc, cropRectangleCopy, cropRectangle, GraphicsUnit.Pixel);
                                // Disposing the loaded bitmap releases the lock that
                                // Image.FromFile keeps on the TIFF output file.
                                bmpSrc.Dispose();
                                grfImg.Dispose();
                            }

                            // https://stackoverflow.com/questions/265878/copy-image-to-clipboard-using-c-sharp
                            var scrgrfx = CreateGraphics();
                            try
                            {
                                var destDC = scrgrfx.GetHdc();
                                var srcDC = CreateCompatibleDC(destDC);
                                // This handle is the one given to the clipboard, so it is not
                                // deleted here.
                                var hBitMapClip = CreateCompatibleBitmap(destDC, image.Width, image.Height);
                                // Selecting the new bitmap into the memory DC makes it the target
                                // of the BitBlt below.
                                SelectObject(srcDC, hBitMapClip);
                                var grfx = Graphics.FromImage(image);

                                try
                                {
                                    var loadedBitmapDC = grfx.GetHdc();

                                    // select the bitmap into the device context
                                    var hbitmap = image.GetHbitmap();
                                    SelectObject(loadedBitmapDC, hbitmap);

                                    // Copies the full image one to one from the source bitmap into
                                    // the clipboard bitmap.
                                    BitBlt(srcDC, 0, 0, image.Width, image.Height, loadedBitmapDC, 0, 0, TernaryRasterOperations.SRCCOPY);
                                    // CF_BITMAP
                                    uint cfBitmap = 2;
                                    SetClipboardData(cfBitmap, hBitMapClip);
                                    // The DC is released before the Graphics object is disposed in
                                    // the finally block.
                                    grfx.ReleaseHdc(loadedBitmapDC);
                                    DeleteObject(hbitmap);
                                }
                                finally
                                {
                                    if (grfx != null)
                                    {
                                        grfx.Dispose();
                                    }
                                }

                                // Releases the form's DC and deletes the memory DC once the
                                // clipboard bitmap has been handed over.
                                scrgrfx.ReleaseHdc();
                                DeleteDC(srcDC);
                            }
                            finally
                            {
                                if (scrgrfx != null)
                                {
                                    scrgrfx.Dispose();
                                }
                            }
                        }

                        Logging.Instance.WriteLine("After Copy Image");

                        // copy csv only if generated
                        if (hasData && dataJobEnvelope.Status == JobStatus.Finished && dataJobEnvelope.OutputPaths.Count >= 1)
                        {
                            // simply combine all worksheets with the rows separator, for simplicity
                            var text = string.Empty;
                            // Outputs are joined with one blank line between them. For example,
                            // "a,b" and "c,d" become "a,b", two newlines, then "c,d".
                            foreach (var outFile in dataJobEnvelope.OutputPaths)
                            {
                                if (text.Length > 0)
                                {
                                    // new line if there is already something
                                    text = text + Environment.NewLine;
                                    // extra new line to denote sheet
                                    text = text + Environment.NewLine;
                                }

                                text = text + File.ReadAllText(outFile, Encoding.UTF8);
                            }

                            if (text.Length > 0)
                            {
                                // ASCII encoding replaces every non-ASCII character with '?', so
                                // the CSV bytes are pure ASCII.
                                var bytes = Encoding.ASCII.GetBytes(text);
                                if (bytes.Length > 0)
                                {
                                    // Registering a name returns the same format id for the same
                                    // name in every process, so other applications can find the
                                    // "Csv" data.
                                    var cfCsv = RegisterClipboardFormatA("Csv");
                                    var dwBytes = (uint)bytes.Length;
                                    var hClip = GlobalAlloc(GlobalMemoryFlags.GMEM_DDESHARE, dwBytes);
                                    var pClip = GlobalLock(hClip);
                                    Marshal.Copy(bytes, 0, pClip, bytes.Length);
                                    GlobalUnlock(hClip);
                                    SetClipboardData(cfCsv, hClip);
                                }
                            }
                        }

                        Logging.Instance.WriteLine("After Copy CSV");

                        // copy html only if generated
                        if (hasData && htmlJobEnvelope.Status == JobStatus.Finished)
                        {
                            // if it exists copy the html format
                            // check: https://stackoverflow.com/questions/13196089/how-is-clipboard-html-fragment-format-meant-to-look
                            // the Fragment must be bounded by the <!--StartFragment--> followed by <html> or <!-- EndFragment--> after </html>

                            var outFile = htmlJobEnvelope.OutputPaths[0];
                            var text = File.ReadAllText(outFile, Encoding.UTF8).Trim();
                            // Images go into htmlimages/<html file name without extension> under
                            // this process's worker temp folder, keyed by process id.
                            var startImagesFolder = Utilities.GetWorkerTempFolder(Process.GetCurrentProcess().Id);
                            var imagesFolderNameOld = Path.GetFileNameWithoutExtension(outFile);
                            // copy html needs images folder to be on temp area near the html temp file and not near the original file, because people could copy it in another place
                            startImagesFolder = Path.Combine(startImagesFolder, "htmlimages");
                            startImagesFolder = Path.Combine(startImagesFolder, imagesFolderNameOld);
                            // The converter's own image folder is expected next to its HTML
                            // output, named after that file without its extension.
                            var imagesFolderNameOldActual = Path.GetDirectoryName(outFile);
                            imagesFolderNameOldActual = Path.Combine(imagesFolderNameOldActual, imagesFolderNameOld);

                            // not all conversions create images folder
                            if (Directory.Exists(imagesFolderNameOldActual))
                            {
                                Directory.CreateDirectory(startImagesFolder);

                                var imagesFiles = Directory.GetFiles(imagesFolderNameOldActual, "*.*", SearchOption.TopDirectoryOnly);
                                foreach (var imageFile in imagesFiles)
                                {
                                    // Use static Path methods to extract only the file name from the path.
                                    var fileName = Path.GetFileName(imageFile);
                                    var imageFileCopy = Path.Combine(startImagesFolder, fileName);
                                    // Overwrite is allowed, so a repeated copy that produces the
                                    // same image names still succeeds.
                                    File.Copy(imageFile, imageFileCopy, true);
                                }

                                // replace the images folder to one near the temp file
                                startImagesFolder = startImagesFolder.Replace("\\", "/");
                                text = text.Replace("alt=\"image\" src=\"" + imagesFolderNameOld, "alt=\"image\" src=\"file:///" + startImagesFolder);
                            }

                            if (text.Length > 0)
                            {
                                // use lower for inner html tears, worst case
                                var textLower = text.ToLower();
                                var bytes = Encoding.UTF8.GetBytes(textLower);

                                var start = 0;
                                var end = 0;
                                // The scan keeps the last <body> and the last </body> it finds;
                                // end points at the closing '>'. Without either tag, start or end
                                // stays 0.
                                for (var i = 0; i < bytes.Length; i++)
                                {
                                    if (bytes[i] == '<' && bytes[i + 1] == 'b' && bytes[i + 2] == 'o' && bytes[i + 3] == 'd' && bytes[i + 4] == 'y' && bytes[i + 5] == '>')
                                    {
                                        start = i;
                                    }

                                    if (bytes[i] == '<' && bytes[i + 1] == '/' && bytes[i + 2] == 'b' && bytes[i + 3] == 'o' && bytes[i + 4] == 'd' && bytes[i + 5] == 'y' && bytes[i + 6] == '>')
                                    {
                                        end = i + 6;
                                    }
                                }

                                // cannot start before this, because the html structure takes around 105 chars
                                var startOffset = 105;
                                var htmlBegin = startOffset;
                                // Example: <body> at byte 50 and </body> at byte 900 give
                                // StartFragment 155 and EndFragment 105 + 906 = 1011.
                                var htmlEnd = startOffset + bytes.Length;
                                var fragmentBegin = start + startOffset;
                                var fragmentEnd = end + startOffset;

                                var htmlHeader = "Version:0.9" + Environment.NewLine +
                                    "StartHTML:" + htmlBegin.ToString("D10") + Environment.NewLine +
                                    "EndHTML:" + htmlEnd.ToString("D10") + Environment.NewLine +
                                    "StartFragment:" + fragmentBegin.ToString("D10") + Environment.NewLine +
                                    "EndFragment:" + fragmentEnd.ToString("D10") + Environment.NewLine;
                                var htmlDocument = htmlHeader + text;
                                var documentBytes = Encoding.UTF8.GetBytes(htmlDocument);
                                // "HTML Format" is the registered name that applications look for
                                // when reading HTML from the clipboard.
                                var cfHtml = RegisterClipboardFormatA("HTML Format");
                                var dwBytes = (uint)documentBytes.Length;
                                var hClip = GlobalAlloc(GlobalMemoryFlags.GMEM_DDESHARE, dwBytes);
                                var pClip = GlobalLock(hClip);
                                Marshal.Copy(documentBytes, 0, pClip, documentBytes.Length);
                                GlobalUnlock(hClip);
                                SetClipboardData(cfHtml, hClip);
                            }
                        }

                        Logging.Instance.WriteLine("After Copy HTML");

                        // copy RTF only if generated
                        if ((hasData || hasWord) && wordJobEnvelope.Status == JobStatus.Finished)
                        {
                            // if it exists copy the RTF format
                            var text = File.ReadAllText(wordJobEnvelope.OutputPaths[0], Encoding.UTF8).Trim();
                            if (text.Length > 0)
                            {
                                // The RTF file's text is placed as UTF-8 bytes under the
                                // registered "Rich Text Format" name.
                                var bytes = Encoding.UTF8.GetBytes(text);
                                var cfRtf = RegisterClipboardFormatA("Rich Text Format");
                                var dwBytes = (uint)bytes.Length;
                                var hClip = GlobalAlloc(GlobalMemoryFlags.GMEM_DDESHARE, dwBytes);
                                var pClip = GlobalLock(hClip);
                                Marshal.Copy(bytes, 0, pClip, bytes.Length);
                                GlobalUnlock(hClip);
                                SetClipboardData(cfRtf, hClip);
                            }
                        }

                        Logging.Instance.WriteLine("After Copy RTF");
                    }
                }
            }
            finally
            {
                // This runs on every path through the try block, including an OCR cancel or a
                // cancelled conversion.
                CloseClipboard();
                if (image != null)
                {
                    image.Dispose();
                }

                // Every envelope is disposed, including ones that were never submitted, before
                // both processors are closed.
                ocrJobEnvelope.Dispose();
                textJobEnvelope.Dispose();
                imagesJobEnvelope.Dispose();
                dataJobEnvelope.Dispose();
                htmlJobEnvelope.Dispose();
                wordJobEnvelope.Dispose();
                ocrJob.Close();
                conversionsJob.Close();

                Logging.Instance.WriteLine("After Close");

                // The temp file is deleted last, after every job that read it has been closed.
                Utilities.FileDelete(tempPath);
                Logging.Instance.WriteLine("After Delete");
            }
        }
    }
}
