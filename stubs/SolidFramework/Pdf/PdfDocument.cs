// Stand-in for the SolidFramework SDK (not served): a PDF file opened to read, transform and save (PDFsharp).
using System;
using System.Collections.Generic;
using System.IO;
using SolidFramework.Pdf.Plumbing;
using SolidFramework.Plumbing;

namespace SolidFramework.Interop
{
    public enum NativeError { SUCCESS, INTERNAL_ERROR }
}

namespace SolidFramework.Pdf.Plumbing
{
    /// <summary>How an encrypted document was opened: None when it is not encrypted, Standard with owner rights, FairPlay without them.</summary>
    public enum AuthenticationModeType { None, OwnerPasswordUserStandard, OwnerPasswordUserFairPlay }

    /// <summary>The permission bits of a PDF's /P entry.</summary>
    [Flags]
    public enum AccessPermissions
    {
        None = 0, Print = 4, Modify = 8, Copy = 16, Annotate = 32, FillForms = 256,
        ExtractForAccessibility = 512, Assemble = 1024, PrintHighQuality = 2048, All = 3900
    }

    /// <summary>A dictionary of an open document (its catalog).</summary>
    public class PdfDictionary
    {
        private readonly PdfSharp.Pdf.PdfDictionary dictionary;

        internal PdfDictionary(PdfSharp.Pdf.PdfDictionary dictionary)
        {
            this.dictionary = dictionary;
        }

        /// <summary>Whether the dictionary has the key ("Metadata" or "/Metadata").</summary>
        public bool ContainsKey(string key)
        {
            return dictionary.Elements.ContainsKey(key.StartsWith("/") ? key : "/" + key);
        }

        /// <summary>Removes the XMP metadata (and with it any PDF/A claim).</summary>
        public void ClearMetadata()
        {
            dictionary.Elements.Remove("/Metadata");
        }
    }
}

namespace SolidFramework.Pdf
{
    public enum EncryptionAlgorithm { None, Rc128Bit, Aes128Bit }

    /// <summary>A page as PdfDocument.GetPages lists it.</summary>
    public class PdfDocumentPage
    {
        internal PdfDocumentPage(bool scanned)
        {
            IsScanned = scanned;
        }

        /// <summary>The page has images and no text.</summary>
        public bool IsScanned { get; private set; }
    }

    public class PdfDocument : IDisposable
    {
        private readonly string path;
        private byte[] data;
        private string password;
        private PdfSharp.Pdf.PdfDocument document;
        private PdfSecurity security = new PdfSecurity();

        public PdfDocument(string path)
        {
            this.path = path;
        }

        public void Open()
        {
            Open(null);
        }

        /// <summary>Opens the file; throws InvalidOperationException ("file is password protected") when the password is missing or wrong.</summary>
        public void Open(string password)
        {
            data = File.ReadAllBytes(path);
            this.password = string.IsNullOrEmpty(password) ? null : password;
            document = PdfTools.Open(data, this.password, false, out security);
        }

        public AuthenticationModeType AuthenticationMode
        {
            get { return security.Mode; }
        }

        public IEnumerable<PdfDocumentPage> GetPages()
        {
            var texts = new List<string>();
            var scanned = new List<bool>();
            PdfTools.ReadPages(data, password, texts, scanned);
            var pages = new List<PdfDocumentPage>();
            for (int i = 0; i < Document.PageCount; i++)
                pages.Add(new PdfDocumentPage(i < scanned.Count && scanned[i]));
            return pages;
        }

        public PdfDictionary CatalogDictionary
        {
            get { return new PdfDictionary(Document.Internals.Catalog); }
        }

        public bool Dirty { get; set; }

        public string Title
        {
            get { return Document.Info.Title; }
            set { Document.Info.Title = value; }
        }

        public string Author
        {
            get { return Document.Info.Author; }
            set { Document.Info.Author = value; }
        }

        public string Subject
        {
            get { return Document.Info.Subject; }
            set { Document.Info.Subject = value; }
        }

        public string Keywords
        {
            get { return Document.Info.Keywords; }
            set { Document.Info.Keywords = value; }
        }

        public string Creator
        {
            get { return Document.Info.Creator; }
            set { Document.Info.Creator = value; }
        }

        /// <summary>
        /// Encryption for the next save (None removes it). Without an owner password the open password is the
        /// owner password too; without either nothing is encrypted.
        /// </summary>
        public void Encrypt(EncryptionAlgorithm algorithm, string userPassword, string ownerPassword, AccessPermissions permissions = AccessPermissions.All)
        {
            string owner = string.IsNullOrEmpty(ownerPassword) ? userPassword : ownerPassword;
            security = new PdfSecurity();
            if (algorithm == EncryptionAlgorithm.None || string.IsNullOrEmpty(owner))
                return;
            security.Algorithm = algorithm;
            security.Mode = AuthenticationModeType.OwnerPasswordUserStandard;
            security.Permissions = permissions;
            security.UserPassword = userPassword ?? "";
            security.OwnerPassword = owner;
            Dirty = true;
        }

        /// <summary>Writes the document back to its file.</summary>
        public void Save()
        {
            Write(path, OverwriteMode.AlwaysOverwrite, false);
        }

        public void SaveAs(string target, OverwriteMode mode)
        {
            Write(target, mode, false);
        }

        /// <summary>Saves with the strongest stream compression.</summary>
        public void SaveOptimizedAs(string target, OverwriteMode mode)
        {
            Write(target, mode, true);
        }

        public void Dispose()
        {
            if (document != null)
                document.Dispose();
            document = null;
        }

        /// <summary>The open PDFsharp document (for the transformers and converters of this library).</summary>
        internal PdfSharp.Pdf.PdfDocument Document
        {
            get
            {
                if (document == null)
                    throw new InvalidOperationException("The document is not open.");
                return document;
            }
        }

        private void Write(string target, OverwriteMode mode, bool optimize)
        {
            if (security.Mode == AuthenticationModeType.OwnerPasswordUserFairPlay)
                throw new InvalidOperationException("The owner password is needed to save this file.");
            if (optimize)
            {
                Document.Options.CompressContentStreams = true;
                Document.Options.FlateEncodeMode = PdfSharp.Pdf.PdfFlateEncodeMode.BestCompression;
            }
            security.Apply(Document);
            byte[] bytes = PdfTools.ToBytes(Document);
            // AlwaysOverwrite also replaces a read-only file.
            if (mode == OverwriteMode.AlwaysOverwrite && File.Exists(target))
                File.SetAttributes(target, FileAttributes.Normal);
            File.WriteAllBytes(target, bytes);
            Dirty = false;
        }
    }
}
