/*
 * Buffers log lines in memory and writes them in batches to a per-day file under the user profile.
 * Log echoes each line to the console and adds an entry to the buffer under _locker. A five-second
 * timer started by StartLogging swaps out the buffer and appends it to the file for the current
 * date, and a daily timer removes old files. StartLogging must run first, since it creates the
 * folders and starts both timers; until then, entries only pile up in the buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;

namespace ThermoAddon
{
    public static class Logger
    {
        public struct LogEntry
        {
            public String message;
            public String date;
            public String time;
        }
        private static readonly object _locker = new object();
        private static List<LogEntry> messages = new List<LogEntry>();
        public static void StartLogging()
        {

            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var orangeProgramLogsDir = Path.Combine(
                userProfile, "ZENROREX", "ExDControl");

            Directory.CreateDirectory(orangeProgramLogsDir);

            string programLogDirectory = Path.Combine(orangeProgramLogsDir, "logs");

            Directory.CreateDirectory(programLogDirectory);

            var instrumentLogsDirectory = Path.Combine(
                programLogDirectory, "thermo");

            Directory.CreateDirectory(instrumentLogsDirectory);

            var flushTimer = new Timer(TimeSpan.FromSeconds(5).TotalMilliseconds) { AutoReset = true };
            flushTimer.Elapsed += FlushLogs;
            flushTimer.Start();

            var deleteTimer = new Timer(TimeSpan.FromDays(1).TotalMilliseconds) { AutoReset = true };
            deleteTimer.Elapsed += DeleteLogs;
            deleteTimer.Start();
        }

        /// <summary>
        /// Any exception from the console or the buffer is swallowed, so logging never throws to
        /// callers.
        /// </summary>
        public static void Log(String logMessage)
        {
            try
            {
                Console.WriteLine(logMessage);
                WriteToLog(logMessage);
            }
            catch (Exception)
            {

            }
        }

        private static String GetLogFilePath()
        {
            // The month and day are not zero-padded, and the folders here must match the ones
            // StartLogging created.
            var today = DateTime.Now.ToString("M-d-yyyy");
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            return Path.Combine(new string[] { userProfile, "ZENROREX", "ExDControl", "logs", "thermo", today + ".log" });
        }

        private static void WriteToLog(String logMessage)
        {
            LogEntry entry;
            entry.message = logMessage;
            // Date and time are taken when Log is called, while the file is chosen at flush time,
            // so an entry logged just before midnight can land in the next day's file.
            entry.date = DateTime.Now.ToShortDateString();
            entry.time = DateTime.Now.ToLongTimeString();
            lock (_locker)
            {
                messages.Add(entry);
            }
        }

        private static void FlushLogs(Object sender, ElapsedEventArgs e)
        {
            lock (_locker)
            {
                // The buffer is swapped rather than cleared; writing still happens inside the
                // lock, so Log callers wait while the file is written, and entries taken here are
                // not restored if the write throws.
                List<LogEntry> localMessages = messages;
                messages = new List<LogEntry>();

                using (StreamWriter w = File.AppendText(GetLogFilePath()))
                {
                    foreach (var entry in localMessages)
                    {
                        var text = string.Format("{0} at: {1} Message: {2}", entry.date, entry.time, entry.message);
                        w.WriteLine(text);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the log files last written more than 30 days ago.
        /// </summary>
        private static void DeleteLogs(Object sender, ElapsedEventArgs e)
        {
            // Only the folder of today's log path is scanned.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(GetLogFilePath()), "*.log"))
            {
                if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-30))
                {
                    File.Delete(file);
                }
            }
        }
    }
}
