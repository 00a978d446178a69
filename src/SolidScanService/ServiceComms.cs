using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SolidScanService
{
    /// <summary>
    /// The service's connection to its client at 127.0.0.1:&lt;client port&gt;. A message is a 4-byte
    /// little-endian length followed by UTF-8 text, so an empty message still arrives. Each received
    /// message raises MessageReceived on the socket's thread, and the next one is not read until
    /// StartReceive is called.
    /// </summary>
    public class ServiceComms : IDisposable
    {
        private int clientPort;
        private TcpClient client;
        private BinaryWriter writer;
        private AutoResetEvent receiveAllowed = new AutoResetEvent(false);

        public event EventHandler<MessageEventArgs> MessageReceived;

        public ServiceComms(int clientPort)
        {
            this.clientPort = clientPort;
        }

        /// <summary>
        /// Connects to the client and starts receiving.
        /// </summary>
        public void StartMessages()
        {
            client = new TcpClient();
            // Without a client (port -1, the service started with no arguments) there is nothing to
            // connect to, so no message ever arrives.
            if (clientPort == -1)
                return;
            client.Connect(IPAddress.Loopback, clientPort);
            writer = new BinaryWriter(client.GetStream());
            Thread receiver = new Thread(Receive);
            receiver.IsBackground = true;
            receiver.Start();
        }

        /// <summary>
        /// Lets the next message be received.
        /// </summary>
        public void StartReceive()
        {
            receiveAllowed.Set();
        }

        public void SendMessage(string message)
        {
            byte[] text = Encoding.UTF8.GetBytes(message);
            lock (writer)
            {
                writer.Write(text.Length);
                writer.Write(text);
            }
        }

        /// <summary>
        /// Runs until the connection closes.
        /// </summary>
        private void Receive()
        {
            BinaryReader reader = new BinaryReader(client.GetStream());
            try
            {
                while (true)
                {
                    int length = reader.ReadInt32();
                    string message = Encoding.UTF8.GetString(reader.ReadBytes(length));
                    EventHandler<MessageEventArgs> handler = MessageReceived;
                    if (handler != null)
                        handler(this, new MessageEventArgs(message));
                    receiveAllowed.WaitOne();
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            client.Close();
        }
    }
}
