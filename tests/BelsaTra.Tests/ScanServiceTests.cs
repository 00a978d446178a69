/*
 * Runs SolidScanService.exe as its own process and checks its replies, either through Scanners or
 * with the test acting as the client. In the hand-started case, the test listens on a loopback
 * port and the service connects to it. Every message is a 4-byte length followed by that many
 * UTF-8 bytes of newline-ended lines. Service owns the listener setup, the process, the socket and
 * a private temp folder, and its Dispose ends the process before deleting that folder. The last
 * test reads scanner values through Scanners and checks that a setting is kept in the current
 * user's registry between instances.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using SolidFramework.Imaging;
using Xunit;

namespace BelsaTra.Tests
{
    /// <summary>
    /// The scan jobs through the real SolidScanService.exe: started by Scanners, or by hand
    /// with this test as its client on a listening socket.
    /// </summary>
    public class ScanServiceTests
    {
        /// <summary>
        /// Requests are built with the platform newline, and the expected replies use the same
        /// separator.
        /// </summary>
        private static readonly string NL = Environment.NewLine;
        /// <summary>
        /// Passing the test's own process id as the client keeps the service running for the whole
        /// test, since the first test shows the service ends after its client.
        /// </summary>
        private static readonly int ThisPid = Process.GetCurrentProcess().Id;
        /// <summary>
        /// The service executable must lie beside the assembly that defines Scanners.
        /// </summary>
        private static readonly string ServiceExe = Path.Combine(Path.GetDirectoryName(typeof(Scanners).Assembly.Location), "SolidScanService.exe");

        /// <summary>
        /// The service started by hand; its temp and ApplicationData folders lie in Root, which
        /// Dispose deletes after ending the service.
        /// </summary>
        private sealed class Service : IDisposable
        {
            /// <summary>
            /// The "N" format gives 32 hex digits without dashes, so each instance gets its own
            /// folder.
            /// </summary>
            public readonly string Root = Path.Combine(Path.GetTempPath(), "scantest-" + Guid.NewGuid().ToString("N"));
            public readonly Process Process;
            private readonly TcpClient client;
            private readonly BinaryReader reader;
            private readonly BinaryWriter writer;

            /// <summary>
            /// Listening on port 0 lets the OS choose a free port. The arguments are the client
            /// process id, that port, "False" and the twain flag, in that order.
            /// </summary>
            public Service(int clientPid, bool twain = true, string sources = null)
            {
                Directory.CreateDirectory(Root);
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                ProcessStartInfo info = new ProcessStartInfo(ServiceExe, clientPid + " " + ((IPEndPoint)listener.LocalEndpoint).Port + " False " + twain);
                info.UseShellExecute = false;
                // Pointing TMPDIR and XDG_CONFIG_HOME at Root keeps the service's temporary files
                // and its log under Root.
                info.EnvironmentVariables["TMPDIR"] = Root;
                info.EnvironmentVariables["XDG_CONFIG_HOME"] = Root;
                // The inherited variable is removed, so only the sources argument decides its
                // value.
                info.EnvironmentVariables.Remove("TWAIN_STANDIN_SOURCES");
                if (sources != null)
                    info.EnvironmentVariables["TWAIN_STANDIN_SOURCES"] = sources;
                try
                {
                    Process = Process.Start(info);
                    // Socket.Poll takes microseconds, so 30000000 waits up to 30 s for a pending
                    // connection.
                    Assert.True(listener.Server.Poll(30000000, SelectMode.SelectRead), "the service did not connect");
                    client = listener.AcceptTcpClient();
                }
                catch
                {
                    // If start-up fails, Dispose kills any started process and deletes Root before
                    // the exception is rethrown; the finally block stops the listener in every
                    // case, since only the accepted client is used afterwards.
                    Dispose();
                    throw;
                }
                finally
                {
                    listener.Stop();
                }
                // Each later read fails after 30000 ms instead of blocking forever.
                client.ReceiveTimeout = 30000;
                reader = new BinaryReader(client.GetStream());
                writer = new BinaryWriter(client.GetStream());
            }

            /// <summary>
            /// For example, on Linux Send("Get Scanners") writes the Int32 length 13 and then the
            /// 12 characters plus "\n".
            /// </summary>
            public void Send(params string[] lines)
            {
                byte[] text = Encoding.UTF8.GetBytes(string.Join(NL, lines) + NL);
                writer.Write(text.Length);
                writer.Write(text);
            }

            public string Receive()
            {
                // Reads the 4-byte length first and then exactly that many bytes, unless the
                // stream ends early.
                return Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
            }

            /// <summary>
            /// Suits only requests that get exactly one reply; Acquire sends several replies and is
            /// read with Receive.
            /// </summary>
            public string Ask(params string[] lines)
            {
                Send(lines);
                return Receive();
            }

            /// <summary>
            /// Closes the socket, kills the service if it still runs, and waits up to 10 s for it
            /// to end before Root is deleted. Fields left null by a failed constructor are skipped.
            /// </summary>
            public void Dispose()
            {
                if (client != null)
                    client.Close();
                if (Process != null)
                {
                    if (!Process.HasExited)
                        Process.Kill();
                    Process.WaitForExit(10000);
                }
                Directory.Delete(Root, true);
            }
        }

        /// <summary>
        /// A stand-in client process: the service names its log folder after it, and ends after it.
        /// </summary>
        private static Process StartClient()
        {
            // Runs "sleep" for 120 s to provide a process whose id can be passed and which can be
            // killed; the log folder is then named "sleep".
            return Process.Start(new ProcessStartInfo("sleep", "120") { UseShellExecute = false });
        }

        [Fact]
        public void ServiceConnectsToItsClientAndEndsAfterIt()
        {
            using (Scanners scanners = new Scanners())
                Assert.NotEmpty(scanners);

            Process client = StartClient();
            using (Service service = new Service(client.Id))
            {
                // Once the client is gone, the service must end within 25 s.
                client.Kill();
                client.WaitForExit();
                Assert.True(service.Process.WaitForExit(25000), "the service still runs 25 s after its client ended");
            }

            // Started with no arguments there is no client to watch or connect to: it keeps running.
            using (Process alone = Process.Start(new ProcessStartInfo(ServiceExe) { UseShellExecute = false }))
            {
                Assert.False(alone.WaitForExit(3000), "the service without a client ended");
                alone.Kill();
            }
        }

        [Fact]
        public void GetScannersSendsABlockPerSource()
        {
            using (Service service = new Service(ThisPid, sources: "First;Second"))
            {
                // Each source's block ends with "End Scanner"; with sources "First;Second", the
                // two blocks must appear in that order with Id 0 and Id 1.
                string[] blocks = service.Ask("Get Scanners").Split(new[] { "End Scanner" + NL }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(2, blocks.Length);
                Assert.Contains("ProductName=First", blocks[0]);
                Assert.Contains(NL + "Id = 0" + NL, blocks[0]);
                Assert.Contains("ProductName=Second", blocks[1]);
                Assert.Contains(NL + "Id = 1" + NL, blocks[1]);
            }
        }

        [Fact]
        public void TwainDisabledStillReplies()
        {
            using (Service service = new Service(ThisPid, twain: false))
            {
                // With TWAIN off, Acquire must still answer with ScannerOffline, and Get Scanners
                // must reply with empty text.
                Assert.Equal("Scanning Ended" + NL + "Error=ScannerOffline" + NL,
                    service.Ask("Acquire", "Device= 0", "Protocol=Twain", "PageSource=Flatbed", "PaperSize=A4", "FlipFeeder=False", "ImageType=Color", "DPI=100"));
                Assert.Equal("", service.Ask("Get Scanners"));
            }
        }

        [Fact]
        public void GetCapabilitiesSendsThem()
        {
            using (Service service = new Service(ThisPid))
            {
                // The reply starts with its header line and is followed by key=value lines.
                string reply = service.Ask("Get Capabilities", "Device= 0", "Protocol=Twain");
                Assert.StartsWith("Capabilities Ended" + NL + "FeederEnabled=True" + NL, reply);
                Assert.Contains(NL + "SupportedDPI=75,100,150,200,300,600" + NL, reply);
            }
        }

        [Fact]
        public void UnknownDeviceRepliesScannerOffline()
        {
            using (Service service = new Service(ThisPid))
            {
                // An absent device gets ScannerOffline, and the service must keep answering later
                // requests.
                Assert.Equal("Capabilities Ended" + NL + "Error=ScannerOffline" + NL, service.Ask("Get Capabilities", "Device=3", "Protocol=Twain"));
                Assert.EndsWith("End Scanner" + NL, service.Ask("Get Scanners"));
            }
        }

        [Fact]
        public void AcquireWritesAPagePerSideAndEndsOnce()
        {
            using (Service service = new Service(ThisPid))
            {
                // Duplex feeding gives one reply per side, each a path to an image file under
                // Root, followed by exactly one end reply.
                service.Send("Acquire", "Device= 0", "Protocol=Twain", "PageSource=FeederDuplex", "PaperSize=A4", "FlipFeeder=False", "ImageType=Grayscale", "DPI=100");
                string[] pages = { service.Receive(), service.Receive() };
                Assert.Equal("Scanning Ended" + NL + "Error=Successful" + NL, service.Receive());
                Assert.NotEqual(pages[0], pages[1]);
                foreach (string page in pages)
                {
                    Assert.StartsWith(service.Root, page);
                    using (Bitmap image = new Bitmap(page))
                    {
                        // A4 at 100 DPI: 210 mm / 25.4 × 100 ≈ 827 and 297 mm / 25.4 × 100 ≈ 1169
                        // pixels; grayscale pages must be 8-bit indexed.
                        Assert.Equal(new Size(827, 1169), image.Size);
                        Assert.Equal(PixelFormat.Format8bppIndexed, image.PixelFormat);
                    }
                }
                // The next reply answers the next request: no second "Scanning Ended".
                Assert.EndsWith("End Scanner" + NL, service.Ask("Get Scanners"));
            }
        }

        [Fact]
        public void SetLoggingStartsAndStopsTheLog()
        {
            Process client = StartClient();
            try
            {
                using (Service service = new Service(client.Id))
                {
                    // The log lies under the config root in BelsaTra and a folder named after the
                    // client process.
                    string log = Path.Combine(service.Root, "BelsaTra", "sleep", "SolidScanService.log");
                    service.Ask("Get Scanners");
                    // The log file must exist but stay empty until logging is turned on, since
                    // ReadAllText throws on a missing file.
                    Assert.Equal("", File.ReadAllText(log));

                    service.Send("Set Logging", "Logging=True");
                    service.Ask("Get Scanners");
                    Assert.Contains(" Got an invoke call to get scanners list" + NL, File.ReadAllText(log));

                    service.Send("Set Logging", "Logging=False");
                    service.Ask("Get Scanners");
                    string[] lines = File.ReadAllLines(log);
                    // After logging is off, the scanner request stays logged once, and the last
                    // line is the set-logging call that turned it off, so later calls are not
                    // logged.
                    Assert.Single(lines, line => line.EndsWith("get scanners list"));
                    Assert.EndsWith("Got an invoke call to set logging.", lines[lines.Length - 1]);
                }
            }
            finally
            {
                client.Kill();
                client.WaitForExit();
            }
        }

        [Fact]
        public void ScannerShowsServiceValuesAndKeepsItsSettings()
        {
            string key = null;
            try
            {
                using (Scanners scanners = new Scanners())
                {
                    Scanner scanner = scanners[0];
                    // The key is named after the scanner with '*' replaced by '-'. It is deleted
                    // first, so the default of 300 DPI shows. A second Scanners instance must then
                    // read back 600, and finally the key is removed.
                    key = @"Software\BelsaTra\Scanners\" + scanner.Name.Replace('*', '-');
                    Registry.CurrentUser.DeleteSubKeyTree(key, false);
                    Assert.StartsWith("TWAIN Stand-in Scanner", scanner.Name);
                    Assert.Equal("Stand-in", scanner.Manufacturer);
                    Assert.True(scanner.FeederEnabled);
                    Assert.Equal(new[] { 75, 100, 150, 200, 300, 600 }, scanner.SupportedDPI);
                    Assert.Equal(300, scanner.SelectedDPI);
                    scanner.SelectedDPI = 600;
                }
                using (Scanners scanners = new Scanners())
                    Assert.Equal(600, scanners[0].SelectedDPI);
            }
            finally
            {
                if (key != null)
                    Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
        }
    }
}
