/*
 * Builds an AppContext, reads its private tray icon by reflection and waits until the tooltip
 * reports both the instrument and the controller connected.
 */
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ThermoAddon.Tests
{
    [Collection("Program")]
    public class AppContextTests
    {
        [Fact]
        public void TooltipFollowsInstrumentAndController()
        {
            var icon = (NotifyIcon)typeof(AppContext).GetField("trayIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(new AppContext());
            ProgramFixture.WaitFor(() => icon.Text == "Instrument connected\nController connected", "the tooltip");
        }
    }
}
