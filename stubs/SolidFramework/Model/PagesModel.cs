// Stand-in for the SolidFramework SDK (not served): the page model behind the viewer and thumbnails.
// The pages stay in memory as PDFsharp pages of the documents they came from; Save writes them with PDFsharp.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SolidFramework.Pdf;
using SolidFramework.Pdf.Converters;
using SolidFramework.Plumbing;

namespace SolidFramework.Model.Pdf.Pages
{
    public class PagesModel : IDisposable
    {
        // The in-process page clipboard that Cut, Copy and Paste of the thumbnails share.
        private static List<PdfPageHolder> clipboard = new List<PdfPageHolder>();

        private readonly object sync = new object();
        private List<PdfPageHolder> pages = new List<PdfPageHolder>();
        private List<PdfPageHolder> savedPages = new List<PdfPageHolder>();
        private readonly List<int> selection = new List<int>();
        private readonly List<PageSelection> pageSelections = new List<PageSelection>();
        private readonly Stack<TransactionCollection> undo = new Stack<TransactionCollection>();
        private readonly Stack<TransactionCollection> redo = new Stack<TransactionCollection>();
        private SourceDocument baseSource;
        private PdfSecurity security = new PdfSecurity();

        public IWin32Window OwnerForm { get; set; }
        public string PopupTitle { get; set; }

        /// <summary>Raised with the converter before a document is turned into PDF, so that its options can be set.</summary>
        public event EventHandler<CreatorOptionsRequestArgs> CreatorOptionsRequest;

        /// <summary>Raised after pages were added, removed or reordered (and after open or close).</summary>
        public event EventHandler<PagesChangedEventArgs> PagesChanged;

        /// <summary>Raised after any change of the model, its pages or its file.</summary>
        public event EventHandler<ModelChangedEventArgs> Changed;

        /// <summary>Raised when the page clipboard gets new pages.</summary>
        public static event EventHandler ClipboardChanged;

        public string OriginalPath { get; set; }
        public bool IsUntitled { get; set; }
        public ValidationMode ClaimedValidationMode { get; set; }

        /// <summary>The pages differ from those last opened or saved.</summary>
        public bool Modified
        {
            get { lock (sync) return !pages.SequenceEqual(savedPages); }
        }

        public int Count
        {
            get { lock (sync) return pages.Count; }
        }

        public Page this[int index]
        {
            get { lock (sync) return pages[index]; }
        }

        /// <summary>The 0-based indexes of the selected pages.</summary>
        public List<int> Selection
        {
            get { return selection; }
        }

        /// <summary>The marquee areas recorded by the viewer.</summary>
        public ReadOnlyCollection<PageSelection> PageSelections
        {
            get { return pageSelections.AsReadOnly(); }
        }

        /// <summary>The selected pages as a range, or null when none is selected.</summary>
        public PageRange SelectedPageRange
        {
            get
            {
                if (selection.Count == 0)
                    return null;
                return PageRange.Parse(string.Join(",", selection.Distinct().OrderBy(i => i).Select(i => i + 1)));
            }
        }

        public ReadOnlyInfo ReadOnlyInfo
        {
            get { return new ReadOnlyInfo(security); }
        }

        public DocumentInfo DocumentInfo
        {
            get { return new DocumentInfo(baseSource == null ? null : baseSource.Document.Info); }
        }

        public static int ClipboardCount
        {
            get { return clipboard.Count; }
        }

        public static bool CanPaste
        {
            get { return clipboard.Count > 0; }
        }

        public static int NormalizeRotation(int rotation)
        {
            return ((rotation % 360) + 360) % 360;
        }

        public void OpenPDF(string path)
        {
            OpenPDF(path, null);
        }

        /// <summary>Opens a PDF; throws InvalidOperationException ("file is password protected") when the password is missing or wrong.</summary>
        public void OpenPDF(string path, string password)
        {
            SourceDocument source = SourceDocument.Load(File.ReadAllBytes(path), string.IsNullOrEmpty(password) ? null : password);
            lock (sync)
            {
                baseSource = source;
                security = source.Security;
                pages = Enumerable.Range(0, source.Document.PageCount).Select(i => new PdfPageHolder(source, i, false)).ToList();
                savedPages = pages;
                undo.Clear();
                redo.Clear();
                OriginalPath = path;
                IsUntitled = false;
                ClaimedValidationMode = source.ClaimedMode;
                Reset();
            }
            OnPagesChanged();
        }

        /// <summary>
        /// Inserts the pages of a file at position: a PDF's pages, or the pages the Office-to-PDF stand-in makes of a
        /// text document or an image (CreatorOptionsRequest is raised first). An empty model becomes an untitled
        /// document. The PDF/A step of createPdfA runs when the document is saved (MainForm's post-processing).
        /// Returns the number of pages inserted.
        /// </summary>
        public int InsertRange(int position, string path, bool createPdfA)
        {
            byte[] data;
            if (Path.GetExtension(path).ToLowerInvariant() == ".pdf")
            {
                data = File.ReadAllBytes(path);
            }
            else
            {
                OfficeToPdfConverter converter = OfficeToPdfConverter.Create(path);
                var handler = CreatorOptionsRequest;
                if (handler != null)
                    handler(this, new CreatorOptionsRequestArgs(converter));
                data = PdfTools.ToBytes(converter.Build(path));
            }
            SourceDocument source = SourceDocument.Load(data, null);
            var added = Enumerable.Range(0, source.Document.PageCount).Select(i => new PdfPageHolder(source, i, true)).ToList();
            lock (sync)
            {
                if (baseSource == null)
                {
                    baseSource = source;
                    IsUntitled = true;
                    if (OriginalPath == null)
                        OriginalPath = Path.Combine(Path.GetTempPath(), "untitled-" + Guid.NewGuid().ToString("N") + ".pdf");
                }
            }
            Change("Insert", list => list.InsertRange(Math.Max(0, Math.Min(position, list.Count)), added));
            return added.Count;
        }

        /// <summary>
        /// Writes the pages to path with PDFsharp, encrypted again when the opened document was.
        /// selectedOnly: only the selected pages, in the order of Selection (all when none is selected).
        /// asCopy: the model keeps its OriginalPath and Modified state. overwrite: replace an existing
        /// file (otherwise an IOException).
        /// </summary>
        public void Save(string path, bool selectedOnly = false, bool asCopy = false, bool overwrite = true)
        {
            List<PdfPageHolder> list;
            lock (sync)
            {
                list = pages;
                if (selectedOnly && selection.Count > 0)
                    list = selection.Where(i => i >= 0 && i < pages.Count).Distinct().Select(i => pages[i]).ToList();
            }
            if (!overwrite && File.Exists(path))
                throw new IOException("The file already exists: " + path);
            var document = new PdfSharp.Pdf.PdfDocument();
            foreach (PdfPageHolder holder in list)
            {
                PdfSharp.Pdf.PdfPage page = document.AddPage(holder.SourcePage);
                if (holder.ViewRotate != 0)
                    page.Rotate = NormalizeRotation(holder.OriginalPdfPageRotation + holder.ViewRotate);
            }
            if (baseSource != null)
            {
                var info = baseSource.Document.Info;
                document.Info.Title = info.Title;
                document.Info.Author = info.Author;
                document.Info.Subject = info.Subject;
                document.Info.Keywords = info.Keywords;
            }
            security.Apply(document);
            byte[] bytes = PdfTools.ToBytes(document);
            if (File.Exists(path))
                File.SetAttributes(path, FileAttributes.Normal);
            File.WriteAllBytes(path, bytes);
            if (!asCopy)
            {
                lock (sync)
                {
                    OriginalPath = path;
                    savedPages = pages;
                }
                OnChanged();
            }
        }

        public void Close()
        {
            lock (sync)
            {
                pages = new List<PdfPageHolder>();
                savedPages = pages;
                undo.Clear();
                redo.Clear();
                baseSource = null;
                security = new PdfSecurity();
                OriginalPath = null;
                IsUntitled = false;
                ClaimedValidationMode = ValidationMode.None;
                Reset();
            }
            OnPagesChanged();
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>Whether a page added since opening (inserted, pasted or created) is scanned.</summary>
        public bool HasVisibleNewScannedPages()
        {
            lock (sync)
                return pages.Any(p => p.IsNew && p.IsScanned);
        }

        /// <summary>Whether a selected page, or a page with a marquee area, is scanned.</summary>
        public bool HasSelectedScannedPages()
        {
            lock (sync)
            {
                return selection.Any(i => i >= 0 && i < pages.Count && pages[i].IsScanned)
                    || pageSelections.Any(s => s.Page.IsScanned);
            }
        }

        /// <summary>The page's size in points as shown (its rotation applied).</summary>
        public SizeF GetPageSize(int index)
        {
            Page page = this[index];
            int rotation = NormalizeRotation(page.OriginalPdfPageRotation + page.ViewRotate);
            return rotation == 90 || rotation == 270 ? new SizeF(page.Height, page.Width) : new SizeF(page.Width, page.Height);
        }

        public string GetPageText(int index)
        {
            lock (sync)
                return pages[index].Text;
        }

        public void AddPageSelection(int pageIndex, RectangleF area)
        {
            lock (sync)
                pageSelections.Add(new PageSelection(pages[pageIndex], area));
        }

        public void ClearPageSelections()
        {
            pageSelections.Clear();
        }

        /// <summary>Most recent first.</summary>
        public IEnumerable<TransactionCollection> UndoStack
        {
            get { lock (sync) return undo.ToArray(); }
        }

        public IEnumerable<TransactionCollection> RedoStack
        {
            get { lock (sync) return redo.ToArray(); }
        }

        public void Undo()
        {
            lock (sync)
            {
                if (undo.Count == 0)
                    return;
                TransactionCollection step = undo.Pop();
                redo.Push(step);
                pages = step.Before;
                Reset();
            }
            OnPagesChanged();
        }

        public void Redo()
        {
            lock (sync)
            {
                if (redo.Count == 0)
                    return;
                TransactionCollection step = redo.Pop();
                undo.Push(step);
                pages = step.After;
                Reset();
            }
            OnPagesChanged();
        }

        /// <summary>Puts the selected pages on the page clipboard; operation names the command ("Copy", "Cut").</summary>
        public void ToClipboard(string operation)
        {
            lock (sync)
                clipboard = selection.Where(i => i >= 0 && i < pages.Count).Distinct().OrderBy(i => i).Select(i => pages[i]).ToList();
            var handler = ClipboardChanged;
            if (handler != null)
                handler(null, EventArgs.Empty);
        }

        /// <summary>Removes the selected pages.</summary>
        public void DeleteSelection()
        {
            RemoveSelection("Delete");
        }

        /// <summary>Moves the selected pages to the page clipboard.</summary>
        public void CutSelection()
        {
            ToClipboard("Cut");
            RemoveSelection("Cut");
        }

        /// <summary>Inserts copies of the clipboard's pages at index; returns how many.</summary>
        public int Paste(int index)
        {
            List<PdfPageHolder> copies = clipboard.Select(p => p.Copy(true)).ToList();
            if (copies.Count > 0)
                Change("Paste", list => list.InsertRange(Math.Max(0, Math.Min(index, list.Count)), copies));
            return copies.Count;
        }

        private void RemoveSelection(string name)
        {
            List<int> remove;
            lock (sync)
                remove = selection.ToList();
            if (remove.Count > 0)
                Change(name, list =>
                {
                    var kept = list.Where((p, i) => !remove.Contains(i)).ToList();
                    list.Clear();
                    list.AddRange(kept);
                });
        }

        /// <summary>Applies an undoable change to a copy of the page list.</summary>
        private void Change(string name, Action<List<PdfPageHolder>> edit)
        {
            lock (sync)
            {
                var after = pages.ToList();
                edit(after);
                undo.Push(new TransactionCollection(name, pages, after));
                redo.Clear();
                pages = after;
                Reset();
            }
            OnPagesChanged();
        }

        // Page indexes change: the selections go and each page learns its position.
        private void Reset()
        {
            selection.Clear();
            pageSelections.Clear();
            for (int i = 0; i < pages.Count; i++)
                pages[i].CurrentIndex = i;
        }

        private void OnPagesChanged()
        {
            var handler = PagesChanged;
            if (handler != null)
                handler(this, new PagesChangedEventArgs());
            OnChanged();
        }

        private void OnChanged()
        {
            var handler = Changed;
            if (handler != null)
                handler(this, new ModelChangedEventArgs());
        }
    }
}
