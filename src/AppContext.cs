/*
 * Runs the tray icon whose tooltip shows two status lines, one for the instrument server and one
 * for the serial controller proxy. A timer refreshes them from Program.server and Program.proxy
 * once a second, and the Exit menu item ends the whole process.
 */
using System;
using System.Timers;
using System.Threading;
using System.Net.Sockets;
using ThermoAddon.Properties;
using System.Windows.Forms;

namespace ThermoAddon
{
    public class AppContext : ApplicationContext
    {
        private NotifyIcon trayIcon;

       public int GCTimeout { get; private set; }

        /// <summary>
        /// Last status texts shown; the tooltip is rewritten only when one of them changes.
        /// </summary>
        string instrPrev = "Instrument not found";
        string mipsPrev = "Controller not found";
        public AppContext()
        {
            // Initialize Tray Icon
            trayIcon = new NotifyIcon()
            {
                Icon = Properties.Resources.Icon,
                ContextMenu = new ContextMenu(new MenuItem[] {
                    new MenuItem("Exit", Exit)
                }),
                Visible = true,
                Text = instrPrev+"\n"+mipsPrev
            };

            // Elapsed runs on a thread-pool thread every 1000 ms, not on the UI thread.
            System.Timers.Timer updateTimer = new System.Timers.Timer(TimeSpan.FromSeconds(1).TotalMilliseconds);
            updateTimer.AutoReset = true;
            // Hook up the Elapsed event for the timer. 
            updateTimer.Elapsed += Update;
            updateTimer.Start();
        }


        void Update(Object source, ElapsedEventArgs e)
        {
            // Shares UpdateUILock with Program.Restart, so no status check runs while the server
            // and proxy are being stopped and started again.
            lock (Program.UpdateUILock)
            {

                bool changed = false;
                if (Program.server.IsConnected())
                {
                    if (instrPrev != "Instrument connected")
                    {
                        instrPrev = "Instrument connected";
                        changed = true;
                    }
                }
                else
                {
                    if (instrPrev != "Instrument not found")
                    {
                        instrPrev = "Instrument not found";
                        changed = true;
                    }
                }
                if (Program.proxy.IsConnected())
                {
                    if (mipsPrev != "Controller connected")
                    {
                        mipsPrev = "Controller connected";
                        changed = true;
                    }
                }
                else
                {
                    if (mipsPrev != "Controller not found")
                    {
                        mipsPrev = "Controller not found";
                        changed = true;
                    }
                }

                if (changed)
                {
                    trayIcon.Text = instrPrev + "\n" + mipsPrev;
                }
            }
        
        }

        /// <summary>
        /// After ending the message loop, the process is ended outright, because the listener,
        /// worker and client threads are foreground threads that would otherwise keep it running.
        /// </summary>
        void Exit(object sender, EventArgs e)
        {
            // Hide tray icon, otherwise it will remain shown until user mouses over it
            trayIcon.Visible = false;
            Application.Exit();

            Environment.Exit(0);//close whole process
        }
    }
}
