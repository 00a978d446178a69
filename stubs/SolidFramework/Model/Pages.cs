// Stand-in for the SolidFramework SDK (not served): the pages of a PagesModel, marquee selections,
// undo entries, the security summary and the model's event arguments.
using System;
using System.Collections.Generic;
using System.Drawing;
using SolidFramework.Converters;
using SolidFramework.Pdf;
using SolidFramework.Pdf.Plumbing;
using SolidFramework.Plumbing;

namespace SolidFramework.Model.Pdf.Pages
{
    /// <summary>A page of the model; sizes are in PDF points, unrotated.</summary>
    public class Page
    {
        public float Width { get; internal set; }
        public float Height { get; internal set; }

        /// <summary>The page's /Rotate in its file.</summary>
        public int OriginalPdfPageRotation { get; internal set; }

        /// <summary>Rotation added in the viewer.</summary>
        public int ViewRotate { get; internal set; }

        /// <summary>The page's 0-based position in the model.</summary>
        public int CurrentIndex { get; internal set; }

        /// <summary>The page has images and no text.</summary>
        public bool IsScanned { get; internal set; }

        /// <summary>The page was added after the document was opened.</summary>
        public bool IsNew { get; internal set; }
    }

    /// <summary>A page taken from a PDF document held in memory.</summary>
    public class PdfPageHolder : Page
    {
        internal readonly SourceDocument Source;
        internal readonly int SourceIndex;

        internal PdfPageHolder(SourceDocument source, int index, bool isNew)
        {
            Source = source;
            SourceIndex = index;
            IsNew = isNew;
            IsScanned = index < source.Scanned.Count && source.Scanned[index];
            PdfSharp.Pdf.PdfPage page = SourcePage;
            var box = page.Elements.ContainsKey("/CropBox") ? page.CropBox : page.MediaBox;
            PdfVisibleBox = new RectangleF((float)box.X1, (float)box.Y1, (float)box.Width, (float)box.Height);
            Width = PdfVisibleBox.Width;
            Height = PdfVisibleBox.Height;
            OriginalPdfPageRotation = PagesModel.NormalizeRotation(page.Elements.GetInteger("/Rotate"));
        }

        /// <summary>The visible (crop) box in PDF space.</summary>
        public RectangleF PdfVisibleBox { get; private set; }

        internal PdfSharp.Pdf.PdfPage SourcePage
        {
            get { return Source.Document.Pages[SourceIndex]; }
        }

        internal string Text
        {
            get { return SourceIndex < Source.Texts.Count ? Source.Texts[SourceIndex] : ""; }
        }

        internal PdfPageHolder Copy(bool isNew)
        {
            return new PdfPageHolder(Source, SourceIndex, isNew) { ViewRotate = ViewRotate };
        }
    }

    /// <summary>A PDF read into memory for import, with each page's text and scanned flag.</summary>
    internal sealed class SourceDocument
    {
        public PdfSharp.Pdf.PdfDocument Document;
        public PdfSecurity Security;
        public ValidationMode ClaimedMode;
        public readonly List<string> Texts = new List<string>();
        public readonly List<bool> Scanned = new List<bool>();

        internal static SourceDocument Load(byte[] data, string password)
        {
            var source = new SourceDocument();
            source.Document = PdfTools.Open(data, password, true, out source.Security);
            source.ClaimedMode = PdfToPdfAConverter.ReadClaimedMode(source.Document);
            PdfTools.ReadPages(data, password, source.Texts, source.Scanned);
            return source;
        }
    }

    /// <summary>A marquee area on a page, in PDF points from the page's top left as shown.</summary>
    public class PageSelection
    {
        public PageSelection(Page page, RectangleF area)
        {
            Page = page;
            Area = area;
        }

        public Page Page { get; private set; }
        public RectangleF Area { get; private set; }
    }

    /// <summary>The open document's properties.</summary>
    public class DocumentInfo
    {
        internal DocumentInfo(PdfSharp.Pdf.PdfDocumentInformation info)
        {
            Title = info == null ? "" : info.Title;
            Author = info == null ? "" : info.Author;
            Subject = info == null ? "" : info.Subject;
            Keywords = info == null ? "" : info.Keywords;
        }

        public string Title { get; private set; }
        public string Author { get; private set; }
        public string Subject { get; private set; }
        public string Keywords { get; private set; }
    }

    /// <summary>How the open document is protected.</summary>
    public class ReadOnlyInfo
    {
        internal ReadOnlyInfo(PdfSecurity security)
        {
            EncryptionAlgorithm = security.Algorithm;
            AuthenticationMode = security.Mode;
            AccessPermissions = security.Mode == AuthenticationModeType.OwnerPasswordUserFairPlay ? security.Permissions : AccessPermissions.All;
            OpenPassword = security.UserPassword;
        }

        public EncryptionAlgorithm EncryptionAlgorithm { get; private set; }
        public AuthenticationModeType AuthenticationMode { get; private set; }
        public AccessPermissions AccessPermissions { get; private set; }

        /// <summary>The password that opens the file (empty when it opens without one).</summary>
        public string OpenPassword { get; private set; }
    }

    public class Operation
    {
        internal Operation(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>One undoable change of the model's pages.</summary>
    public class TransactionCollection
    {
        internal readonly List<PdfPageHolder> Before;
        internal readonly List<PdfPageHolder> After;

        internal TransactionCollection(string name, List<PdfPageHolder> before, List<PdfPageHolder> after)
        {
            Operation = new Operation(name);
            Before = before;
            After = after;
        }

        public Operation Operation { get; private set; }
    }

    public class PagesChangedEventArgs : EventArgs
    {
    }

    public class ModelChangedEventArgs : EventArgs
    {
    }
}
