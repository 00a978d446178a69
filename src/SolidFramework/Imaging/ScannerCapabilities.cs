/*
 * Carries a scanner's capabilities as plain properties and turns them into Key=Value text and back
 * by reflection. Because of this, a new public property joins the format on both sides with no
 * other change. ToString writes every public property. Parse matches each line's key to a property
 * by exact name and converts the value with invariant culture, reading enums by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace SolidFramework.Imaging
{
    /// <summary>
    /// What a scanner can do. The service sends it as text (ToString) and the client reads that
    /// text back (Parse).
    /// </summary>
    public class ScannerCapabilities
    {
        /// <summary>
        /// The lists must exist before Parse runs, because Parse appends items to them rather than
        /// assigning new lists.
        /// </summary>
        public ScannerCapabilities()
        {
            SupportedPaperSizes = new List<PaperSize>();
            SupportedImageTypes = new List<ImageType>();
            SupportedDPI = new List<int>();
        }

        public bool FeederEnabled { get; set; }
        public ScannerDuplexTypes Duplex { get; set; }
        public bool DuplexEnabled { get; set; }
        public bool AutoFeed { get; set; }
        public bool PaperDetect { get; set; }
        public bool FeederLoaded { get; set; }
        public bool AutoSenseMedium { get; set; }
        public bool UndefinedImageSize { get; set; }
        public int Overscan { get; set; }
        public bool AutomaticDeskew { get; set; }
        public bool AutomaticRotate { get; set; }
        public bool AutomaticBorderDetection { get; set; }
        public bool AutomaticColorEnabled { get; set; }
        public int AutomaticColorNonColorPixelType { get; set; }
        public List<PaperSize> SupportedPaperSizes { get; set; }
        public List<ImageType> SupportedImageTypes { get; set; }
        public List<int> SupportedDPI { get; set; }

        /// <summary>
        /// One Key=Value line per property, named as the property; a list is written comma-separated.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                object value = property.GetValue(this, null);
                // A list is joined by commas, for example SupportedDPI=150,300. An empty list
                // writes SupportedDPI=, which Parse reads back as empty.
                IList list = value as IList;
                if (list != null)
                    value = string.Join(",", list.Cast<object>());
                // Invariant culture, matched in ParseValue, makes the text read back the same
                // whatever the current culture is.
                sb.AppendLine(property.Name + "=" + Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the lines that ToString writes. Other lines (the reply's header, "Error=") are
        /// skipped, so an error reply gives capabilities with nothing supported.
        /// </summary>
        internal static ScannerCapabilities Parse(string text)
        {
            ScannerCapabilities caps = new ScannerCapabilities();
            foreach (string line in text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The line is split at the first = only, so a value may itself contain =.
                int split = line.IndexOf('=');
                // GetProperty matches case-sensitively, and a line without = or with an unknown
                // key is ignored.
                PropertyInfo property = split < 0 ? null : typeof(ScannerCapabilities).GetProperty(line.Substring(0, split));
                if (property == null)
                    continue;

                string value = line.Substring(split + 1);
                IList list = property.GetValue(caps, null) as IList;
                // A non-list property is replaced. A list property keeps what it holds and gains
                // the comma-separated items, each converted to the list's element type.
                if (list == null)
                    property.SetValue(caps, ParseValue(value, property.PropertyType), null);
                else
                {
                    foreach (string item in value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        list.Add(ParseValue(item, property.PropertyType.GetGenericArguments()[0]));
                }
            }
            return caps;
        }

        private static object ParseValue(string text, Type type)
        {
            // Enum.Parse accepts the names that ToString wrote; an unknown name throws.
            if (type.IsEnum)
                return Enum.Parse(type, text);
            // This branch handles bool (True or False) and int values; empty or malformed text
            // throws.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
