using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Collections.ObjectModel;

namespace SolidFramework.Imaging
{
    /// <summary>
    /// Lazily caches capabilities fetched through the owner, plus persisted per-scanner settings.
    /// </summary>
    public class Scanner
    {

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal ScannerCapabilities caps;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ScannerSettings settings;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Scanners owner;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal bool is64;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string name = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string manufacturer = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string version = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string id = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal ScannerProtocol protocol = ScannerProtocol.WIA;

        internal Scanner(Scanners owner)
        {
            this.owner = owner;
            caps = null;
            settings = null;

            name = null;
            manufacturer = null;
            version = null;
            id = null;
            protocol = ScannerProtocol.WIA;
        }

        internal void Close()
        {
        }

        /// <summary>
        /// Settings live under Software\BelsaTra\Scanners\&lt;name&gt;. For example, "Model A/B"
        /// becomes "Model A-B". Names that differ only in replaced characters share one location.
        /// </summary>
        internal string SettingsLocation
        {
            get
            {
                string folder = ReplaceBadFolderChars(this.Name);
                return "Software\\BelsaTra\\Scanners\\" + folder;
            }
        }

        /// <summary>
        /// Gets the name of this scanner.
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }
        }

        /// <summary>
        /// Gets the manufactuere of this scanner.
        /// </summary>
        public string Manufacturer
        {
            get
            {
                return manufacturer;
            }
        }

        /// <summary>
        /// Gets the Protocol Version.
        /// </summary>
        public string ProtocolVersion
        {
            get
            {
                return version;
            }
        }

        /// <summary>
        /// Gets the type of scanner protocol being used as a string.
        /// </summary>
        public string Protocol
        {
            get
            {
                return protocol.ToString();
            }
        }

        /// <summary>
        /// Returns true if this scanner has a feeder, otherwise false.
        /// </summary>
        public bool FeederEnabled
        {
            get
            {
                // Capabilities are requested from the owner only while caps is null. Once set, the
                // cached values are reused for the life of this object.
                if (caps == null)
                    LoadCapabilities();
                return caps.FeederEnabled;
            }
        }

        /// <summary>
        /// Gets the ScannerDuplexTypes of this scanner.
        /// </summary>
        public ScannerDuplexTypes DuplexType
        {
            get
            {
                if (caps == null)
                    LoadCapabilities();
                return caps.Duplex;
            }
        }

        /// <summary>
        /// Returns the Duplex enabled flag.
        /// </summary>
        public bool DuplexEnabled
        {
            get
            {
                if (caps == null)
                    LoadCapabilities();
                return caps.DuplexEnabled;
            }
        }

        /// <summary>
        /// Gets the autofeed flag.
        /// </summary>
        public bool AutoFeed
        {
            get
            {
                if (caps == null)
                    LoadCapabilities();
                return caps.AutoFeed;
            }
        }

        /// <summary>
        /// Gets the paper detect flag.
        /// </summary>
        public bool PaperDetect
        {
            get
            {
                if (caps == null)
                    LoadCapabilities();
                return caps.PaperDetect;
            }
        }

        /// <summary>
        /// Gets the feeder loaded flag.
        /// </summary>
        public bool FeederLoaded
        {
            get
            {
                if (caps == null)
                    LoadCapabilities();
                return caps.FeederLoaded;
            }
        }

        /// <summary>
        /// Gets the auto sense mediume flag.
        /// </summary>
        public bool AutoSenseMedium
        {
            get
            {
                if (caps == null)
                    LoadCapabilities();
                return caps.AutoSenseMedium;
            }
        }

        /// <summary>
        /// Gets the undefined image size flag.
        /// </summary>
        public bool UndefinedImageSize
        {
            get
            {
                if (caps == null)
                    LoadCapabilities();
                return caps.UndefinedImageSize;
            }
        }

        /// <summary>
        /// Gets the overscan value.
        /// </summary>
        public int Overscan
        {
            get
            {
                if (caps == null)
                    LoadCapabilities();
                return caps.Overscan;
            }
        }

        /// <summary>
        /// Gets the automatic deskew flag.
        /// </summary>
        public bool AutomaticDeskew
        {
            get
            {
                if (caps == null)
                    LoadCapabilities();
                return caps.AutomaticDeskew;
            }
        }

        /// <summary>
        /// Gets the automatic rotate flag.
        /// </summary>
        public bool AutomaticRotate
        {
            get
            {
                if (caps == null)
                    LoadCapabilities();
                return caps.AutomaticRotate;
            }
        }

        /// <summary>
        /// Gets the automatic border detection flag.
        /// </summary>
        public bool AutomaticBorderDetection
        {
            get
            {
                if (caps == null)
                    LoadCapabilities();
                return caps.AutomaticBorderDetection;
            }
        }

        /// <summary>
        /// Gets the automatic color detection flag.
        /// </summary>
        public bool AutomaticColorEnabled
        {
            get
            {
                if (caps == null)
                    LoadCapabilities();
                return caps.AutomaticColorEnabled;
            }
        }

        /// <summary>
        /// Gets the automatic color non color pixel type value.
        /// </summary>
        public int AutomaticColorNonColorPixelType
        {
            get
            {
                if (caps == null)
                    LoadCapabilities();
                return caps.AutomaticColorNonColorPixelType;
            }
        }

        /// <summary>
        /// Returns a readonly collection of PaperSizes that this scanner supports.
        /// </summary>
        public ReadOnlyCollection<PaperSize> SupportedPaperSizes
        {
            get
            {
                if (caps == null)
                    LoadCapabilities();
                return caps.SupportedPaperSizes.AsReadOnly();
            }
        }

        /// <summary>
        /// Returns a readonly collection of ImageTypes that this scanner supports.
        /// </summary>
        public ReadOnlyCollection<ImageType> SupportedImageTypes
        {
            get
            {
                if (caps == null)
                    LoadCapabilities();
                return caps.SupportedImageTypes.AsReadOnly();
            }
        }

        /// <summary>
        /// Returns a readonly collection of DPI values that this scanner supports.
        /// </summary>
        public ReadOnlyCollection<int> SupportedDPI
        {
            get
            {
                if (caps == null)
                    LoadCapabilities();
                return caps.SupportedDPI.AsReadOnly();
            }
        }

        /// <summary>
        /// Gets or sets the selected PageSize of this scanner.
        /// </summary>
        public PaperSize SelectedPaperSize
        {
            get
            {
                // Settings load on first access to any Selected* property.
                if (settings == null)
                    LoadSettings();
                return settings.PaperSize;
            }
            set
            {
                if (settings == null)
                    LoadSettings();
                settings.PaperSize = value;
                // Every setter saves immediately, so assigning several properties writes several
                // times.
                settings.Save();
            }
        }

        /// <summary>
        /// Gets or sets the selected PaperSource of this scanner.
        /// </summary>
        public PaperSource SelectedPaperSource
        {
            get
            {
                if (settings == null)
                    LoadSettings();
                return settings.PaperSource;
            }
            set
            {
                if (settings == null)
                    LoadSettings();
                settings.PaperSource = value;
                settings.Save();
            }
        }

        /// <summary>
        /// Gets or sets the selected way to flip the feeder of this scanner.
        /// </summary>
        public bool SelectedFeederFlip
        {
            get
            {
                if (settings == null)
                    LoadSettings();
                return settings.FeederFlip;
            }
            set
            {
                if (settings == null)
                    LoadSettings();
                settings.FeederFlip = value;
                settings.Save();
            }
        }

        /// <summary>
        /// Gets or sets the selected ImageType of this scanner.
        /// </summary>
        public ImageType SelectedImageType
        {
            get
            {
                if (settings == null)
                    LoadSettings();
                return settings.ImageType;
            }
            set
            {
                if (settings == null)
                    LoadSettings();
                settings.ImageType = value;
                settings.Save();
            }
        }

        /// <summary>
        /// Gets or sets the selected DPI of this scanner.
        /// </summary>
        public int SelectedDPI
        {
            get
            {
                if (settings == null)
                    LoadSettings();
                return settings.DPI;
            }
            set
            {
                if (settings == null)
                    LoadSettings();
                settings.DPI = value;
                settings.Save();
            }
        }

        /// <summary>
        /// Saves the current selected settings.
        /// </summary>
        public void SaveSelectedSettings()
        {
            if (settings == null)
                LoadSettings();
            settings.Save();
        }

        internal void LoadSettings()
        {
            // Each call builds a fresh ScannerSettings and replaces any unsaved values held in
            // memory.
            settings = new ScannerSettings(this);
            settings.LoadSettings();
        }

        internal void LoadCapabilities()
        {
            // Sends a capabilities request through the owning Scanners object. caps is assigned
            // there, not here.
            this.owner.SendGetCapabilitiesMessage(this);
        }

        /// <summary>
        /// Each character below is replaced with '-' so the name can be used as a single path
        /// segment.
        /// </summary>
        internal string ReplaceBadFolderChars(string folderName)
        {
            StringBuilder folder = new StringBuilder(folderName);

            folder.Replace('\\', '-');
            folder.Replace('/', '-');
            folder.Replace(':', '-');
            folder.Replace('*', '-');
            folder.Replace('?', '-');
            folder.Replace('"', '-');
            folder.Replace('<', '-');
            folder.Replace('>', '-');
            folder.Replace('|', '-');

            return folder.ToString();
        }
    }
}
