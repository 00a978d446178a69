using System;
using System.Linq;
using System.Windows.Forms;

namespace SolidScanService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            /* args
             * [0] = client pid
             * [1] = client port
             * [2] = twain logging
             * [3] = enable twain
             */
            int clientPID = -1;
            bool enableTwainLogging = false;
            bool enableTwain = true;
            int clientPort = -1; // client port will always be set!
            // If any argument is given, all four are required, otherwise IndexOutOfRangeException
            // is thrown. With none, PID and port stay -1.
            if (args.Count() > 0)
            {
                clientPID = Convert.ToInt32(args[0]);
                clientPort = Convert.ToInt32(args[1]);
                enableTwainLogging = Convert.ToBoolean(args[2]);
                enableTwain = Convert.ToBoolean(args[3]);
            }
            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SolidScanServiceMainForm(clientPID, clientPort, enableTwainLogging, enableTwain));
        }
    }
}
