/*
 * Drives the main window through its ribbon, menus, macros and dialogs, and checks the effects on
 * the shared OptionsStorage.Current settings, the viewer and the saved files. Each test runs its
 * steps inside Ui.Run. Dialog handlers are registered with Ui.Answer or AnswerMessage before the
 * click that opens the dialog, so the handler is ready when the form appears. Launch holds the
 * repeated steps of opening the options dialog, recording its panels and selected tab, and
 * cancelling it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BelsaTra.App;
using BelsaTra.App.Options;
using BelsaTra.Program;
using SolidFramework.Plumbing;
using Xunit;

namespace BelsaTra.Tests
{
    public class MainFormToolsTests : ConvertTestBase
    {
        [Fact]
        public void OptionsDialogSavesOnOkAndLanguageChangeRestarts()
        {
            Ui.Run(delegate
            {
                Open();
                string selected = null;
                string[] panels = null;
                // The handler records the panels and the selected tab, turns on PromptForPageRange
                // and confirms with OK.
                Ui.Answer<OptionsForm>(delegate (OptionsForm f)
                {
                    panels = Panels(f, out selected);
                    SetOption(f, "PromptForPageRange", true);
                    Press(f, "OK");
                });
                Click("MenuPanelButtonOptions");
                Idle();
                // The dialog must list one panel fewer than there are OptionPanels values.
                Assert.Equal(Enum.GetValues(typeof(OptionPanels)).Length - 1, panels.Length);
                Assert.Equal("TabGeneral", selected);
                Assert.True(OptionsStorage.Current.PromptForPageRange);
                // OK must store the value, mark the settings as modified and update the ribbon
                // checkbox that mirrors the option.
                Assert.True(OptionsStorage.Current.IsModified);
                Assert.True(((ToolStripButton)Find(Form, "ToolStripCheckBoxPromptPageRange")).Checked);

                List<string> seen = new List<string>();
                Ui.Answer<OptionsForm>(delegate (OptionsForm f)
                {
                    SetOption(f, "LanguageCode", "de");
                    Press(f, "OK");
                });
                // Changing the language must bring up exactly one message containing "restart";
                // answering it lets the window close with bShouldRestart set.
                AnswerMessage("restart", "OK", seen);
                Click("MenuPanelButtonOptions");
                // The window may be disposed or only hidden, so either state ends the pump.
                Assert.True(Ui.PumpUntil(() => Form.IsDisposed || !Form.Visible), "the window stayed open");
                Assert.Single(seen);
                Assert.True(Field<bool>(Form, "bShouldRestart"));
                Assert.Equal("de", OptionsStorage.Current.LanguageCode);
            });
        }

        [Fact]
        public void RibbonOptionControlsChangeTheSettings()
        {
            Ui.Run(delegate
            {
                Open();
                OptionSettings settings = OptionsStorage.Current;
                bool prompt = settings.PromptForOptions;
                bool tables = settings.DetectTables;
                // IsModified is cleared first, so the assert below shows that the two clicks set
                // it.
                settings.IsModified = false;
                Click("ToolStripCheckBoxPromptOptions");
                Click("ToolStripCheckBoxDetectTables");
                Assert.Equal(!prompt, settings.PromptForOptions);
                Assert.Equal(!tables, settings.DetectTables);
                Assert.True(settings.IsModified);

                // Index 2 of the reconstruction combo must map to ReconstructionMode.Text, and
                // changing it must set IsModified again.
                settings.IsModified = false;
                ((ToolStripComboBox)Find(Form, "ToolStripComboBoxReconstructionMode")).SelectedIndex = 2;
                Assert.Equal(SolidFramework.Converters.Plumbing.ReconstructionMode.Text, settings.ReconstructionMode);
                Assert.True(settings.IsModified);
                ToolStripComboBox created = (ToolStripComboBox)Find(Form, "ToolStripComboBoxScanPDFACompliance");
                // The first item whose mode differs from the current one and is not None is
                // picked, so the selection is a real change; that change must also turn on
                // PdfACreateAlways.
                created.SelectedIndex = created.Items.Cast<PdfAComplianceComboItem>().ToList().FindIndex(i => i.Mode != settings.PdfAValidationMode && i.Mode != ValidationMode.None);
                Assert.True(settings.PdfACreateAlways);
                Assert.Equal(((PdfAComplianceComboItem)created.SelectedItem).Mode, settings.PdfAValidationMode);
            });
        }

        [Fact]
        public void SearchFindsTheTermAndPropertiesShowTheDocument()
        {
            Ui.Run(delegate
            {
                // The term is only on the third of three pages, so an expected CurrentPage of 2
                // means pages are counted from zero.
                Open(Doc("doc.pdf", "one", "two", "three zebra"));
                Click("ToolStripButtonSearch");
                ToolStripTextBox box = (ToolStripTextBox)Find(Viewer, "SearchText");
                Assert.True(box.Owner.Visible, "no search bar");
                box.Text = "zebra";
                Click(Viewer, "FindNext");
                Assert.Equal(2, Viewer.CurrentPage);

                string[] shown = null;
                // The properties form is matched by its caption, and its text is split into lines
                // so the title and the page count "3" can be checked line by line.
                Ui.Answer("properties", f => f.Text == "Document Properties", delegate (Form f)
                {
                    shown = TextOf(f).Split('\n');
                    Press(f, "OK");
                });
                Click("ToolStripButtonProperties");
                Assert.Contains("Title of doc.pdf", shown);
                Assert.Contains("3", shown);
            });
        }

        [Fact]
        public void MacroPressesTheNamedControlsInTurn()
        {
            Ui.Run(delegate
            {
                // The macro names one control per line, and the controls must be pressed in that
                // order.
                string macro = MakeText("m.sdam", "ToolStripCheckBoxPromptPageRange\nToolStripCheckBoxDetectTables\nButtonHelp\n");
                OptionSettings settings = OptionsStorage.Current;
                bool range = settings.PromptForPageRange;
                bool tables = settings.DetectTables;
                List<string> seen = new List<string>();
                // When the help message appears, both earlier toggles must already have flipped;
                // otherwise "too early" is recorded.
                Ui.Answer("help", f => TextOf(f).Contains("BelsaTra"), delegate (Form f)
                {
                    seen.Add(settings.PromptForPageRange != range && settings.DetectTables != tables ? "after both toggles" : "too early");
                    Press(f, "OK");
                });
                Open(macro);
                // Opening the macro does not press the controls before Open returns, so messages
                // are pumped for up to 15000 ms until Ui.Unanswered is false.
                Assert.True(Ui.PumpUntil(() => !Ui.Unanswered, 15000), "the macro did not press the help button");
                Assert.Equal(new[] { "after both toggles" }, seen);
            });
        }

        [Fact]
        public void MacroNamingAMissingControlStops()
        {
            Ui.Run(delegate
            {
                string macro = MakeText("m.sdam", "NoSuchControl\nToolStripCheckBoxPromptPageRange\n");
                bool range = OptionsStorage.Current.PromptForPageRange;
                List<string> seen = new List<string>();
                AnswerMessage("NoSuchControl", "OK", seen);
                Open(macro);
                Assert.True(Ui.PumpUntil(() => !Ui.Unanswered, 15000), "no message");
                // The extra 500 ms gives the macro time to press the next control if it did not
                // stop; PromptForPageRange must stay unchanged.
                Ui.Pump(500);
                Assert.Contains("no control named \"NoSuchControl\"", seen[0]);
                Assert.Equal(range, OptionsStorage.Current.PromptForPageRange);
            });
        }

        [Fact]
        public void SurrogateButtonsShowHelpAndOpenOptionsOnTheirPanels()
        {
            Ui.Run(delegate
            {
                Open();
                List<string> seen = new List<string>();
                AnswerMessage("BelsaTra", "OK", seen);
                Click("QuickToolStripButtonHelp");
                // The help message must carry the main assembly's version after the product name.
                Assert.Contains("BelsaTra " + typeof(MainForm).Assembly.GetName().Version, seen.Single());

                // Both convert-options buttons must open the dialog on TabPdfToDoc and show these
                // three panels.
                string[] toWord = { "TabGeneral", "TabLoad", "TabPdfToDoc" };
                Assert.Equal(toWord, Launch(() => Click("ButtonConvertOptions"), "TabPdfToDoc"));
                Assert.Equal(toWord, Launch(() => Click("ButtonConvertToWordOptions"), "TabPdfToDoc"));
                // The scan launcher is reached through a private field, and Control.OnClick is
                // protected, so it is invoked by reflection to raise the click.
                Button scan = Field<Button>(Form, "surrogateScanToPDFOptionsLauncherButton");
                Assert.Equal(new[] { "TabGeneral", "TabLoadPDFA", "TabPDFCreate" },
                    Launch(() => typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(scan, new object[] { EventArgs.Empty }), "TabPDFCreate"));
            });
        }

        /// <summary>
        /// Registers a handler that records the panels and the selected tab and then presses
        /// Cancel, so no settings change. It then runs press, checks the selected tab and returns
        /// the panels for the caller to compare.
        /// </summary>
        private static string[] Launch(Action press, string expectedSelected)
        {
            string[] panels = null;
            string selected = null;
            Ui.Answer<OptionsForm>(delegate (OptionsForm f)
            {
                panels = Panels(f, out selected);
                Press(f, "Cancel");
            });
            press();
            Assert.Equal(expectedSelected, selected);
            return panels;
        }

        [Fact]
        public void ThumbnailsOnlyModeOpensSavesAndCloses()
        {
            Ui.Run(delegate
            {
                // Both one-page files must appear as two thumbnail items.
                Start(new[] { MakePdf("a.pdf", "apple"), MakePdf("b.pdf", "banana") }, true);
                SolidFramework.Forms.Thumbnails thumbnails = Form.ThumbnailsView;
                Assert.True(thumbnails.Visible);
                Assert.Equal(2, thumbnails.Items.Count);

                // Mono's save dialog starts in the folder it remembers, which an earlier test may have deleted.
                typeof(Form).Assembly.GetType("System.Windows.Forms.MWFConfig").GetMethod("SetValue", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                    .Invoke(null, new object[] { "FileDialog", "LastFolder", Dir });
                // The answered save path receives both pages joined in their order, and the window
                // caption must then start with the new file name.
                AnswerFileDialog(Out("joined.pdf"));
                Click("MenuPanelButtonSave");
                Idle();
                Assert.Equal(new[] { "apple", "banana" }, PageTexts(Out("joined.pdf")));
                Assert.StartsWith("joined.pdf", Form.Text);
                // The recent-files menu must stay disabled after this save.
                Assert.False(((ToolStripMenuItem)Find(Form, "MenuPanelRecentFiles")).Enabled);
                // The second save has no file dialog answer registered.
                Click("MenuPanelButtonSave");
                Idle();

                // Close must clear the thumbnails' model and items.
                Click("MenuPanelButtonClose");
                Idle();
                Assert.Null(thumbnails.Model);
                Assert.Empty(thumbnails.Items);

                // Opening a three-page file must give a model with three pages that is not
                // untitled.
                AnswerFileDialog(MakePdf("c.pdf", "cherry", "date", "fig"));
                Click("MenuPanelButtonOpen");
                Idle();
                Assert.Equal(3, thumbnails.Model.Count);
                Assert.False(thumbnails.Model.IsUntitled);
            });
        }

        [Fact]
        public void ExitOffersToSaveTheModifiedDocument()
        {
            Ui.Run(delegate
            {
                string doc = MakePdf("doc.pdf", "one", "two");
                Open(doc);
                // Cutting the selected second page leaves the document with one page.
                Viewer.Thumbnails.Items[1].Selected = true;
                Click("ToolStripButtonCut");
                Assert.Equal(1, PageCount);

                // Cancel at the save prompt must keep the window open; Yes must save over the
                // original file before the window closes, leaving only the page "one".
                AnswerMessage("Save the changes", "Cancel");
                Click("MenuPanelButtonExit");
                Idle();
                Assert.True(Form.Visible, "Cancel closed the window");
                AnswerMessage("Save the changes", "Yes");
                Click("MenuPanelButtonExit");
                Assert.True(Ui.PumpUntil(() => Form.IsDisposed || !Form.Visible), "the window stayed open");
                Assert.Equal(new[] { "one" }, PageTexts(doc));
            });
        }
    }
}
