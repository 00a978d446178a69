/*
 * Drives the real main form through opening, creating, combining, inserting, saving, closing,
 * clipboard and undo work, one body per test on the shared UI thread. Each body makes its inputs
 * in the test's folder. It queues answers for the dialogs a click will raise, presses the control,
 * and pumps messages until the viewer's page count or file list reaches the expected state.
 * Answers must be queued before the click, because the timer only matches them against forms that
 * show afterwards, and an answer left unused fails the test. Outputs are checked by reading the
 * written PDFs back with PdfPig or PdfSharp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BelsaTra.Tests
{
    /// <summary>The file jobs through MainForm as the program builds it.</summary>
    public class MainFormFileTests : MainFormTest
    {
        /// <summary>
        /// A text file and a PDF given as start arguments: the PDF ends up shown, while the text
        /// file is converted into a watermarked PDF beside it.
        /// </summary>
        [Fact]
        public void StartWithFilesOnCommandLine()
        {
            // Ui.Run executes the body on the shared STA thread and rethrows any failure here on
            // the test thread.
            Ui.Run(delegate
            {
                string pdf = MakePdf("a.pdf", "alpha one", "alpha two");
                string txt = MakeText("b.txt", "bravo words");
                // The text file comes first in the list, yet the model must end on a.pdf, and
                // b.pdf must also have been written.
                Start(new[] { txt, pdf });
                Assert.NotNull(Find(Form, "ButtonCreatePDF"));
                // Opening happens through posted messages, so the count is polled; two pages is
                // a.pdf's size.
                Assert.True(Ui.PumpUntil(() => PageCount == 2), "the PDF was not opened");
                Assert.Equal(pdf, Viewer.Model.OriginalPath);
                // For ".../b.txt" this gives ".../b.pdf", the name the conversion is expected to
                // write.
                string created = Path.ChangeExtension(txt, ".pdf");
                Assert.True(File.Exists(created));
                string[] pages = PageTexts(created);
                Assert.Contains("bravo words", pages[0]);
                AssertWatermarked(created);
            });
        }

        /// <summary>
        /// Two files picked in one Open dialog are both listed, and the last one picked is shown.
        /// </summary>
        [Fact]
        public void OpenTwoPdfsThroughFileDialog()
        {
            Ui.Run(delegate
            {
                string a = MakePdf("a.pdf", "alpha");
                string b = MakePdf("b.pdf", "bravo one", "bravo two", "bravo three");
                Start();
                // Two paths make the helper type them quoted and space-separated into the dialog's
                // name box.
                AnswerFileDialog(a, b);
                Click("MenuPanelButtonOpen");
                // Three pages identify b.pdf; !Unanswered proves the dialog answer was actually
                // consumed.
                Assert.True(Ui.PumpUntil(() => PageCount == 3 && !Ui.Unanswered), "b.pdf is not shown");
                Assert.Equal(b, Viewer.Model.OriginalPath);
                // The file list must hold both files in dialog order; each item's Tag carries the
                // full path.
                Assert.Equal(new[] { a, b }, Viewer.FileList.Items.Cast<ListViewItem>().Select(i => ((SolidFramework.Forms.FileListData)i.Tag).Path));
            });
        }

        /// <summary>
        /// Checks that a file closed with Close All can be reopened from both the start page and
        /// the recent files menu.
        /// </summary>
        [Fact]
        public void RecentFilesInMenuAndStartPage()
        {
            Ui.Run(delegate
            {
                string a = MakePdf("recent.pdf", "one", "two");
                Start(new[] { a });
                Assert.True(Ui.PumpUntil(() => PageCount == 2));
                Click("MenuPanelButtonCloseAll");
                Assert.True(Ui.PumpUntil(() => PageCount == 0));
                // The menu entry (numbered from 1) keeps the full path in its Tag, while the start
                // page button (numbered from 0) shows only the file name.
                Assert.Equal(a, ((ToolStripItem)Find(Form, "MenuPanelRecentFile1")).Tag);
                Button start = (Button)Find(Form, "ButtonMRU0");
                Assert.Equal("recent.pdf", start.Text);
                start.PerformClick();
                Assert.True(Ui.PumpUntil(() => PageCount == 2), "the start page button did not open the file");
                Click("MenuPanelButtonCloseAll");
                Assert.True(Ui.PumpUntil(() => PageCount == 0));
                // The second reopening goes through the menu so both routes are proven on the same
                // recent entry.
                Click("MenuPanelRecentFile1");
                Assert.True(Ui.PumpUntil(() => PageCount == 2), "the recent files menu did not open the file");
                Assert.Equal(a, Viewer.Model.OriginalPath);
            });
        }

        /// <summary>
        /// With the options prompt on, a text file, an unknown type and an image are converted;
        /// only the two known types produce PDFs.
        /// </summary>
        [Fact]
        public void CreatePdfsFromTextAndImage()
        {
            Ui.Run(delegate
            {
                string txt = MakeText("doc.txt", "hello created text");
                string png = MakePng("pic.png");
                string bad = MakeText("odd.xyz", "nothing");
                // Turning this on makes an OptionsForm appear during creation; Ui.Run restores the
                // stored options after the body, so other tests keep the default.
                BelsaTra.App.Options.OptionsStorage.Current.CreatePromptforOptions = true;
                Start();
                // The order is text, unknown, image: the unknown file in the middle must not stop
                // the image that follows it.
                AnswerFileDialog(txt, bad, png);
                Ui.Answer<BelsaTra.App.Options.OptionsForm>(f => Press(f, "OK"));
                // The .xyz file raises a message containing this text; pressing OK lets the batch
                // continue.
                AnswerMessage("Unsupported file type", "OK");
                Click("ButtonCreatePDF");
                // One page is the converted PNG, the last file of the batch, which is the one left
                // shown.
                Assert.True(Ui.PumpUntil(() => PageCount == 1 && !Ui.Unanswered), "created PDFs not opened");
                string pdf = Path.ChangeExtension(png, ".pdf");
                Assert.Equal(pdf, Viewer.Model.OriginalPath);
                // Only the two successful outputs are listed, not the skipped .xyz file.
                Assert.Equal(2, Viewer.FileList.Items.Count);
                Assert.Contains("hello created text", PageTexts(Path.ChangeExtension(txt, ".pdf"))[0]);
                // The image page must carry exactly one embedded image.
                using (var doc = UglyToad.PdfPig.PdfDocument.Open(pdf))
                    Assert.Single(doc.GetPage(1).GetImages());
                AssertWatermarked(pdf);
                Assert.False(File.Exists(Path.ChangeExtension(bad, ".pdf")));
            });
        }

        /// <summary>
        /// When the target PDFs already exist, Cancel on the first overwrite question abandons the
        /// whole batch; Yes on each question replaces both files.
        /// </summary>
        [Fact]
        public void OverwritePromptCancelStopsYesOverwrites()
        {
            Ui.Run(delegate
            {
                // one.txt and two.txt convert to one.pdf and two.pdf, which already exist with old
                // text.
                string[] txt = { MakeText("one.txt", "first new"), MakeText("two.txt", "second new") };
                string[] pdf = { MakePdf("one.pdf", "old one"), MakePdf("two.pdf", "old two") };
                Start();
                var seen = new List<string>();
                AnswerFileDialog(txt);
                // Only one Cancel answer is queued; seen collects the text of each message it
                // answers.
                AnswerMessage("already exists", "Cancel", seen);
                Click("ButtonCreatePDF");
                Assert.True(Ui.PumpUntil(() => !Ui.Unanswered));
                // Extra pumping gives a second overwrite question time to appear, which would
                // leave it unanswered and fail the single-entry check below.
                Ui.Pump(500);
                Assert.Single(seen);
                // The question names the existing target path.
                Assert.Contains(pdf[0], seen[0]);
                // Both old PDFs must be unchanged, so neither file was written after Cancel.
                Assert.Contains("old one", PageTexts(pdf[0])[0]);
                Assert.Contains("old two", PageTexts(pdf[1])[0]);
                BelsaTra.App.Options.OptionsStorage.Current.CreatePromptforOptions = true;
                string panel = null;
                AnswerFileDialog(txt);
                // The handler records which tab the options form opened on before pressing OK.
                Ui.Answer<BelsaTra.App.Options.OptionsForm>(f => { panel = ((TabControl)Find(f, "TabPanels")).SelectedTab.Name; Press(f, "OK"); });
                // One Yes per existing file; handlers are matched in queue order, so the two
                // answers serve the two questions in turn.
                AnswerMessage("already exists", "Yes", seen);
                AnswerMessage("already exists", "Yes", seen);
                Click("ButtonCreatePDF");
                Assert.True(Ui.PumpUntil(() => PageCount == 1 && !Ui.Unanswered));
                // For text inputs the options form is expected to open on the TabWord page.
                Assert.Equal("TabWord", panel);
                Assert.Contains("first new", PageTexts(pdf[0])[0]);
                Assert.Contains("second new", PageTexts(pdf[1])[0]);
            });
        }

        /// <summary>
        /// Combines a one-page and a two-page PDF through the combine dialog into one untitled
        /// three-page document.
        /// </summary>
        [Fact]
        public void CombineTwoPdfsWithProgress()
        {
            Ui.Run(delegate
            {
                string a = MakePdf("a.pdf", "alpha");
                string b = MakePdf("b.pdf", "bravo one", "bravo two");
                Start();
                // The handler queues the file-dialog answer itself and then presses Add..., which
                // opens that dialog modally; the timer keeps ticking inside that nested loop and
                // answers it before OK is pressed.
                Ui.Answer<BelsaTra.App.CombineDialog>(delegate (BelsaTra.App.CombineDialog f)
                {
                    AnswerFileDialog(a, b);
                    Press(f, "Add...");
                    Press(f, "OK");
                });
                Click("ButtonCombine");
                // Three pages are the 1 + 2 pages of the two inputs.
                Assert.True(Ui.PumpUntil(() => PageCount == 3 && !Ui.Unanswered), "combined document not shown");
                Assert.True(Viewer.Model.IsUntitled);
                // The progress form is read from MainForm's combineProgress field, and exactly one
                // ProgressBar must be inside it.
                ProgressBar bar = All(Field<Form>(Form, "combineProgress")).OfType<ProgressBar>().Single();
                // The bar must be left at value 3 of a maximum of 4 after combining.
                Assert.Equal(4, bar.Maximum);
                Assert.Equal(3, bar.Value);
            });
        }

        /// <summary>
        /// Opens a two-page PDF, then inserts a three-page PDF (2 + 3 = 5 pages) and a one-page PNG
        /// (5 + 1 = 6). The argument must have two pages, or the first wait fails.
        /// </summary>
        private void OpenWithInserts(string pdf)
        {
            Start(new[] { pdf });
            Assert.True(Ui.PumpUntil(() => PageCount == 2));
            AnswerFileDialog(MakePdf("b.pdf", "b1", "b2", "b3"));
            Click("ButtonInsertPDF");
            Assert.True(Ui.PumpUntil(() => PageCount == 5 && !Ui.Unanswered), "PDF not inserted");
            AnswerFileDialog(MakePng("c.png"));
            Click("ButtonInsertImage");
            Assert.True(Ui.PumpUntil(() => PageCount == 6 && !Ui.Unanswered), "image not inserted");
        }

        [Fact]
        public void InsertPdfAndImage()
        {
            Ui.Run(delegate
            {
                OpenWithInserts(MakePdf("a.pdf", "a1", "a2"));
                string saved = Path.Combine(Dir, "saved.pdf");
                // Save writes straight to the path, with no Save As dialog to answer.
                Viewer.Save(saved);
                string[] pages = PageTexts(saved);
                Assert.Equal(6, pages.Length);
                // The last page of the inserted b.pdf must land on the fifth page.
                Assert.Contains("b3", pages[4]);
            });
        }

        /// <summary>
        /// Returns the XMP packet from the catalog's /Metadata stream, decoded as UTF-8, or "" when
        /// there is none, so a plain PDF simply lacks any pdfaid entry. Import mode only reads the
        /// file.
        /// </summary>
        private static string Xmp(string path)
        {
            using (var document = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                var metadata = document.Internals.Catalog.Elements.GetDictionary("/Metadata");
                return metadata == null ? "" : System.Text.Encoding.UTF8.GetString(metadata.Stream.UnfilteredValue);
            }
        }

        /// <summary>
        /// Save As with the fourth file type writes PDF/A-2b metadata; a later Save As with the
        /// first type drops it again, keeping the pages.
        /// </summary>
        [Fact]
        public void SaveAsPdfA2bThenPlainPdf()
        {
            Ui.Run(delegate
            {
                string a = MakePdf("a.pdf", "a1", "a2");
                string pdfa = Path.Combine(Dir, "a2b.pdf"), plain = Path.Combine(Dir, "plain.pdf");
                Start(new[] { a });
                Assert.True(Ui.PumpUntil(() => PageCount == 2));
                // Filter index 4 picks the fourth entry of the Save dialog's file type list.
                AnswerFileDialog(4, pdfa);
                // A message naming the new file shows after the PDF/A save and is dismissed with
                // OK.
                AnswerMessage("a2b.pdf", "OK");
                Click("MenuPanelButtonSaveAs");
                // The model moves to the new path once saving ends; the null check covers the
                // moment when no document is loaded.
                Assert.True(Ui.PumpUntil(() => !Ui.Unanswered && Viewer.Model != null && Viewer.Model.OriginalPath == pdfa), "not saved as PDF/A");
                // The pattern accepts the part written as an element ("part>2", with optional
                // whitespace) or as an attribute ("part=\"2").
                Assert.Matches("pdfaid:part(>|=\"|\\s*>)2", Xmp(pdfa));
                Assert.Matches("pdfaid:conformance(>|=\")B", Xmp(pdfa));
                Assert.Equal(SolidFramework.Plumbing.ValidationMode.Pdf2_b, Viewer.Model.ClaimedValidationMode);
                AssertWatermarked(pdfa);
                // Filter index 1 picks the first file type for the second save.
                AnswerFileDialog(1, plain);
                Click("MenuPanelButtonSaveAs");
                Assert.True(Ui.PumpUntil(() => !Ui.Unanswered && Viewer.Model.OriginalPath == plain), "not saved as plain PDF");
                Ui.Pump(300);
                Assert.DoesNotContain("pdfaid", Xmp(plain));
                Assert.Equal(SolidFramework.Plumbing.ValidationMode.None, Viewer.Model.ClaimedValidationMode);
                Assert.Equal(2, PageTexts(plain).Length);
            });
        }

        /// <summary>
        /// Close removes only the shown file, and Close All empties the viewer, hides it and
        /// disables Close All.
        /// </summary>
        [Fact]
        public void CloseAndCloseAll()
        {
            Ui.Run(delegate
            {
                string a = MakePdf("a.pdf", "a1"), b = MakePdf("b.pdf", "b1", "b2"), c = MakePdf("c.pdf", "c1", "c2", "c3");
                Start(new[] { a, b, c });
                // Three pages is c.pdf, the last of the three start arguments.
                Assert.True(Ui.PumpUntil(() => PageCount == 3 && Viewer.FileList.Items.Count == 3));
                Click("MenuPanelButtonClose");
                Assert.True(Ui.PumpUntil(() => Viewer.FileList.Items.Count == 2), "Close left the file listed");
                // After Close the viewer must show one of the remaining files.
                Assert.NotEqual(c, Viewer.Model.OriginalPath);
                Click("MenuPanelButtonCloseAll");
                Assert.True(Ui.PumpUntil(() => Viewer.Model == null && Viewer.FileList.Items.Count == 0), "Close All left files");
                Assert.False(Viewer.Visible);
                Assert.False(((ToolStripItem)Find(Form, "MenuPanelButtonCloseAll")).Enabled);
            });
        }

        /// <summary>
        /// File names in the clipboard folder, which the program uses because of
        /// BELSATRA_CLIPBOARD_DIR; each copied format is a file named after it.
        /// </summary>
        private string[] Clipboard()
        {
            return Directory.GetFiles(Ui.ClipboardDir).Select(Path.GetFileName).ToArray();
        }

        /// <summary>
        /// Copying a selected page puts its text and a bitmap on the clipboard, a drawn area copies
        /// a bitmap, and cutting then pasting the first page moves it to the end.
        /// </summary>
        [Fact]
        public void CopyPagesAndAreaCutPaste()
        {
            Ui.Run(delegate
            {
                Start(new[] { MakePdf("a.pdf", "apple words", "banana words", "cherry words") });
                Assert.True(Ui.PumpUntil(() => PageCount == 3));
                // Selects the banana page only, so the copied text must exclude the apple page.
                Viewer.Thumbnails.Items[1].Selected = true;
                Click("ToolStripButtonCopyPages");
                Assert.True(Ui.PumpUntil(() => Clipboard().Contains("CF_UNICODETEXT")), "no text copied");
                // The text format is stored as UTF-16, hence Encoding.Unicode.
                string text = File.ReadAllText(Path.Combine(Ui.ClipboardDir, "CF_UNICODETEXT"), System.Text.Encoding.Unicode);
                Assert.Contains("banana words", text);
                Assert.DoesNotContain("apple", text);
                Assert.Contains(Clipboard(), n => n.StartsWith("CF_BITMAP"));
                // A drag from 40 % to 60 % of the page height draws an area across the middle of
                // the page.
                Drag(0.4f, 0.6f);
                Assert.NotEmpty(Viewer.Model.PageSelections);
                // Clearing the folder ensures the next wait only sees files from the area copy.
                foreach (string file in Directory.GetFiles(Ui.ClipboardDir))
                    File.Delete(file);
                Click("ToolStripButtonCopy");
                Assert.True(Ui.PumpUntil(() => Clipboard().Any(n => n.StartsWith("CF_BITMAP"))), "no area bitmap copied");
                Viewer.Thumbnails.Items[0].Selected = true;
                Click("ToolStripButtonCut");
                // Cut takes effect at once, without pumping: 3 - 1 = 2 pages.
                Assert.Equal(2, PageCount);
                // With no thumbnail selected, the paste is expected to append, so the cut apple
                // page ends up third.
                Viewer.Thumbnails.SelectedIndices.Clear();
                Click("ToolStripButtonPaste");
                Assert.Equal(3, PageCount);
                string saved = Path.Combine(Dir, "saved.pdf");
                Viewer.Save(saved);
                Assert.Contains("apple", PageTexts(saved)[2]);
            });
        }

        /// <summary>
        /// Text copied from areas on several pages, one of them the scanned image page, must come
        /// from each area's own page in page order.
        /// </summary>
        [Fact]
        public void AreasOnAScannedDocumentKeepTheirPages()
        {
            Ui.Run(delegate
            {
                Start(new[] { MakePdf("a.pdf", "apple words", "banana words") });
                Assert.True(Ui.PumpUntil(() => PageCount == 2));
                AnswerFileDialog(MakePng("c.png"));
                Click("ButtonInsertImage");
                Assert.True(Ui.PumpUntil(() => PageCount == 3 && !Ui.Unanswered), "image not inserted");
                // Single both finds the inserted image page and asserts it is the only page
                // flagged scanned.
                int scanned = Enumerable.Range(0, 3).Single(i => Viewer.Model[i].IsScanned);
                int apple = Enumerable.Range(0, 3).Single(i => Viewer.Model.GetPageText(i).Contains("apple"));
                int banana = Enumerable.Range(0, 3).Single(i => Viewer.Model.GetPageText(i).Contains("banana"));
                // These positions make the drawn area's page come after an area added with a lower
                // page number.
                Assert.True(apple == 0 && banana > apple);
                // Whole-page areas, a higher page first: each area's text is copied from its own page.
                // The stand-in viewer keeps one drawn area, so the others go straight into its model.
                Viewer.Thumbnails.Items[banana].Selected = true;
                // 1 % to 99 % of the height covers nearly the whole banana page.
                Drag(0.01f, 0.99f);
                foreach (int page in new[] { apple, scanned })
                    Viewer.Model.AddPageSelection(page, new System.Drawing.RectangleF(System.Drawing.PointF.Empty, Viewer.Model.GetPageSize(page)));
                Click("ToolStripButtonCopy");
                Assert.True(Ui.PumpUntil(() => Clipboard().Contains("CF_UNICODETEXT")), "no text copied");
                string text = File.ReadAllText(Path.Combine(Ui.ClipboardDir, "CF_UNICODETEXT"), System.Text.Encoding.Unicode);
                // Both text pages must be in the copied text.
                Assert.Contains("apple words", text);
                Assert.Contains("banana words", text);
            });
        }

        /// <summary>
        /// After two inserts, Undo steps back once, Redo steps forward, and picking the second undo
        /// entry undoes both at once.
        /// </summary>
        [Fact]
        public void UndoRedoAndTheirLists()
        {
            Ui.Run(delegate
            {
                OpenWithInserts(MakePdf("a.pdf", "a1", "a2"));
                var undo = (ToolStripSplitButton)Find(Form, "QuickToolStripSplitButtonUndo");
                var redo = (ToolStripSplitButton)Find(Form, "QuickToolStripSplitButtonRedo");
                // The entries are read between showing and hiding the drop-down.
                undo.ShowDropDown();
                string[] names = undo.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToArray();
                undo.HideDropDown();
                // Two entries, one per insert.
                Assert.Equal(2, names.Length);
                Assert.All(names, n => Assert.False(string.IsNullOrEmpty(n)));
                // Clicking a split button runs its button part: this undoes the image insert, 6 -
                // 1 = 5 pages.
                Click("QuickToolStripSplitButtonUndo");
                Assert.Equal(5, PageCount);
                redo.ShowDropDown();
                // Redo then lists only names[0], so the undo list is ordered newest first.
                Assert.Equal(new[] { names[0] }, redo.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
                redo.HideDropDown();
                Click("QuickToolStripSplitButtonRedo");
                Assert.Equal(6, PageCount);
                undo.ShowDropDown();
                // Choosing entry 1 undoes it and everything above it: both inserts, back to the
                // two original pages, leaving nothing to undo.
                undo.DropDownItems[1].Select();
                undo.DropDownItems[1].PerformClick();
                Assert.Equal(2, PageCount);
                Assert.False(undo.Enabled);
                Assert.True(redo.Enabled);
            });
        }
    }
}
