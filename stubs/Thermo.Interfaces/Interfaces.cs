// Stand-in for the instrument maker's API interfaces, which no registry serves: only the types and
// members that src/API.cs uses, written from its calls. The instrument's own API implements them
// on the instrument PC; here stubs/Instrument does.
using System;
using System.Collections.Generic;
using Thermo.Interfaces.ExactiveAccess_V1.Control;
using Thermo.Interfaces.InstrumentAccess_V1;
using Thermo.Interfaces.ExactiveAccess_V1.Control.Acquisition;
using Thermo.Interfaces.InstrumentAccess_V1.Control.Acquisition;
using Thermo.Interfaces.InstrumentAccess_V1.MsScanContainer;

namespace Thermo.Interfaces.InstrumentAccess_V1
{
    public interface IInstrumentAccessContainer
    {
        IInstrumentAccess Get(int index);
    }

    public interface IInstrumentAccess
    {
    }
}

namespace Thermo.Interfaces.InstrumentAccess_V1.Control.Acquisition
{
    public enum SystemMode
    {
        StandBy,
        Operate
    }

    public enum InstrumentState
    {
        Ready,
        Acquiring
    }

    public interface IState
    {
        SystemMode SystemMode { get; }
        InstrumentState SystemState { get; }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(IState state)
        {
            State = state;
        }

        public IState State { get; private set; }
    }
}

namespace Thermo.Interfaces.InstrumentAccess_V1.MsScanContainer
{
    public interface IMsScan : IDisposable
    {
        IDictionary<string, string> CommonInformation { get; }
        IDictionary<string, string> SpecificInformation { get; }
        bool HasProfileInformation { get; }
        int? ProfileCount { get; }
        void GetProfileData(ref double[] masses, ref double[] intensities);
    }

    public class MsScanEventArgs : EventArgs
    {
        private readonly IMsScan scan;

        public MsScanEventArgs(IMsScan scan)
        {
            this.scan = scan;
        }

        public IMsScan GetScan()
        {
            return scan;
        }
    }

    public interface IMsScanContainer
    {
        event EventHandler<MsScanEventArgs> MsScanArrived;
        IMsScan GetLastMsScan();
    }
}

namespace Thermo.Interfaces.ExactiveAccess_V1
{
    public interface IExactiveInstrumentAccess : IInstrumentAccess
    {
        IExactiveControl Control { get; }
        IMsScanContainer GetMsScanContainer(int index);
    }
}

namespace Thermo.Interfaces.ExactiveAccess_V1.Control
{
    public interface IExactiveControl
    {
        IExactiveAcquisition Acquisition { get; }
    }
}

namespace Thermo.Interfaces.ExactiveAccess_V1.Control.Acquisition
{
    public interface IExactiveAcquisition
    {
        event EventHandler<StateChangedEventArgs> StateChanged;
        IState State { get; }
    }
}
