// Stand-in for the SolidFramework SDK (not served): transformers that change an open PdfDocument in place
// (OCR recognises nothing; the text watermark is drawn with PDFsharp).
using System;
using PdfSharp.Drawing;
using SolidFramework.Converters.Plumbing;
using SolidFramework.Imaging.Plumbing;
using SolidFramework.Interop;
using SolidFramework.Plumbing;

namespace SolidFramework.Pdf.Transformers
{
    public class TransformationResult
    {
        internal TransformationResult(NativeError status)
        {
            Status = status;
        }

        public NativeError Status { get; private set; }
    }

    public abstract class Transformer
    {
        /// <summary>Changes the open document; the result's Status is SUCCESS or INTERNAL_ERROR.</summary>
        public TransformationResult Transform(PdfDocument document)
        {
            try
            {
                Apply(document.Document);
                document.Dirty = true;
                return new TransformationResult(NativeError.SUCCESS);
            }
            catch (Exception e)
            {
                Logging.Instance.WriteLine(GetType().Name + " failed: " + e.Message);
                return new TransformationResult(NativeError.INTERNAL_ERROR);
            }
        }

        internal abstract void Apply(PdfSharp.Pdf.PdfDocument document);
    }

    /// <summary>The OCR stand-in: no engine is served, so it succeeds and adds no text.</summary>
    public class OcrTransformer : Transformer
    {
        public bool OcrAutoRotate { get; set; }
        public TextRecoveryEngine OcrEngine { get; set; }
        public OcrType OcrType { get; set; }
        public string OcrLanguage { get; set; }
        public ImageCompression OcrImageCompression { get; set; }

        internal override void Apply(PdfSharp.Pdf.PdfDocument document)
        {
        }
    }

    /// <summary>Draws TextWatermark across the middle of every page, at its angle and in its colour.</summary>
    public class TextWatermarkTransformer : Transformer
    {
        public TextWatermark TextWatermark { get; set; }

        internal override void Apply(PdfSharp.Pdf.PdfDocument document)
        {
            TextWatermark mark = TextWatermark;
            if (mark == null || string.IsNullOrEmpty(mark.Text))
                return;
            FontResolver.Register();
            string family = mark.SerifFont ? "DejaVu Serif" : "DejaVu Sans";
            var color = XColor.FromArgb(mark.Color.A, mark.Color.R, mark.Color.G, mark.Color.B);
            foreach (PdfSharp.Pdf.PdfPage page in document.Pages)
            {
                var options = mark.Background ? XGraphicsPdfPageOptions.Prepend : XGraphicsPdfPageOptions.Append;
                using (XGraphics gfx = XGraphics.FromPdfPage(page, options))
                {
                    double width = gfx.PageSize.Width;
                    double height = gfx.PageSize.Height;
                    // The text spans about 70% of the page along its direction.
                    double available = 0.7 * (mark.Angle % 180 == 0 ? width : Math.Sqrt(width * width + height * height));
                    double probe = gfx.MeasureString(mark.Text, new XFont(family, 10)).Width;
                    double size = Math.Max(6, Math.Min(144, 10 * available / probe));
                    var font = new XFont(family, size);
                    gfx.TranslateTransform(width / 2, height / 2);
                    gfx.RotateTransform(-mark.Angle);
                    gfx.DrawString(mark.Text, font, new XSolidBrush(color), 0, 0, XStringFormats.Center);
                    if (mark.Stroke)
                    {
                        var outline = new XGraphicsPath();
                        outline.AddString(mark.Text, font.FontFamily, XFontStyleEx.Regular, size, new XPoint(0, 0), XStringFormats.Center);
                        gfx.DrawPath(new XPen(color, mark.LineWeight), outline);
                    }
                    if (!string.IsNullOrEmpty(mark.Url))
                    {
                        // The link covers the rotated text's bounding box, centred on the page.
                        double angle = mark.Angle * Math.PI / 180, length = probe * size / 10;
                        double w = Math.Abs(length * Math.Cos(angle)) + Math.Abs(size * Math.Sin(angle));
                        double h = Math.Abs(length * Math.Sin(angle)) + Math.Abs(size * Math.Cos(angle));
                        page.AddWebLink(new PdfSharp.Pdf.PdfRectangle(new XRect((width - w) / 2, (height - h) / 2, w, h)), mark.Url);
                    }
                }
            }
        }
    }
}
