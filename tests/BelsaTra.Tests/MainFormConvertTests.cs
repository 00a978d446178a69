/*
 * Drives MainForm the way a user would. Each test builds PDFs in Dir, opens them, registers
 * answers for the dialogs it expects, clicks a ribbon button, waits for the command to finish and
 * then checks the files written. Answers (Ui.Answer, AnswerMessage) must be registered before the
 * click that raises their dialog, because Idle fails while a dialog is left unanswered. Outputs
 * are expected beside the source, under the source's name with the new extension. ConvertTestBase
 * holds the shared helpers for building documents and for setting dialog fields and options.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using BelsaTra.App;
using BelsaTra.App.Options;
using BelsaTra.Program;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using SolidFramework.Forms;
using Xunit;

namespace BelsaTra.Tests
{
    /// <summary>Helpers of the conversion, options and tool tests; each test's MainForm gets the macro engine anew.</summary>
    public abstract class ConvertTestBase : MainFormTest
    {
        /// <summary>
        /// Clears MacroEngine.IsActive only after the form is torn down, so a flag left on by one
        /// test cannot carry into the next test's form.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            MacroEngine.IsActive = false;
        }

        protected MainForm Open(params string[] files)
        {
            return Start(files);
        }

        /// <summary>
        /// Reads the form's private ribbonTabs field by reflection. Idle treats the ribbon's
        /// Enabled state as the sign that a command has finished.
        /// </summary>
        protected Control Ribbon
        {
            get { return Field<Control>(Form, "ribbonTabs"); }
        }

        /// <summary>Lets a posted command run (its dialogs answered) until the ribbon is enabled again.</summary>
        protected void Idle()
        {
            // Pumps messages first so the posted click can start and disable the ribbon. Without
            // this, PumpUntil could see the still-enabled ribbon and return before the command has
            // even begun.
            Ui.Pump(300);
            // A disposed form also counts as done, because some runs close the window (the office
            // add-in path); Ribbon is only read while the form still exists.
            Assert.True(Ui.PumpUntil(() => (Form.IsDisposed || Ribbon.Enabled) && !Ui.Unanswered), "still busy or a dialog unanswered");
        }

        protected string Out(string name)
        {
            return Path.Combine(Dir, name);
        }

        /// <summary>A PDF (MakePdf) with a title, and on page 1 "omega" low on the page and a 40x30 image.</summary>
        protected string Doc(string name, params string[] pages)
        {
            // The text is drawn at y 500 on a top-left origin, so "omega" comes after page 1's own
            // line in the text output and lies outside a marquee over the top of the page. The
            // image is a 40x30 pixel PNG drawn into a 40x30 point box.
            string path = MakePdf(name, pages);
            string png = MakePng("i.png", 40, 30);
            using (PdfSharp.Pdf.PdfDocument document = PdfReader.Open(path, PdfDocumentOpenMode.Modify))
            {
                document.Info.Title = "Title of " + name;
                using (XGraphics gfx = XGraphics.FromPdfPage(document.Pages[0], XGraphicsPdfPageOptions.Append))
                using (XImage image = XImage.FromFile(png))
                {
                    gfx.DrawString("omega", new XFont("DejaVu Sans", 14), XBrushes.Black, 72, 500);
                    gfx.DrawImage(image, 300, 600, 40, 30);
                }
                document.Save(path);
            }
            return path;
        }

        /// <summary>
        /// With a bad range the dialog is expected to refuse OK and stay open, so a test can call
        /// this twice on the same form.
        /// </summary>
        protected static void TypeAndOk(Form form, string text)
        {
            ((TextBox)Find(form, "TextPageRange")).Text = text;
            ((Button)Find(form, "ButtonOK")).PerformClick();
        }

        /// <summary>
        /// Returns the names of all tab pages, in tab order, and passes the selected tab's name
        /// back through selected.
        /// </summary>
        protected static string[] Panels(Form options, out string selected)
        {
            TabControl tabs = (TabControl)Find(options, "TabPanels");
            selected = tabs.SelectedTab.Name;
            return tabs.TabPages.Cast<TabPage>().Select(p => p.Name).ToArray();
        }

        /// <summary>Sets a setting on the options dialog's shown panel as its property grid does.</summary>
        protected static void SetOption(Form options, string name, object value)
        {
            // The property grid is taken to be the first control on the selected tab. When the
            // object it shows is an ICustomTypeDescriptor, GetPropertyOwner gives the object that
            // really owns the property, and the value is set there as the grid would set it.
            // Otherwise the value is set directly on the shown object.
            PropertyGrid grid = (PropertyGrid)((TabControl)Find(options, "TabPanels")).SelectedTab.Controls[0];
            object shown = grid.SelectedObject;
            ICustomTypeDescriptor view = shown as ICustomTypeDescriptor;
            PropertyDescriptor property = TypeDescriptor.GetProperties(shown)[name];
            property.SetValue(view != null ? view.GetPropertyOwner(property) : shown, value);
        }
    }

    public class MainFormConvertTests : ConvertTestBase
    {
        /// <summary>
        /// Joins the text of every entry with newlines, so one Contains check searches the whole
        /// package, whichever part holds the text.
        /// </summary>
        private static string Zip(string path)
        {
            using (ZipArchive zip = ZipFile.OpenRead(path))
                return string.Join("\n", zip.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
        }

        /// <summary>
        /// The failure message names the button and the missing file, so a test with several
        /// conversions shows which one failed.
        /// </summary>
        private void Convert(string button, string output)
        {
            Click(button);
            Idle();
            Assert.True(File.Exists(output), button + ": no " + Path.GetFileName(output));
        }

        [Fact]
        public void ConvertsToEachTypeAndTheSelection()
        {
            Ui.Run(delegate
            {
                string doc = Doc("doc.pdf", "alpha beta", "gamma delta");
                Open(doc);
                Assert.Equal(2, PageCount);

                // The Word output is expected as .rtf, and each page's line must appear in it.
                Convert("ButtonConvertToWord", Out("doc.rtf"));
                Assert.Contains("alpha beta", File.ReadAllText(Out("doc.rtf")));
                Assert.Contains("gamma delta", File.ReadAllText(Out("doc.rtf")));
                Convert("ButtonConvertToPowerPoint", Out("doc.pptx"));
                Assert.Contains("gamma", Zip(Out("doc.pptx")));
                Convert("ButtonConvertToExcel", Out("doc.xlsx"));
                Assert.Contains("alpha", Zip(Out("doc.xlsx")));
                // sheet2 exists only when each page gets its own sheet. That means the Excel
                // settings the form passes must leave SingleSheet off.
                using (ZipArchive zip = ZipFile.OpenRead(Out("doc.xlsx")))
                    Assert.NotNull(zip.GetEntry("xl/worksheets/sheet2.xml"));
                Convert("ButtonConvertToHtml", Out("doc.html"));
                Assert.Contains("<p>alpha beta</p>", File.ReadAllText(Out("doc.html")));
                Convert("ButtonExtractData", Out("doc.csv"));
                Assert.Contains("gamma delta", File.ReadAllText(Out("doc.csv")));
                // The size checked is the PNG's own 40x30 pixels. An extracted image keeps its
                // pixel size rather than taking the size of the box it was drawn in.
                Convert("ButtonExtractImages", Out("doc.tif"));
                using (Bitmap tif = new Bitmap(Out("doc.tif")))
                    Assert.Equal(new Size(40, 30), tif.Size);
                Convert("ButtonConvertToText", Out("doc.txt"));
                // The expected lines are page 1's two text lines, an empty line between the pages,
                // then page 2's line. Splitting on "\r\n" therefore also checks the Windows line
                // terminator.
                Assert.Equal(new[] { "alpha beta", "omega", "", "gamma delta" }, File.ReadAllText(Out("doc.txt")).Split(new[] { "\r\n" }, StringSplitOptions.None).Take(4));

                // A marquee over the top of page 1, then page 2 selected: only that content.
                File.Delete(Out("doc.txt"));
                // Both fractions stay well above "omega", so only "alpha beta" should fall inside
                // the selected area.
                Drag(0.05f, 0.25f);
                Convert("ButtonConvertSelection", Out("doc.txt"));
                Assert.Equal("alpha beta", File.ReadAllText(Out("doc.txt")).Trim());
                File.Delete(Out("doc.txt"));
                Drag(0.5f, 0.5f);
                Viewer.Thumbnails.Items[1].Selected = true;
                // With the thumbnail of page 2 selected, the selection conversion must give that
                // page's text alone and nothing from page 1.
                Convert("ButtonConvertSelection", Out("doc.txt"));
                Assert.Equal("gamma delta", File.ReadAllText(Out("doc.txt")).Trim());

                // PDF/A goes to the source's own name: replace it; the result message says it was tagged.
                AnswerMessage("already exists", "Yes");
                AnswerMessage("tagged it to meet", "OK");
                Convert("ButtonConvertToPdfA", doc);
                // Reopens the written file to read the conformance it claims. Comparing this with
                // the stored option shows that the PdfAValidationMode setting reached the
                // converter.
                SolidFramework.Model.Pdf.Pages.PagesModel claim = new SolidFramework.Model.Pdf.Pages.PagesModel();
                claim.OpenPDF(doc);
                Assert.Equal(OptionsStorage.Current.PdfAValidationMode, claim.ClaimedValidationMode);
                claim.Close();
            });
        }

        [Fact]
        public void PromptsCancelAndBadPageRangeIsRefused()
        {
            Ui.Run(delegate
            {
                Open(MakePdf("doc.pdf", "first page", "second page"));
                string txt = Out("doc.txt");

                // With PromptForOptions on, the options dialog appears first, and Cancel there
                // must stop the command before anything is written.
                OptionsStorage.Current.PromptForOptions = true;
                Ui.Answer<OptionsForm>(f => Press(f, "Cancel"));
                Click("ButtonConvertToText");
                Idle();
                Assert.False(File.Exists(txt));

                OptionsStorage.Current.PromptForOptions = false;
                // A file already at the output path triggers the overwrite prompt. Answering
                // Cancel must leave its content "old".
                File.WriteAllText(txt, "old");
                AnswerMessage("already exists", "Cancel");
                Click("ButtonConvertToText");
                Idle();
                Assert.Equal("old", File.ReadAllText(txt));

                File.Delete(txt);
                OptionsStorage.Current.PromptForPageRange = true;
                List<string> seen = new List<string>();
                bool stayedOpen = false;
                // The handler types the reversed range "9-2" first and records whether the dialog
                // is still open with no result. It then types "2" in the same dialog, so a bad
                // range does not end the command.
                Ui.Answer<PageRangeForm>(delegate (PageRangeForm f)
                {
                    TypeAndOk(f, "9-2");
                    stayedOpen = f.Visible && f.DialogResult == DialogResult.None;
                    TypeAndOk(f, "2");
                });
                // seen collects each matching message shown. Assert.Single then proves the range
                // error appeared exactly once, for "9-2" only.
                AnswerMessage("not a valid page range", "OK", seen);
                Click("ButtonConvertToText");
                Idle();
                Assert.Single(seen);
                Assert.True(stayedOpen, "the page range dialog closed on a bad range");
                Assert.Equal("second page", File.ReadAllText(txt).Trim());
            });
        }

        [Fact]
        public void WrongOwnerPasswordIsAskedAgain()
        {
            Ui.Run(delegate
            {
                string locked = MakePdf("locked.pdf", "secret words");
                // Sets an owner password and forbids content extraction. Opening the file needs no
                // password (the page count is still read), but converting it asks for the owner
                // password.
                using (PdfSharp.Pdf.PdfDocument document = PdfReader.Open(locked, PdfDocumentOpenMode.Modify))
                {
                    document.SecuritySettings.OwnerPassword = "owner";
                    document.SecuritySettings.PermitExtractContent = false;
                    document.Save(locked);
                }
                Open(locked);
                Assert.Equal(1, PageCount);

                List<string> typed = new List<string>();
                // Registers two answers in order. The first, wrong, password must lead to a second
                // prompt, which is why typed must end with two entries.
                foreach (string password in new[] { "wrong", "owner" })
                    Ui.Answer<PasswordForm>(delegate (PasswordForm f)
                    {
                        typed.Add(password);
                        ((TextBox)Find(f, "Password")).Text = password;
                        Press(f, "OK");
                    });
                Convert("ButtonConvertToText", Out("locked.txt"));
                Assert.Equal(2, typed.Count);
                Assert.Equal("secret words", File.ReadAllText(Out("locked.txt")).Trim());
            });
        }

        [Fact]
        public void BatchConvertWritesOneOutputPerListedFile()
        {
            Ui.Run(delegate
            {
                Open(MakePdf("a.pdf", "apple"), MakePdf("b.pdf", "banana"));
                Assert.Equal(2, Viewer.FileList.Items.Count);

                // The batch is expected to write Word output, one .rtf per listed file, beside
                // each source.
                Click("ButtonBatchConvert");
                Idle();
                Assert.Contains("apple", File.ReadAllText(Out("a.rtf")));
                Assert.Contains("banana", File.ReadAllText(Out("b.rtf")));

                // Cancel in the overwrite prompt stops the whole batch; No skips that file only.
                File.WriteAllText(Out("a.rtf"), "old");
                File.WriteAllText(Out("b.rtf"), "old");
                // Cancel on the first file's prompt stops the whole batch, so b.rtf is never
                // reached and stays "old".
                AnswerMessage("a.rtf", "Cancel");
                Click("ButtonBatchConvert");
                Idle();
                Assert.Equal("old", File.ReadAllText(Out("b.rtf")));
                // No skips a.rtf alone, and Yes then lets b.rtf be overwritten in the same run.
                AnswerMessage("a.rtf", "No");
                AnswerMessage("b.rtf", "Yes");
                Click("ButtonBatchConvert");
                Idle();
                Assert.Equal("old", File.ReadAllText(Out("a.rtf")));
                Assert.Contains("banana", File.ReadAllText(Out("b.rtf")));
            });
        }

        [Fact]
        public void OfficeAddInConvertsTheDocumentThenExits()
        {
            Ui.Run(delegate
            {
                string letter = MakeText("letter.txt", "Dear office user");
                // Starts in add-in mode for a text file with the PDF target. The test expects the
                // window to close by itself and both a PDF and an .rtf of the letter to exist in
                // Dir.
                Start(new[] { letter }, false, OfficeCalledType.Pdf, letter);
                Assert.True(Ui.PumpUntil(() => Form.IsDisposed || !Form.Visible), "the window stayed open");
                Assert.Contains("Dear office user", PageTexts(Out("letter.pdf"))[0]);
                Assert.Contains("Dear office user", File.ReadAllText(Out("letter.rtf")));
            });
        }
    }
}
