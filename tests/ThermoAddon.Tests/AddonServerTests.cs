using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace ThermoAddon.Tests
{
    [Collection("Program")]
    public class AddonServerTests
    {
        /// <summary>
        /// Direction codes go in the first int of the connection header, and Unknown is a value
        /// outside the two, used to see the connection refused.
        /// </summary>
        private const int Inbound = 0, Outbound = 1, Unknown = -1;
        /// <summary>
        /// Message type codes, sent and checked as the second int of each message header.
        /// </summary>
        private const int SetAutoMode = 0, GetAutoMode = 1, GetSpectrum = 2, GetParameter = 4, SetInstrumentState = 8;

        /// <summary>
        /// Packs the ints back to back, four bytes each in the machine's byte order, so Ints(16, 2)
        /// is 8 bytes; every header and int payload here is built with it.
        /// </summary>
        private static byte[] Ints(params int[] values)
        {
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }

        /// <summary>
        /// NetworkStream.Read may return fewer bytes than asked, so this loops until count bytes
        /// are in; a read of 0 means the server closed the connection and throws
        /// EndOfStreamException instead of returning a short array.
        /// </summary>
        private static byte[] Read(NetworkStream stream, int count)
        {
            var bytes = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = stream.Read(bytes, read, count - read);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }
                read += n;
            }
            return bytes;
        }

        /// <summary>
        /// Sends a ConnectionHeader with the direction and checks the echo.
        /// </summary>
        private static NetworkStream Handshake(int direction)
        {
            NetworkStream stream = ProgramFixture.Connect(9000).GetStream();
            stream.Write(Ints(direction, 0, 0, 0), 0, 16);
            byte[] reply = Read(stream, 16);
            Assert.Equal(direction, BitConverter.ToInt32(reply, 0));
            Assert.Equal(2, BitConverter.ToInt32(reply, 4)); // Thermo
            // Bytes 8 and 12 are not checked; only the three bytes after each are compared.
            Assert.Equal(new byte[] { 1, 5, 0 }, reply.Skip(9).Take(3));
            Assert.Equal(new byte[] { 3, 3, 3 }, reply.Skip(13).Take(3));
            return stream;
        }

        /// <summary>
        /// Sends a command and returns its reply header (Len, Type, StatusCode, ReqID) and payload.
        /// </summary>
        private static int[] Command(NetworkStream stream, int type, byte[] payload, out byte[] reply)
        {
            // Len is the payload length, so an empty payload sends a 16-byte header alone; status
            // and request id go out as 0.
            stream.Write(Ints(payload.Length, type, 0, 0).Concat(payload).ToArray(), 0, 16 + payload.Length);
            int[] header = Enumerable.Range(0, 4).Select(i => BitConverter.ToInt32(Read(stream, 4), 0)).ToArray();
            // The reply's Len says how many payload bytes follow, so a reply of length 0 reads
            // nothing more.
            reply = Read(stream, header[0]);
            return header;
        }

        [Fact]
        public void HandshakeEchoesVersionsAndClosesUnknownDirection()
        {
            Handshake(Inbound);
            NetworkStream unknown = ProgramFixture.Connect(9000).GetStream();
            unknown.Write(Ints(Unknown, 0, 0, 0), 0, 16);
            // A read of 0 shows the server closed the socket after the unknown direction; had it
            // stayed open, the 10-second ReceiveTimeout from ProgramFixture.Connect would throw
            // instead.
            Assert.Equal(0, unknown.Read(new byte[16], 0, 16));
        }

        [Fact]
        public void SetsAndGetsAutoMode()
        {
            NetworkStream stream = Handshake(Inbound);
            byte[] reply;
            // Set takes a 16-byte payload whose first int is the mode and answers with 16 bytes
            // echoing it, with status 0 and request id 0 in the header.
            Assert.Equal(new[] { 16, SetAutoMode, 0, 0 }, Command(stream, SetAutoMode, Ints(0, 0, 0, 0), out reply));
            Assert.Equal(0, BitConverter.ToInt32(reply, 0));
            Assert.Equal(new[] { 16, GetAutoMode, 0, 0 }, Command(stream, GetAutoMode, new byte[0], out reply));
            Assert.Equal(0, BitConverter.ToInt32(reply, 0));
            Command(stream, SetAutoMode, Ints(1, 0, 0, 0), out reply);
            Assert.Equal(1, BitConverter.ToInt32(reply, 0));
            Command(stream, GetAutoMode, new byte[0], out reply);
            Assert.Equal(1, BitConverter.ToInt32(reply, 0));
        }

        [Fact]
        public void GetSpectrumSendsLastScanWithItsId()
        {
            // The id is read before feeding, and waiting for exactly id + 1 makes sure this scan,
            // not an earlier one, is the one served.
            uint id = Program.api.spectrumID;
            ProgramFixture.Feed("scan Ms2 150:10 151:20");
            ProgramFixture.WaitFor(() => Program.api.spectrumID == id + 1, "the scan");
            byte[] reply;
            int[] header = Command(Handshake(Inbound), GetSpectrum, new byte[0], out reply);
            // The 32 payload bytes are the two points as doubles, mz and intensity interleaved,
            // and the request id field carries the spectrum id in place of the 0 that was sent.
            Assert.Equal(new[] { 32, GetSpectrum, 0, (int)id + 1 }, header);
            Assert.Equal(new double[] { 150, 10, 151, 20 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToDouble(reply, i * 8)));
        }

        [Fact]
        public void ParameterCommandIsUnsupported()
        {
            NetworkStream stream = Handshake(Inbound);
            // Header Len 16, type GetParameter, request id 7, then 16 payload bytes; the reply has
            // Len 0 and status 1, and it echoes request id 7.
            stream.Write(Ints(16, GetParameter, 0, 7, 5, 6, 7, 8), 0, 32);
            Assert.Equal(Ints(0, GetParameter, 1, 7), Read(stream, 16));
            // The payload is dropped, so the next command is read from its own header.
            byte[] reply;
            Assert.Equal(new[] { 16, GetAutoMode, 0, 0 }, Command(stream, GetAutoMode, new byte[0], out reply));
        }

        [Fact]
        public void OutboundSendsStateAtOnceOnChange()
        {
            ProgramFixture.Feed("scan Ms2 1:1");
            ProgramFixture.Feed("state StandBy Ready");
            ProgramFixture.WaitFor(() => Program.api.scanType == "Ms2" && Program.api.systemState == 0, "StandBy Ready");
            NetworkStream stream = Handshake(Outbound);
            // The current state arrives as soon as the outbound handshake ends: a
            // SetInstrumentState header with Len 16 and the payload 0, 2, 0, 0 for StandBy, Ready
            // and an Ms2 last scan.
            Assert.Equal(Ints(16, SetInstrumentState, 0, 0, 0, 2, 0, 0), Read(stream, 32));
            var watch = Stopwatch.StartNew();
            ProgramFixture.Feed("state Operate Acquiring");
            // Messages are read until the payload 1, 2, 1, 0 appears, and any others sent
            // meanwhile are skipped; the first and third ints follow Operate and Acquiring. A
            // message that never comes fails on the read timeout, and the check below shows it
            // came within 2 seconds of the change.
            while (!Read(stream, 32).SequenceEqual(Ints(16, SetInstrumentState, 0, 0, 1, 2, 1, 0)))
            {
            }
            Assert.True(watch.ElapsedMilliseconds < 2000);
        }

        [Fact]
        public void RestartServesBothPortsAgain()
        {
            Instrument.Program.Main();
            NetworkStream outbound = Handshake(Outbound);
            NetworkStream proxyClient = ProgramFixture.Connect(9999).GetStream();
            // Restart is private and has an event handler's (sender, args) shape, so it is invoked
            // by reflection with two nulls.
            typeof(Program).GetMethod("Restart", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, null });
            // The outbound stream that Restart closed wakes up on a change and must end quietly.
            ProgramFixture.Feed("state StandBy Ready");
            // Two inbound handshakes in a row show that port 9000 accepts connections again after
            // the restart.
            Handshake(Inbound);
            Handshake(Inbound);
            ProgramFixture.WaitForController();
            Assert.Equal(new[] { "PROXY\r\n" }, ProgramFixture.Proxy("EXDGAS"));
            // Stop closed the port 9999 client too.
            Assert.Equal(0, proxyClient.Read(new byte[16], 0, 16));
        }
    }
}
