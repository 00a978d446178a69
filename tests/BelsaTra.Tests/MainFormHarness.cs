/*
 * Provides the harness every main form test runs through. Ui owns one background STA thread that
 * executes queued test bodies and runs a 100 ms WinForms timer; queued dialog answers are matched
 * by that timer against newly visible forms, also while a modal dialog runs its own loop.
 * MainFormTest gives each test a fresh folder and builds MainForm. It reaches private fields and
 * handlers by reflection to find and press controls, drag on the page area, and fill in message
 * boxes and file dialogs; it also makes PDF, text and PNG inputs and reads PDFs back. The pending
 * answers and answered forms are only touched on the UI thread. Tests run one at a time under the
 * assembly attribute.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using BelsaTra.App.Options;
using BelsaTra.Program;
using PdfSharp.Drawing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelsaTra.Tests
{
    /// <summary>
    /// One STA thread runs every WinForms call of the test run. Answer queues a handler that a timer on
    /// that thread runs, also inside modal loops, when a matching new form shows.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// A folder unique to this run; the static constructor points HOME and the XDG folders at
        /// it, so settings the program writes stay inside it.
        /// </summary>
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "belsatra-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Also passed to the program as BELSATRA_CLIPBOARD_DIR, where clipboard contents appear as
        /// files.
        /// </summary>
        public static readonly string ClipboardDir = Path.Combine(Home, "clipboard");
        /// <summary>
        /// Work from test threads, consumed in order by the UI thread; it is never completed, so
        /// that thread lives for the whole process.
        /// </summary>
        private static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        /// <summary>
        /// Each entry holds a description for error messages, a matcher and the handler; the first
        /// matching entry wins.
        /// </summary>
        private static readonly List<Tuple<string, Func<Form, bool>, Action<Form>>> pending = new List<Tuple<string, Func<Form, bool>, Action<Form>>>();
        /// <summary>
        /// Forms already given a handler, so a form that stays visible while its handler runs is
        /// not answered again; cleared after each body.
        /// </summary>
        private static readonly HashSet<Form> answered = new HashSet<Form>();
        private static System.Windows.Forms.Timer timer;
        /// <summary>
        /// MaxValue turns the timeout off between bodies.
        /// </summary>
        private static DateTime deadline = DateTime.MaxValue;
        /// <summary>
        /// Set by Tick on the first expiry; Run turns it into a TimeoutException.
        /// </summary>
        private static string timedOut;

        /// <summary>A test body still running after this long has its dialogs cancelled and fails.</summary>
        public static int TimeoutSeconds = 90;

        /// <summary>
        /// Runs when Ui is first used, which MainFormTest's Dir initializer triggers before any
        /// MainForm exists, so the environment variables are in place before the program reads
        /// them.
        /// </summary>
        static Ui()
        {
            Directory.CreateDirectory(ClipboardDir);
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local"));
            Environment.SetEnvironmentVariable("BELSATRA_CLIPBOARD_DIR", ClipboardDir);
            // The timer is created on this thread, so it only ticks when this thread pumps
            // messages: inside DoEvents calls and modal loops, not while it is blocked waiting for
            // the next queued action.
            Thread thread = new Thread(delegate ()
            {
                timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += delegate { Tick(); };
                timer.Start();
                foreach (Action action in queue.GetConsumingEnumerable())
                    action();
            });
            thread.IsBackground = true;
            // WinForms windows, dialogs and the clipboard need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Runs body on the UI thread; then restores the options, closes the forms it left open and fails on
        /// its exception or an unanswered dialog.
        /// </summary>
        public static void Run(Action body)
        {
            // Written on the UI thread and read after done.Wait returns, which orders the two
            // accesses.
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                queue.Add(delegate
                {
                    deadline = DateTime.Now.AddSeconds(TimeoutSeconds);
                    timedOut = null;
                    // The options are snapshotted as XML before the body, so changes a test makes
                    // to them do not leak into later tests.
                    XmlSerializer xml = new XmlSerializer(typeof(OptionSettings));
                    StringWriter saved = new StringWriter();
                    xml.Serialize(saved, OptionsStorage.Current);
                    try
                    {
                        body();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    // A freshly deserialized copy replaces Current, so no object the body touched
                    // is reused.
                    typeof(OptionsStorage).GetProperty("Current").SetValue(null, xml.Deserialize(new StringReader(saved.ToString())));
                    deadline = DateTime.MaxValue;
                    if (timedOut != null)
                        error = new TimeoutException(timedOut, error);
                    // Names of unused answers are taken before clearing, but they only fail the
                    // run if nothing else did.
                    string[] left = pending.Select(p => p.Item1).ToArray();
                    pending.Clear();
                    answered.Clear();
                    // The array copy is needed because disposing a form removes it from OpenForms;
                    // MainForm is disposed too, and errors are swallowed so one form cannot stop
                    // the cleanup.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        try
                        {
                            form.Dispose();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // Processes the messages the disposals posted before the next body starts.
                    Application.DoEvents();
                    if (error == null && left.Length > 0)
                        error = new Exception("dialog never answered: " + string.Join(", ", left));
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
                throw new Exception(error.Message, error);
        }

        /// <summary>
        /// Only called from test bodies, which run on the UI thread, so the list needs no lock.
        /// </summary>
        public static void Answer(string what, Func<Form, bool> match, Action<Form> act)
        {
            pending.Add(Tuple.Create(what, match, act));
        }

        public static void Answer<T>(Action<T> fill) where T : Form
        {
            // Matches any form of type T and uses the type name as the description.
            Answer(typeof(T).Name, f => f is T, f => fill((T)f));
        }

        public static bool Unanswered
        {
            get { return pending.Count > 0; }
        }

        /// <summary>
        /// Called every 100 ms on the UI thread. After the deadline it sets Cancel on every dialog,
        /// which ends their modal loops so the blocked body can return and fail. Otherwise it hands
        /// at most one handler to one new visible form per tick.
        /// </summary>
        private static void Tick()
        {
            if (DateTime.Now > deadline)
            {
                Form[] open = Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm)).ToArray();
                // Keeps the first description, made when the dialogs were first cancelled.
                timedOut = timedOut ?? "timed out; open dialogs: " + string.Join(", ", open.Select(f => f.GetType().Name + " '" + f.Text + "'"));
                foreach (Form form in open)
                    form.DialogResult = DialogResult.Cancel;
                return;
            }
            if (pending.Count == 0)
                return;
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                // Hidden forms, the main form and forms already answered are never matched.
                if (!form.Visible || form is MainForm || answered.Contains(form))
                    continue;
                // Queue order decides between handlers that match the same form.
                Tuple<string, Func<Form, bool>, Action<Form>> handler = pending.FirstOrDefault(p => p.Item2(form));
                if (handler == null)
                    continue;
                pending.Remove(handler);
                answered.Add(form);
                // BeginInvoke posts the handler instead of running it inside the tick, so a
                // handler that opens another modal dialog does not block the timer's own callback.
                form.BeginInvoke(handler.Item3, form);
                // Returning after one answer means a second dialog is answered on a later tick, at
                // least 100 ms later.
                return;
            }
        }

        /// <summary>Pumps messages until done() holds; false after the timeout.</summary>
        public static bool PumpUntil(Func<bool> done, int milliseconds = 30000)
        {
            // done is checked before any pumping, so a condition that already holds returns true
            // at once; otherwise messages, timer ticks included, are pumped about every 10 ms
            // until it holds or the default 30 s pass.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!done())
            {
                if (DateTime.Now > end)
                    return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public static void Pump(int milliseconds)
        {
            // The condition never holds, so this always pumps for the full time.
            PumpUntil(() => false, milliseconds);
        }
    }

    /// <summary>A test's temp folder and MainForm, the inputs it makes and the user's actions on the form.</summary>
    public abstract class MainFormTest : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own folder under Home.
        /// </summary>
        protected readonly string Dir = Path.Combine(Ui.Home, "t" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set by Start; null until then.
        /// </summary>
        protected MainForm Form;

        /// <summary>
        /// Runs on the test thread; emptying the clipboard folder keeps an earlier test's files
        /// from satisfying this test's checks.
        /// </summary>
        protected MainFormTest()
        {
            Directory.CreateDirectory(Dir);
            foreach (string file in Directory.GetFiles(Ui.ClipboardDir))
                File.Delete(file);
        }

        /// <summary>
        /// An empty Run makes the UI thread dispose any forms still open and restore the options
        /// before the folder is deleted; an IOException, such as a file still held open, leaves the
        /// folder in place.
        /// </summary>
        public virtual void Dispose()
        {
            Ui.Run(delegate { });
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>Builds MainForm as the program's start does, shows it and pumps until its Shown handlers ran.</summary>
        protected MainForm Start(string[] files = null, bool thumbnailsOnly = false, OfficeCalledType office = OfficeCalledType.None, string officeFile = null)
        {
            // Null is replaced by an empty array, so the form always receives a list.
            Form = new MainForm(files ?? new string[0], thumbnailsOnly, office, officeFile);
            bool shown = false;
            // Subscribing before Show ensures the event cannot be missed.
            Form.Shown += delegate { shown = true; };
            Form.Show();
            Assert.True(Ui.PumpUntil(() => shown), "MainForm never showed");
            // Gives work posted by the Shown handlers 200 ms to run before the test continues.
            Ui.Pump(200);
            return Form;
        }

        /// <summary>
        /// Walks up the base types because GetField does not return private fields declared in a
        /// base class; a missing field fails the test.
        /// </summary>
        protected static T Field<T>(object owner, string name)
        {
            Type type = owner.GetType();
            FieldInfo field = null;
            for (; field == null && type != null; type = type.BaseType)
                field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Assert.True(field != null, "no field " + name);
            return (T)field.GetValue(owner);
        }

        protected SolidFramework.Forms.PdfViewer Viewer
        {
            // Read by reflection on every access, so it always reflects the form's current viewer.
            get { return Field<SolidFramework.Forms.PdfViewer>(Form, "pdfViewer1"); }
        }

        protected int PageCount
        {
            // Zero with no model, which lets tests wait for an empty viewer after Close All.
            get { return Viewer.Model == null ? 0 : Viewer.Model.Count; }
        }

        /// <summary>Moves the mouse on the page area: a drag from top to bottom (fractions of the page height); equal: a click.</summary>
        protected void Drag(float top, float bottom)
        {
            // GetSheet gives the page rectangle in page area coordinates. For a sheet at Y = 10
            // with height 1000, Drag(0.4f, 0.6f) presses at y = 410 and releases at y = 610, x
            // going from 2 px inside the left edge to 2 px inside the right.
            MethodInfo sheet = typeof(SolidFramework.Forms.PdfViewer).GetMethod("GetSheet", BindingFlags.Instance | BindingFlags.NonPublic);
            RectangleF r = (RectangleF)sheet.Invoke(Viewer, null);
            Mouse("PageArea_MouseDown", r.X + 2, r.Y + r.Height * top);
            Mouse("PageArea_MouseMove", r.Right - 2, r.Y + r.Height * bottom);
            Mouse("PageArea_MouseUp", r.Right - 2, r.Y + r.Height * bottom);
        }

        private void Mouse(string handler, float x, float y)
        {
            // The private handler is called with a null sender and a single left-button press;
            // coordinates are truncated to int.
            typeof(SolidFramework.Forms.PdfViewer).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Viewer, new object[] { null, new MouseEventArgs(MouseButtons.Left, 1, (int)x, (int)y, 0) });
        }

        /// <summary>The ToolStripItem (in any ToolStrip or menu of the form) or the Control with this Name.</summary>
        protected static object Find(Control root, string name)
        {
            // Depth-first: a control's own name is checked before the items of a ToolStrip, and
            // the first match wins; null when nothing matches.
            foreach (Control control in All(root))
            {
                if (control.Name == name)
                    return control;
                ToolStrip strip = control as ToolStrip;
                if (strip != null)
                {
                    ToolStripItem item = FindItem(strip.Items, name);
                    if (item != null)
                        return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Recurses into drop-down items, so nested menu entries are found too.
        /// </summary>
        private static ToolStripItem FindItem(ToolStripItemCollection items, string name)
        {
            foreach (ToolStripItem item in items)
            {
                if (item.Name == name)
                    return item;
                ToolStripDropDownItem dropDown = item as ToolStripDropDownItem;
                ToolStripItem inner = dropDown != null && dropDown.HasDropDownItems ? FindItem(dropDown.DropDownItems, name) : null;
                if (inner != null)
                    return inner;
            }
            return null;
        }

        /// <summary>
        /// Yields the root first, then each child's subtree in order; lazy, so a search stops at
        /// its first match.
        /// </summary>
        protected static IEnumerable<Control> All(Control root)
        {
            yield return root;
            foreach (Control child in root.Controls)
                foreach (Control control in All(child))
                    yield return control;
        }

        /// <summary>Presses an enabled item or control by Name (a split button's button part).</summary>
        protected static void Click(Control root, string name)
        {
            // Fails the test when the name is missing or the target is disabled, which a real user
            // could not press either.
            object found = Find(root, name);
            Assert.True(found != null, name + " not found");
            ToolStripItem item = found as ToolStripItem;
            bool enabled = item != null ? item.Enabled : ((Control)found).Enabled;
            Assert.True(enabled, name + " is disabled");
            if (found is ToolStripSplitButton)
                ((ToolStripSplitButton)found).PerformButtonClick();
            else if (item != null)
                item.PerformClick();
            else if (found is Button)
                ((Button)found).PerformClick();
            else
                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(found, new object[] { EventArgs.Empty });
        }

        protected void Click(string name)
        {
            Click(Form, name);
        }

        /// <summary>Presses the button whose text (without '&amp;') is text, e.g. OK, Yes, No, Cancel.</summary>
        protected static void Press(Form form, string text)
        {
            // '&' mnemonic markers are removed first, so "&OK" matches "OK"; the first match in
            // tree order is pressed.
            Button button = All(form).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == text);
            Assert.True(button != null, "no button " + text + " on " + form.Text);
            button.PerformClick();
        }

        protected static string TextOf(Form form)
        {
            // Message text is read from labels and text boxes, one per line.
            return string.Join("\n", All(form).Where(c => c is Label || c is TextBox).Select(c => c.Text));
        }

        /// <summary>Answers the next message box whose text contains part by pressing button; its text lands in seen.</summary>
        protected static void AnswerMessage(string part, string button, List<string> seen = null)
        {
            // File dialogs are excluded so a message handler can never catch one; the text is
            // recorded before the button is pressed.
            Ui.Answer("message '" + part + "'", f => !IsFileDialog(f) && TextOf(f).Contains(part), delegate (Form f)
            {
                if (seen != null)
                    seen.Add(TextOf(f));
                Press(f, button);
            });
        }

        private static bool IsFileDialog(Form form)
        {
            // True for a form of type DialogForm whose private owner field holds a FileDialog.
            return form.GetType().Name == "DialogForm" && Field<object>(form, "owner") is FileDialog;
        }

        /// <summary>Answers the next Open/Save file dialog: types the paths (several quoted) and presses its Open/Save button.</summary>
        protected static void AnswerFileDialog(params string[] paths)
        {
            // Index 0 leaves the file type as the dialog shows it.
            AnswerFileDialog(0, paths);
        }

        /// <summary>The same, choosing the file type first (1-based, as FileDialog.FilterIndex).</summary>
        protected static void AnswerFileDialog(int filterIndex, params string[] paths)
        {
            Ui.Answer("file dialog " + string.Join(" ", paths), IsFileDialog, delegate (Form f)
            {
                // The dialog's name box, Open/Save button and file type list are reached through
                // their private fields.
                FileDialog dialog = Field<FileDialog>(f, "owner");
                ComboBox name = Field<ComboBox>(dialog, "fileNameComboBox");
                Button accept = Field<Button>(dialog, "openSaveButton");
                if (filterIndex > 0)
                    Field<ComboBox>(dialog, "fileTypeComboBox").SelectedIndex = filterIndex - 1;
                // Mono's dialog makes image thumbnails on a thread that deadlocks with a change of
                // folder while it waits for this thread: let it finish before each press.
                Ui.Pump(300);
                if (dialog is OpenFileDialog)
                {
                    // Typing a folder and pressing Open enters it (the one remembered may be gone).
                    name.Text = Path.GetDirectoryName(paths[0]);
                    accept.PerformClick();
                    Ui.Pump(300);
                }
                // One path is typed as it is; several become "a" "b", each quoted and separated by
                // a space.
                name.Text = paths.Length == 1 ? paths[0] : "\"" + string.Join("\" \"", paths) + "\"";
                accept.PerformClick();
            });
        }

        /// <summary>A PDF with a page per entry, each page showing its words.</summary>
        protected string MakePdf(string name, params string[] pageWords)
        {
            // The viewer library's font resolver is registered through reflection before any XFont
            // is made, so the font named below can be resolved.
            typeof(SolidFramework.Forms.PdfViewer).Assembly.GetType("SolidFramework.Pdf.FontResolver")
                .GetMethod("Register", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            string path = Path.Combine(Dir, name);
            using (PdfSharp.Pdf.PdfDocument document = new PdfSharp.Pdf.PdfDocument())
            {
                foreach (string words in pageWords)
                {
                    // Each entry becomes one page with its words drawn in black at (72, 100)
                    // points.
                    PdfSharp.Pdf.PdfPage page = document.AddPage();
                    using (XGraphics gfx = XGraphics.FromPdfPage(page))
                        gfx.DrawString(words, new XFont("DejaVu Sans", 14), XBrushes.Black, 72, 100);
                }
                document.Save(path);
            }
            return path;
        }

        protected string MakeText(string name, string text)
        {
            string path = Path.Combine(Dir, name);
            // Written with File.WriteAllText's default UTF-8 encoding.
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A solid-color image, 200 by 100 pixels unless sized otherwise.
        /// </summary>
        protected string MakePng(string name, int width = 200, int height = 100)
        {
            string path = Path.Combine(Dir, name);
            using (Bitmap bitmap = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.Clear(Color.SteelBlue);
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }

        /// <summary>The text of each page (PdfPig).</summary>
        protected static string[] PageTexts(string path)
        {
            // Words are joined with single spaces, so a phrase such as "banana words" can be
            // matched across the word boundary.
            using (UglyToad.PdfPig.PdfDocument document = UglyToad.PdfPig.PdfDocument.Open(path))
                return document.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToArray();
        }

        /// <summary>Each page's slanted text (the trial watermark), letters in reading order without spaces.</summary>
        protected static string[] SlantedTexts(string path)
        {
            // Keeps letters whose orientation is Other, meaning neither horizontal nor turned by a
            // right angle, drops blank ones and orders the rest by baseline X; spaces therefore
            // vanish from the result.
            using (UglyToad.PdfPig.PdfDocument document = UglyToad.PdfPig.PdfDocument.Open(path))
                return document.GetPages().Select(p => string.Concat(p.Letters
                    .Where(l => l.TextOrientation == UglyToad.PdfPig.Content.TextOrientation.Other && l.Value.Trim().Length > 0)
                    .OrderBy(l => l.StartBaseLine.X).Select(l => l.Value))).ToArray();
        }

        protected static void AssertWatermarked(string path)
        {
            // NotEmpty guarantees at least one page is checked, and every page's slanted text must
            // start with the watermark phrase.
            string[] pages = SlantedTexts(path);
            Assert.NotEmpty(pages);
            Assert.All(pages, p => Assert.StartsWith("CreatedwithatrialversionofBelsaTra", p));
        }
    }
}
