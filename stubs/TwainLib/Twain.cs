// Stand-in for the TWAIN interface (TwainLib.Twain) that the scan service drives: this machine
// has no TWAIN device. The sources are the product names in the environment setting
// TWAIN_STANDIN_SOURCES (';'-separated; unset: one source). Acquire posts a window message that
// PassMessage reports as TransferReady, and TransferPictures writes one blank page image per side
// (paper size x DPI, in the image type asked) to a new temp folder and sends each file's path to
// the client as a message of its own. Runs under Mono's WinForms.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidScanService;

namespace TwainLib
{
    public class Twain
    {
        // WM_APP + 1
        private const int TransferReadyMessage = 0x8001;

        private IWin32Window window;
        private IntPtr parent;
        private TwIdentity source;
        private bool transferPending;
        private PaperSource paperSource;
        private PaperSize paperSize;
        private ImageType imageType;
        private ushort dpi;

        public Twain(IWin32Window window, string applicationName)
        {
            this.window = window;
            Scanners = new TwSources();
        }

        public TwSources Scanners { get; private set; }

        /// <summary>
        /// Takes the window's handle, as a source manager is opened with its parent window (this
        /// creates the handle on the UI thread, so that the client's first message is invoked
        /// there), and lists the sources.
        /// </summary>
        public void Init()
        {
            parent = window.Handle;
            string names = Environment.GetEnvironmentVariable("TWAIN_STANDIN_SOURCES");
            if (names == null)
                names = "TWAIN Stand-in Scanner";
            foreach (string name in names.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                Scanners.Add(new TwIdentity { ProductName = name, Manufacturer = "Stand-in", ProtocolMajor = 2, ProtocolMinor = 4 });
        }

        public void Finish()
        {
            CloseSrc();
        }

        public TwRC Open(TwIdentity identity)
        {
            if (!Scanners.Contains(identity))
                return TwRC.Failure;
            source = identity;
            return TwRC.Success;
        }

        public void CloseSrc()
        {
            source = null;
        }

        public SolidFramework.Imaging.ScannerCapabilities GetCurrentCapabilities()
        {
            SolidFramework.Imaging.ScannerCapabilities caps = new SolidFramework.Imaging.ScannerCapabilities();
            caps.FeederEnabled = true;
            caps.Duplex = SolidFramework.Imaging.ScannerDuplexTypes.OnePass;
            caps.DuplexEnabled = true;
            caps.AutoFeed = true;
            caps.SupportedPaperSizes.AddRange(new[] { SolidFramework.Imaging.PaperSize.Letter, SolidFramework.Imaging.PaperSize.Legal, SolidFramework.Imaging.PaperSize.A4 });
            caps.SupportedImageTypes.AddRange(new[] { SolidFramework.Imaging.ImageType.Color, SolidFramework.Imaging.ImageType.Gray, SolidFramework.Imaging.ImageType.Bitonal });
            caps.SupportedDPI.AddRange(new[] { 75, 100, 150, 200, 300, 600 });
            return caps;
        }

        public TwRC Acquire(PaperSource paperSource, PaperSize paperSize, ImageType imageType, ushort dpi)
        {
            if (source == null)
                return TwRC.Failure;

            this.paperSource = paperSource;
            this.paperSize = paperSize;
            this.imageType = imageType;
            this.dpi = dpi;
            transferPending = true;
            // Mono's WinForms keeps its own message queue; its internal XplatUI.PostMessage puts the
            // message where the application's message filters see it.
            Type xplatUI = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI");
            Type msg = typeof(Form).Assembly.GetType("System.Windows.Forms.Msg");
            MethodInfo postMessage = xplatUI.GetMethod("PostMessage", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null, new Type[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null);
            postMessage.Invoke(null, new object[] { parent, Enum.ToObject(msg, TransferReadyMessage), IntPtr.Zero, IntPtr.Zero });
            return TwRC.Success;
        }

        public TwainCommand PassMessage(ref Message m)
        {
            if (m.Msg != TransferReadyMessage || !transferPending)
                return TwainCommand.Not;
            transferPending = false;
            return TwainCommand.TransferReady;
        }

        public SolidFramework.Imaging.ScanEventResult TransferPictures(ref ServiceComms comms)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            int sides = paperSource == PaperSource.FeederDuplex ? 2 : 1;
            for (int side = 1; side <= sides; side++)
            {
                string path = Path.Combine(folder, "page" + side + ".png");
                using (Bitmap page = BlankPage())
                    page.Save(path, ImageFormat.Png);
                comms.SendMessage(path);
            }
            CloseSrc();
            return SolidFramework.Imaging.ScanEventResult.Successful;
        }

        private Bitmap BlankPage()
        {
            SizeF inches = new SizeF(8.5f, 11f);
            if (paperSize == PaperSize.Legal)
                inches = new SizeF(8.5f, 14f);
            else if (paperSize == PaperSize.A4)
                inches = new SizeF(210f / 25.4f, 297f / 25.4f);

            PixelFormat format = PixelFormat.Format24bppRgb;
            if (imageType == ImageType.Grayscale)
                format = PixelFormat.Format8bppIndexed;
            else if (imageType == ImageType.Monochrome)
                format = PixelFormat.Format1bppIndexed;

            Bitmap page = new Bitmap((int)Math.Round(inches.Width * dpi), (int)Math.Round(inches.Height * dpi), format);
            page.SetResolution(dpi, dpi);
            if (format == PixelFormat.Format8bppIndexed)
            {
                ColorPalette palette = page.Palette;
                for (int i = 0; i < 256; i++)
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                page.Palette = palette;
            }

            // All bits set is white in each of the three formats.
            BitmapData data = page.LockBits(new Rectangle(Point.Empty, page.Size), ImageLockMode.WriteOnly, format);
            byte[] row = new byte[data.Stride];
            for (int i = 0; i < row.Length; i++)
                row[i] = 0xFF;
            for (int y = 0; y < data.Height; y++)
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            page.UnlockBits(data);
            return page;
        }
    }
}
