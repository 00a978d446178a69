/*
 * Holds the paper size, paper source, feeder flip, image type and resolution chosen for one
 * scanner, and stores them per user in the registry. The constructor sets defaults (Letter,
 * flatbed, colour, 300 DPI), LoadSettings then overwrites whatever is stored, and Save writes all
 * five values back.
 */
using System;
using Microsoft.Win32;

namespace SolidFramework.Imaging
{
    /// <summary>
    /// The settings selected for one scanner, kept in the registry under
    /// HKEY_CURRENT_USER\&lt;Scanner.SettingsLocation&gt;.
    /// </summary>
    internal class ScannerSettings
    {
        private Scanner scanner;

        internal ScannerSettings(Scanner scanner)
        {
            this.scanner = scanner;
            PaperSize = PaperSize.Letter;
            PaperSource = PaperSource.Flatbed;
            FeederFlip = false;
            ImageType = ImageType.Color;
            DPI = 300;
        }

        internal PaperSize PaperSize { get; set; }
        internal PaperSource PaperSource { get; set; }
        internal bool FeederFlip { get; set; }
        internal ImageType ImageType { get; set; }
        internal int DPI { get; set; }

        /// <summary>
        /// Reads the stored settings. A value that was never saved keeps its default.
        /// </summary>
        internal void LoadSettings()
        {
            // The key is opened read-only, and a missing key leaves every default in place.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(scanner.SettingsLocation))
            {
                if (key == null)
                    return;

                // Each read falls back to the current value, which is the default when
                // LoadSettings follows the constructor. Enums are stored by name.
                PaperSize = (PaperSize)Enum.Parse(typeof(PaperSize), (string)key.GetValue("PaperSize", PaperSize.ToString()));
                PaperSource = (PaperSource)Enum.Parse(typeof(PaperSource), (string)key.GetValue("PaperSource", PaperSource.ToString()));
                // Save stores the text True or False, which Convert.ToBoolean parses.
                FeederFlip = Convert.ToBoolean(key.GetValue("FeederFlip", FeederFlip));
                ImageType = (ImageType)Enum.Parse(typeof(ImageType), (string)key.GetValue("ImageType", ImageType.ToString()));
                // Save writes DPI as an int, so it comes back as a DWORD that casts directly to
                // int.
                DPI = (int)key.GetValue("DPI", DPI);
            }
        }

        internal void Save()
        {
            // Creates the key if needed and opens it writable.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(scanner.SettingsLocation))
            {
                key.SetValue("PaperSize", PaperSize.ToString());
                key.SetValue("PaperSource", PaperSource.ToString());
                key.SetValue("FeederFlip", FeederFlip.ToString());
                key.SetValue("ImageType", ImageType.ToString());
                key.SetValue("DPI", DPI);
            }
        }
    }
}
