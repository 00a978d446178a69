// Stand-in for the SolidFramework SDK (not served): plain PDF/A conversion. It claims the PDF/A level in the
// XMP metadata, marks an untagged document as tagged, draws the watermark and drops encryption; it validates nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SolidFramework.Converters.Plumbing;
using SolidFramework.Imaging.Plumbing;
using SolidFramework.Plumbing;

namespace SolidFramework.Converters
{
    public class PdfToPdfAConverter : IDisposable
    {
        private readonly List<string> sources = new List<string>();

        public PdfToPdfAConverter()
        {
            ValidationMode = ValidationMode.Pdf2_b;
            Results = new List<ConversionResult>();
            Report = new PdfAReport();
        }

        public event EventHandler<ProgressEventArgs> Progress;
        public event EventHandler<WarningEventArgs> Warning;

        public bool ShowWarnings { get; set; }
        public ValidationMode ValidationMode { get; set; }
        public bool ValidateOnly { get; set; }
        public OverwriteMode OverwriteMode { get; set; }
        public bool OcrAutoRotate { get; set; }
        public TextRecoveryEngine OcrEngine { get; set; }
        public ImageCompression OcrImageCompression { get; set; }
        public TextWatermark TextWatermark { get; set; }
        public OcrType OcrType { get; set; }
        public string OcrLanguage { get; set; }

        /// <summary>One result per source file of the last ConvertTo.</summary>
        public List<ConversionResult> Results { get; private set; }

        /// <summary>What the last converted source held.</summary>
        public PdfAReport Report { get; private set; }

        public void ClearSourceFiles()
        {
            sources.Clear();
        }

        public void AddSourceFile(string path)
        {
            sources.Add(path);
        }

        /// <summary>Converts the source files: one source to outputPath (which may be the source itself), several into the folder outputPath.</summary>
        public void ConvertTo(string outputPath, bool overwrite)
        {
            Results.Clear();
            for (int i = 0; i < sources.Count; i++)
            {
                string target = sources.Count == 1 ? outputPath : Path.Combine(outputPath, Path.GetFileName(sources[i]));
                ConversionStatus status;
                if (!overwrite && File.Exists(target) && !SamePath(target, sources[i]))
                {
                    OnWarning(target, "The output file exists already.");
                    status = ConversionStatus.InternalError;
                }
                else
                {
                    status = Convert(sources[i], target, null);
                }

                Results.Add(new ConversionResult(sources[i], ValidateOnly ? null : target, status));
                Progress?.Invoke(this, new ProgressEventArgs(i + 1, sources.Count));
            }
        }

        /// <summary>Converts one source onto target (null password: none); ValidateOnly writes nothing.</summary>
        internal ConversionStatus Convert(string source, string target, string password)
        {
            Report = new PdfAReport();
            if (!File.Exists(source))
            {
                return ConversionStatus.NotFound;
            }

            PdfDocument document;
            try
            {
                document = PdfReader.Open(new MemoryStream(File.ReadAllBytes(source)), password, PdfDocumentOpenMode.Modify);
            }
            catch (Exception e)
            {
                return e.Message.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 ? ConversionStatus.PasswordProtected : ConversionStatus.UnsupportedFile;
            }

            try
            {
                PdfDictionary catalog = document.Internals.Catalog;
                Report.MissingStructTreeRoot = !catalog.Elements.ContainsKey("/StructTreeRoot");
                Report.ClaimedValidationMode = ReadClaimedMode(document);
                if (ValidateOnly)
                {
                    if (Report.ClaimedValidationMode == ValidationMode)
                    {
                        return ConversionStatus.Success;
                    }

                    OnWarning(source, "The document does not claim " + ValidationMode + ".");
                    return ConversionStatus.WithWarnings;
                }

                if (document.SecuritySettings.IsEncrypted)
                {
                    document.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
                }

                if (Report.MissingStructTreeRoot && ValidationMode != ValidationMode.None)
                {
                    // A bare structure tree: the document now counts as tagged (by us).
                    var root = new PdfDictionary(document);
                    root.Elements["/Type"] = new PdfName("/StructTreeRoot");
                    document.Internals.AddObject(root);
                    catalog.Elements["/StructTreeRoot"] = root.Reference;
                    var markInfo = new PdfDictionary(document);
                    markInfo.Elements["/Marked"] = new PdfBoolean(true);
                    catalog.Elements["/MarkInfo"] = markInfo;
                    OnWarning(source, "The document had no structure tree; it was tagged.");
                }

                catalog.Elements.Remove("/Metadata");
                if (ValidationMode != ValidationMode.None)
                {
                    document.Version = ValidationMode.ToString()[3] == '1' ? 14 : 17;
                }

                if (TextWatermark != null)
                {
                    var watermark = new SolidFramework.Pdf.Transformers.TextWatermarkTransformer();
                    watermark.TextWatermark = TextWatermark;
                    watermark.Apply(document);
                }

                var output = new MemoryStream();
                document.Save(output, false);
                byte[] bytes = output.ToArray();
                if (ValidationMode != ValidationMode.None)
                {
                    Claim(bytes, document, ValidationMode);
                }

                File.WriteAllBytes(target, bytes);
                return ConversionStatus.Success;
            }
            catch (Exception e)
            {
                Logging.Instance.WriteLine("PDF/A conversion of " + source + " failed: " + e);
                return ConversionStatus.InternalError;
            }
            finally
            {
                document.Close();
            }
        }

        /// <summary>The PDF/A level that the XMP metadata of the catalog claims (None when it claims none).</summary>
        internal static ValidationMode ReadClaimedMode(PdfDocument document)
        {
            PdfDictionary metadata = document.Internals.Catalog.Elements.GetDictionary("/Metadata");
            if (metadata == null || metadata.Stream == null)
            {
                return ValidationMode.None;
            }

            string xmp = Encoding.UTF8.GetString(metadata.Stream.UnfilteredValue);
            Match part = Regex.Match(xmp, "pdfaid:part(?:>|=[\"'])\\s*(\\d)");
            Match level = Regex.Match(xmp, "pdfaid:conformance(?:>|=[\"'])\\s*([A-Za-z])");
            ValidationMode mode;
            if (part.Success && level.Success &&
                Enum.TryParse("Pdf" + part.Groups[1].Value + "_" + level.Groups[1].Value.ToLowerInvariant(), out mode))
            {
                return mode;
            }

            return ValidationMode.None;
        }

        /// <summary>
        /// Puts an XMP packet claiming mode (pdfaid part and conformance) in place of the one PDFsharp writes on every save,
        /// padded to its length so that no offset in the saved file moves.
        /// </summary>
        private static void Claim(byte[] pdf, PdfDocument document, ValidationMode mode)
        {
            const string End = "<?xpacket end=\"w\"?>";
            string text = Encoding.GetEncoding(28591).GetString(pdf);
            int begin = text.LastIndexOf("<?xpacket begin=", StringComparison.Ordinal);
            int end = begin < 0 ? -1 : text.IndexOf(End, begin, StringComparison.Ordinal);
            string name = mode.ToString();
            string xmp = "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">" +
                "<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n<rdf:Description rdf:about=\"\"" +
                " xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\" xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\">" +
                "<pdfaid:part>" + name[3] + "</pdfaid:part><pdfaid:conformance>" + char.ToUpperInvariant(name[5]) + "</pdfaid:conformance>" +
                "<pdf:Producer>" + System.Security.SecurityElement.Escape(document.Info.Producer) + "</pdf:Producer></rdf:Description>\n" +
                "</rdf:RDF></x:xmpmeta>\n";
            byte[] packet = Encoding.UTF8.GetBytes(xmp);
            if (end < 0 || packet.Length > end - begin)
            {
                throw new InvalidOperationException("No room for the XMP metadata.");
            }

            Array.Copy(packet, 0, pdf, begin, packet.Length);
            for (int i = begin + packet.Length; i < end; i++)
            {
                pdf[i] = (byte)' ';
            }
        }

        public void Dispose()
        {
            sources.Clear();
        }

        private void OnWarning(string path, string message)
        {
            if (ShowWarnings)
            {
                Warning?.Invoke(this, new WarningEventArgs(path, message));
            }
        }

        private static bool SamePath(string a, string b)
        {
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
    }
}
