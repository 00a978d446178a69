// Stand-in for the SolidFramework SDK (not served): the page thumbnails, a ListView with one item
// per page of its model; the renderer is a plain stand-in that draws each page as a white sheet.
using System;
using System.Drawing;
using System.Windows.Forms;
using SolidFramework.Model.Pdf.Pages;

namespace SolidFramework.Forms
{
    public class ClipboardEventArgs : EventArgs
    {
        public ClipboardEventArgs(int count)
        {
            Count = count;
        }

        /// <summary>The pages on the in-process page clipboard.</summary>
        public int Count { get; private set; }
    }

    public class Thumbnails : ListView
    {
        private PagesModel model;
        private int thumbnailSize = 96;
        private bool rebuilding;

        public Thumbnails()
        {
            View = View.LargeIcon;
            HideSelection = false;
            LargeImageList = new ImageList { ColorDepth = ColorDepth.Depth24Bit, ImageSize = new Size(thumbnailSize, thumbnailSize) };
            PagesModel.ClipboardChanged += Model_ClipboardChanged;
        }

        public event EventHandler<ClipboardEventArgs> ClipboardChanged;

        public PagesModel Model
        {
            get { return model; }
            set
            {
                if (model != null)
                    model.PagesChanged -= Model_PagesChanged;
                model = value;
                if (model != null)
                    model.PagesChanged += Model_PagesChanged;
                Rebuild();
            }
        }

        /// <summary>The side, in pixels, of the square each page image fits in.</summary>
        public int ThumbnailSize
        {
            get { return thumbnailSize; }
            set
            {
                thumbnailSize = Math.Max(16, Math.Min(256, value));
                LargeImageList.ImageSize = new Size(thumbnailSize, thumbnailSize);
                Rebuild();
            }
        }

        /// <summary>Moves the selected pages to the in-process page clipboard.</summary>
        public void Cut()
        {
            if (model == null || SelectedIndices.Count == 0)
                return;
            SyncSelection();
            model.CutSelection();
        }

        /// <summary>Inserts the clipboard pages before the first selected page, or at the end.</summary>
        public void Paste()
        {
            if (model == null || !PagesModel.CanPaste)
                return;
            model.Paste(SelectedIndices.Count > 0 ? SelectedIndices[0] : model.Count);
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            if (rebuilding)
                return;
            SyncSelection();
            base.OnSelectedIndexChanged(e);
        }

        protected override void Dispose(bool disposing)
        {
            PagesModel.ClipboardChanged -= Model_ClipboardChanged;
            base.Dispose(disposing);
        }

        private void Model_ClipboardChanged(object sender, EventArgs e)
        {
            if (ClipboardChanged != null)
                ClipboardChanged(this, new ClipboardEventArgs(PagesModel.ClipboardCount));
        }

        private void SyncSelection()
        {
            if (model == null)
                return;
            model.Selection.Clear();
            foreach (int index in SelectedIndices)
                model.Selection.Add(index);
        }

        private void Model_PagesChanged(object sender, PagesChangedEventArgs e)
        {
            if (InvokeRequired)
                BeginInvoke(new MethodInvoker(Rebuild));
            else
                Rebuild();
        }

        private void Rebuild()
        {
            rebuilding = true;
            BeginUpdate();
            Items.Clear();
            foreach (Image image in LargeImageList.Images)
                image.Dispose();
            LargeImageList.Images.Clear();
            int count = model == null ? 0 : model.Count;
            for (int i = 0; i < count; i++)
            {
                LargeImageList.Images.Add(DrawPage(model.GetPageSize(i), i + 1));
                ListViewItem item = Items.Add((i + 1).ToString(), i);
                item.Selected = model.Selection.Contains(i);
            }

            EndUpdate();
            rebuilding = false;
        }

        private Bitmap DrawPage(SizeF page, int number)
        {
            Bitmap bitmap = new Bitmap(thumbnailSize, thumbnailSize);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(SystemColors.Window);
                RectangleF sheet = PdfViewer.FitSheet(page, new RectangleF(2, 2, thumbnailSize - 4, thumbnailSize - 4));
                PdfViewer.DrawSheet(g, sheet, number, Font);
            }

            return bitmap;
        }
    }
}
