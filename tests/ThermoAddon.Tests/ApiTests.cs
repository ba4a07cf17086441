using System.Diagnostics;
using Microsoft.Win32;
using Thermo.Interfaces.InstrumentAccess_V1.Control.Acquisition;
using Xunit;

namespace ThermoAddon.Tests
{
    [Collection("Program")]
    public class ApiTests
    {
        [Fact]
        public void ConnectFailsWithoutRegisteredInstrument()
        {
            // Passing false lets the delete go through when the key is already gone; the key stays
            // deleted, so tests that need it call Instrument.Program.Main first.
            Registry.LocalMachine.DeleteSubKeyTree(Instrument.Program.RegistryKeyName, false);
            Assert.False(new API().Connect(false));
        }

        [Fact]
        public void FollowsStateAndScanEvents()
        {
            ProgramFixture.Feed("state StandBy Ready");
            // Reaching StandBy Ready first makes the Operate Acquiring line below a real change,
            // whatever state earlier tests left.
            ProgramFixture.WaitFor(() => Program.api.systemMode == SystemMode.StandBy && Program.api.systemState == InstrumentState.Ready, "StandBy Ready");
            ProgramFixture.Feed("state Operate Acquiring");
            ProgramFixture.Feed("scan Ms 300.5:7 301:8 302:9");
            // Count 3 with a first mz of 300.5 singles out this scan from earlier ones; the feed
            // is applied line by line on one thread, so the state fed before it is in place too.
            ProgramFixture.WaitFor(() => Program.api.spectra.count == 3 && Program.api.spectra.mz[0] == 300.5, "the scan");
            Assert.Equal(SystemMode.Operate, Program.api.systemMode);
            Assert.Equal(InstrumentState.Acquiring, Program.api.systemState);
            Assert.Equal("Ms", Program.api.scanType);
            // "Ms" maps to 1 here, as "Ms2" maps to 2 in MIPSProxyTests.
            Assert.Equal(1, Program.api.scanTypeInt);
            Assert.Equal(new[] { 300.5, 301, 302 }, Program.api.spectra.mz);
            Assert.Equal(new double[] { 7, 8, 9 }, Program.api.spectra.intensity);
        }

        [Fact]
        public void DebugModeSimulatesSpectrum()
        {
            var api = new API { debugMode = true };
            Assert.True(api.Connect(false));
            ProgramFixture.WaitFor(() => api.spectra.count == 100, "a simulated spectrum");
            api.Disconnect();
            // Only the ends are checked: 100 points from mz 150 to 249.
            Assert.Equal(150, api.spectra.mz[0]);
            Assert.Equal(249, api.spectra.mz[99]);
        }

        [Fact]
        public void ConnectionCheckExitCode()
        {
            Instrument.Program.Main();
            Assert.Equal(0, ConnectionCheck());
            Registry.LocalMachine.DeleteSubKeyTree(Instrument.Program.RegistryKeyName, false);
            Assert.Equal(1, ConnectionCheck());
        }

        private static int ConnectionCheck()
        {
            // Runs the built program as a separate mono process, so the exit code comes from a
            // fresh process reading the registry as it stands at that moment.
            using (Process check = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" connection_check") { UseShellExecute = false }))
            {
                Assert.True(check.WaitForExit(60000));
                return check.ExitCode;
            }
        }
    }
}
