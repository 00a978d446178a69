// Stand-in for the SolidFramework SDK (not served): the conversion jobs to OCRed PDF, text, data, HTML,
// Word (RTF), images and PDF/A. Plain: OCR adds nothing and pages render as blank sheets of their size.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using SolidFramework.Converters;
using SolidFramework.Converters.Plumbing;
using SolidFramework.Plumbing;
using SolidFramework.Services.Plumbing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace SolidFramework.Services
{
    /// <summary>OCR of the whole file into a .pdf copy (the OCR stand-in recognises nothing).</summary>
    public class ToFullOcrPdfJobEnvelope : JobEnvelope
    {
        public string OcrLanguage { get; set; }
        public TextRecoveryEngine OcrEngine { get; set; }

        private protected override JobStatus Execute()
        {
            // Opening the source only proves that it can be read. The result is the input copied
            // unchanged, with no added text layer, whereas the SDK's OCR job adds the recognised
            // text; OcrLanguage and OcrEngine are never read in this stub.
            using (OpenSource())
            {
            }

            File.Copy(SourcePath, NewOutput(".pdf"), true);
            return JobStatus.Finished;
        }
    }

    /// <summary>The text of the pages into a .txt file, a line per text line, a blank line between pages.</summary>
    public class PdfToTextJobEnvelope : JobEnvelope
    {
        public bool GraphicsAsImages { get; set; }
        public bool AutoRotate { get; set; }
        public bool KeepBackgroundColorText { get; set; }
        public bool KeepInvisibleText { get; set; }
        public Encoding Encoding { get; set; }

        /// <summary>Longer lines wrap at a space; 0: no wrapping.</summary>
        public int LineLength { get; set; }

        public LineTerminator LineTerminator { get; set; }

        private protected override JobStatus Execute()
        {
            string end = LineTerminator == LineTerminator.Unix ? "\n" : "\r\n";
            var text = new StringBuilder();
            using (PdfDocument document = OpenSource())
            {
                foreach (Page page in Pages(document))
                {
                    if (text.Length > 0)
                    {
                        text.Append(end);
                    }

                    foreach (Word[] line in Lines(page))
                    {
                        string rest = Text(line);
                        while (LineLength > 0 && rest.Length > LineLength)
                        {
                            int cut = rest.LastIndexOf(' ', LineLength);
                            cut = cut > 0 ? cut : LineLength;
                            text.Append(rest.Substring(0, cut)).Append(end);
                            rest = rest.Substring(cut).TrimStart();
                        }

                        text.Append(rest).Append(end);
                    }
                }
            }

            File.WriteAllText(NewOutput(".txt"), text.ToString(), Encoding ?? Encoding.UTF8);
            return JobStatus.Finished;
        }
    }

    /// <summary>The text lines as rows of a .csv file; NotFound when the pages hold no text (no table).</summary>
    public class PdfToDataJobEnvelope : JobEnvelope
    {
        public Encoding Encoding { get; set; }
        public LineTerminator LineTerminator { get; set; }
        public DelimiterOptions Delimiter { get; set; }

        private protected override JobStatus Execute()
        {
            var rows = new List<string>();
            using (PdfDocument document = OpenSource())
            {
                foreach (Page page in Pages(document))
                {
                    foreach (Word[] line in Lines(page))
                    {
                        // Cells are always joined with a comma. Delimiter is never read in this
                        // stub, while the SDK separates cells with the delimiter the option
                        // selects.
                        rows.Add(string.Join(",", Cells(line).Select(c => c.IndexOfAny(new[] { ',', '"' }) < 0 ? c : "\"" + c.Replace("\"", "\"\"") + "\"")));
                    }
                }
            }

            if (rows.Count == 0)
            {
                return JobStatus.NotFound;
            }

            string end = LineTerminator == LineTerminator.Unix ? "\n" : "\r\n";
            File.WriteAllText(NewOutput(".csv"), string.Join(end, rows) + end, Encoding ?? Encoding.UTF8);
            return JobStatus.Finished;
        }
    }

    /// <summary>The text into an .html file, a paragraph per line and a div per page.</summary>
    public class PdfToHtmlJobEnvelope : JobEnvelope
    {
        public HtmlNavigation HtmlNavigation { get; set; }
        public HtmlImages Images { get; set; }

        private protected override JobStatus Execute()
        {
            var html = new StringBuilder("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>");
            html.Append(Xml(Path.GetFileNameWithoutExtension(SourcePath))).Append("</title></head>\n<body>\n");
            using (PdfDocument document = OpenSource())
            {
                foreach (Page page in Pages(document))
                {
                    html.Append("<div class=\"page\">\n");
                    foreach (Word[] line in Lines(page))
                    {
                        html.Append("<p>").Append(System.Net.WebUtility.HtmlEncode(Text(line))).Append("</p>\n");
                    }

                    html.Append("</div>\n");
                }
            }

            File.WriteAllText(NewOutput(".html"), html.Append("</body></html>\n").ToString(), new UTF8Encoding(false));
            return JobStatus.Finished;
        }
    }

    /// <summary>The text into an .rtf document, a paragraph per line and a page break between pages.</summary>
    public class PdfToWordJobEnvelope : JobEnvelope
    {
        public WordDocumentType OutputType { get; set; }
        public ReconstructionMode ReconstructionMode { get; set; }
        public bool GraphicsAsImages { get; set; }
        public bool AutoRotate { get; set; }
        public bool KeepBackgroundColorText { get; set; }
        public bool KeepInvisibleText { get; set; }
        public HeaderAndFooterMode HeaderAndFooterMode { get; set; }
        public bool DetectLists { get; set; }
        public bool DetectTables { get; set; }
        public MarkupAnnotConversionType MarkupAnnotConversionType { get; set; }

        private protected override JobStatus Execute()
        {
            // The output is always RTF whatever OutputType holds, and the reconstruction, list,
            // table, header and annotation options are not read. The SDK writes the Word format
            // that OutputType names.
            var rtf = new StringBuilder("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0\\fswiss DejaVu Sans;}}\\f0\\fs22\n");
            bool first = true;
            using (PdfDocument document = OpenSource())
            {
                foreach (Page page in Pages(document))
                {
                    rtf.Append(first ? "" : "\\page\n");
                    first = false;
                    foreach (Word[] line in Lines(page))
                    {
                        foreach (char c in Text(line))
                        {
                            if (c > 127)
                            {
                                rtf.Append("\\u").Append((int)(short)c).Append('?');
                            }
                            else
                            {
                                rtf.Append(c == '\\' || c == '{' || c == '}' ? "\\" + c : c.ToString());
                            }
                        }

                        rtf.Append("\\par\n");
                    }
                }
            }

            File.WriteAllText(NewOutput(".rtf"), rtf.Append("}\n").ToString(), Encoding.ASCII);
            return JobStatus.Finished;
        }
    }

    /// <summary>One .tif per page: a blank sheet of the page size at PageDPI, or the images the pages hold (NoImages when none).</summary>
    public class PdfToImagesJobEnvelope : JobEnvelope
    {
        public PdfToImagesJobEnvelope()
        {
            PageDPI = 150;
        }

        public ImageConversionType ConversionType { get; set; }
        public ImageDocumentType OutputType { get; set; }
        public int PageDPI { get; set; }

        private protected override JobStatus Execute()
        {
            using (PdfDocument document = OpenSource())
            {
                foreach (Page page in Pages(document))
                {
                    if (ConversionType == ImageConversionType.RenderPage)
                    {
                        int width = Math.Max(1, (int)Math.Round(page.Width * PageDPI / 72));
                        int height = Math.Max(1, (int)Math.Round(page.Height * PageDPI / 72));
                        using (var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                        {
                            bitmap.SetResolution(PageDPI, PageDPI);
                            using (Graphics graphics = Graphics.FromImage(bitmap))
                            {
                                // Gives a white sheet of the page's size at PageDPI. The SDK draws
                                // the page's content into the image.
                                graphics.Clear(Color.White);
                            }

                            bitmap.Save(NewOutput("_" + page.Number + ".tif"), ImageFormat.Tiff);
                        }

                        continue;
                    }

                    foreach (IPdfImage image in page.GetImages())
                    {
                        byte[] bytes;
                        if (!image.TryGetPng(out bytes))
                        {
                            bytes = image.RawMemory.ToArray();
                        }

                        Bitmap bitmap;
                        try
                        {
                            bitmap = new Bitmap(new MemoryStream(bytes));
                        }
                        catch (ArgumentException)
                        {
                            continue;
                        }

                        using (bitmap)
                        {
                            bitmap.Save(NewOutput("_" + page.Number + "_" + (OutputPaths.Count + 1) + ".tif"), ImageFormat.Tiff);
                        }
                    }
                }
            }

            return OutputPaths.Count == 0 ? JobStatus.NoImages : JobStatus.Finished;
        }
    }

    /// <summary>PDF/A conversion into a .pdf through PdfToPdfAConverter; IncorrectlyTagged when the source had no structure tree.</summary>
    public class PdfToPdfAJobEnvelope : JobEnvelope
    {
        public PdfToPdfAJobEnvelope()
        {
            ValidationMode = ValidationMode.Pdf2_b;
        }

        public ValidationMode ValidationMode { get; set; }
        public TextWatermark TextWatermark { get; set; }

        private protected override JobStatus Execute()
        {
            using (var converter = new PdfToPdfAConverter())
            {
                converter.ValidationMode = ValidationMode;
                converter.TextWatermark = TextWatermark;
                switch (converter.Convert(SourcePath, NewOutput(".pdf"), Password))
                {
                    case ConversionStatus.Success:
                    case ConversionStatus.WithWarnings:
                        return converter.Report.MissingStructTreeRoot ? JobStatus.IncorrectlyTagged : JobStatus.Finished;
                    case ConversionStatus.PasswordProtected:
                        return JobStatus.PasswordRequired;
                    default:
                        return JobStatus.PdfAError;
                }
            }
        }
    }
}
