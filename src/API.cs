/*
 * Connects to an Exactive-family instrument through an API assembly located via the registry. In
 * debug mode it instead starts a thread that makes up data. After Connect, instrument callbacks
 * keep systemMode, systemState, scanType, scanTypeInt and the latest profile spectrum current.
 * State changes and scan-order changes signal Program.dataChangeHappened so another thread can
 * react. The spectrum and spectrumID are replaced together under the static LockObject, which
 * readers must also take. Disconnect removes the subscriptions Connect made, using the stored
 * handler delegates.
 */
using System;
using System.IO;
using System.Timers;
using Microsoft.Win32;
using Thermo.Interfaces.InstrumentAccess_V1;
using Thermo.Interfaces.InstrumentAccess_V1.Control.Acquisition;
using Thermo.Interfaces.InstrumentAccess_V1.MsScanContainer;
using Thermo.Interfaces.ExactiveAccess_V1;
using Thermo.Interfaces.ExactiveAccess_V1.Control;
using System.Windows.Forms;
using Thermo.Interfaces.ExactiveAccess_V1.Control.Acquisition;
using System.Linq;
using System.Reflection;
using Timer = System.Timers.Timer;


namespace ThermoAddon
{
    public class API
    {
        /// <summary>
        /// When true, Connect and Disconnect skip the instrument entirely and drive the simulation
        /// thread instead, so it must be set before Connect.
        /// </summary>
        public bool debugMode = false;
        private System.Threading.Thread simulationThread;
        public IExactiveInstrumentAccess InstrumentInstance { get; set; }
        /// <summary>
        /// Static, so it guards spectra and spectrumID across every API instance; a reader that
        /// copies spectra under it also gets the matching spectrumID.
        /// </summary>
        public static object LockObject = new object();
        /// <summary>
        /// Only set when the loaded object is not an IInstrumentAccessContainer; other Connect
        /// failures are only logged.
        /// </summary>
        public string error;

        public IInstrumentAccessContainer Container { get; set; }

        /// <summary>
        /// Valid only after a non-debug Connect has set InstrumentInstance; before that, reading it
        /// throws because InstrumentInstance is null.
        /// </summary>
        public IExactiveControl Control
        {
            get
            {
                return this.InstrumentInstance.Control;
            }
        }

        public IExactiveAcquisition Acquisition
        {
            get
            {
                return this.Control.Acquisition;
            }
        }

        public SystemMode systemMode;
        public InstrumentState systemState;

        /// <summary>
        /// Holds the raw MSOrder text of the last scan seen, such as Ms2; scanTypeInt is its
        /// ScanType number, 2 for Ms2 and 1 for any other text.
        /// </summary>
        public string scanType;
        public int scanTypeInt;
        public SpectraData spectra;
        /// <summary>
        /// Incremented once per profile spectrum stored by ScanContainer_ScanArrived, so a reader
        /// can compare it with the value from its last look to tell whether spectra changed.
        /// </summary>
        public uint spectrumID = 0;

        /// <summary>
        /// Simulated data every 400 ms: each pass picks Ms with a one-in-four chance and otherwise
        /// Ms2. It moves to StandBy/Ready or to Operate/Acquiring, each with a one-in-ten chance.
        /// The spectrum always has 100 points at m/z 150 to 249, with intensity i*100*scale for
        /// scale from 1 to 9, so the top point reaches 9900*scale. spectrumID is never bumped here.
        /// </summary>
        private void debugThread()
        {
            Random rnd = new Random();

            while (true)
            {
                System.Threading.Thread.Sleep(400);
                int scale = rnd.Next(1, 10);
                int scanRoll = rnd.Next(1, 5);
                string newScanType = "Ms2";
                int newScanTypeInt = Convert.ToInt32(ScanType.MS2);
                if (scanRoll == 3)
                {
                    newScanType = "Ms";
                    newScanTypeInt = Convert.ToInt32(ScanType.MS1);
                }
                int stateRoll = rnd.Next(0,10);
                // Both checks use the same roll, so at most one state change happens per pass, and
                // only those passes signal dataChangeHappened; scan-type changes made here never
                // signal.
                if (stateRoll == 5)
                {
                    systemMode = SystemMode.StandBy;
                    systemState = InstrumentState.Ready;
                    Program.dataChangeHappened.Set();
                }
                if (stateRoll == 7)
                {
                    systemMode = SystemMode.Operate;
                    systemState = InstrumentState.Acquiring;
                    Program.dataChangeHappened.Set();
                }
                scanType = newScanType;
                scanTypeInt = newScanTypeInt;
                SpectraData spe = new SpectraData();
                spe.count = 100;
                spe.mz = new double[spe.count];
                spe.intensity = new double[spe.count];
                for (int i = 0; i < spe.count; i++)
                {
                    spe.mz[i] = 150 + i;
                    spe.intensity[i] = i * 100 * scale;

                }
                // A fresh SpectraData with new arrays is built outside the lock and only the
                // assignment is locked, so a copy a reader took earlier keeps its own arrays.
                lock (LockObject)
                {
                    spectra = spe;
                }
            }
        }

        /// <summary>
        /// Returns true once the first Exactive instrument is reached; with connectionCheck true it
        /// stops there, without subscribing to events or reading state.
        /// </summary>
        public bool Connect(bool connectionCheck)
        {
            if (debugMode)
            {
                System.Threading.Thread.Sleep(5000);
                simulationThread = new System.Threading.Thread(debugThread);
                simulationThread.Start();
                return true;
            }
            object obj = null;
            string assemblyLocation = "";
            string className = "";
            string instrumentName = "Thermo Exactive";
            string registryPath = @"SOFTWARE\Finnigan\Xcalibur\Devices\" + instrumentName;
            // The 64-bit registry view is read first and the 32-bit view second; when the key
            // exists in both, the 32-bit values overwrite the first ones, and both reads use the
            // same value names.
            using (RegistryKey registryTypeKey =  RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(registryPath))
            {
                
                if (registryTypeKey != null)
                {
                    assemblyLocation = (string)registryTypeKey.GetValue("ApiFileName_Clr2_32_V1");
                    className = (string)registryTypeKey.GetValue("ApiClassName_Clr2_32_V1");
                }
            }
            using (RegistryKey registryTypeKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32).OpenSubKey(registryPath))
            {

                if (registryTypeKey != null)
                {
                    assemblyLocation = (string)registryTypeKey.GetValue("ApiFileName_Clr2_32_V1");
                    className = (string)registryTypeKey.GetValue("ApiClassName_Clr2_32_V1");
                }
            }
            // A value that is missing from both views, or present but empty, ends the connection
            // attempt here.
            if (assemblyLocation == null || assemblyLocation == "" || className == null || className == "")
            {
                Logger.Log("No API information has been gathered from the registry");
                return false;
            }
            try
            {
                // The working directory is switched to the API assembly's folder only while it
                // loads and is put back in the finally block; a failure to restore it is ignored
                // so it cannot replace the load result.
                string currentDirectory = Directory.GetCurrentDirectory();
                try
                {
                    Directory.SetCurrentDirectory(Path.GetDirectoryName(assemblyLocation));
                    // CreateInstance returns null when no type of that name exists, which the cast
                    // check below then rejects.
                    obj = Assembly.LoadFrom(assemblyLocation).CreateInstance(className);
                }
                finally
                {
                    try
                    {
                        Directory.SetCurrentDirectory(currentDirectory);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Cannot create an object of the API: " + ex.ToString());
                return false;
            }
            this.Container = (obj as IInstrumentAccessContainer);
            if (this.Container == null)
            {
                error = "Cannot cast the gotten API to the desired type.";
                Logger.Log("Cannot cast the gotten API to the desired type.");
                return false;
            }
            IInstrumentAccess instrument = this.Container.Get(1); // first instrument
            if (instrument == null)
            {
                Logger.Log("Cannot access the first instrument");
                return false;
            }

            this.InstrumentInstance = (instrument as IExactiveInstrumentAccess);
            if (this.InstrumentInstance == null)
            {
                Logger.Log("The first instrument is not of the Exactive family");
                return false;
            }

            if (connectionCheck)
            {
                Logger.Log("Connection check exit");
                return true;
            }

            // Subscribe to State Changed events
            stateEvent = new EventHandler<StateChangedEventArgs>(this.Acquisition_StateChanged);
            // The handler is kept in stateEvent so Disconnect can remove the very same delegate.
            this.Acquisition.StateChanged += stateEvent;

            // Seeds systemMode and systemState right away instead of waiting for the first
            // StateChanged callback.
            IState currSysState = Acquisition.State;
            systemMode = currSysState.SystemMode;
            systemState = currSysState.SystemState;

            IMsScanContainer scanContainer = this.InstrumentInstance.GetMsScanContainer(0);
            scanEvent = new EventHandler<MsScanEventArgs>(this.ScanContainer_ScanArrived);
            scanContainer.MsScanArrived += scanEvent;

            // The last scan already in the container seeds scanType and scanTypeInt; unlike the
            // scan handler, this neither signals dataChangeHappened nor stores a spectrum.
            IMsScan lastScan = scanContainer.GetLastMsScan();
            if (lastScan != null)
            {
                if (lastScan.CommonInformation.TryGetValue("MSOrder", out string scanOrder))
                {
                    if (scanOrder != scanType)
                    {
                        scanType = scanOrder;
                        if (scanType == "Ms2")
                        {
                            scanTypeInt = Convert.ToInt32(ScanType.MS2);
                        } else
                        {
                            scanTypeInt = Convert.ToInt32(ScanType.MS1);
                        }
                    }
                }
            }
            return true;
        }

        private EventHandler<StateChangedEventArgs> stateEvent;
        private EventHandler<MsScanEventArgs> scanEvent;

        // PUBLIC FUNCTIONS
        public void Disconnect()
        {
            // In debug mode only the simulation thread is stopped, since no instrument
            // subscriptions were made.
            if (debugMode)
            {
                simulationThread.Abort();
                return;
            }
            // Unsubscribe the state change event to allow garbage collection of this Instrument API object instance.
            this.Acquisition.StateChanged -= stateEvent;
            // Fetches container 0 again, the same index Connect subscribed on, so the stored
            // scanEvent is removed from it.
            IMsScanContainer scanContainer = this.InstrumentInstance.GetMsScanContainer(0);
            scanContainer.MsScanArrived -= scanEvent;
        }

        private void Acquisition_StateChanged(object sender, StateChangedEventArgs e)
        {
            // Both fields are copied from the event's state, and dataChangeHappened is signalled
            // on every call, even when the values did not change.
            IState currSysState = e.State;
            systemMode = currSysState.SystemMode;
            systemState = currSysState.SystemState;
            Program.dataChangeHappened.Set();
        }

        private void ScanContainer_ScanArrived(object sender, MsScanEventArgs e)
        {
            // The scan is disposed at the end of the using block, so everything needed from it is
            // copied out before then.
            using (IMsScan scan = e.GetScan())
            {
                Logger.Log("new scan");
                Logger.Log(scan.ToString());
                Logger.Log(scan.SpecificInformation.ToString());
                // A scan without an MSOrder entry leaves the scan type as it was; the signal fires
                // only when the text differs from the stored one, for example Ms followed by Ms2.
                if (scan.CommonInformation.TryGetValue("MSOrder", out string scanOrder))
                {
                    if (scanOrder != scanType)
                    {
                        scanType = scanOrder;
                        if (scanType == "Ms2")
                        {
                            scanTypeInt = Convert.ToInt32(ScanType.MS2);
                        }
                        else
                        {
                            scanTypeInt = Convert.ToInt32(ScanType.MS1);
                        }
                        Program.dataChangeHappened.Set();
                    }
                }
                // Only profile scans update the spectrum: the arrays are sized from ProfileCount
                // and filled by GetProfileData, then the spectrum and the incremented spectrumID
                // are published together under LockObject.
                if (scan.HasProfileInformation)
                {
                    SpectraData spe = new SpectraData();
                    spe.count = scan.ProfileCount.Value;
                    spe.mz = new double[spe.count];
                    spe.intensity = new double[spe.count];
                    scan.GetProfileData(ref spe.mz, ref spe.intensity);
                    lock (LockObject)
                    {
                        spectra = spe;
                        spectrumID++;
                    }
                }
            }
        }
    }
}
