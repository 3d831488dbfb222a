/*
 * Runs the WinForms driver panel and creates the DDE bridge on a second thread. MainWnd is
 * assigned before that thread starts because DDE writes its error text into it. When the window
 * closes, the bridge is disposed and the thread aborted.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace SDRSharpDriverDDE
{
    static class Program
    {
        public static DDE DDEObj;
        static Thread DDEThread;
        public static DriverPanel MainWnd;

        /// <summary>
        /// Main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            MainWnd = new DriverPanel();
            DDEThread = new Thread(DDEThreadStart);
            DDEThread.Start();
            Application.Run(MainWnd);
            if (DDEObj != null) {
                DDEObj.Dispose();
            }
            DDEThread.Abort();
        }

        static void DDEThreadStart()
        {
            // The thread ends as soon as this constructor returns; DDEObj is null until then.
            DDEObj = new DDE();
        }
    }
}
