/*
 * Runs a hidden window that serves scan requests from a client process over a socket and reaches
 * devices through TWAIN. The constructor sets up tracing, the optional TWAIN object, the socket
 * comms and a watchdog timer. comms_MessageReceived picks a handler by the text of each message
 * and marshals it onto the UI thread; GetScanners, GetCapabilities and failed acquires reply and
 * then call StartReceive to accept the next request. A successful acquire replies later, when the
 * TWAIN source posts window messages that PreFilterMessage turns into EndingScan. Every 15 seconds
 * the timer checks that the client process is still alive and shuts the service down once it has
 * gone.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Text;
using System.Windows.Forms;

namespace SolidScanService
{
    [SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.UnmanagedCode)]
    public partial class SolidScanServiceMainForm 
        : Form, IMessageFilter
    {
        /// <summary>
        /// Stays null when TWAIN is disabled on the command line, so every use checks it first.
        /// </summary>
        private TwainLib.Twain tw;
        /// <summary>
        /// Created in SetupComms; used by every handler to reply and to re-arm receiving.
        /// </summary>
        private ServiceComms comms;
        /// <summary>
        /// -1 means no client process was given, so the log folder uses this service's own name and
        /// the watchdog timer is never started.
        /// </summary>
        private int clientPID;
        private Timer timer;


        /// <summary>
        /// Process.GetProcessById throws if no process with the given pid is running, so a stale
        /// pid makes the constructor fail.
        /// </summary>
        public SolidScanServiceMainForm(int pid, int socketPort, bool doLogging, bool enableTwain)
        {
            InitializeComponent();

            // Keeps the form out of sight and out of the taskbar; it is only shown briefly while a
            // TWAIN acquire runs.
            this.WindowState = FormWindowState.Minimized;
            this.ShowInTaskbar = false;
            Hide();

            this.clientPID = pid;
            // The window title gets " x64" or " x86" appended to match the bitness of this
            // process.
            if (Environment.Is64BitProcess)
                this.Text += " x64";
            else
                this.Text += " x86";

            // setup the tracing object
            string processName = Path.GetFileNameWithoutExtension((clientPID != -1 ? Process.GetProcessById(clientPID) : Process.GetCurrentProcess()).ProcessName);
            // Logs go under ApplicationData\BelsaTra\<client process name with spaces removed>, or the
            // service's own name when there is no client.
            string logPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            logPath = Path.Combine(logPath, "BelsaTra");
            logPath = Path.Combine(logPath, processName.Replace(" ", ""));
            // An existing Tracing instance is kept with its original path, but DoLogging is still
            // set from the command line.
            if (Tracing.Instance == null)
                Tracing.Instance = new Tracing(logPath);
            Tracing.Instance.DoLogging = doLogging;

            // Registering as a message filter routes every message on this thread through
            // PreFilterMessage, which is where TWAIN source notifications are picked up.
            Application.AddMessageFilter(this);

            // now create the twain object
            if (enableTwain)
            {
                Tracing.Instance.WriteLine("Creating Twain object.");
                // The TWAIN object takes this form and the client process name; Init must run
                // before Scanners, Open or Acquire are used.
                tw = new TwainLib.Twain(this, processName);
                Tracing.Instance.WriteLine("Initializing Twain object.");
                tw.Init();
                Tracing.Instance.WriteLine("Twain object setup complete.");
            }
            else
                Tracing.Instance.WriteLine("Scanning disabled in defaults!");

            // Windows Forms timer, so Tick runs on the UI thread; 15000 ms is the polling period
            // for the client check.
            timer = new Timer();
            timer.Interval = 15000;
            timer.Tick += new EventHandler(timer_Tick);
            // Comms are set up whether or not a client pid was given, since the client port is
            // always expected.
            SetupComms(socketPort);
            if (clientPID != -1)
                timer.Start();
        }

        /// <summary>
        /// The timer is stopped while the check runs and started again at the end, including after
        /// Application.Exit has been called.
        /// </summary>
        void timer_Tick(object sender, EventArgs e)
        {
            timer.Stop();
            try
            {
                // This throws once the client process has exited. That exception is the only
                // signal the service uses to shut down. Mono may instead hand back the exited
                // process (it keeps the one looked up for the log folder), so that throws too.
                if (Process.GetProcessById(clientPID).HasExited)
                    throw new InvalidOperationException("The client process has exited.");
            }
            catch
            {
                Tracing.Instance.WriteLine("In timer Tick catch.");
                // our client app must have been shutdown so we need to close
                if (tw != null)
                    tw.Finish();
                Application.Exit();
            }
            timer.Start();
        }

        #region IMessageFilter Members

        /// <summary>
        /// Returning false lets the message continue to normal dispatch; returning true consumes
        /// it, which happens for every recognised TWAIN command, including a device event that is
        /// only logged.
        /// </summary>
        bool IMessageFilter.PreFilterMessage(ref Message m)
        {
            if (tw == null)
                return false;

            // PassMessage returns Not for ordinary window messages that are not meant for the
            // TWAIN source.
            TwainLib.TwainCommand cmd = tw.PassMessage(ref m);
            if (cmd == TwainLib.TwainCommand.Not)
                return false;

            switch (cmd)
            {
                case TwainLib.TwainCommand.CloseRequest:
                    {
                        Tracing.Instance.WriteLine("WndProc got Close Request message.");
                        EndingScan(SolidFramework.Imaging.ScanEventResult.Successful);
                    }
                    break;

                case TwainLib.TwainCommand.CloseOk:
                    {
                        Tracing.Instance.WriteLine("WndProc got CloseOK message.");
                        EndingScan(SolidFramework.Imaging.ScanEventResult.Successful);
                    }
                    break;

                case TwainLib.TwainCommand.DeviceEvent:
                    {
                        Tracing.Instance.WriteLine("WndProc got Device Event message.");
                    }
                    break;

                case TwainLib.TwainCommand.TransferReady:
                    {
                        Tracing.Instance.WriteLine("WndProc got Transfer Ready message.");
                        // comms is passed by reference so the transfer can send image data to the
                        // client; its result then becomes the Error value of the closing reply.
                        SolidFramework.Imaging.ScanEventResult res = tw.TransferPictures(ref comms);
                        EndingScan(res);
                    }
                    break;
            }

            return true;
        }

        #endregion


        /// <summary>
        /// This ends every acquire that gets as far as the source, or finds TWAIN disabled. The reply
        /// is a "Scanning Ended" line followed by "Error=&lt;result name&gt;".
        /// </summary>
        private void EndingScan(SolidFramework.Imaging.ScanEventResult result)
        {
            // Example reply for a finished transfer: "Scanning Ended", then "Error=Successful",
            // each ending with Environment.NewLine.
            Tracing.Instance.WriteLine("MainForm::EndingScan called.");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Scanning Ended");
            sb.AppendLine("Error=" + result.ToString());

            comms.SendMessage(sb.ToString());
            // start receiving again before we allow any more send calls.
            comms.StartReceive();
        }

        private void SetupComms(int clientPort)
        {
            comms = new ServiceComms(clientPort);
            // The handler is attached before StartMessages so a message arriving as soon as
            // receiving starts already has a handler.
            comms.MessageReceived += new EventHandler<MessageEventArgs>(comms_MessageReceived);
            comms.StartMessages();
        }

        /// <summary>
        /// These delegates let comms_MessageReceived call the handlers through Control.Invoke when
        /// a message arrives off the UI thread.
        /// </summary>
        private delegate void AcquireDelegate(string message);
        private delegate void GetScannersDelegate();
        private delegate void GetCapabilitiesDelegate(string message);
        private delegate void EnableLoggingDelegate(string message);

        /// <summary>
        /// Lines are read by position after splitting: 0 is the command, 1 the device index, 2 the
        /// protocol name, 3 page source, 4 paper size, 5 feeder flip, 6 image type and 7 the DPI. A
        /// message with fewer lines throws an IndexOutOfRangeException.
        /// </summary>
        private void DoAcquire(string message)
        {
            // we do a lot of work to parse the incoming message.
            // Acquire
            // Device=-2
            // PageSource=1
            // PaperSize=0
            // FlipFeeder=False
            // ImageType=0
            // DPI=300.

            string clientMessage = message.TrimEnd(Environment.NewLine.ToCharArray());
            // RemoveEmptyEntries drops blank lines so they cannot shift the positional indexes;
            // TrimEnd first strips trailing carriage returns and line feeds.
            string[] clientMessages = clientMessage.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Split('=')[1] takes the text after the first '=', so "Device= 0" gives " 0", which
            // TrimStart turns into "0".
            string deviceMessage = clientMessages[1].Split('=')[1];
            deviceMessage = deviceMessage.TrimStart(' ');
            string protocolMessage = clientMessages[2].Split('=')[1];
            string pageSourceMess = clientMessages[3].Split('=')[1];
            string paperSizeMess = clientMessages[4].Split('=')[1];
            string feederFlipMess = clientMessages[5].Split('=')[1];
            string imageTypeMess = clientMessages[6].Split('=')[1];
            // Convert.ToUInt16 throws on a non-numeric value or one above 65535; "DPI=300" gives
            // 300.
            UInt16 dpi = Convert.ToUInt16(clientMessages[7].Split('=')[1]);
            Tracing.Instance.WriteLine("DoAcquire - pagesource= " + pageSourceMess + "; papersize= " + paperSizeMess + "; feederflip= "
                + feederFlipMess + "; imagetype= " + imageTypeMess + "; dpi = " + dpi + ".");

            // Values that match no case keep these defaults: Letter, Flatbed and Color.
            TwainLib.PaperSize paperSize = TwainLib.PaperSize.Letter;
            switch (paperSizeMess)
            {
                case "Letter":
                    paperSize = TwainLib.PaperSize.Letter;
                    break;
                case "Legal":
                    paperSize = TwainLib.PaperSize.Legal;
                    break;
                case "A4":
                    paperSize = TwainLib.PaperSize.A4;
                    break;
            }

            TwainLib.PaperSource paperSource = TwainLib.PaperSource.Flatbed;
            switch (pageSourceMess)
            {
                case "Flatbed":
                    paperSource = TwainLib.PaperSource.Flatbed;
                    break;
                case "FeederSimplex":
                    paperSource = TwainLib.PaperSource.FeederSimplex;
                    break;
                case "FeederDuplex":
                    paperSource = TwainLib.PaperSource.FeederDuplex;
                    break;
            }

            TwainLib.ImageType imageType = TwainLib.ImageType.Color;
            switch (imageTypeMess)
            {
                case "Color":
                    imageType = TwainLib.ImageType.Color;
                    break;
                case "Grayscale":
                    imageType = TwainLib.ImageType.Grayscale;
                    break;
                case "Monochrome":
                    imageType = TwainLib.ImageType.Monochrome;
                    break;
            }

            // Only the protocol name "Twain" is handled; any other protocol leads to no TWAIN call
            // and no reply from this method.
            if (protocolMessage == SolidFramework.Imaging.ScannerProtocol.Twain.ToString())
            {
                // now do the acquire stuff here
                if (this.tw != null)
                {
                    Tracing.Instance.WriteLine("In DoAcquire calling Twain open on device: " + deviceMessage);
                    // The device value is the zero-based position in tw.Scanners, the same
                    // numbering GetScanners uses for Id.
                    TwainLib.TwRC rc = tw.Open(tw.Scanners[Convert.ToInt32(deviceMessage)]);
                    // An open failure is reported as ScannerOffline and receiving is re-armed, so
                    // the client can send another request.
                    if (rc != TwainLib.TwRC.Success)
                    {
                        Tracing.Instance.WriteLine("Opening device: " + deviceMessage + " failed.");
                        
                        /* send message to close UI */
                        StringBuilder errorSb = new StringBuilder();
                        errorSb.AppendLine("Scanning Ended");
                        errorSb.AppendLine("Error=" + SolidFramework.Imaging.ScanEventResult.ScannerOffline.ToString());
                        comms.SendMessage(errorSb.ToString());
                        comms.StartReceive();

                        return;
                    }

                    Tracing.Instance.WriteLine("In DoAcquire calling Twain acquire on device: " + deviceMessage);
                    this.TopMost = true;
                    Show();
                    TwainLib.TwRC acqRc = tw.Acquire(paperSource, paperSize, imageType, dpi);
                    Hide();
                    // Failure and Cancel are answered here; any other return code sends no reply
                    // yet, leaving it to EndingScan once the source posts a transfer or close
                    // message.
                    if (acqRc == TwainLib.TwRC.Failure)
                    {
                        Tracing.Instance.WriteLine("Twain Acquire: " + deviceMessage + " failed.");
                        /* send message to close UI */
                        StringBuilder errorSb = new StringBuilder();
                        errorSb.AppendLine("Scanning Ended");
                        errorSb.AppendLine("Error=" + SolidFramework.Imaging.ScanEventResult.BadAqcuire.ToString());
                        comms.SendMessage(errorSb.ToString());
                        comms.StartReceive();

                        return;
                    }

                    if (acqRc == TwainLib.TwRC.Cancel)
                    {
                        // send message to close UI
                        StringBuilder cancelSb = new StringBuilder();
                        cancelSb.AppendLine("Scanning Ended");
                        cancelSb.AppendLine("Error=" + SolidFramework.Imaging.ScanEventResult.UserCancelled.ToString());
                        comms.SendMessage(cancelSb.ToString());
                        comms.StartReceive();

                        return;
                    }
                }
                else
                {
                    Tracing.Instance.WriteLine("Opening device: " + deviceMessage + " failed, Twain not initialized!");
                    EndingScan(SolidFramework.Imaging.ScanEventResult.ScannerOffline);
                }
            }
        }

        /// <summary>
        /// Sends one block per TWAIN source: "Scanner", its fields, then "End Scanner". With no
        /// TWAIN object or no sources the message is empty, but it is still sent and receiving is
        /// re-armed.
        /// </summary>
        public void GetScanners()
        {
            StringBuilder message = new StringBuilder();
            // Ids count from 0 in enumeration order of tw.Scanners; with two sources they are 0
            // and 1, matching the index DoAcquire and GetCapabilities use.
            int scannerID = 0;
            if (tw != null)
            {
                if (tw.Scanners.Count > 0)
                {
                    foreach (TwainLib.TwIdentity identity in tw.Scanners)
                    {
                        message.AppendLine("Scanner");
                        // In a 64-bit process the product name gets " *64" appended, and Is64
                        // below reports the same bitness.
                        if (Environment.Is64BitProcess)
                            message.AppendLine("ProductName=" + identity.ProductName + " *64");
                        else
                            message.AppendLine("ProductName=" + identity.ProductName);
                        // This key is written as "Id = " with spaces around the '='.
                        message.AppendLine("Id = " + scannerID);
                        message.AppendLine("Manufacturer=" + identity.Manufacturer);
                        message.AppendLine("ProtocolVersion=" + identity.ProtocolMajor + "." + identity.ProtocolMinor);
                        message.AppendLine("ScannerProtocol=" + SolidFramework.Imaging.ScannerProtocol.Twain.ToString());
                        if (Environment.Is64BitProcess)
                            message.AppendLine("Is64=true");
                        else
                            message.AppendLine("Is64=false");
                        message.AppendLine("End Scanner");
                        scannerID++;
                    }
                }
            }

            comms.SendMessage(message.ToString());
            comms.StartReceive();
        }

        /// <summary>
        /// Replies with "Capabilities Ended" followed by the text of the capabilities; without a
        /// TWAIN object the reply is the header alone.
        /// </summary>
        private void GetCapabilities(string message)
        {
            if (tw != null)
            {
                // need to parse out the device and protocol from the message
                string cleanMessage = message.TrimEnd(Environment.NewLine.ToCharArray());
                string[] clientMessages = cleanMessage.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                string deviceMessage = clientMessages[1].Split('=')[1];
                string protocolMessage = clientMessages[2].Split('=')[1];
                deviceMessage = deviceMessage.TrimStart(' ');
                if (protocolMessage == SolidFramework.Imaging.ScannerProtocol.Twain.ToString())
                {
                    Tracing.Instance.WriteLine("In GetCapabilities calling Twain open on device: " + deviceMessage);
                    // Here the device index goes through Convert.ToInt16, so values above 32767
                    // throw.
                    TwainLib.TwRC rc = tw.Open(tw.Scanners[Convert.ToInt16(deviceMessage)]);
                    if (rc != TwainLib.TwRC.Success)
                    {
                        Tracing.Instance.WriteLine("Opening device: " + deviceMessage + " failed.");

                        StringBuilder errorSb = new StringBuilder();
                        errorSb.AppendLine("Capabilities Ended");
                        errorSb.AppendLine("Error=" + SolidFramework.Imaging.ScanEventResult.ScannerOffline.ToString());
                        comms.SendMessage(errorSb.ToString());
                        comms.StartReceive();

                        return;
                    }

                    Tracing.Instance.WriteLine("Getting capabilities for device: " + deviceMessage);
                    // The source must be open to read its capabilities, and it is closed again
                    // before replying, so each request opens and closes it.
                    SolidFramework.Imaging.ScannerCapabilities caps = tw.GetCurrentCapabilities();
                    Tracing.Instance.WriteLine("Closing device: " + deviceMessage);
                    tw.CloseSrc();
                    Tracing.Instance.WriteLine("Sending Capabilities message back for device: " + deviceMessage);

                    // now respond to the client 
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("Capabilities Ended");
                    sb.AppendLine(caps.ToString());

                    comms.SendMessage(sb.ToString());
                    comms.StartReceive();
                }
            }
            else
            {
                Tracing.Instance.WriteLine("Send Capabilities called with Twain = null.");
                // need to get something back to the client
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Capabilities Ended");

                comms.SendMessage(sb.ToString());
                comms.StartReceive();
            }
        }

        /// <summary>
        /// Expects the second line as "Name=True" or "Name=False"; Convert.ToBoolean ignores case
        /// and throws on any other text. No reply is sent, only StartReceive.
        /// </summary>
        private void EnableLogging(string message)
        {
            string cleanMessage = message.TrimEnd(Environment.NewLine.ToCharArray());
            string[] clientMessages = cleanMessage.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            bool enableLogging = Convert.ToBoolean(clientMessages[1].Split('=')[1]);
            Tracing.Instance.DoLogging = enableLogging;
            comms.StartReceive();
        }

        /// <summary>
        /// Handlers are chosen by substring in a fixed order, so any message containing "Acquire"
        /// goes to DoAcquire even if it also contains another command. Invoke is synchronous, so
        /// the receiving thread waits until the handler returns. A message matching none of the
        /// commands is ignored and StartReceive is not called.
        /// </summary>
        private void comms_MessageReceived(Object sender, MessageEventArgs e)
        {
            // make sure we have invoked the scanning thread
            if (this.InvokeRequired)
            {
                if (e.Message.Contains("Acquire"))
                {
                    Tracing.Instance.WriteLine("Got an invoke call to acquire.");
                    AcquireDelegate dele = new AcquireDelegate(this.DoAcquire);
                    this.Invoke(dele, new Object[] { e.Message });
                }
                else if (e.Message.Contains("Get Scanners"))
                {
                    Tracing.Instance.WriteLine("Got an invoke call to get scanners list");
                    GetScannersDelegate dele = new GetScannersDelegate(this.GetScanners);
                    this.Invoke(dele);
                }
                else if (e.Message.Contains("Get Capabilities"))
                {
                    Tracing.Instance.WriteLine("Got an invoke call to get scanner capabilities.");
                    GetCapabilitiesDelegate dele = new GetCapabilitiesDelegate(this.GetCapabilities);
                    this.Invoke(dele, new Object[] {e.Message});
                }
                else if (e.Message.Contains("Set Logging"))
                {
                    Tracing.Instance.WriteLine("Got an invoke call to set logging.");
                    EnableLoggingDelegate dele = new EnableLoggingDelegate(this.EnableLogging);
                    this.Invoke(dele, new Object[] { e.Message });
                }
            }
            else
            {
                if (e.Message.Contains("Acquire"))
                {
                    Tracing.Instance.WriteLine("Got a call to acquire.");
                    DoAcquire(e.Message);
                }
                else if (e.Message.Contains("Get Scanners"))
                {
                    Tracing.Instance.WriteLine("Got a call to get scanners list.");
                    GetScanners();
                }
                else if (e.Message.Contains("Get Capabilities"))
                {
                    Tracing.Instance.WriteLine("Got a call to get scanner capabilities");
                    GetCapabilities(e.Message);
                } 
                else if (e.Message.Contains("Set Logging"))
                {
                    Tracing.Instance.WriteLine("Got a call to set logging");
                    this.EnableLogging(e.Message);
                }
            }
        }

        private void SolidScanServiceMainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Tracing is disposed last, so this line and anything comms logs while disposing can
            // still be written.
            Tracing.Instance.WriteLine("Main window closing.");
            comms.Dispose();
            Tracing.Instance.Dispose();
        }
    }
}
