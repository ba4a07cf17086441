/*
 * Starts the application under the Sentry SDK: it reads the command-line flags, starts the serial
 * proxy, connects the API, then starts the TCP server and the tray UI. Static fields hold the
 * server, proxy and API that the other classes reach through Program, and a daily timer restarts
 * them. UpdateUILock keeps the tray's status refresh from running during that restart.
 */
using System;
using System.Timers;
using System.Threading;
using System.Net.Sockets;
using Sentry;
using ThermoAddon.Properties;
using System.Windows.Forms;

namespace ThermoAddon
{
    public class Program
    {

        public static AddonServer server;
        public static MIPSProxy proxy;
        public static API api;
        /// <summary>
        /// Read and written by the server's auto-mode commands.
        /// </summary>
        public static bool AutoModeEnabled = false;

        public static object UpdateUILock = new object();
        /// <summary>
        /// Reset and waited on by the server's outbound frame loop; signalling it sends a new
        /// instrument-state frame at once.
        /// </summary>
        public static System.Threading.ManualResetEvent dataChangeHappened = new ManualResetEvent(false);
        [MTAThread]
        public static void Main(string[] args)
        {


            using (SentrySdk.Init("https://PUBLIC_KEY@ORG_ID.ingest.sentry.io/PROJECT_ID"))
            {
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                }
                catch (Exception e)
                {
                    Logger.Log(e.ToString());
                }
                
                Logger.StartLogging();

                bool connectionCheck = false;
                bool debugMode = false;
                // Flags match by substring, so any argument containing connection_check sets
                // connectionCheck.
                foreach (string arg in args)
                {
                    if (arg.Contains("connection_check"))
                    {
                        connectionCheck = true;
                    }
                    // With debug, API simulates an instrument instead of loading the real API.
                    if (arg.Contains("debug"))
                    {
                        debugMode = true;
                    }
                }

                // The proxy starts before the API connects, so the controller search runs
                // alongside the connection attempt.
                proxy = new MIPSProxy();

                proxy.StartInBackground();
                api = new API();
                api.debugMode = debugMode;

                // A failed connection exits with code 1 after 2 seconds. A connection check that
                // succeeds exits with code 0 without starting the server or the tray icon.
                if (!api.Connect(connectionCheck))
                {
                    Thread.Sleep(2000);
                    Environment.Exit(1);
                    return;
                }

                if (connectionCheck)
                {
                    Thread.Sleep(2000);
                    Environment.Exit(0);
                    return;
                }

                server = new AddonServer();
                server.StartListeningInBackground();

                // Fires every 86400000 ms, once a day, on a thread-pool thread to call Restart.
                var restartTimer = new System.Timers.Timer(TimeSpan.FromDays(1).TotalMilliseconds) { AutoReset = true };
                restartTimer.Elapsed += Restart;
                restartTimer.Start();

                try
                {
                    // Blocks in the tray's message loop until Exit or a failure.
                    Application.Run(new AppContext());
                }
                catch (Exception e)
                {
                    Logger.Log(e.ToString());
                    Thread.Sleep(2000);
                }
  
            }

        }


        /// <summary>
        /// Holds UpdateUILock throughout, so the tray refresh waits. The API is disconnected and
        /// both servers stopped before a new API with the same debug flag connects; if that fails,
        /// the process exits with code 1. After a 3-second pause, the server and then the proxy are
        /// started again.
        /// </summary>
        private static void Restart(Object source, ElapsedEventArgs e)
        {
            lock (UpdateUILock)
            {
                api.Disconnect();
                bool debugMode = api.debugMode;
                proxy.Stop();
                server.Stop();
                api = new API();
                api.debugMode = debugMode;
                if (!api.Connect(false))
                {
                    Thread.Sleep(2000);
                    Environment.Exit(1);
                    return;
                }

                Thread.Sleep(3000);

                server.StartListeningInBackground();
                proxy.StartInBackground();
            }
        }
    }
}
