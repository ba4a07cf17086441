/*
 * Checks Logger against the real log folder under the user profile, outside the Program
 * collection: writing to the day's log file and deleting logs by age.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace ThermoAddon.Tests
{
    public class LoggerTests
    {
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "ZENROREX", "ExDControl", "logs", "thermo");

        [Fact]
        public void WritesTodaysLogFile()
        {
            Logger.StartLogging();
            string marker = Guid.NewGuid().ToString();
            Logger.Log(marker);
            // The file name is the date as month-day-year without leading zeros, and the GUID
            // marker keeps text from earlier runs from satisfying the wait.
            string file = Path.Combine(Folder, DateTime.Now.ToString("M-d-yyyy") + ".log");
            ProgramFixture.WaitFor(() => File.Exists(file) && File.ReadAllText(file).Contains(marker), "the log", 10);
        }

        [Fact]
        public void DeleteLogsRemovesOnlyOldFiles()
        {
            Directory.CreateDirectory(Folder);
            string old = Path.Combine(Folder, "1-1-2000.log"), recent = Path.Combine(Folder, "1-2-2000.log");
            File.WriteAllText(old, "");
            File.WriteAllText(recent, "");
            // Both names hold equally old dates, so only the last write time, 31 days back for one
            // and now for the other, tells them apart for DeleteLogs.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-31));
            typeof(Logger).GetMethod("DeleteLogs", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, null });
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            File.Delete(recent);
        }
    }
}
