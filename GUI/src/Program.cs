using System;
using System.Windows.Forms;

namespace GUI
{
    static class Program
    {
        /// <summary>
        /// Opens the settings window. With -debug, Start and Stop run the agent in this process
        /// (ServiceSimulator) instead of controlling the service.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            UserAgent userAgent = new UserAgent();
            userAgent.DebugMode = Array.IndexOf(args, "-debug") != -1;
            Application.Run(userAgent);
        }
    }
}
