/*
 * Starts the MasterServer, then blocks the main thread until Ctrl+C, after which it stops every
 * stream server and exits.
 */
namespace MJPEGServer
{
    using MJPEGServer.MJPEG;
    using MJPEGServer.UnitTest;
    using System;
    using System.Threading;

    class Program
    {
        private static ManualResetEvent QuitEvent = new ManualResetEvent(false);
        public static MasterServer Master { get; set; }

        static void Main(string[] args)
        {
            Console.WriteLine("[Main] - MJPEG is started");
            // Cancelling the key press keeps the process from being killed, so Main continues past
            // WaitOne and runs Master.Stop.
            Console.CancelKeyPress += (sender, e) =>
            {
                QuitEvent.Set();
                e.Cancel = true;
            };
            Master = new MasterServer();
            QuitEvent.WaitOne();
            Console.WriteLine("[Main] - MJPEG is stopped");
            Master.Stop();
        }
    }
}
