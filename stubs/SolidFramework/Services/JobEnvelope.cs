// Stand-in for the SolidFramework SDK (not served): the common part of the conversion jobs. It reads
// the text of the pages with PdfPig and writes the outputs named after the source.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using SolidFramework.Converters.Plumbing;
using SolidFramework.Services.Plumbing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Exceptions;

namespace SolidFramework.Services
{
    /// <summary>One conversion of one source file; a JobProcessor runs it.</summary>
    public abstract class JobEnvelope : IDisposable
    {
        private string outputDirectory;

        private protected JobEnvelope()
        {
            OutputPaths = new List<string>();
            Status = JobStatus.Pending;
        }

        public string SourcePath { get; set; }
        public string Password { get; set; }

        /// <summary>The pages to convert; null: all.</summary>
        public PageRange PageRange { get; set; }

        /// <summary>When it holds areas, only the words inside them are converted (pages without an area give nothing).</summary>
        public SelectedAreas SelectedAreas { get; set; }

        public TextRecovery OcrMode { get; set; }
        public TextRecoveryNSE NseMode { get; set; }
        public JobStatus Status { get; internal set; }
        public List<string> OutputPaths { get; private set; }

        /// <summary>Where the outputs go; by default the worker temp folder, whose outputs Dispose deletes.</summary>
        public string OutputDirectory
        {
            get { return outputDirectory ?? SolidFramework.Plumbing.Utilities.GetWorkerTempFolder(System.Diagnostics.Process.GetCurrentProcess().Id); }
            set { outputDirectory = value; }
        }

        public void Dispose()
        {
            if (outputDirectory == null)
            {
                foreach (string path in OutputPaths)
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        internal void Run()
        {
            OutputPaths.Clear();
            try
            {
                if (!File.Exists(SourcePath))
                {
                    Status = JobStatus.NotFound;
                    return;
                }

                Directory.CreateDirectory(OutputDirectory);
                Status = Execute();
            }
            catch (PdfDocumentEncryptedException)
            {
                Status = JobStatus.PasswordRequired;
            }
            catch (Exception e)
            {
                SolidFramework.Plumbing.Logging.Instance.WriteLine(GetType().Name + " failed on " + SourcePath + ": " + e.Message);
                Status = JobStatus.ConversionFailure;
            }

            OutputPaths.RemoveAll(p => !File.Exists(p));
        }

        /// <summary>Writes the outputs (adding them to OutputPaths) and gives the status.</summary>
        private protected abstract JobStatus Execute();

        /// <summary>An output path named after the source, never the source itself; it joins OutputPaths.</summary>
        private protected string NewOutput(string suffixAndExtension)
        {
            string path = Path.Combine(OutputDirectory, Path.GetFileNameWithoutExtension(SourcePath) + suffixAndExtension);
            if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(SourcePath), StringComparison.OrdinalIgnoreCase))
            {
                path = Path.Combine(OutputDirectory, Path.GetFileNameWithoutExtension(SourcePath) + "_1" + suffixAndExtension);
            }

            OutputPaths.Add(path);
            return path;
        }

        private protected PdfDocument OpenSource()
        {
            return PdfDocument.Open(SourcePath, new ParsingOptions { Password = Password ?? string.Empty });
        }

        /// <summary>The pages of the range, in order.</summary>
        private protected IEnumerable<Page> Pages(PdfDocument document)
        {
            int[] indexes = PageRange == null ? Enumerable.Range(0, document.NumberOfPages).ToArray() : PageRange.GetPages(document.NumberOfPages);
            return indexes.Select(i => document.GetPage(i + 1));
        }

        /// <summary>The text lines of a page (top to bottom, words left to right), inside the selected areas when there are any.</summary>
        private protected List<Word[]> Lines(Page page)
        {
            List<Word> words = page.GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
            if (SelectedAreas != null && SelectedAreas.Count > 0)
            {
                words = words.Where(w => SelectedAreas.Any(a => a.Page == page.Number &&
                    w.BoundingBox.Centroid.X >= a.Location.X && w.BoundingBox.Centroid.X <= a.Location.X + a.Width &&
                    w.BoundingBox.Centroid.Y >= a.Location.Y && w.BoundingBox.Centroid.Y <= a.Location.Y + a.Height)).ToList();
            }

            var lines = new List<Word[]>();
            var line = new List<Word>();
            foreach (Word word in words.OrderByDescending(w => w.BoundingBox.Bottom))
            {
                if (line.Count > 0 && Math.Abs(line[0].BoundingBox.Bottom - word.BoundingBox.Bottom) > Math.Max(2, line[0].BoundingBox.Height / 2))
                {
                    lines.Add(line.OrderBy(w => w.BoundingBox.Left).ToArray());
                    line.Clear();
                }

                line.Add(word);
            }

            if (line.Count > 0)
            {
                lines.Add(line.OrderBy(w => w.BoundingBox.Left).ToArray());
            }

            return lines;
        }

        private protected static string Text(Word[] line)
        {
            return Clean(string.Join(" ", line.Select(w => w.Text)));
        }

        /// <summary>The cells of a line: a gap wider than the text height starts a new cell.</summary>
        private protected static List<string> Cells(Word[] line)
        {
            var cells = new List<string>();
            for (int i = 0; i < line.Length; i++)
            {
                if (i == 0 || line[i].BoundingBox.Left - line[i - 1].BoundingBox.Right > Math.Max(line[i - 1].BoundingBox.Height, 4))
                {
                    cells.Add(Clean(line[i].Text));
                }
                else
                {
                    cells[cells.Count - 1] += " " + Clean(line[i].Text);
                }
            }

            return cells;
        }

        /// <summary>The text without control characters (they are not allowed in XML).</summary>
        private protected static string Clean(string text)
        {
            return new string(text.Where(c => c >= ' ' || c == '\t').ToArray());
        }

        private protected static string Xml(string text)
        {
            return System.Security.SecurityElement.Escape(Clean(text));
        }

        /// <summary>Writes an Open XML package: pairs of part name and XML (a declaration is added).</summary>
        private protected static void WritePackage(string path, params string[] namesAndXml)
        {
            using (var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                for (int i = 0; i < namesAndXml.Length; i += 2)
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(namesAndXml[i]).Open(), new UTF8Encoding(false)))
                    {
                        writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + namesAndXml[i + 1]);
                    }
                }
            }
        }

        /// <summary>Relationships XML: triples of id, type (after .../relationships/) and target.</summary>
        private protected static string Relationships(params string[] idsTypesTargets)
        {
            var xml = new StringBuilder("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
            for (int i = 0; i < idsTypesTargets.Length; i += 3)
            {
                xml.Append("<Relationship Id=\"" + idsTypesTargets[i] + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/" +
                    idsTypesTargets[i + 1] + "\" Target=\"" + idsTypesTargets[i + 2] + "\"/>");
            }

            return xml.Append("</Relationships>").ToString();
        }
    }
}
