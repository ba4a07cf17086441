// Stand-in for the instrument and its maker's API, which are a device and a host program and are
// not rebuilt here. Running this exe registers it in the registry the way the instrument PC does,
// so API.Connect loads it unchanged. The instrument follows the text file named by the environment
// variable INSTRUMENT_FEED and turns each of its lines, those already there and those appended
// later, into what the instrument would report:
//   state <SystemMode> <InstrumentState>   e.g. "state Operate Acquiring": StateChanged is raised
//   scan <MSOrder> <mz>:<intensity> ...    e.g. "scan Ms2 150.5:1000 151:2000": MsScanArrived is raised
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Thermo.Interfaces.ExactiveAccess_V1;
using Thermo.Interfaces.ExactiveAccess_V1.Control;
using Thermo.Interfaces.ExactiveAccess_V1.Control.Acquisition;
using Thermo.Interfaces.InstrumentAccess_V1;
using Thermo.Interfaces.InstrumentAccess_V1.Control.Acquisition;
using Thermo.Interfaces.InstrumentAccess_V1.MsScanContainer;

namespace Instrument
{
    public static class Program
    {
        public const string RegistryKeyName = @"SOFTWARE\Finnigan\Xcalibur\Devices\Thermo Exactive";

        public static void Main()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryKeyName))
            {
                key.SetValue("ApiFileName_Clr2_32_V1", typeof(Program).Assembly.Location);
                key.SetValue("ApiClassName_Clr2_32_V1", typeof(InstrumentContainer).FullName);
            }
            Console.WriteLine("Stand-in instrument registered: " + typeof(Program).Assembly.Location);
        }
    }

    public class InstrumentContainer : IInstrumentAccessContainer
    {
        private readonly Instrument instrument = new Instrument(Environment.GetEnvironmentVariable("INSTRUMENT_FEED"));

        public IInstrumentAccess Get(int index)
        {
            return index == 1 ? instrument : null;
        }
    }

    internal class Instrument : IExactiveInstrumentAccess, IExactiveControl, IExactiveAcquisition, IMsScanContainer
    {
        public Instrument(string feed)
        {
            if (!string.IsNullOrEmpty(feed))
            {
                new Thread(() => Follow(feed)) { IsBackground = true }.Start();
            }
        }

        public event EventHandler<StateChangedEventArgs> StateChanged;
        public event EventHandler<MsScanEventArgs> MsScanArrived;

        public IExactiveControl Control { get { return this; } }
        public IExactiveAcquisition Acquisition { get { return this; } }
        public IState State { get { return new InstrumentStatus(SystemMode, SystemState); } }
        public SystemMode SystemMode { get; private set; }
        public InstrumentState SystemState { get; private set; }
        private IMsScan lastScan;

        public IMsScanContainer GetMsScanContainer(int index)
        {
            return this;
        }

        public IMsScan GetLastMsScan()
        {
            return lastScan;
        }

        /// <summary>
        /// Reads the feed from its start and then waits for appended lines, as tail -f does.
        /// </summary>
        private void Follow(string feed)
        {
            while (!File.Exists(feed))
            {
                Thread.Sleep(200);
            }
            using (var reader = new StreamReader(new FileStream(feed, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                var line = new StringBuilder();
                while (true)
                {
                    int c = reader.Read();
                    if (c < 0)
                    {
                        Thread.Sleep(100);
                    }
                    else if (c == '\n')
                    {
                        Apply(line.ToString().Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries));
                        line.Clear();
                    }
                    else
                    {
                        line.Append((char)c);
                    }
                }
            }
        }

        private void Apply(string[] words)
        {
            try
            {
                if (words.Length == 3 && words[0] == "state")
                {
                    SystemMode = (SystemMode)Enum.Parse(typeof(SystemMode), words[1]);
                    SystemState = (InstrumentState)Enum.Parse(typeof(InstrumentState), words[2]);
                    StateChanged?.Invoke(this, new StateChangedEventArgs(State));
                }
                else if (words.Length >= 2 && words[0] == "scan")
                {
                    double[][] points = words.Skip(2).Select(p => p.Split(':').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();
                    lastScan = new Scan(words[1], points.Select(p => p[0]).ToArray(), points.Select(p => p[1]).ToArray());
                    MsScanArrived?.Invoke(this, new MsScanEventArgs(lastScan));
                }
                else if (words.Length > 0)
                {
                    Console.Error.WriteLine("Stand-in instrument: unknown feed line: " + string.Join(" ", words));
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                Console.Error.WriteLine("Stand-in instrument: bad feed line: " + string.Join(" ", words) + ": " + e.Message);
            }
        }
    }

    internal class InstrumentStatus : IState
    {
        public InstrumentStatus(SystemMode mode, InstrumentState state)
        {
            SystemMode = mode;
            SystemState = state;
        }

        public SystemMode SystemMode { get; private set; }
        public InstrumentState SystemState { get; private set; }
    }

    internal class Scan : IMsScan
    {
        private readonly double[] masses;
        private readonly double[] intensities;

        public Scan(string msOrder, double[] masses, double[] intensities)
        {
            CommonInformation = new Dictionary<string, string> { { "MSOrder", msOrder } };
            SpecificInformation = new Dictionary<string, string>();
            this.masses = masses;
            this.intensities = intensities;
        }

        public IDictionary<string, string> CommonInformation { get; private set; }
        public IDictionary<string, string> SpecificInformation { get; private set; }
        public bool HasProfileInformation { get { return true; } }
        public int? ProfileCount { get { return masses.Length; } }

        public void GetProfileData(ref double[] masses, ref double[] intensities)
        {
            Array.Copy(this.masses, masses, this.masses.Length);
            Array.Copy(this.intensities, intensities, this.intensities.Length);
        }

        public void Dispose()
        {
        }
    }
}
