// Stand-in for the SolidFramework SDK (not served): creating PDFs from documents. The text of .txt and .docx
// (word/document.xml) is laid out as A4 text pages; images become image pages that count as scanned;
// any other type throws NotSupportedException.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using PdfSharp.Drawing;
using SolidFramework.Pdf.Converters.Plumbing;

namespace SolidFramework.Pdf.Converters.Plumbing
{
    public enum HandoutOrder { Horizontal, Vertical }

    public enum PowerPointOutput { Slides, Handouts, Notes }
}

namespace SolidFramework.Pdf.Converters
{
    public class CreatorOptionsRequestArgs : EventArgs
    {
        public CreatorOptionsRequestArgs(OfficeToPdfConverter converter)
        {
            Converter = converter;
        }

        public OfficeToPdfConverter Converter { get; private set; }
    }

    /// <summary>Creates a PDF from a text document or an image; Create picks the converter for a file.</summary>
    public class OfficeToPdfConverter
    {
        internal static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };

        /// <summary>Copy the source's title and author into the PDF.</summary>
        public bool DocumentProperties { get; set; }

        /// <summary>Store image pages as JPEG rather than lossless.</summary>
        public bool OptimizeForSize { get; set; }

        /// <summary>Word for .docx and .txt, PowerPoint for .pptx, this class for images and anything else.</summary>
        public static OfficeToPdfConverter Create(string sourcePath)
        {
            string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
            if (extension == ".docx" || extension == ".txt")
                return new WordToPdfConverter();
            if (extension == ".pptx")
                return new PowerPointToPdfConverter();
            return new OfficeToPdfConverter();
        }

        /// <summary>Writes the PDF made from sourcePath to pdfPath.</summary>
        public void Convert(string sourcePath, string pdfPath)
        {
            File.WriteAllBytes(pdfPath, PdfTools.ToBytes(Build(sourcePath)));
        }

        internal virtual PdfSharp.Pdf.PdfDocument Build(string sourcePath)
        {
            string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
            var created = new PdfSharp.Pdf.PdfDocument();
            if (ImageExtensions.Contains(extension))
                AddImagePages(created, sourcePath);
            else if (extension == ".txt")
                AddTextPages(created, File.ReadAllText(sourcePath).Replace("\r\n", "\n").Split('\n'));
            else if (extension == ".docx")
                AddTextPages(created, ReadDocx(created, sourcePath));
            else
                throw new NotSupportedException("Unsupported file type: " + extension);
            if (DocumentProperties && string.IsNullOrEmpty(created.Info.Title))
                created.Info.Title = Path.GetFileNameWithoutExtension(sourcePath);
            return created;
        }

        private IEnumerable<string> ReadDocx(PdfSharp.Pdf.PdfDocument created, string path)
        {
            XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            var paragraphs = new List<string>();
            using (var zip = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read))
            {
                ZipArchiveEntry body = zip.GetEntry("word/document.xml");
                if (body == null)
                    throw new NotSupportedException("Not a Word document: " + path);
                XDocument xml;
                using (Stream stream = body.Open())
                    xml = XDocument.Load(stream);
                foreach (XElement paragraph in xml.Descendants(w + "p"))
                {
                    var text = new StringBuilder();
                    foreach (XElement part in paragraph.Descendants())
                    {
                        if (part.Name == w + "t")
                            text.Append(part.Value);
                        else if (part.Name == w + "tab")
                            text.Append("    ");
                        else if (part.Name == w + "br" || part.Name == w + "cr")
                            text.Append('\n');
                    }
                    paragraphs.AddRange(text.ToString().Split('\n'));
                }
                ZipArchiveEntry core = zip.GetEntry("docProps/core.xml");
                if (DocumentProperties && core != null)
                {
                    XDocument properties;
                    using (Stream stream = core.Open())
                        properties = XDocument.Load(stream);
                    XNamespace dc = "http://purl.org/dc/elements/1.1/";
                    created.Info.Title = (string)properties.Descendants(dc + "title").FirstOrDefault() ?? "";
                    created.Info.Author = (string)properties.Descendants(dc + "creator").FirstOrDefault() ?? "";
                }
            }
            return paragraphs;
        }

        /// <summary>Lays the paragraphs out on A4 pages in 11 pt DejaVu Sans, wrapping at the margins.</summary>
        private static void AddTextPages(PdfSharp.Pdf.PdfDocument created, IEnumerable<string> paragraphs)
        {
            FontResolver.Register();
            const double margin = 56, lineHeight = 14.5;
            var font = new XFont("DejaVu Sans", 11);
            XGraphics gfx = null;
            double y = 0;
            using (XGraphics measure = XGraphics.CreateMeasureContext(new XSize(595, 842), XGraphicsUnit.Point, XPageDirection.Downwards))
            {
                foreach (string paragraph in paragraphs)
                {
                    foreach (string line in Wrap(paragraph.Replace("\t", "    "), text => measure.MeasureString(text, font).Width, 595 - 2 * margin))
                    {
                        if (gfx == null || y + lineHeight > 842 - margin)
                        {
                            if (gfx != null)
                                gfx.Dispose();
                            PdfSharp.Pdf.PdfPage page = created.AddPage();
                            page.Size = PdfSharp.PageSize.A4;
                            gfx = XGraphics.FromPdfPage(page);
                            y = margin;
                        }
                        if (line.Length > 0)
                            gfx.DrawString(line, font, XBrushes.Black, margin, y, XStringFormats.TopLeft);
                        y += lineHeight;
                    }
                }
            }
            if (gfx == null)
                created.AddPage().Size = PdfSharp.PageSize.A4;
            else
                gfx.Dispose();
        }

        private static IEnumerable<string> Wrap(string paragraph, Func<string, double> measure, double width)
        {
            var lines = new List<string>();
            string line = "";
            foreach (string word in paragraph.Split(' '))
            {
                string candidate = line.Length == 0 ? word : line + " " + word;
                if (measure(candidate) <= width)
                {
                    line = candidate;
                    continue;
                }
                if (line.Length > 0)
                    lines.Add(line);
                line = word;
                // A word wider than the line is broken where it overflows.
                while (measure(line) > width && line.Length > 1)
                {
                    int fit = 1;
                    while (measure(line.Substring(0, fit + 1)) <= width)
                        fit++;
                    lines.Add(line.Substring(0, fit));
                    line = line.Substring(fit);
                }
            }
            lines.Add(line);
            return lines;
        }

        /// <summary>One page per image frame, sized from the image at its resolution.</summary>
        private void AddImagePages(PdfSharp.Pdf.PdfDocument created, string path)
        {
            using (var picture = System.Drawing.Image.FromFile(path))
            {
                bool paged = picture.FrameDimensionsList.Contains(FrameDimension.Page.Guid);
                int frames = paged ? picture.GetFrameCount(FrameDimension.Page) : 1;
                for (int frame = 0; frame < frames; frame++)
                {
                    if (paged)
                        picture.SelectActiveFrame(FrameDimension.Page, frame);
                    double dpiX = picture.HorizontalResolution > 1 ? picture.HorizontalResolution : 96;
                    double dpiY = picture.VerticalResolution > 1 ? picture.VerticalResolution : 96;
                    var stream = new MemoryStream();
                    picture.Save(stream, OptimizeForSize ? ImageFormat.Jpeg : ImageFormat.Png);
                    stream.Position = 0;
                    PdfSharp.Pdf.PdfPage page = created.AddPage();
                    page.Width = XUnit.FromPoint(picture.Width * 72 / dpiX);
                    page.Height = XUnit.FromPoint(picture.Height * 72 / dpiY);
                    using (XImage image = XImage.FromStream(stream))
                    using (XGraphics gfx = XGraphics.FromPdfPage(page))
                        gfx.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
                }
            }
        }
    }

    public class WordToPdfConverter : OfficeToPdfConverter
    {
        // The plain layout has no headings, comments or structure tags to carry over.
        public bool Bookmarks { get; set; }
        public bool Comments { get; set; }
        public bool Tagged { get; set; }
    }

    /// <summary>PowerPoint files are not served by the stand-in: converting one throws NotSupportedException.</summary>
    public class PowerPointToPdfConverter : OfficeToPdfConverter
    {
        public bool Frames { get; set; }
        public HandoutOrder HandoutOrder { get; set; }
        public bool IncludeHiddenSlides { get; set; }
        public PowerPointOutput PowerPointOutput { get; set; }
        public int SlidesPerPage { get; set; }
        public bool Tagged { get; set; }

        internal override PdfSharp.Pdf.PdfDocument Build(string sourcePath)
        {
            throw new NotSupportedException("PowerPoint documents cannot be converted: " + sourcePath);
        }
    }
}
