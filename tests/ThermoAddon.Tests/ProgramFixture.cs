using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThermoAddon.Tests
{
    /// <summary>
    /// Joins the parts as Program.Main does: the API connected to the stand-in instrument, which
    /// follows a feed file of the test's, the AddonServer on port 9000 and the MIPSProxy on port
    /// 9999, which finds the stand-in controller that tests/run keeps on /dev/ttyUSB0.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        public static readonly string FeedPath = Path.GetTempFileName();

        public ProgramFixture()
        {
            Environment.SetEnvironmentVariable("INSTRUMENT_FEED", FeedPath);
            Instrument.Program.Main();
            Program.api = new API();
            if (!Program.api.Connect(false))
            {
                throw new Exception("the stand-in instrument did not connect");
            }
            Program.server = new AddonServer();
            Program.server.StartListeningInBackground();
            Program.proxy = new MIPSProxy();
            Program.proxy.StartInBackground();
        }

        public void Dispose()
        {
            Program.proxy.Stop();
            Program.server.Stop();
        }

        public static void Feed(string line)
        {
            File.AppendAllText(FeedPath, line + "\n");
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        public static TcpClient Connect(int port)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    return new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 };
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Sends each command as a line to port 9999 and returns the reply lines.
        /// </summary>
        public static string[] Proxy(params string[] commands)
        {
            using (TcpClient client = Connect(9999))
            {
                NetworkStream stream = client.GetStream();
                var replies = new string[commands.Length];
                for (int i = 0; i < commands.Length; i++)
                {
                    byte[] line = Encoding.UTF8.GetBytes(commands[i] + "\r\n");
                    stream.Write(line, 0, line.Length);
                    var reply = new StringBuilder();
                    while (!reply.ToString().EndsWith("\n"))
                    {
                        reply.Append((char)stream.ReadByte());
                    }
                    replies[i] = reply.ToString();
                }
                return replies;
            }
        }

        /// <summary>
        /// Waits until EXDGAS on port 9999 answers PROXY: the controller is found.
        /// </summary>
        public static void WaitForController()
        {
            WaitFor(() => Proxy("EXDGAS")[0] == "PROXY\r\n", "the controller");
        }

        /// <summary>
        /// What the stand-in controller has received, one line each, from its log.
        /// </summary>
        public static string ControllerLog()
        {
            using (var reader = new StreamReader(new FileStream(Environment.GetEnvironmentVariable("CONTROLLER_LOG"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
