// Stand-in for the instrument maker's API assemblies, which are not rebuilt here: the types and
// members that the program calls, in their namespaces. SimulatedInstrument.cs plays the instrument.
using System;
using System.Collections.Generic;
using Thermo.Interfaces.ExplorisAccess_V1.Control.Acquisition;
using Thermo.Interfaces.ExplorisAccess_V1.MsScanContainer;
using Thermo.Interfaces.InstrumentAccess_V1.Control;
using Thermo.Interfaces.InstrumentAccess_V1.Control.Acquisition;
using Thermo.Interfaces.InstrumentAccess_V1.Control.Scans;
using Thermo.Interfaces.InstrumentAccess_V1.MsScanContainer;
using Thermo.Interfaces.SpectrumFormat_V1;

namespace Thermo.Interfaces.InstrumentAccess_V1
{
    public interface IInstrumentAccessContainer : IDisposable
    {
        bool ServiceConnected { get; }
        void StartOnlineAccess();
    }
}

namespace Thermo.Interfaces.ExplorisAccess_V1
{
    public interface IExplorisInstrumentAccessContainer : InstrumentAccess_V1.IInstrumentAccessContainer
    {
        IExplorisInstrumentAccess Get(int index);
    }

    public interface IExplorisInstrumentAccess
    {
        IControl Control { get; }
        IExplorisMsScanContainer GetMsScanContainer(int index);
    }
}

namespace Thermo.Interfaces.InstrumentAccess_V1.Control
{
    public interface IControl
    {
        IAcquisition Acquisition { get; }
        IScans GetScans(bool deferred);
    }
}

namespace Thermo.Interfaces.InstrumentAccess_V1.Control.Acquisition
{
    public interface IAcquisition
    {
        event EventHandler<ExplorisAcquisitionOpeningEventArgs> AcquisitionStreamOpening;
        event EventHandler AcquisitionStreamClosing;
    }
}

namespace Thermo.Interfaces.ExplorisAccess_V1.Control.Acquisition
{
    public class ExplorisAcquisitionOpeningEventArgs : EventArgs
    {
        public ExplorisAcquisitionOpeningEventArgs(IDictionary<string, string> startingInformation)
        {
            StartingInformation = startingInformation;
        }

        public IDictionary<string, string> StartingInformation { get; }
    }
}

namespace Thermo.Interfaces.InstrumentAccess_V1.Control.Scans
{
    public interface IScans : IDisposable
    {
        event EventHandler CanAcceptNextCustomScan;
        ICustomScan CreateCustomScan();
        bool SetCustomScan(ICustomScan cs);
    }

    public interface ICustomScan
    {
        long RunningNumber { get; set; }
        IDictionary<string, string> Values { get; }
    }
}

namespace Thermo.Interfaces.ExplorisAccess_V1.MsScanContainer
{
    public interface IExplorisMsScanContainer
    {
        event EventHandler<MsScanEventArgs> MsScanArrived;
    }
}

namespace Thermo.Interfaces.InstrumentAccess_V1.MsScanContainer
{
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

    public interface IMsScan : IDisposable
    {
        IDictionary<string, string> Header { get; }
        IEnumerable<ICentroid> Centroids { get; }
        IEnumerable<INoiseNode> NoiseBand { get; }
    }

    public interface INoiseNode
    {
        double Intensity { get; }
    }
}

namespace Thermo.Interfaces.SpectrumFormat_V1
{
    public interface ICentroid
    {
        double Mz { get; }
        int? Charge { get; }
        double Intensity { get; }
        double Resolution { get; }
    }
}

namespace Thermo.TNG.Factory
{
    public static class Factory<T>
    {
        public static T Create()
        {
            // Every T gets a new simulated instrument cast through object, where the library's
            // factory gives a client of the instrument service; a T the simulator does not
            // implement throws InvalidCastException.
            return (T)(object)new SimulatedInstrument();
        }
    }
}
