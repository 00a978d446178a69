// Stand-in for the SolidFramework SDK (not served): shared helpers over PDFsharp and PdfPig —
// the font resolver, opening with passwords, encryption kept for saving, page text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PdfSharp.Fonts;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using SolidFramework.Pdf.Plumbing;
using SolidFramework.Plumbing;

namespace SolidFramework.Pdf
{
    /// <summary>DejaVu Sans and DejaVu Serif (Arial and Times New Roman where those are missing) for all text drawn.</summary>
    internal sealed class FontResolver : IFontResolver
    {
        private static readonly object gate = new object();

        /// <summary>Installs the resolver once; call before drawing any text.</summary>
        internal static void Register()
        {
            lock (gate)
            {
                if (GlobalFontSettings.FontResolver == null)
                    GlobalFontSettings.FontResolver = new FontResolver();
            }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            string family = familyName.ToLowerInvariant();
            bool serif = (family.Contains("serif") && !family.Contains("sans")) || family.StartsWith("times");
            return new FontResolverInfo(serif ? "serif" : "sans");
        }

        public byte[] GetFont(string faceName)
        {
            bool serif = faceName == "serif";
            string path = "/usr/share/fonts/truetype/dejavu/" + (serif ? "DejaVuSerif.ttf" : "DejaVuSans.ttf");
            if (!File.Exists(path))
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), serif ? "times.ttf" : "arial.ttf");
            return File.ReadAllBytes(path);
        }
    }

    /// <summary>The encryption an opened document had, kept to encrypt it again when it is saved.</summary>
    internal sealed class PdfSecurity
    {
        private static readonly byte[] padding =
        {
            0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
            0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A
        };

        public EncryptionAlgorithm Algorithm = EncryptionAlgorithm.None;
        public AuthenticationModeType Mode = AuthenticationModeType.None;
        /// <summary>The permissions the file grants without the owner password (its /P entry).</summary>
        public AccessPermissions Permissions = AccessPermissions.All;
        public string UserPassword;
        public string OwnerPassword;

        internal static PdfSecurity Read(PdfSharp.Pdf.PdfDocument document, string password, bool ownerAccess)
        {
            var security = new PdfSecurity();
            var elements = document.SecurityHandler.Elements;
            if (elements.Count == 0)
                return security;
            int version = elements.GetInteger("/V");
            var filters = elements.GetDictionary("/CF");
            var standard = filters == null ? null : filters.Elements.GetDictionary("/StdCF");
            bool aes = version == 5 || (standard != null && standard.Elements.GetName("/CFM").StartsWith("/AES"));
            security.Algorithm = aes ? EncryptionAlgorithm.Aes128Bit : EncryptionAlgorithm.Rc128Bit;
            // /P is a 32-bit value, written signed by some tools and unsigned by others.
            security.Permissions = (AccessPermissions)((int)elements.GetUnsignedInteger("/P") & (int)AccessPermissions.All);
            if (ownerAccess)
            {
                security.Mode = AuthenticationModeType.OwnerPasswordUserStandard;
                security.OwnerPassword = password ?? "";
                security.UserPassword = RecoverUserPassword(elements, security.OwnerPassword) ?? security.OwnerPassword;
            }
            else
            {
                security.Mode = AuthenticationModeType.OwnerPasswordUserFairPlay;
                security.UserPassword = password ?? "";
            }
            return security;
        }

        /// <summary>Encrypts the document on save as the source was: same algorithm, permissions and open password.</summary>
        internal void Apply(PdfSharp.Pdf.PdfDocument document)
        {
            if (Algorithm == EncryptionAlgorithm.None)
                return;
            var settings = document.SecuritySettings;
            settings.UserPassword = UserPassword;
            // Without owner rights the owner password is unknown: a new random one keeps the restrictions.
            settings.OwnerPassword = OwnerPassword ?? Guid.NewGuid().ToString("N");
            if (Algorithm == EncryptionAlgorithm.Rc128Bit)
                document.SecurityHandler.SetEncryptionToV2With128Bits();
            else
                document.SecurityHandler.SetEncryptionToV4UsingAES(true);
            settings.PermitPrint = (Permissions & AccessPermissions.Print) != 0;
            settings.PermitModifyDocument = (Permissions & AccessPermissions.Modify) != 0;
            settings.PermitExtractContent = (Permissions & AccessPermissions.Copy) != 0;
            settings.PermitAnnotations = (Permissions & AccessPermissions.Annotate) != 0;
            settings.PermitFormsFill = (Permissions & AccessPermissions.FillForms) != 0;
            settings.PermitAssembleDocument = (Permissions & AccessPermissions.Assemble) != 0;
            settings.PermitFullQualityPrint = (Permissions & AccessPermissions.PrintHighQuality) != 0;
        }

        // The open password of revisions 2-4 is the /O entry decrypted with the owner password (PDF 1.7, 7.6.3.4).
        private static string RecoverUserPassword(PdfSharp.Pdf.PdfDictionary.DictionaryElements elements, string ownerPassword)
        {
            int revision = elements.GetInteger("/R");
            if (revision < 2 || revision > 4)
                return null;
            int length = revision == 2 ? 5 : Math.Max(5, elements.GetInteger("/Length") / 8);
            byte[] owner = elements.GetString("/O").Select(c => (byte)c).ToArray();
            byte[] padded = Encoding.GetEncoding(28591).GetBytes(ownerPassword).Concat(padding).Take(32).ToArray();
            byte[] key;
            using (MD5 md5 = MD5.Create())
            {
                key = md5.ComputeHash(padded);
                if (revision >= 3)
                    for (int i = 0; i < 50; i++)
                        key = md5.ComputeHash(key, 0, length);
            }
            key = key.Take(length).ToArray();
            byte[] user = owner;
            for (int i = revision == 2 ? 0 : 19; i >= 0; i--)
                user = Rc4(key.Select(b => (byte)(b ^ i)).ToArray(), user);
            for (int end = 0; end <= 32; end++)
                if (user.Skip(end).SequenceEqual(padding.Take(32 - end)))
                    return Encoding.GetEncoding(28591).GetString(user, 0, end);
            return null;
        }

        private static byte[] Rc4(byte[] key, byte[] data)
        {
            byte[] s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + s[i] + key[i % key.Length]) & 255;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
            }
            var result = new byte[data.Length];
            for (int k = 0, x = 0, y = 0; k < data.Length; k++)
            {
                x = (x + 1) & 255;
                y = (y + s[x]) & 255;
                byte t = s[x]; s[x] = s[y]; s[y] = t;
                result[k] = (byte)(data[k] ^ s[(s[x] + s[y]) & 255]);
            }
            return result;
        }
    }

    /// <summary>Thrown when a document needs a password that was not given or is wrong.</summary>
    public class PasswordRequiredException : InvalidOperationException
    {
        public PasswordRequiredException(Exception inner)
            : base("The file is password protected.", inner)
        {
        }
    }

    internal static class PdfTools
    {
        /// <summary>
        /// Opens PDF bytes with PDFsharp: for import (pages copied out) or to modify. Without owner rights a
        /// document opens for import only. A missing or wrong password throws PasswordRequiredException.
        /// </summary>
        internal static PdfSharp.Pdf.PdfDocument Open(byte[] data, string password, bool import, out PdfSecurity security)
        {
            PdfSharp.Pdf.PdfDocument document;
            bool owner = true;
            try
            {
                document = Read(data, password, import ? PdfDocumentOpenMode.Import : PdfDocumentOpenMode.Modify);
            }
            catch (PdfReaderException e) when (e.Message.Contains("owner password"))
            {
                document = Read(data, password, PdfDocumentOpenMode.Import);
                owner = false;
            }
            catch (PdfReaderException e) when (e.Message.Contains("password"))
            {
                throw new PasswordRequiredException(e);
            }
            if (import && document.SecurityHandler.Elements.Count > 0)
            {
                try
                {
                    Read(data, password, PdfDocumentOpenMode.Modify);
                }
                catch (PdfReaderException)
                {
                    owner = false;
                }
            }
            security = PdfSecurity.Read(document, password, owner);
            return document;
        }

        private static PdfSharp.Pdf.PdfDocument Read(byte[] data, string password, PdfDocumentOpenMode mode)
        {
            var stream = new MemoryStream(data);
            return password == null ? PdfReader.Open(stream, mode) : PdfReader.Open(stream, password, mode);
        }

        /// <summary>The document written to bytes (unencrypted unless its security settings say otherwise).</summary>
        internal static byte[] ToBytes(PdfSharp.Pdf.PdfDocument document)
        {
            using (var stream = new MemoryStream())
            {
                document.Save(stream, false);
                return stream.ToArray();
            }
        }

        /// <summary>The text of each page (in reading order) and whether it is scanned: images and no text.</summary>
        internal static void ReadPages(byte[] data, string password, List<string> texts, List<bool> scanned)
        {
            try
            {
                var options = new UglyToad.PdfPig.ParsingOptions { Password = password ?? "" };
                using (var document = UglyToad.PdfPig.PdfDocument.Open(data, options))
                {
                    foreach (var page in document.GetPages())
                    {
                        texts.Add(ContentOrderTextExtractor.GetText(page));
                        scanned.Add(page.Letters.Count == 0 && page.GetImages().Any());
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Instance.WriteLine("Page text not read: " + e.Message);
            }
        }
    }
}
