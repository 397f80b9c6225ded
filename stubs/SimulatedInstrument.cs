// Stand-in for the instrument, which is not rebuilt here: it plays one acquisition from a plain
// text file, the one that EXPLORIS_ACQUISITION names, else Acquisition.txt beside the build.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Thermo.Interfaces.ExplorisAccess_V1;
using Thermo.Interfaces.ExplorisAccess_V1.Control.Acquisition;
using Thermo.Interfaces.ExplorisAccess_V1.MsScanContainer;
using Thermo.Interfaces.InstrumentAccess_V1.Control;
using Thermo.Interfaces.InstrumentAccess_V1.Control.Acquisition;
using Thermo.Interfaces.InstrumentAccess_V1.Control.Scans;
using Thermo.Interfaces.InstrumentAccess_V1.MsScanContainer;
using Thermo.Interfaces.SpectrumFormat_V1;

namespace Thermo.TNG.Factory
{
    class SimulatedInstrument : IExplorisInstrumentAccessContainer, IExplorisInstrumentAccess, IControl, IAcquisition, IScans, IExplorisMsScanContainer
    {
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        private readonly List<Compound> compounds = new List<Compound>();
        private readonly ConcurrentQueue<ICustomScan> customScans = new ConcurrentQueue<ICustomScan>();
        private EventHandler<MsScanEventArgs> msScanArrived;
        private bool started;
        private volatile bool stopped;

        public SimulatedInstrument()
        {
            string file = Environment.GetEnvironmentVariable("EXPLORIS_ACQUISITION") ?? Path.Combine(AppContext.BaseDirectory, "Acquisition.txt");
            foreach (string line in File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                if (line.Contains('='))
                {
                    string[] pair = line.Split('=', 2);
                    settings[pair[0].Trim()] = pair[1].Trim();
                    continue;
                }
                string[] columns = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                int charge = int.Parse(columns[1]);
                compounds.Add(new Compound
                {
                    Peak = new Peak(double.Parse(columns[0]), charge == 0 ? (int?)null : charge, double.Parse(columns[2])),
                    First = int.Parse(columns[3]),
                    Last = int.Parse(columns[4]),
                    Fragments = columns.Skip(5).Select(f => f.Split(':')).Select(f => new Peak(double.Parse(f[0]), null, double.Parse(f[1]))).ToList()
                });
            }
        }

        public event EventHandler<ExplorisAcquisitionOpeningEventArgs> AcquisitionStreamOpening;
        public event EventHandler AcquisitionStreamClosing;
        public event EventHandler CanAcceptNextCustomScan;
        public event EventHandler<MsScanEventArgs> MsScanArrived
        {
            add
            {
                msScanArrived += value;
                // Playback begins when the first handler subscribes; a real instrument streams
                // scans independently of subscriptions.
                if (!started)
                {
                    started = true;
                    new Thread(Play) { IsBackground = true }.Start();
                }
            }
            remove
            {
                msScanArrived -= value;
            }
        }

        public bool ServiceConnected { get; private set; }
        public IControl Control { get { return this; } }
        public IAcquisition Acquisition { get { return this; } }

        /// <summary>
        /// Connects at once here, whereas the real container turns connected only after reaching a
        /// running instrument service, so CheckApi never waits.
        /// </summary>
        public void StartOnlineAccess()
        {
            ServiceConnected = true;
        }

        public IExplorisInstrumentAccess Get(int index)
        {
            return this;
        }

        public IExplorisMsScanContainer GetMsScanContainer(int index)
        {
            return this;
        }

        public IScans GetScans(bool deferred)
        {
            return this;
        }

        public ICustomScan CreateCustomScan()
        {
            return new CustomScan();
        }

        public bool SetCustomScan(ICustomScan cs)
        {
            customScans.Enqueue(cs);
            return true;
        }

        public void Dispose()
        {
            stopped = true;
        }

        private void Play()
        {
            AcquisitionStreamOpening?.Invoke(this, new ExplorisAcquisitionOpeningEventArgs(new Dictionary<string, string> { { "RawFileName", settings["RawFileName"] } }));
            int scan_number = 0;
            for (int full_scan = 1; full_scan <= int.Parse(settings["FullScans"]) && !stopped; full_scan++)
            {
                List<Compound> eluting = compounds.Where(c => c.First <= full_scan && full_scan <= c.Last).ToList();
                Raise(++scan_number, "MS", "2000", eluting.Select(c => c.Peak));
                int custom_scans = settings.ContainsKey("CustomScansPerFullScan") ? int.Parse(settings["CustomScansPerFullScan"]) : int.MaxValue;
                while (!stopped && custom_scans-- > 0 && customScans.TryDequeue(out ICustomScan custom))
                {
                    Console.WriteLine("Custom scan {0}: MsxInjectRanges {1} LastMass {2}", custom.RunningNumber, custom.Values["MsxInjectRanges"], custom.Values["LastMass"]);
                    double first_mass = double.Parse(custom.Values["FirstMass"]);
                    double last_mass = double.Parse(custom.Values["LastMass"]);
                    List<double[]> windows = Regex.Matches(custom.Values["MsxInjectRanges"], @"\(([^,()]+),([^,()]+)\)")
                        .Select(m => new[] { double.Parse(m.Groups[1].Value), double.Parse(m.Groups[2].Value) }).ToList();
                    IEnumerable<Peak> fragments = eluting.Where(c => windows.Any(w => w[0] <= c.Peak.Mz && c.Peak.Mz <= w[1]))
                        .SelectMany(c => c.Fragments).Where(f => first_mass <= f.Mz && f.Mz <= last_mass);
                    Raise(++scan_number, "MS2", custom.Values["LastMass"], fragments);
                    CanAcceptNextCustomScan?.Invoke(this, EventArgs.Empty);
                }
                Thread.Sleep(int.Parse(settings["ScanInterval"]));
            }
            AcquisitionStreamClosing?.Invoke(this, EventArgs.Empty);
        }

        private void Raise(int scan_number, string ms_order, string high_mass, IEnumerable<Peak> centroids)
        {
            Dictionary<string, string> header = new Dictionary<string, string> { { "MSOrder", ms_order }, { "Scan", scan_number.ToString() }, { "HighMass", high_mass } };
            // The noise band is two nodes at m/z 0 with the fixed Noise intensity, whereas real
            // scans carry a noise band across the mass range.
            Peak noise = new Peak(0, null, double.Parse(settings["Noise"]));
            msScanArrived?.Invoke(this, new MsScanEventArgs(new Scan { Header = header, Centroids = centroids.ToList(), NoiseBand = new[] { noise, noise } }));
        }

        class Compound
        {
            public Peak Peak;
            public int First;
            public int Last;
            public List<Peak> Fragments;
        }

        class Peak : ICentroid, INoiseNode
        {
            public Peak(double mz, int? charge, double intensity)
            {
                Mz = mz;
                Charge = charge;
                Intensity = intensity;
            }

            public double Mz { get; }
            public int? Charge { get; }
            public double Intensity { get; }
            /// <summary>
            /// Resolution is fixed at 60000 for every peak here; real centroids report each peak's
            /// measured resolution.
            /// </summary>
            public double Resolution { get { return 60000; } }
        }

        class Scan : IMsScan
        {
            public IDictionary<string, string> Header { get; set; }
            public IEnumerable<ICentroid> Centroids { get; set; }
            public IEnumerable<INoiseNode> NoiseBand { get; set; }

            public void Dispose()
            {
            }
        }

        class CustomScan : ICustomScan
        {
            public long RunningNumber { get; set; }
            public IDictionary<string, string> Values { get; } = new Dictionary<string, string>();
        }
    }
}
