// Stand-in for the SolidFramework SDK (not served): licence import, page ranges, locks and supported file types.
using System;
using System.Collections.Generic;
using System.Threading;

namespace SolidFramework
{
    /// <summary>A set of 1-based pages written as "1-3,5".</summary>
    public class PageRange
    {
        private readonly List<int> pages;

        private PageRange(List<int> pages)
        {
            this.pages = pages;
        }

        public static PageRange Parse(string text)
        {
            PageRange range;
            if (!TryParse(text, out range))
                throw new FormatException("Invalid page range: " + text);
            return range;
        }

        public static bool TryParse(string text, out PageRange range)
        {
            range = null;
            var pages = new List<int>();
            foreach (string part in (text ?? "").Split(','))
            {
                string[] ends = part.Split('-');
                int first, last;
                if (ends.Length > 2 || !int.TryParse(ends[0].Trim(), out first))
                    return false;
                if (ends.Length == 1)
                    last = first;
                else if (!int.TryParse(ends[1].Trim(), out last))
                    return false;
                if (first < 1 || last < first)
                    return false;
                for (int page = first; page <= last; page++)
                    if (!pages.Contains(page))
                        pages.Add(page);
            }
            range = new PageRange(pages);
            return true;
        }

        /// <summary>The 0-based indexes of the range's pages that a document of pageCount pages holds.</summary>
        public int[] GetPages(int pageCount)
        {
            return pages.FindAll(p => p <= pageCount).ConvertAll(p => p - 1).ToArray();
        }

        public override string ToString()
        {
            return string.Join(",", pages);
        }
    }

    /// <summary>Licence import: accepts the call and never makes anything licensed.</summary>
    public static class License
    {
        public static void Import(string user, string company, string product, string key)
        {
        }
    }

    /// <summary>A process-wide lock held until disposed.</summary>
    public sealed class ThreadLock : IDisposable
    {
        private static readonly object gate = new object();
        private bool held;

        public ThreadLock()
        {
            Monitor.Enter(gate);
            held = true;
        }

        public void Dispose()
        {
            if (held)
            {
                held = false;
                Monitor.Exit(gate);
            }
        }
    }

    public static class SolidEnvironment
    {
        private static readonly string[][] filters =
        {
            new[] { "PDF Files (*.pdf)", "*.pdf" },
            new[] { "Text Files (*.txt)", "*.txt" },
            new[] { "Word Documents (*.docx)", "*.docx" },
            new[] { "Image Files (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff)", "*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff" },
        };

        /// <summary>A dialog filter of the types that can be opened or turned into PDF; exclude names an extension (".pdf") to leave out.</summary>
        public static string GetSupportedFileFilters(bool includeAllSupported, string exclude = null)
        {
            var entries = new List<string>();
            var all = new List<string>();
            foreach (string[] filter in filters)
            {
                if (exclude != null && filter[1] == "*" + exclude.ToLowerInvariant())
                    continue;
                entries.Add(filter[0] + "|" + filter[1]);
                all.Add(filter[1]);
            }
            if (includeAllSupported)
                entries.Add("All Supported Files|" + string.Join(";", all));
            return string.Join("|", entries);
        }
    }
}
