using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SolidFramework.Imaging
{
    /// <summary>
    /// The scanners that the scan service finds. Creating this starts SolidScanService.exe from this
    /// assembly's folder and waits for it to connect. Each request is one message and waits for its
    /// one reply; a message is a 4-byte little-endian length followed by UTF-8 text.
    /// </summary>
    public class Scanners : ReadOnlyCollection<Scanner>, IDisposable
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Process service;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private TcpClient client;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private BinaryReader reader;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private BinaryWriter writer;

        public Scanners()
            : base(new List<Scanner>())
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // The service is started with <client pid> <client port> <logging> <enable twain>.
                string folder = Path.GetDirectoryName(typeof(Scanners).Assembly.Location);
                string arguments = Process.GetCurrentProcess().Id + " " + ((IPEndPoint)listener.LocalEndpoint).Port + " False True";
                service = Process.Start(Path.Combine(folder, "SolidScanService.exe"), arguments);
                if (!listener.Server.Poll(30000000, SelectMode.SelectRead))
                    throw new TimeoutException("The scan service did not connect.");
                client = listener.AcceptTcpClient();
            }
            finally
            {
                listener.Stop();
            }
            client.ReceiveTimeout = 30000;
            reader = new BinaryReader(client.GetStream());
            writer = new BinaryWriter(client.GetStream());

            // The reply holds a block from "Scanner" to "End Scanner" for each scanner.
            Scanner scanner = null;
            foreach (string line in Request("Get Scanners" + Environment.NewLine).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line == "Scanner")
                {
                    scanner = new Scanner(this);
                    continue;
                }
                if (line == "End Scanner")
                {
                    Items.Add(scanner);
                    continue;
                }

                // The Id line is "Id = n"; its value keeps the leading space, which the service trims.
                int split = line.IndexOf('=');
                string value = line.Substring(split + 1);
                switch (line.Substring(0, split).Trim())
                {
                    case "ProductName":
                        scanner.name = value;
                        break;
                    case "Id":
                        scanner.id = value;
                        break;
                    case "Manufacturer":
                        scanner.manufacturer = value;
                        break;
                    case "ProtocolVersion":
                        scanner.version = value;
                        break;
                    case "ScannerProtocol":
                        scanner.protocol = (ScannerProtocol)Enum.Parse(typeof(ScannerProtocol), value);
                        break;
                    case "Is64":
                        scanner.is64 = Convert.ToBoolean(value);
                        break;
                }
            }
        }

        /// <summary>
        /// Asks the service for the capabilities of the scanner and sets them on it.
        /// </summary>
        internal void SendGetCapabilitiesMessage(Scanner scanner)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Get Capabilities");
            sb.AppendLine("Device=" + scanner.id);
            sb.AppendLine("Protocol=" + scanner.protocol.ToString());
            scanner.caps = ScannerCapabilities.Parse(Request(sb.ToString()));
        }

        private string Request(string message)
        {
            byte[] text = Encoding.UTF8.GetBytes(message);
            writer.Write(text.Length);
            writer.Write(text);
            int length = reader.ReadInt32();
            return Encoding.UTF8.GetString(reader.ReadBytes(length));
        }

        /// <summary>
        /// Closes the connection and ends the service.
        /// </summary>
        public void Dispose()
        {
            foreach (Scanner scanner in this)
                scanner.Close();
            client.Close();
            if (!service.HasExited)
                service.Kill();
            service.Dispose();
        }
    }
}
