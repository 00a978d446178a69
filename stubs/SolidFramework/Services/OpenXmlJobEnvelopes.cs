// Stand-in for the SolidFramework SDK (not served): the conversion jobs to Excel and PowerPoint, written
// as minimal Open XML packages (a row per text line, on one sheet or a sheet per page; a slide per page holding its text).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolidFramework.Services.Plumbing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace SolidFramework.Services
{
    /// <summary>
    /// The text lines as rows of an .xlsx file (cells split at wide gaps): one sheet for all pages, or a sheet
    /// per page. Without non-table content only lines of several cells are kept; NotFound when no row is left.
    /// </summary>
    public class PdfToExcelJobEnvelope : JobEnvelope
    {
        private const string Main = "application/vnd.openxmlformats-officedocument.spreadsheetml.";

        public bool SingleSheet { get; set; }

        /// <summary>Keep the lines that are no table row (a single cell).</summary>
        public bool ConvertContent { get; set; } = true;

        private protected override JobStatus Execute()
        {
            var sheets = new List<StringBuilder>();
            bool found = false;
            using (PdfDocument document = OpenSource())
            {
                foreach (Page page in Pages(document))
                {
                    if (!SingleSheet || sheets.Count == 0)
                    {
                        sheets.Add(new StringBuilder());
                    }

                    StringBuilder rows = sheets[sheets.Count - 1];
                    foreach (Word[] line in Lines(page))
                    {
                        List<string> cells = Cells(line);
                        if (!ConvertContent && cells.Count < 2)
                        {
                            continue;
                        }

                        found = true;
                        rows.Append("<row>");
                        foreach (string cell in cells)
                        {
                            // Every cell is written as an inline string, so numbers and dates stay
                            // text. No column widths, formatting or merged cells are written,
                            // unlike the SDK's reconstructed tables.
                            rows.Append("<c t=\"inlineStr\"><is><t xml:space=\"preserve\">" + Xml(cell) + "</t></is></c>");
                        }

                        rows.Append("</row>");
                    }
                }
            }

            if (!found)
            {
                return JobStatus.NotFound;
            }

            string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
            var types = new List<string> { "/xl/workbook.xml", Main + "sheet.main+xml" };
            var parts = new List<string>();
            var rels = new List<string>();
            var names = new StringBuilder();
            for (int i = 1; i <= sheets.Count; i++)
            {
                types.AddRange(new[] { "/xl/worksheets/sheet" + i + ".xml", Main + "worksheet+xml" });
                rels.AddRange(new[] { "rId" + i, "worksheet", "worksheets/sheet" + i + ".xml" });
                names.Append("<sheet name=\"Sheet" + i + "\" sheetId=\"" + i + "\" r:id=\"rId" + i + "\"/>");
                parts.AddRange(new[] { "xl/worksheets/sheet" + i + ".xml", "<worksheet " + ns + "><sheetData>" + sheets[i - 1] + "</sheetData></worksheet>" });
            }

            parts.AddRange(new[]
            {
                "[Content_Types].xml", ContentTypes(types.ToArray()),
                "_rels/.rels", Relationships("rId1", "officeDocument", "xl/workbook.xml"),
                "xl/workbook.xml", "<workbook " + ns + " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                    "<sheets>" + names + "</sheets></workbook>",
                "xl/_rels/workbook.xml.rels", Relationships(rels.ToArray())
            });
            WritePackage(NewOutput(".xlsx"), parts.ToArray());
            return JobStatus.Finished;
        }

        /// <summary>[Content_Types].xml: the defaults and pairs of part name and content type.</summary>
        internal static string ContentTypes(params string[] partsAndTypes)
        {
            var xml = new StringBuilder("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>");
            for (int i = 0; i < partsAndTypes.Length; i += 2)
            {
                xml.Append("<Override PartName=\"" + partsAndTypes[i] + "\" ContentType=\"" + partsAndTypes[i + 1] + "\"/>");
            }

            return xml.Append("</Types>").ToString();
        }
    }

    /// <summary>A .pptx with a slide per page (the slide size of the first page) holding the page's text lines.</summary>
    public class PdfToPowerPointJobEnvelope : JobEnvelope
    {
        private const string Ns = " xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"" +
            " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"" +
            " xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";
        private const string Tree = "<p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>";
        private const string Pml = "application/vnd.openxmlformats-officedocument.presentationml.";

        private protected override JobStatus Execute()
        {
            var slides = new List<string>();
            long cx = 9144000, cy = 6858000;
            using (PdfDocument document = OpenSource())
            {
                foreach (Page page in Pages(document))
                {
                    if (slides.Count == 0)
                    {
                        cx = Math.Min(Math.Max((long)(page.Width * 12700), 914400), 51206400);
                        cy = Math.Min(Math.Max((long)(page.Height * 12700), 914400), 51206400);
                    }

                    var text = new StringBuilder();
                    foreach (Word[] line in Lines(page))
                    {
                        text.Append("<a:p><a:r><a:rPr lang=\"en-US\"/><a:t>" + Xml(Text(line)) + "</a:t></a:r></a:p>");
                    }

                    // All of a page's lines go into one text box that spans the slide, with no
                    // positions, fonts or images. The SDK instead rebuilds the page's layout on
                    // the slide.
                    slides.Add("<p:sld" + Ns + "><p:cSld><p:spTree>" + Tree +
                        "<p:sp><p:nvSpPr><p:cNvPr id=\"2\" name=\"Text\"/><p:cNvSpPr txBox=\"1\"/><p:nvPr/></p:nvSpPr>" +
                        "<p:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"" + cx + "\" cy=\"" + cy + "\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr>" +
                        "<p:txBody><a:bodyPr/><a:lstStyle/>" + (text.Length > 0 ? text.ToString() : "<a:p/>") + "</p:txBody></p:sp>" +
                        "</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sld>");
                }
            }

            var parts = new List<string>();
            var types = new List<string> { "/ppt/presentation.xml", Pml + "presentation.main+xml", "/ppt/slideMasters/slideMaster1.xml", Pml + "slideMaster+xml",
                "/ppt/slideLayouts/slideLayout1.xml", Pml + "slideLayout+xml", "/ppt/theme/theme1.xml", "application/vnd.openxmlformats-officedocument.theme+xml" };
            var presentationRels = new List<string> { "rId1", "slideMaster", "slideMasters/slideMaster1.xml", "rId2", "theme", "theme/theme1.xml" };
            var ids = new StringBuilder();
            for (int i = 1; i <= slides.Count; i++)
            {
                parts.AddRange(new[] { "ppt/slides/slide" + i + ".xml", slides[i - 1],
                    "ppt/slides/_rels/slide" + i + ".xml.rels", Relationships("rId1", "slideLayout", "../slideLayouts/slideLayout1.xml") });
                types.AddRange(new[] { "/ppt/slides/slide" + i + ".xml", Pml + "slide+xml" });
                presentationRels.AddRange(new[] { "rId" + (i + 2), "slide", "slides/slide" + i + ".xml" });
                ids.Append("<p:sldId id=\"" + (255 + i) + "\" r:id=\"rId" + (i + 2) + "\"/>");
            }

            string colors = string.Join("", new[] { "dk1", "lt1", "dk2", "lt2", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6", "hlink", "folHlink" }
                .Select((n, i) => "<a:" + n + "><a:srgbClr val=\"" + (i % 2 == 0 && i < 4 ? "000000" : i < 4 ? "FFFFFF" : "4472C4") + "\"/></a:" + n + ">"));
            string fill = "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>";
            string font = "<a:latin typeface=\"DejaVu Sans\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/>";
            string theme = "<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"Plain\"><a:themeElements>" +
                "<a:clrScheme name=\"Plain\">" + colors + "</a:clrScheme>" +
                "<a:fontScheme name=\"Plain\"><a:majorFont>" + font + "</a:majorFont><a:minorFont>" + font + "</a:minorFont></a:fontScheme>" +
                "<a:fmtScheme name=\"Plain\"><a:fillStyleLst>" + fill + fill + fill + "</a:fillStyleLst>" +
                "<a:lnStyleLst>" + string.Concat(Enumerable.Repeat("<a:ln w=\"9525\">" + fill + "</a:ln>", 3)) + "</a:lnStyleLst>" +
                "<a:effectStyleLst>" + string.Concat(Enumerable.Repeat("<a:effectStyle><a:effectLst/></a:effectStyle>", 3)) + "</a:effectStyleLst>" +
                "<a:bgFillStyleLst>" + fill + fill + fill + "</a:bgFillStyleLst></a:fmtScheme></a:themeElements></a:theme>";
            parts.AddRange(new[]
            {
                "[Content_Types].xml", PdfToExcelJobEnvelope.ContentTypes(types.ToArray()),
                "_rels/.rels", Relationships("rId1", "officeDocument", "ppt/presentation.xml"),
                "ppt/presentation.xml", "<p:presentation" + Ns + "><p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rId1\"/></p:sldMasterIdLst>" +
                    (ids.Length > 0 ? "<p:sldIdLst>" + ids + "</p:sldIdLst>" : "") +
                    "<p:sldSz cx=\"" + cx + "\" cy=\"" + cy + "\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/></p:presentation>",
                "ppt/_rels/presentation.xml.rels", Relationships(presentationRels.ToArray()),
                "ppt/slideMasters/slideMaster1.xml", "<p:sldMaster" + Ns + "><p:cSld><p:spTree>" + Tree + "</p:spTree></p:cSld>" +
                    "<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\"" +
                    " accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>" +
                    "<p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst></p:sldMaster>",
                "ppt/slideMasters/_rels/slideMaster1.xml.rels", Relationships("rId1", "slideLayout", "../slideLayouts/slideLayout1.xml", "rId2", "theme", "../theme/theme1.xml"),
                "ppt/slideLayouts/slideLayout1.xml", "<p:sldLayout" + Ns + "><p:cSld><p:spTree>" + Tree + "</p:spTree></p:cSld>" +
                    "<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>",
                "ppt/slideLayouts/_rels/slideLayout1.xml.rels", Relationships("rId1", "slideMaster", "../slideMasters/slideMaster1.xml"),
                "ppt/theme/theme1.xml", theme
            });
            WritePackage(NewOutput(".pptx"), parts.ToArray());
            return JobStatus.Finished;
        }
    }
}
