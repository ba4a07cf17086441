/*
 * Bridges TCP clients on loopback port 9999 to a serial controller found by probing every serial
 * port. The worker thread searches for the controller and holds the open port in the static port
 * field; while triggers are disabled, it also sends a command whenever the API's scan type
 * changes. The proxy thread accepts clients and starts one thread per client. Client threads read
 * newline-ended text, answer status and trigger requests themselves and forward anything else to
 * the port. syncLock serializes port access, and the connected, connecting, reconnect and closing
 * flags are shared between all these threads.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO.Ports;
using System.IO;
using System.Timers;

namespace ThermoAddon
{
    public class MIPSProxy
    {
         /// <summary>
         /// Accepted client sockets, added and walked under a lock on the list itself; replaced on
         /// each start.
         /// </summary>
         private List<Socket> clients = new List<Socket>();
        /// <summary>
        /// connecting is true while ports are being probed, and connected is true once the
        /// controller port is open. Client threads report these flags and forward commands only
        /// while connected.
        /// </summary>
        public bool connected;
        public bool connecting;
        private Thread worker;
        private Thread proxy;
        private Socket proxyListener;
         /// <summary>
         /// Static and shared by the worker and every client thread; null while no controller is
         /// found.
         /// </summary>
         private static SerialPort port;
        private readonly object syncLock = new object();

        private bool closing = false;
        /// <summary>
        /// Set by processCommand after a failed serial write or read, telling the worker to close
        /// the port and search again.
        /// </summary>
        private bool reconnect = false;
        public bool IsConnected()
        {
            return connected;
        }

        /// <summary>
        /// Set by TRIGGERSWITCH requests; while it is false, the worker sends scan-type commands
        /// itself.
        /// </summary>
        private bool triggerEnabled = true;
        /// <summary>
        /// Closes the serial port first. It then sets closing and connects to its own port, so the
        /// blocking Accept in proxyThread returns and that loop ends. Finally it closes every
        /// client socket and the listener; each close failure is only printed.
        /// </summary>
        public void Stop()
        {
               port?.Close();
            closing = true;
            try
            {
                TcpClient client = new TcpClient();
                IPEndPoint serverEndPoint = new IPEndPoint(IPAddress.Loopback, 9999);
                client.Connect(serverEndPoint);
                client.Close();
            }
            catch (Exception e)
            {

                Console.WriteLine("client stop {0}", e.ToString());
            }

            // proxyThread adds to clients under this lock, so the list cannot change while it is
            // being walked here.
            lock (clients)
            {
                foreach (Socket client in clients)
                {
                    try
                    {
                        client.Shutdown(SocketShutdown.Both);
                        client.Close();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("client stop {0}", e.ToString());
                    }
                }
            }

            try
            {
                proxyListener.Shutdown(SocketShutdown.Both);
                proxyListener.Close();
            }
            catch(Exception e)
            {
                Console.WriteLine("proxyListener stop {0}", e.ToString());
            }
        }

        /// <summary>
        /// Waits 10 seconds between stopping and starting again.
        /// </summary>
        public void RestartInBackground()
        {
            Stop();
            Thread.Sleep(10000);
            StartInBackground();
        }

        /// <summary>
        /// Clears closing and makes a new client list, then starts the worker and, 500 ms later,
        /// the proxy, aborting either old thread that is still alive.
        /// </summary>
        public void StartInBackground()
        {
            clients = new List<Socket>();
            closing = false;
            if (worker != null && worker.IsAlive)
                worker.Abort();
            worker = new Thread(workerThread);
            worker.Start();
            Thread.Sleep(500);

            if (proxy != null && proxy.IsAlive)
            {
                proxy.Abort();
            }
            proxy = new Thread(proxyThread);
            proxy.Start();
        }
        /// <summary>
        /// Poll with 1000 microseconds is true for a readable socket; readable with no bytes
        /// available means the peer closed. The socket therefore counts as disconnected then, or
        /// whenever Connected is false.
        /// </summary>
        static bool IsSocketConnected(Socket s)
        {
            return !((s.Poll(1000, SelectMode.SelectRead) && (s.Available == 0)) || !s.Connected);
        }
        /// <summary>
        /// Binds loopback port 9999 with a backlog of 100. It accepts clients one by one on this
        /// thread and hands each to its own AcceptCallback thread, until closing is seen after an
        /// accept. A bind or accept failure is logged and ends the loop, so no more clients are
        /// accepted until the next start.
        /// </summary>
        private void proxyThread()
        {
            IPEndPoint serverEndPoint = new IPEndPoint(IPAddress.Loopback, 9999);
            Counter counter = new Counter();
           
            proxyListener = new Socket(IPAddress.Loopback.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                proxyListener.Bind(serverEndPoint);

                proxyListener.Listen(100);

                do
                {
                    Socket handler = proxyListener.Accept();
                    // Kept in clients, so Stop closes it.
                    lock (clients)
                    {
                        clients.Add(handler);
                    }
                    Thread t = new Thread(AcceptCallback);
                    t.Start(handler);
                } while (!closing);


                proxyListener.Close();
            }
            catch(Exception e)
            {
                Logger.Log("MIPS proxy loop exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Serves one client for its lifetime on its own thread: each pass reads until the text
        /// holds a newline, picks a reply and sends it. A closed link, a receive or send failure,
        /// or a failed forward ends the loop, after which the socket is shut down and closed.
        /// </summary>
        private void AcceptCallback(Object param)
        {
            var threadInfo = string.Format("   Thread ID: {0}",Thread.CurrentThread.ManagedThreadId);
            Socket handler = (Socket)param;
            string rsp = "";
            while (true)
            {
                string data = "";
                byte[] bytes = new byte[1024];
                bool linkDown = false;
                try
                {
                    while (true)
                    {
                        // Each receive appends up to 1024 bytes until a newline appears, and any
                        // bytes after it are handled together with it as one command. A zero-byte
                        // receive ends the read only if IsSocketConnected finds the link down.
                        int bytesRec = handler.Receive(bytes);
                        if (bytesRec > 0)
                        {
                            data += Encoding.UTF8.GetString(bytes, 0, bytesRec);
                            if (data.Contains("\n"))
                                break;
                        }
                        else
                        {
                            if (!IsSocketConnected(handler))
                            {
                                linkDown = true;
                                break;
                            }
                        }
                        Thread.Sleep(1);
                    }
                }
                catch (Exception e)
                {
                    Logger.Log("MIPS receive loop exception: " + e.ToString() + threadInfo);
                    break;
                }

                if (linkDown)
                {
                    break;
                }
                rsp = "";
                // A status request is answered CONNECTING, PROXY or OFF from the flags, checked in
                // that order, without touching the serial port. Since it is checked first, a line
                // containing both keywords is treated as a status request.
                if (data.Contains("EXDGAS"))
                {
                    if (connecting)
                    {
                        rsp = "CONNECTING\r\n";
                    }
                    else if (connected)
                    {
                        rsp = "PROXY\r\n";
                    }
                    else
                    {
                        rsp = "OFF\r\n";
                    }

                    try
                    {
                        handler?.Send(Encoding.UTF8.GetBytes(rsp), rsp.Length, SocketFlags.None);
                    }
                    catch(Exception e)
                    {
                        Logger.Log("AcceptCallback exception: " + e.ToString() + threadInfo);
                        break;
                    }
                    continue;
                }
                else if (data.Contains("TRIGGERSWITCH"))
                {
                    // A TRIGGERSWITCH line containing TRUE enables triggers; any other disables
                    // them, and the worker then starts sending scan-type commands.
                    triggerEnabled = data.Contains("TRUE");

                    string message = "";
                    if (triggerEnabled)
                    {
                        rsp = "TRUE\r\n";
                        message = "TDCBPRO,1,2,R";
                        message += "\r\n";
                    }
                    else
                    {
                        rsp = "FALSE\r\n";
                        message = "TDCBSTP";
                        message += "\r\n";
                    }

                    // A port that is missing or lost fails here. The failure is logged and the
                    // client still gets its answer, as it does when the controller does not reply.
                    try
                    {
                        // The command is written under syncLock, then up to about 10000 polls, 1
                        // ms apart, wait for a newline. The controller's reply is not passed on to
                        // the client.
                        lock (syncLock)
                        {
                            port.Write(message.ToCharArray(), 0, message.Length);

                            int counter = 0;
                            string readstr = "";
                            while (true)
                            {
                                counter++;
                                if (port.BytesToRead > 0)
                                {
                                    readstr += port.ReadExisting();
                                }
                                if (counter > 10000 || readstr.Contains("\n"))
                                {
                                    break;
                                }
                                Thread.Sleep(1);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Log("Write to power supply exception: " + e.ToString() + threadInfo);
                    }
                    try
                    {
                        handler?.Send(Encoding.UTF8.GetBytes(rsp), rsp.Length, SocketFlags.None);
                    }
                    catch (Exception e)
                    {
                        Logger.Log("AcceptCallback exception: " + e.ToString() + threadInfo);
                        break;
                    }
                }
                else
                {
                    Console.WriteLine("before connected");
                    // Any other text is forwarded verbatim to the controller and its reply
                    // returned; with no controller the reply is "0\r\n".
                    if (connected)
                    {
                        lock (syncLock)
                        {
                            try
                            {
                                rsp = processCommand(data);
                                // null means processCommand has set reconnect, so this client is
                                // dropped rather than answered.
                                if (rsp == null)
                                {
                                    Logger.Log("Reconnecting to controller");
                                    break;
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Log("Write to power supply exception: " + e.ToString() + threadInfo);
                                break;
                            }
                        }
                    }
                    else
                    {
                        rsp = "0\r\n";
                    }
                    try
                    {
                        handler?.Send(Encoding.UTF8.GetBytes(rsp), rsp.Length, SocketFlags.None);
                    }
                    catch (Exception e)
                    {
                        Logger.Log("MIPS loop exception: " + e.ToString());
                        break;
                    }
                }
            }

            try
            {
                // A socket that Stop has closed is not shut down a second time.
                if (handler == null || !handler.Connected)
                {
                    return;
                }
                handler.Shutdown(SocketShutdown.Both);
            } finally
            {
                // Close runs even after the early return or a failed Shutdown.
                handler?.Close();
            }
        }


        /// <summary>
        /// The outer loop clears the flags and probes the serial ports, retrying every 5 seconds
        /// until one answers. The inner loop checks reconnect and closing every millisecond and,
        /// while triggers are disabled, sends the scan-type command when the API's value changes.
        /// An exception is logged; unless closing, the port is closed in finally and the search
        /// starts again.
        /// </summary>
        private void workerThread()
        {
            while (true)
            {
                connecting = true;
                port = null;
                connected = false;
                try
                {
                    port = FindControllerPort();
                    if (port == null)
                    {
                        connecting = false;
                        Thread.Sleep(5000);
                        continue;
                    }
                    connecting = false;
                    connected = true;

                    // Last scan type sent. It starts at 0 on each new port, so after a
                    // reconnection the current scan type is sent again unless its value is 0.
                    int scanTypeInt = 0;

                    while (true)
                    {
                        Thread.Sleep(1);
                        // reconnect is set by processCommand on a client thread; the port is
                        // closed here, and the outer loop searches again.
                        if (reconnect)
                        {
                            reconnect = false;
                            connecting = true;
                            connected = false;
                            port?.Close();
                            port = null;

                            break;
                        }
                        
                        if (closing)
                        {
                            return;
                        }

                        if (!triggerEnabled)
                        {

                             
                            // Only MS1 and MS2 map to a command, 1 or 2. Any other value skips the
                            // send without being recorded, so it is compared again on the next
                            // pass.
                            if (scanTypeInt != Program.api.scanTypeInt)
                            {
                                string readstr = "";
                                string message = "ADCBPRO,";
                                if (Program.api.scanTypeInt == (int)ScanType.MS1)
                                    message += "1";
                                else if (Program.api.scanTypeInt == (int)ScanType.MS2)
                                    message += "2";
                                else
                                    continue;
                                message += "\r\n";
                                // Written under syncLock so it cannot interleave with a client's
                                // forwarded command; the reply is awaited for up to about 10000
                                // polls and then discarded.
                                lock (syncLock)
                                {
                                    port.Write(message.ToCharArray(), 0, message.Length);
                                    int counter = 0;


                                    while (true)
                                    {
                                        counter++;
                                        if (port.BytesToRead > 0)
                                        {
                                            readstr += port.ReadExisting();
                                        }
                                        if (counter > 10000 || readstr.Contains("\n"))
                                        {
                                            break;
                                        }
                                        Thread.Sleep(1);
                                    }
                                }
                                // Recorded after the send, so the same scan type is not sent
                                // twice.
                                scanTypeInt = Program.api.scanTypeInt;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Log("MIPS search loop exception: " + e.ToString());
                    if (closing)
                        return;
                } finally
                {
                    port?.Close();
                }

                if (closing)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Called by client threads under syncLock. It writes the client text as is, reads one line
        /// back within the port's 500 ms read timeout, restores the newline that ReadLine strips
        /// and appends any further bytes already waiting. A failed write or extra read sets
        /// reconnect and returns null, so the caller drops the client; a read timeout or other read
        /// error returns an empty reply.
        /// </summary>
        private string processCommand(string message)
        {
            string response = "";
            string linkStr = "";

            bool needToRetry = false;
            try
            {
                port?.Write(message.ToCharArray(), 0, message.Length);
            }
            catch (Exception e)
            {
                Logger.Log("Write to power supply exception: " + e.ToString() + linkStr);
                reconnect = true;
                return null;
            }
          
             
            int attempts=0;
            try
            {
                while (true)
                {
                    attempts++;
                    response = port.ReadLine();
                    response += "\n";
                    if (port?.BytesToRead > 0)
                    {
                        try
                        {
                            response += port?.ReadExisting();
                        }
                        catch (System.Exception e)
                        {
                            Logger.Log("Write to power supply exception: " + e.ToString() + linkStr);
                            needToRetry = true;
                            break;
                        }
                    }

                    if (attempts > 250 || response.Contains("\n"))
                    {
                        break;
                    }


                    Thread.Sleep(1);
                }

                // When the reply holds the character logged as a negative acknowledge, GERR and
                // then NOP are sent. Each waits up to about 250 polls for a line that is only
                // logged, and the client still gets the original reply.
                if (response.Contains("\x15"))
                {
                    for (int i = 0; i < 2; i++)
                    {
                        string command = "GERR\r\n";
                        if (i == 0)
                        {
                            Logger.Log("<< Negative Acknowledge " + linkStr);
                        }
                        if (i == 1)
                        {
                            command = "NOP\r\n";
                            Logger.Log("<< RESET "+ linkStr);
                        }
                        
                        port?.Write(command.ToCharArray(), 0, command.Length);

                        int counter = 0;

                        string commandResponse = "";
                        while (true)
                        {
                            counter++;
                            if (port?.BytesToRead > 0)
                            {
                                try
                                {
                                    commandResponse += port?.ReadExisting();
                                }
                                catch (Exception e)
                                {
                                    Logger.Log("Write to power supply " + command + " " + e.ToString() + linkStr);
                                    needToRetry = true;
                                    break;
                                }
                            }
                            if (counter > 250 || commandResponse.Contains("\n"))
                            {
                                Logger.Log("<< End reading " + command + " response: " + commandResponse + " " + linkStr);
                                break;
                            }
                            Thread.Sleep(1);
                        }
                    }
                }
                if (needToRetry)
                {
                     reconnect = true;
                    return null;
                }
            }
            catch (Exception e)
            {
                Logger.Log("Read from power supply exception: " + e.ToString() + linkStr);
                return "";
            }

            return response;
        }
        /// <summary>
        /// Tries every serial port name at 115200 baud, no parity, 7 data bits, one stop bit, RTS
        /// handshaking and 500 ms timeouts. Each opened port gets GVER and up to about 500 polls, 1
        /// ms apart, for a newline; the first whose reply contains Version is returned still open.
        /// Ports that answer otherwise are closed, ports that fail are skipped, and null means none
        /// matched.
        /// </summary>
        public SerialPort FindControllerPort()
        {
            foreach (var portName in SerialPort.GetPortNames())
            {
                SerialPort serialPort = new SerialPort(portName, 115200, Parity.None, 7, StopBits.One);

           
            serialPort.Handshake = Handshake.RequestToSend;

            serialPort.WriteTimeout = 500;
            serialPort.ReadTimeout = 500;

                try
                {

                    serialPort.Open();
                    serialPort.DtrEnable = true;
                    string message = "GVER\r\n";
                    serialPort.Write(message.ToCharArray(), 0, message.Length);
                    int counter = 0;
                    string response = "";

                    while (true)
                    {
                        counter++;
                        if (serialPort.BytesToRead > 0)
                        {
                            response += serialPort.ReadExisting();
                        }
                        if (counter > 500 || response.Contains("\n"))
                        {
                            break;
                        }
                        Thread.Sleep(1);
                    }
                    if (response.Contains("Version"))
                    {
                        // The second space-separated token after the first character, with commas
                        // and lowercase letters removed, is parsed as a float; a failure is only
                        // logged, and the port is still returned.
                        try
                        {
                            response = response.Substring(1);
                            string[] split = response.Split(' ');
                            if (split.Length > 1)
                            {
                                float.Parse(Regex.Replace(split[1].Replace(",", ""), "[a-z]", ""));
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Log("Can't parse controller version: " + e.ToString());
                        }
                        return serialPort;
                    }

                    serialPort.Close();
                }
                catch(Exception)
                { //port may be used, ignore
                    // A port that is already in use, or that fails mid-probe, is closed if open
                    // and skipped.
                    if (serialPort.IsOpen)
                        serialPort.Close();
                }
            }
            return null;
        }

    }
}
