// Stand-in for the SolidFramework SDK (not served): the PDF viewer control with its file list,
// thumbnails, page area (a plain renderer: each page is a white sheet of its size with its number),
// marquee selection, search bar and document properties dialog.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using SolidFramework.Model.Pdf.Pages;
using SolidFramework.Pdf;

namespace SolidFramework.Forms
{
    public enum DocumentPropertiesTab { General, Security }

    /// <summary>The Tag of each FileList item.</summary>
    public class FileListData
    {
        public FileListData(string path)
        {
            Path = path;
        }

        public string Path { get; set; }

        /// <summary>The file could not be opened.</summary>
        public bool BadItem { get; set; }

        /// <summary>The password the file was opened with (or one the caller stored).</summary>
        public string Password { get; set; }
    }

    public class MarqueEventArgs : EventArgs
    {
        public MarqueEventArgs(int page, RectangleF area)
        {
            Page = page;
            Area = area;
        }

        /// <summary>The 0-based page the marquee was drawn on.</summary>
        public int Page { get; private set; }

        /// <summary>The area in page points, measured from the page's top left.</summary>
        public RectangleF Area { get; private set; }
    }

    public class PdfViewer : UserControl
    {
        private readonly ListView fileList;
        private readonly Thumbnails thumbnails;
        private readonly Panel pageArea;
        private readonly ToolStrip searchBar;
        private readonly ToolStripTextBox searchBox;
        private readonly ToolStripLabel searchResult;
        private PagesModel model;
        private ListViewItem currentItem;
        private int currentPage;
        private Point dragStart;
        private Rectangle dragRectangle;
        private bool dragging;

        public PdfViewer()
        {
            PopupTitle = Application.ProductName;
            fileList = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, Dock = DockStyle.Top, Height = 110 };
            fileList.Columns.Add("File", 110);
            fileList.Columns.Add("Status", 60);
            fileList.ItemActivate += delegate { OpenActivatedFile(); };
            thumbnails = new Thumbnails { Dock = DockStyle.Fill };
            thumbnails.SelectedIndexChanged += delegate
            {
                // A page pick and a marked area exclude each other.
                if (thumbnails.SelectedIndices.Count > 0)
                {
                    CurrentPage = thumbnails.SelectedIndices[0];
                    ClearSelections();
                }
            };
            Panel side = new Panel { Dock = DockStyle.Left, Width = 180 };
            side.Controls.Add(thumbnails);
            side.Controls.Add(fileList);

            pageArea = new PageArea { Dock = DockStyle.Fill, BackColor = Color.DimGray };
            pageArea.Paint += PageArea_Paint;
            pageArea.MouseDown += PageArea_MouseDown;
            pageArea.MouseMove += PageArea_MouseMove;
            pageArea.MouseUp += PageArea_MouseUp;
            pageArea.DoubleClick += delegate
            {
                if (model == null && OpenClicked != null)
                    OpenClicked(this, EventArgs.Empty);
            };

            searchBox = new ToolStripTextBox { Name = "SearchText", Width = 200 };
            // Mono's tool strip lays a text box out at the width it already has (none): keep the one asked for.
            searchBox.TextBox.MinimumSize = new Size(searchBox.Width, 0);
            searchBox.KeyDown += (sender, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                    FindNext();
            };
            searchResult = new ToolStripLabel();
            searchBar = new ToolStrip { Dock = DockStyle.Top, Visible = false, GripStyle = ToolStripGripStyle.Hidden };
            searchBar.Items.Add(new ToolStripLabel("Find:"));
            searchBar.Items.Add(searchBox);
            searchBar.Items.Add(new ToolStripButton("Find Next", null, delegate { FindNext(); }) { Name = "FindNext" });
            searchBar.Items.Add(new ToolStripButton("Close", null, delegate { searchBar.Visible = false; }) { Name = "CloseSearch" });
            searchBar.Items.Add(searchResult);

            Controls.Add(pageArea);
            Controls.Add(searchBar);
            Controls.Add(side);
        }

        public event EventHandler OpenClicked;

        public event EventHandler<PagesChangedEventArgs> PagesChanged;

        public event EventHandler<ModelChangedEventArgs> Changed;

        public event EventHandler<MarqueEventArgs> MarqueeSelected;

        /// <summary>The open files; each item's Tag is a FileListData, SubItems[1] its status ("" when it opened).</summary>
        public ListView FileList
        {
            get { return fileList; }
        }

        public Thumbnails Thumbnails
        {
            get { return thumbnails; }
        }

        /// <summary>The caption of the viewer's message boxes.</summary>
        public string PopupTitle { get; set; }

        /// <summary>While set, the viewer asks nothing (no passwords, no save prompts, no error messages).</summary>
        public bool Silent { get; set; }

        public PagesModel Model
        {
            get { return model; }
            set
            {
                if (model == value)
                    return;
                if (model != null)
                {
                    model.PagesChanged -= Model_PagesChanged;
                    model.Changed -= Model_Changed;
                }

                model = value;
                if (model != null)
                {
                    model.PagesChanged += Model_PagesChanged;
                    model.Changed += Model_Changed;
                }
                else
                {
                    currentItem = null;
                }

                currentPage = 0;
                thumbnails.Model = value;
                pageArea.Invalidate();
            }
        }

        public string OriginalPath
        {
            get { return model == null ? null : model.OriginalPath; }
        }

        public bool Modified
        {
            get { return model != null && model.Modified; }
        }

        public int CurrentPage
        {
            get { return currentPage; }
            set
            {
                currentPage = model == null ? 0 : Math.Max(0, Math.Min(value, model.Count - 1));
                pageArea.Invalidate();
            }
        }

        /// <summary>Lists each file and shows the last one that opened; the others stay listed.</summary>
        public void OpenPDFFiles(IEnumerable<string> paths)
        {
            ListViewItem shown = null;
            PagesModel opened = null;
            foreach (string path in paths)
            {
                ListViewItem item = GetListItem(path);
                PagesModel next = Open(item, null);
                if (next != null)
                {
                    if (opened != null)
                        opened.Close();
                    opened = next;
                    shown = item;
                }
            }

            if (opened != null)
                Display(opened, shown);
        }

        public void OpenPDFFile(string path, string password)
        {
            ListViewItem item = GetListItem(path);
            PagesModel opened = Open(item, password);
            if (opened != null)
                Display(opened, item);
        }

        /// <summary>Opens the listed file at index and makes it current.</summary>
        public void SetCurrentFile(int index)
        {
            if (index < 0 || index >= fileList.Items.Count)
                return;
            ListViewItem item = fileList.Items[index];
            PagesModel opened = Open(item, null);
            if (opened != null)
                Display(opened, item);
        }

        public int GetCurrentFile()
        {
            return currentItem == null ? -1 : currentItem.Index;
        }

        /// <summary>Opens the current document again from its file.</summary>
        public void Reload(string password)
        {
            if (model == null)
                return;
            ListViewItem item = currentItem ?? GetListItem(model.OriginalPath);
            PagesModel opened = Open(item, password);
            if (opened != null)
                Display(opened, item);
        }

        /// <summary>Inserts a file's pages at position (callable from any thread); with no document open it starts an untitled one.</summary>
        public bool InsertFile(int position, string path, bool createPDFA, bool b)
        {
            Control ui = IsHandleCreated ? this : TopLevelControl;
            if (ui != null && ui.InvokeRequired)
                return (bool)ui.Invoke(new Func<int, string, bool, bool, bool>(InsertFile), position, path, createPDFA, b);

            if (model == null)
            {
                PagesModel created = NewModel();
                created.IsUntitled = true;
                created.OriginalPath = SolidFramework.Plumbing.Utilities.CreateUniqueTempFileName(".pdf");
                ListViewItem item = new ListViewItem(new[] { "Untitled", "" }) { Tag = new FileListData(created.OriginalPath) };
                fileList.Items.Insert(0, item);
                Display(created, item);
            }

            try
            {
                model.InsertRange(position, path, createPDFA);
                return true;
            }
            catch (Exception ex)
            {
                Report(ex.Message);
                return false;
            }
        }

        /// <summary>Saves the document to path (callable from any thread); false when it failed.</summary>
        public bool Save(string path, bool selectedPagesOnly = false)
        {
            Control ui = IsHandleCreated ? this : TopLevelControl;
            if (ui != null && ui.InvokeRequired)
                return (bool)ui.Invoke(new Func<string, bool, bool>(Save), path, selectedPagesOnly);
            if (model == null)
                return false;
            try
            {
                model.Save(path, selectedPagesOnly);
            }
            catch (Exception ex)
            {
                Report(ex.Message);
                return false;
            }

            FileListData data = currentItem == null ? null : (FileListData)currentItem.Tag;
            if (data != null && data.Path != model.OriginalPath)
            {
                data.Path = model.OriginalPath;
                currentItem.Text = System.IO.Path.GetFileName(model.OriginalPath);
            }

            return true;
        }

        /// <summary>Asks Yes/No/Cancel when the document is modified; Yes saves (an untitled one under a name asked for).</summary>
        public DialogResult OfferSaveIfModified()
        {
            if (model == null || !model.Modified || Silent)
                return DialogResult.OK;
            string name = model.IsUntitled ? "Untitled" : System.IO.Path.GetFileName(model.OriginalPath);
            DialogResult result = SolidMessageBox.Show(FindForm(), "Save the changes to \"" + name + "\"?", PopupTitle,
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
                return result;
            string path = model.OriginalPath;
            if (model.IsUntitled)
            {
                SolidSaveFileDialog dlg = new SolidSaveFileDialog(FindForm());
                dlg.Filter = "PDF files (*.pdf)|*.pdf";
                if (dlg.ShowDialog() != DialogResult.OK)
                    return DialogResult.Cancel;
                path = dlg.FileName;
                model.IsUntitled = false;
            }

            return Save(path) ? result : DialogResult.Cancel;
        }

        public void ClearSelections()
        {
            if (model != null)
                model.ClearPageSelections();
            pageArea.Invalidate();
        }

        public void ShowSearchToolbar()
        {
            searchBar.Visible = true;
            searchResult.Text = "";
            searchBox.Focus();
        }

        /// <summary>Shows the document's properties on the tab given.</summary>
        public void DocumentProperties(DocumentPropertiesTab tab)
        {
            if (model == null)
                return;
            string path = model.OriginalPath;
            string size = File.Exists(path) ? new FileInfo(path).Length.ToString("N0") + " bytes" : "";
            DocumentInfo info = model.DocumentInfo;
            ReadOnlyInfo security = model.ReadOnlyInfo;
            using (Form form = new Form())
            {
                form.Text = "Document Properties";
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.CenterParent;
                form.ClientSize = new Size(400, 260);
                TabControl tabs = new TabControl { Location = new Point(8, 8), Size = new Size(384, 208) };
                tabs.TabPages.Add(PropertiesPage("General", new[] { "File:", path, "Title:", info.Title, "Author:", info.Author,
                    "Subject:", info.Subject, "Keywords:", info.Keywords, "Pages:", model.Count.ToString(), "Size:", size }));
                tabs.TabPages.Add(PropertiesPage("Security", new[] { "Encryption:", security.EncryptionAlgorithm.ToString(),
                    "Authentication:", security.AuthenticationMode.ToString(), "Permissions:", security.AccessPermissions.ToString() }));
                tabs.SelectedIndex = (int)tab;
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(312, 224), Size = new Size(80, 26) };
                form.Controls.Add(tabs);
                form.Controls.Add(ok);
                form.AcceptButton = ok;
                form.CancelButton = ok;
                form.ShowDialog(FindForm());
            }
        }

        /// <summary>Fits a sheet of the page's size, centred, into bounds.</summary>
        internal static RectangleF FitSheet(SizeF page, RectangleF bounds)
        {
            float scale = Math.Min(bounds.Width / Math.Max(page.Width, 1), bounds.Height / Math.Max(page.Height, 1));
            float width = page.Width * scale;
            float height = page.Height * scale;
            return new RectangleF(bounds.X + (bounds.Width - width) / 2, bounds.Y + (bounds.Height - height) / 2, width, height);
        }

        internal static void DrawSheet(Graphics g, RectangleF sheet, int number, Font font)
        {
            g.FillRectangle(Brushes.White, sheet);
            g.DrawRectangle(Pens.Black, sheet.X, sheet.Y, sheet.Width - 1, sheet.Height - 1);
            using (Font big = new Font(font.FontFamily, Math.Max(6f, sheet.Height / 8), GraphicsUnit.Pixel))
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.DrawString(number.ToString(), big, Brushes.Gray, sheet, format);
            }
        }

        private static TabPage PropertiesPage(string title, string[] rows)
        {
            TabPage page = new TabPage(title);
            for (int i = 0; i < rows.Length; i += 2)
            {
                page.Controls.Add(new Label { Text = rows[i], Location = new Point(8, 10 + i * 12), Size = new Size(90, 20) });
                page.Controls.Add(new TextBox { Text = rows[i + 1] ?? "", ReadOnly = true, Location = new Point(100, 8 + i * 12), Size = new Size(264, 20) });
            }

            return page;
        }

        private PagesModel NewModel()
        {
            PagesModel created = new PagesModel();
            created.OwnerForm = FindForm();
            created.PopupTitle = PopupTitle;
            return created;
        }

        /// <summary>The list item of path, added when it is not listed yet.</summary>
        private ListViewItem GetListItem(string path)
        {
            foreach (ListViewItem item in fileList.Items)
                if (string.Equals(((FileListData)item.Tag).Path, path, StringComparison.OrdinalIgnoreCase))
                    return item;
            return fileList.Items.Add(new ListViewItem(new[] { System.IO.Path.GetFileName(path), "" }) { Tag = new FileListData(path) });
        }

        /// <summary>Opens the item's file, asking for its password when needed; null (and a bad item) when it cannot open.</summary>
        private PagesModel Open(ListViewItem item, string password)
        {
            FileListData data = (FileListData)item.Tag;
            password = password ?? data.Password;
            string status = "Cannot open";
            while (true)
            {
                PagesModel opened = NewModel();
                try
                {
                    opened.OpenPDF(data.Path, password);
                    data.Password = password;
                    data.BadItem = false;
                    item.SubItems[1].Text = "";
                    return opened;
                }
                catch (PasswordRequiredException)
                {
                    opened.Dispose();
                    status = "Password needed";
                    if (Silent)
                        break;
                    using (PasswordForm form = new PasswordForm(System.IO.Path.GetFileName(data.Path)))
                    {
                        if (form.ShowDialog(FindForm()) != DialogResult.OK)
                            break;
                        password = form.Password;
                    }
                }
                catch (Exception ex)
                {
                    opened.Dispose();
                    status = ex is FileNotFoundException ? "Not found" : "Cannot open";
                    break;
                }
            }

            data.BadItem = true;
            item.SubItems[1].Text = status;
            return null;
        }

        /// <summary>Makes opened the shown document, closing the one shown before.</summary>
        private void Display(PagesModel opened, ListViewItem item)
        {
            PagesModel old = model;
            Model = opened;
            if (old != null && old != opened)
                old.Close();
            currentItem = item;
            item.Selected = true;
            if (Changed != null)
                Changed(this, new ModelChangedEventArgs());
        }

        private void OpenActivatedFile()
        {
            if (fileList.SelectedItems.Count == 0 || fileList.SelectedItems[0] == currentItem)
                return;
            int index = fileList.SelectedItems[0].Index;
            if (OfferSaveIfModified() != DialogResult.Cancel)
                SetCurrentFile(index);
        }

        private void Report(string message)
        {
            if (!Silent)
                SolidMessageBox.Show(FindForm(), message, PopupTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void FindNext()
        {
            string term = searchBox.Text;
            if (model == null || term.Length == 0)
                return;
            for (int i = 1; i <= model.Count; i++)
            {
                int page = (currentPage + i) % model.Count;
                string text = model.GetPageText(page);
                if (text != null && text.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    CurrentPage = page;
                    thumbnails.SelectedIndices.Clear();
                    thumbnails.Items[page].Selected = true;
                    thumbnails.EnsureVisible(page);
                    searchResult.Text = "Page " + (page + 1);
                    return;
                }
            }

            searchResult.Text = "Not found";
        }

        private void Model_PagesChanged(object sender, PagesChangedEventArgs e)
        {
            if (pageArea.InvokeRequired)
                pageArea.BeginInvoke(new MethodInvoker(delegate { CurrentPage = currentPage; }));
            else
                CurrentPage = currentPage;
            if (PagesChanged != null)
                PagesChanged(this, e);
        }

        private void Model_Changed(object sender, ModelChangedEventArgs e)
        {
            if (Changed != null)
                Changed(this, e);
        }

        /// <summary>The sheet of the current page in the page area, or empty.</summary>
        private RectangleF GetSheet()
        {
            if (model == null || model.Count == 0)
                return RectangleF.Empty;
            Rectangle bounds = pageArea.ClientRectangle;
            bounds.Inflate(-16, -16);
            return FitSheet(model.GetPageSize(currentPage), bounds);
        }

        private void PageArea_Paint(object sender, PaintEventArgs e)
        {
            RectangleF sheet = GetSheet();
            if (sheet.IsEmpty)
                return;
            DrawSheet(e.Graphics, sheet, currentPage + 1, Font);
            float scale = sheet.Width / model.GetPageSize(currentPage).Width;
            using (Brush brush = new SolidBrush(Color.FromArgb(64, Color.Blue)))
            {
                if (model.PageSelections != null)
                    foreach (PageSelection selection in model.PageSelections)
                        if (selection.Page.CurrentIndex == currentPage)
                            e.Graphics.FillRectangle(brush, sheet.X + selection.Area.X * scale, sheet.Y + selection.Area.Y * scale,
                                selection.Area.Width * scale, selection.Area.Height * scale);
                if (dragging)
                    e.Graphics.FillRectangle(brush, dragRectangle);
            }
        }

        private void PageArea_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && GetSheet().Contains(e.Location))
            {
                dragging = true;
                dragStart = e.Location;
                dragRectangle = Rectangle.Empty;
            }
        }

        private void PageArea_MouseMove(object sender, MouseEventArgs e)
        {
            if (!dragging)
                return;
            Rectangle sheet = Rectangle.Round(GetSheet());
            Point end = new Point(Math.Max(sheet.Left, Math.Min(e.X, sheet.Right)), Math.Max(sheet.Top, Math.Min(e.Y, sheet.Bottom)));
            dragRectangle = Rectangle.FromLTRB(Math.Min(dragStart.X, end.X), Math.Min(dragStart.Y, end.Y),
                Math.Max(dragStart.X, end.X), Math.Max(dragStart.Y, end.Y));
            pageArea.Invalidate();
        }

        /// <summary>A drag records one page selection in page points (replacing earlier ones and the page pick); a click clears them.</summary>
        private void PageArea_MouseUp(object sender, MouseEventArgs e)
        {
            if (!dragging || model == null)
                return;
            dragging = false;
            model.ClearPageSelections();
            if (dragRectangle.Width >= 3 && dragRectangle.Height >= 3)
            {
                RectangleF sheet = GetSheet();
                float scale = sheet.Width / model.GetPageSize(currentPage).Width;
                RectangleF area = new RectangleF((dragRectangle.X - sheet.X) / scale, (dragRectangle.Y - sheet.Y) / scale,
                    dragRectangle.Width / scale, dragRectangle.Height / scale);
                thumbnails.SelectedIndices.Clear();
                model.AddPageSelection(currentPage, area);
                if (MarqueeSelected != null)
                    MarqueeSelected(this, new MarqueEventArgs(currentPage, area));
            }

            pageArea.Invalidate();
        }

        private class PageArea : Panel
        {
            public PageArea()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
            }
        }
    }
}
