using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ThermoAddon.Tests
{
    [Collection("Program")]
    public class MIPSProxyTests
    {
        private static void WaitForReceived(string line, int from)
        {
            // The appended newline makes the last line match whole, and a multi-line argument
            // checks that those lines arrived one after another in that order.
            ProgramFixture.WaitFor(() => ProgramFixture.ControllerLog().Substring(from).Contains(line + "\n"), line + " at the controller");
        }

        [Fact]
        public void FindsControllerAndAnswersExdgas()
        {
            ProgramFixture.WaitFor(() => Program.proxy.IsConnected(), "the controller");
            Assert.Contains("GVER\n", ProgramFixture.ControllerLog());
            ProgramFixture.WaitForController();
        }

        [Fact]
        public void PassesCommandsAndResetsAfterNak()
        {
            ProgramFixture.WaitForController();
            int from = ProgramFixture.ControllerLog().Length;
            // SDCB stores 12.5 under DCB,1, so GDCB,1 returns it; nothing is stored under DCB,7,
            // so that command gets NAK.
            Assert.Equal(new[] { "\x06\r\n", "12.5\r\n", "\x15\r\n" }, ProgramFixture.Proxy("SDCB,1,12.5", "GDCB,1", "GDCB,7"));
            // After the NAK, the controller receives GERR and then NOP directly after GDCB,7.
            WaitForReceived("GDCB,7\nGERR\nNOP", from);
        }

        [Fact]
        public void TriggerSwitchStartsAndStopsTrigger()
        {
            ProgramFixture.WaitForController();
            int from = ProgramFixture.ControllerLog().Length;
            Assert.Equal(new[] { "FALSE\r\n", "TRUE\r\n" }, ProgramFixture.Proxy("TRIGGERSWITCH,FALSE", "TRIGGERSWITCH,TRUE"));
            // Both waits start from the same offset, so the order of the two lines is not checked.
            WaitForReceived("TDCBSTP", from);
            WaitForReceived("TDCBPRO,1,2,R", from);
        }

        [Fact]
        public void TriggerSwitchAnswersWhenControllerIsLost()
        {
            ProgramFixture.WaitForController();
            int from = ProgramFixture.ControllerLog().Length;
            // Ends the stand-in controller's socat. Its loop starts a new one, which the proxy finds
            // once a failed command makes it probe again.
            Process.Start("pkill", "-f link=/dev/ttyUSB0").WaitForExit();
            // The trigger switch is still answered TRUE with the controller gone, while the plain
            // GVER below gets no reply and its connection is closed.
            Assert.Equal(new[] { "TRUE\r\n" }, ProgramFixture.Proxy("TRIGGERSWITCH,TRUE"));
            using (TcpClient client = ProgramFixture.Connect(9999))
            {
                client.GetStream().Write(Encoding.ASCII.GetBytes("GVER\r\n"), 0, 6);
                Assert.Equal(0, client.GetStream().Read(new byte[16], 0, 16));
            }
            WaitForReceived("GVER", from);
            ProgramFixture.WaitForController();
        }

        [Fact]
        public void PushesScanTypeOnlyWhileTriggerIsOff()
        {
            ProgramFixture.WaitForController();
            ProgramFixture.Feed("scan Ms2 100:1");
            // Starting from an Ms2 scan makes the Ms scan below a different type from the last
            // one.
            ProgramFixture.WaitFor(() => Program.api.scanTypeInt == 2, "the scan");
            ProgramFixture.Proxy("TRIGGERSWITCH,FALSE");
            int from = ProgramFixture.ControllerLog().Length;
            ProgramFixture.Feed("scan Ms 100:1");
            WaitForReceived("ADCBPRO,1", from);
            from = ProgramFixture.ControllerLog().Length;
            ProgramFixture.Feed("scan Ms2 100:1");
            WaitForReceived("ADCBPRO,2", from);
            ProgramFixture.Proxy("TRIGGERSWITCH,TRUE");
            from = ProgramFixture.ControllerLog().Length;
            ProgramFixture.Feed("scan Ms 100:1");
            ProgramFixture.WaitFor(() => Program.api.scanTypeInt == 1, "the scan");
            // A line that should never come cannot be waited for, so a half-second grace follows
            // the scan being taken in before the log is checked.
            System.Threading.Thread.Sleep(500);
            Assert.DoesNotContain("ADCBPRO", ProgramFixture.ControllerLog().Substring(from));
        }
    }
}
