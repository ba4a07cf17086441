using Microsoft.Win32;
using Xunit;

namespace ThermoAddon.Tests
{
    [Collection("Program")]
    public class ApiTests
    {
        [Fact]
        public void ConnectFailsWithoutRegisteredInstrument()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Instrument.Program.RegistryKeyName, false);
            Assert.False(new API().Connect(false));
        }
    }
}
