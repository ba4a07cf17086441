/*
 * Serves a binary protocol over TCP on loopback port 9000, where each client first sends a
 * fixed-size connection header that names its direction. The listener thread accepts one
 * connection at a time. Each socket then runs as a chain of asynchronous ReadCallback and
 * SendCallback calls that share one StateObject holding the buffer, the byte offset and the
 * parsing state. Inbound connections send command headers, with optional payloads, and get replies
 * about auto mode or the latest spectrum; outbound connections get a stream of instrument-state
 * frames. Stop and StartListeningInBackground share the closing flag and the client list.
 */
namespace ThermoAddon
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    public class AddonServer
    {
        /// <summary>
        /// These six values fill the version fields of every connection header sent back, replacing
        /// whatever the client put there.
        /// </summary>
        private const int ProtoMajorVersion = 1;
        private const int ProtoMinorVersion = 5;
        private const int ProtoBuildVersion = 0;
        private const int AddonMajorVersion = 3;
        private const int AddonMinorVersion = 3;
        private const int AddonBuildVersion = 3;

        /// <summary>
        /// Reset before each BeginAccept and set by AcceptCallback, so the listener thread issues
        /// the next accept only after the previous one has completed.
        /// </summary>
        private ManualResetEvent allDone = new ManualResetEvent(false);
        private Thread listener;

        /// <summary>
        /// Every accepted socket, guarded by handlerLock, so Stop can close them all; replaced with
        /// a new list on each start.
        /// </summary>
        private List<Socket> clients = new List<Socket>();
        public object handlerLock = new object();
        /// <summary>
        /// True only while the listening socket is bound and the accept loop runs; the tray icon
        /// polls it through IsConnected.
        /// </summary>
        private bool connected = false;
        private Socket server;
        /// <summary>
        /// Set by Stop and cleared on start; it ends the accept loop and makes AcceptCallback
        /// record new connections without reading from them.
        /// </summary>
        private bool closing = false;

        public bool IsConnected()
        {
            return connected;
        }

        /// <summary>
        /// Sets closing, then connects to its own port so the pending accept completes,
        /// AcceptCallback sets allDone, and the loop in startListening sees closing and exits. The
        /// one-second sleep gives that time before the clients, including this wake-up connection,
        /// are shut down and closed under handlerLock, and then the listening socket. Each close is
        /// wrapped separately, so one failing socket does not keep the rest open.
        /// </summary>
        public void Stop()
        {
            closing = true;

            try
            {
                TcpClient client = new TcpClient();
                IPEndPoint serverEndPoint = new IPEndPoint(IPAddress.Loopback, 9000);
                client.Connect(serverEndPoint);
                client.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("client stop {0}", e.ToString());
            }

            Thread.Sleep(1000);

            lock (handlerLock)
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
                server.Shutdown(SocketShutdown.Both);
                server.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("server stop {0}", e.ToString());
            }
        }

        /// <summary>
        /// Stop, then start, in sequence; a listener thread still alive at that point is aborted by
        /// StartListeningInBackground.
        /// </summary>
        public void RestartInBackground()
        {
            Stop();
            StartListeningInBackground();
        }

        public void StartListeningInBackground()
        {
            // A new list, so sockets already closed by an earlier Stop are not walked again.
            clients = new List<Socket>();
            closing = false;

            // A still-running listener is aborted first, so two threads never run the accept loop
            // against the shared server field.
            if (listener != null && listener.IsAlive)
            {
                listener.Abort();
            }
            listener = new Thread(startListening);
            listener.Start();
        }

        /// <summary>
        /// Runs on the listener thread: it binds loopback port 9000 with a backlog of 100 and
        /// loops, issuing one asynchronous accept at a time until closing is set. A bind or accept
        /// failure, such as the port already being in use, is logged and ends the loop; connected
        /// is false again either way.
        /// </summary>
        public void startListening()
        {
            IPEndPoint serverEndPoint = new IPEndPoint(IPAddress.Loopback, 9000);
            server = new Socket(IPAddress.Loopback.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                server.Bind(serverEndPoint);
                server.Listen(100);

                connected = true;
                do
                {
                    // Reset before BeginAccept so that the Set from the previous accept does not
                    // let WaitOne return at once.
                    allDone.Reset();
                    server.BeginAccept(new AsyncCallback(AcceptCallback), server);
                    allDone.WaitOne();
                }
                while (!closing);
                server.Close();
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
            }
            connected = false;
        }

        /// <summary>
        /// Per-connection state passed as AsyncState through every receive and send. type stays
        /// Unknown until the connection header is read, state tracks where an inbound command is,
        /// header holds the current command header, and offset counts the bytes received into, or
        /// queued in, buffer. The buffer holds 10 * 1024 * 1024 = 10485760 bytes; structures are
        /// read from and replies built at its start.
        /// </summary>
        private class StateObject
        {
            public ConnectionState state;
            public ConnectionType type = ConnectionType.Unknown;
            public CommandHeader header;
            public Socket workSocket = null;
            public const int BufferSize = 10 * 1024 * 1024;
            public byte[] buffer = new byte[BufferSize];
            public int offset = 0;
        }

        /// <summary>
        /// Sets allDone first, so the listener thread can start the next accept even if this one
        /// fails. The new socket is recorded under handlerLock before the closing check, so the
        /// wake-up connection made by Stop is also closed by Stop. Otherwise it starts reading
        /// exactly the size of a ConnectionHeader into the new state's buffer.
        /// </summary>
        private void AcceptCallback(IAsyncResult ar)
        {
            try
            {
                allDone.Set();

                Socket listner = (Socket)(ar.AsyncState);
                Socket handler = listner.EndAccept(ar);

                lock (handlerLock)
                {
                    clients.Add(handler);
                }

                if (closing)
                {
                    return;
                }
                StateObject state = new StateObject();
                state.workSocket = handler;
                handler.BeginReceive(state.buffer, state.offset,
                    System.Runtime.InteropServices.Marshal.SizeOf(typeof(ConnectionHeader)), 0,
                    new AsyncCallback(ReadCallback), state);
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
            }
        }

        /// <summary>
        /// Progress of an inbound command: header being read, payload being read, or reply to build
        /// and send. SendCallback returns it to StateReadingHeader after each complete reply.
        /// </summary>
        private enum ConnectionState
        {
            StateReadingHeader,
            StateReadingData,
            StateResponding
        };

        /// <summary>
        /// Drives each connection after a receive completes. The first complete ConnectionHeader
        /// decides the type; for inbound connections every later receive passes through the header,
        /// data and responding steps, and the reply is built at the start of buffer and handed to
        /// SendCallback. Each early return after ReadStruct or BeginReceive leaves a receive
        /// pending that calls back here with the same state. Any exception is logged, and the
        /// socket is shut down unless Stop is closing.
        /// </summary>
        private void ReadCallback(IAsyncResult ar)
        {
            // Retrieve the state object and the handler socket
            // from the asynchronous state object.

            StateObject state = null;
            Socket handler = null;
            try
            {
                state = (StateObject)ar.AsyncState;

                handler = state.workSocket;

                // Read data from the client socket.
                int bytesRead = handler.EndReceive(ar);

                // A zero-byte receive means the peer closed its side, so the socket is closed and
                // no further receive is issued.
                if (bytesRead == 0) // close conn
                {
                    handler.Close();
                    return;
                }

                // offset accumulates partial receives; ReadStruct compares it with the size it
                // needs.
                state.offset += bytesRead;

                if (state.type == ConnectionType.Unknown)
                {
                    ConnectionHeader header;
                    // Returns false with a receive for the missing bytes already pending, so this
                    // callback just ends.
                    if (!ReadStruct<ConnectionHeader>(ar, out header))
                    {
                        return;
                    }

                    // Only Inbound and Outbound are accepted; any other direction value closes the
                    // connection without a reply.
                    if (header.Direction != ConnectionType.Inbound && header.Direction != ConnectionType.Outbound)
                    {
                        handler.Shutdown(SocketShutdown.Both);
                        handler.Close();
                        return;
                    }

                    state.type = header.Direction;

                    // The client's header is sent back with its direction kept and the version and
                    // instrument fields replaced by this server's values.
                    header.ProtocolMajorVersion = AddonServer.ProtoMajorVersion;
                    header.ProtocolMinorVersion = AddonServer.ProtoMinorVersion;
                    header.ProtocolBuildVersion = AddonServer.ProtoBuildVersion;
                    header.AddonMajorVersion = AddonServer.AddonMajorVersion;
                    header.AddonMinorVersion = AddonServer.AddonMinorVersion;
                    header.AddonBuildVersion = AddonServer.AddonBuildVersion;
                    header.Instrument = DeviceType.Thermo;

                    // The reply is marshalled to the start of buffer, and offset becomes its
                    // length, which SendCallback counts down for inbound connections.
                    state.offset = 0;
                    StructureToByteArray(header).CopyTo(state.buffer, state.offset);
                    state.offset += System.Runtime.InteropServices.Marshal.SizeOf(typeof(ConnectionHeader));
                    handler.BeginSend(state.buffer, 0, state.offset, 0,
                       new AsyncCallback(SendCallback), state);

                    // Outbound connections never receive commands. This callback thread stays in
                    // an endless loop that sends one header plus instrument-state frame at once,
                    // then again whenever dataChangeHappened is signalled or 5000 ms pass.
                    if (state.type == ConnectionType.Outbound)
                    {
                        // The same header, with Len set to the payload size and no error, prefixes
                        // every frame.
                        state.header = new CommandHeader();
                        state.header.Len = System.Runtime.InteropServices.Marshal.SizeOf(typeof(TransportInstrumentState));
                        state.header.Type= CommandType.CommandSetInstrumentState;
                        state.header.StatusCode = ErrorCode.NoError;
                        while (true)
                        {
                            // Reset before the state is read, so a change signalled while the
                            // frame is built makes the next WaitOne return at once and is not
                            // lost.
                            Program.dataChangeHappened.Reset();
                            // A new buffer for each frame, so a send still pending (the handshake
                            // echo or the last frame) is not overwritten before it goes out.
                            state.buffer = new byte[System.Runtime.InteropServices.Marshal.SizeOf(typeof(CommandHeader))
                                + System.Runtime.InteropServices.Marshal.SizeOf(typeof(TransportInstrumentState))];
                            state.offset = 0;
                            StructureToByteArray(state.header).CopyTo(state.buffer, state.offset);
                            state.offset += System.Runtime.InteropServices.Marshal.SizeOf(typeof(CommandHeader));
                            
                            TransportInstrumentState instrumentState = new TransportInstrumentState();
                            // Scan type strings other than "Ms" and "Ms2" are reported as Unknown.
                            instrumentState.ScanType = ScanType.Unknown;
                            if (Program.api.scanType == "Ms")
                            {
                                instrumentState.ScanType = ScanType.MS1;
                            }
                            else if (Program.api.scanType == "Ms2")
                            {
                                instrumentState.ScanType = ScanType.MS2;
                            }
                            
                            // System mode and state are sent as their integer values.
                            instrumentState.SystemMode = (int)Program.api.systemMode;
                            instrumentState.InstrumentState = (int)Program.api.systemState;
                            
                            StructureToByteArray(instrumentState).CopyTo(state.buffer, state.offset);
                            state.offset += System.Runtime.InteropServices.Marshal.SizeOf(typeof(TransportInstrumentState));

                            handler.BeginSend(state.buffer, 0, state.offset, 0,
                               new AsyncCallback(SendCallback), state);

                            Program.dataChangeHappened.WaitOne(MillisecondsTimeoutOutbound);
                        }
                    }

                    return;
                }
                else if (state.type == ConnectionType.Outbound)
                {
                    // No receive is issued for an outbound connection after its handshake, so
                    // reaching this point with that type is treated as an error, which closes the
                    // socket.
                    throw new Exception("Incostintent connection type");
                }

                // Once the header is complete, ReadStruct resets offset to 0, so a payload is then
                // read from the start of buffer.
                if (state.state == ConnectionState.StateReadingHeader)
                {
                    CommandHeader header;
                    if (!ReadStruct<CommandHeader>(ar, out header))
                    {
                        return;
                    }
                    state.header = header;
                    // A command with Len 0 goes straight to building its reply; otherwise its
                    // payload is read first.
                    if (header.Len > 0)
                    {
                        state.state = ConnectionState.StateReadingData;
                    }
                    else
                    {
                        state.state = ConnectionState.StateResponding;
                    }
                }

                // Stays at its default for commands whose payload is not an auto-mode structure.
                TransportAutoMode transportAutoMode = new TransportAutoMode();

                if (state.state == ConnectionState.StateReadingData)
                {
                    // Auto-mode commands read a TransportAutoMode payload and GetSpectrum must not
                    // carry one. Any type not listed is an error that closes the connection.
                    switch (state.header.Type)
                    {
                        case CommandType.CommandTypeSetAutoMode:
                        case CommandType.CommandTypeGetAutoMode:
                            if (!ReadStruct<TransportAutoMode>(ar, out transportAutoMode))
                            {
                                return;
                            }
                            state.state = AddonServer.ConnectionState.StateResponding;
                            break;
                        case CommandType.CommandTypeGetSpectrum:
                            throw new Exception("GetSpectrum doesn't require data");
                        case CommandType.CommandTypeSetParameter:
                        case CommandType.CommandTypeGetParameter:

                        case CommandType.CommandGetAgilentDataAtom:
                        case CommandType.CommandSetAgilentCalibration:
                        case CommandType.CommandGetAgilentCalibrarion:
                            // These commands get a header-only reply with an error status and Len
                            // 0, once their payload has been read and dropped, so that it is not
                            // read as the next command header.
                            if (state.offset < state.header.Len)
                            {
                                // With Len 100 and 40 bytes received, 60 more are requested at
                                // offset 40, and each callback returns here until offset reaches
                                // 100.
                                handler.BeginReceive(state.buffer, state.offset, state.header.Len - state.offset, 0,
                                    new AsyncCallback(ReadCallback), state);
                                return;
                            }
                            // Only Len and StatusCode change, so the error reply keeps the
                            // command's other header fields and is written over the dropped
                            // payload at the start of buffer.
                            state.header.Len = 0;
                            state.header.StatusCode = ErrorCode.ErrorUnsupportedCommand;
                            state.offset = 0;
                            StructureToByteArray(state.header).CopyTo(state.buffer, state.offset);
                            state.offset += System.Runtime.InteropServices.Marshal.SizeOf(typeof(CommandHeader));
                            handler.BeginSend(state.buffer, 0, state.offset, 0,
                                  new AsyncCallback(SendCallback), state);

                            return;

                        default:
                            throw new Exception("Unknown Command Type");
                    }
                }

                // Every path above either returns or leaves StateResponding; any other state is
                // treated as an error.
                if (state.state != ConnectionState.StateResponding)
                {
                    throw new Exception("Incostintent connection state");
                }

                // Replies are written from offset, which is 0 here because ReadStruct reset it
                // after the last complete structure.
                switch (state.header.Type)
                {
                    case CommandType.CommandTypeSetAutoMode:
                    case CommandType.CommandTypeGetAutoMode:
                        if (state.header.Type == CommandType.CommandTypeSetAutoMode)
                        {
                            // Mode 0 disables auto mode and any other value enables it; a Get
                            // leaves it unchanged.
                            if (transportAutoMode.Mode == 0)
                            {
                                Program.AutoModeEnabled = false;
                            } else
                            {
                                Program.AutoModeEnabled = true;
                            }
                        }


                        // Both commands answer with a header and the current mode as 1 or 0,
                        // whatever value was set; a Set with Mode 7 replies with Mode 1.
                        state.header.Len = System.Runtime.InteropServices.Marshal.SizeOf(typeof(TransportAutoMode));

                        StructureToByteArray(state.header).CopyTo(state.buffer, state.offset);
                        state.offset += System.Runtime.InteropServices.Marshal.SizeOf(typeof(CommandHeader));
                        transportAutoMode.Mode = Program.AutoModeEnabled ? 1 : 0;
                        StructureToByteArray(transportAutoMode).CopyTo(state.buffer, state.offset);
                        state.offset += System.Runtime.InteropServices.Marshal.SizeOf(typeof(TransportAutoMode));
                        break;

                    case CommandType.CommandTypeGetSpectrum:
                        SpectraData spectra;
                        uint spectrumID;

                        // The spectrum and its ID are read together under the API lock, so the
                        // reply's ReqID matches the data sent.
                        lock (API.LockObject)
                        {
                            spectra = Program.api.spectra;
                            spectrumID = Program.api.spectrumID;
                        }
                        
                        int count = spectra.count;

                        // Len is count * 8 * 2 bytes, so 100 points give Len 1600; each point
                        // follows the header as one TransportSpectrum carrying its Mz and
                        // Intensity.
                        state.header.Len = count * 8 * 2;
                        state.header.ReqID = spectrumID;

                        StructureToByteArray(state.header).CopyTo(state.buffer, state.offset);
                        state.offset += System.Runtime.InteropServices.Marshal.SizeOf(typeof(CommandHeader));

                        TransportSpectrum spectrum = new TransportSpectrum();
                        for (int i = 0; i < count; i++)
                        {
                            spectrum.Mz = spectra.mz[i];
                            spectrum.Intensity = spectra.intensity[i];
                            StructureToByteArray(spectrum).CopyTo(state.buffer, state.offset);
                            state.offset += System.Runtime.InteropServices.Marshal.SizeOf(typeof(TransportSpectrum));
                        }
                        break;
                    default:
                        throw new Exception("Unknown Command Type");
                }
                // One send per reply; SendCallback handles partial sends and then starts the next
                // header read.
                handler.BeginSend(state.buffer, 0, state.offset, 0,
                    new AsyncCallback(SendCallback), state);
            }
            catch (Exception e)
            {
                Logger.Log("App communication exception: " + e.ToString());
                // While closing, Stop is the one that shuts the sockets down, so this path does
                // not shut them a second time, nor, after a restart, one that Stop has closed.
                if (handler != null && !closing && handler.Connected)
                {
                    handler.Shutdown(SocketShutdown.Both);
                    handler.Close();
                }
            }
        }

        /// <summary>
        /// Completes a send on an inbound connection. Once the whole reply is out, it returns the
        /// state to reading a header and starts the next receive. Outbound connections return at
        /// once, since their sends come from the loop in ReadCallback and nothing follows them
        /// here. Exceptions are only logged.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                StateObject state = (StateObject)ar.AsyncState;
                Socket handler = state.workSocket;

                if (state.type == ConnectionType.Outbound)
                {
                    return;
                }

                // Complete sending the data to the remote device.
                int bytesSent = handler.EndSend(ar);

                // With offset 100 and bytesSent 60, offset becomes 40, and bytes 60 to 99 are
                // moved to the front and sent.
                state.offset -= bytesSent;
                // After a partial send, the remaining bytes are moved to the front of the buffer
                // and sent, and the next receive waits until they are all out.
                if (state.offset != 0)
                {
                    Buffer.BlockCopy(state.buffer, bytesSent, state.buffer, 0, state.offset);
                    handler.BeginSend(state.buffer, 0, state.offset, 0,
                        new AsyncCallback(SendCallback), state);
                    return;
                }

                // The next receive starts at offset 0, where a completed send leaves it.
                state.state = ConnectionState.StateReadingHeader;
                handler.BeginReceive(state.buffer, state.offset,
                    System.Runtime.InteropServices.Marshal.SizeOf(typeof(ConnectionHeader)), 0,
                    new AsyncCallback(ReadCallback), state);
            }
            catch (Exception e)
            {
                Logger.Log("Callback exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Checks whether offset bytes are enough to hold a T. With fewer, it requests exactly the
        /// missing count after the bytes already received and returns false, so ReadCallback runs
        /// again when more data arrives; for a 24-byte T with 10 bytes in, 14 more are requested at
        /// offset 10. With exactly enough, it resets offset to 0 and unmarshals T from the start of
        /// buffer. With more, it throws, and ReadCallback then closes the connection.
        /// </summary>
        public bool ReadStruct<T>(IAsyncResult ar, out T retVal) where T : struct
        {
            StateObject state = (StateObject)ar.AsyncState;

            Socket handler = state.workSocket;

            if (state.offset < System.Runtime.InteropServices.Marshal.SizeOf(typeof(T)))
            {
                handler.BeginReceive(state.buffer, state.offset,
               System.Runtime.InteropServices.Marshal.SizeOf(typeof(T)) - state.offset, 0,
               new AsyncCallback(ReadCallback), state);
                retVal = new T();
                return false;
            }
            if (state.offset > System.Runtime.InteropServices.Marshal.SizeOf(typeof(T)))
            {
                throw new Exception("Structure read error: size mismatch");
            }
            state.offset = 0;
            retVal = ByteArrayToStructure<T>(state.buffer);
            return true;
        }


        /// <summary>
        /// Pins the array so the garbage collector cannot move it while Marshal reads a T from its
        /// first bytes; the handle is freed even if unmarshalling throws.
        /// </summary>
        public static T ByteArrayToStructure<T>(byte[] bytes)
            where T : struct
        {
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                return (T)System.Runtime.InteropServices.Marshal
                    .PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Marshals the struct into unmanaged memory of Marshal.SizeOf(T) bytes and copies those
        /// bytes into a new array of that length, the same size this class uses for every offset
        /// step.
        /// </summary>
        public static byte[] StructureToByteArray<T>(T str)
            where T : struct
        {
            int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
            byte[] arr = new byte[size];

            IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
            System.Runtime.InteropServices.Marshal.StructureToPtr(str, ptr, true);
            System.Runtime.InteropServices.Marshal.Copy(ptr, arr, 0, size);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
            return arr;
        }

        /// <summary>
        /// Longest wait, in milliseconds, between outbound frames when no data change is signalled.
        /// </summary>
        static private int MillisecondsTimeoutOutbound = 5000;
    }
}
