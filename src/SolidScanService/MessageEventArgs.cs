using System;

namespace SolidScanService
{
    /// <summary>
    /// One message received from the client.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
