/*
 * Runs one targeted acquisition session on an Exploris instrument through its instrument API: it
 * writes the settings and inclusion list to a timestamped log, subscribes to scan and acquisition
 * events, and blocks for the configured runtime. Each full scan is screened against the inclusion
 * list by retention time, m/z within a ppm window, charge, signal-to-noise and intensity, and all
 * ions that pass are packed into one multiplexed MS2 custom scan. When a later non-MS scan arrives
 * whose HighMass equals that custom scan's LastMass, its fragments are scored. Each success gets a
 * follow-up custom scan around Triggered_mass, and each failure raises a per-ion counter that
 * leads to a timed exclusion. Custom scans are either handed to the instrument at once or queued
 * under a lock until the instrument raises CanAcceptNextCustomScan. Full-scan centroids are kept
 * per scan and written, when the acquisition stream closes, to a second file named after the raw
 * file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Linq;
using Thermo.Interfaces.ExplorisAccess_V1;
using Thermo.Interfaces.ExplorisAccess_V1.Control.Acquisition;
using Thermo.Interfaces.ExplorisAccess_V1.MsScanContainer;
using Thermo.Interfaces.InstrumentAccess_V1.Control;
using Thermo.Interfaces.InstrumentAccess_V1.Control.Scans;
using Thermo.Interfaces.InstrumentAccess_V1.MsScanContainer;
using Thermo.Interfaces.InstrumentAccess_V1;
using Thermo.Interfaces.InstrumentAccess_V1.Control.Acquisition;

namespace Moonshot_1_3_RenneLorging
{
    /// <summary>
    /// Event handlers and the placement code share the fields below, and the placement flag and
    /// queue are only touched under _locker.
    /// </summary>
    class DataReceiver
    {
        /// <summary>
        /// Held by reference and mutated: the scan handlers write each ion's exclusion,
        /// failure-count and success state back into these objects.
        /// </summary>
        private List<IncludedIon> m_inclusion_list;
        private bool check_for_RT;
        /// <summary>
        /// Relative tolerance in parts per million, used for both precursor and fragment matching;
        /// the constructor overwrites this default.
        /// </summary>
        private double ppm = 50;
        /// <summary>
        /// Collects the ions for the msx scan being built; PlaceScanForMS2_with_msx hands the list
        /// to ions_sent and replaces it with a fresh one, so it is empty between calls.
        /// </summary>
        private List<IncludedIon> ions_to_analyze = new List<IncludedIon>();
        /// <summary>
        /// True after an msx scan is created and until ions_sent empties; it gates result matching
        /// in Orbitrap_MsScanArrived.
        /// </summary>
        private bool custom_scan_sent;
        /// <summary>
        /// Started here but restarted at the first full scan, so retention times are measured from
        /// that scan, not from construction.
        /// </summary>
        private Stopwatch run_time = Stopwatch.StartNew();
        /// <summary>
        /// Path of the run log, set in DoJob and appended to by every Output_to_file call, so DoJob
        /// must set it before any handler writes.
        /// </summary>
        private string filename = "";
        /// <summary>
        /// Path of the per-raw-file centroid dump; it is set when the acquisition stream opens and
        /// used when it closes.
        /// </summary>
        private string rf_filename = "";
        private MS2Settings mS2Settings;
        /// <summary>
        /// Full-scan centroids keyed by "Scan" plus the scan-number header, e.g. "Scan42"; cleared
        /// at each stream opening and dumped at each stream closing.
        /// </summary>
        private Dictionary<string, List<Thermo.Interfaces.SpectrumFormat_V1.ICentroid>> rf_precursors = new Dictionary<string, List<Thermo.Interfaces.SpectrumFormat_V1.ICentroid>>();
        /// <summary>
        /// Upper cap on every LastMass value computed for custom scans.
        /// </summary>
        private float max_last_mass = 8000;
        /// <summary>
        /// Wait time in milliseconds for DoJob; the constructor replaces this 10-minute default.
        /// </summary>
        private int runtime = 10 * 60 * 1000;
        /// <summary>
        /// When false, any centroid in the ppm window passes Check_mass_charge without the charge,
        /// S/N or intensity tests.
        /// </summary>
        private bool check_for_charge = true;
        private bool stopwatch_started;
        private String path;
        /// <summary>
        /// Guards m_canPlaceCustomScanDirectly and m_scansToBePlaced, which are touched both by the
        /// scan-placement code and by the CanAcceptNextCustomScan handler.
        /// </summary>
        private readonly Object _locker = new object();
        /// <summary>
        /// RunningNumber for the next custom scan; it is post-incremented per scan, so numbers
        /// start at 1 and rise by one.
        /// </summary>
        private Int32 m_outgoingScanId = 1;
        /// <summary>
        /// True when the instrument can take a custom scan now. It is cleared after a direct
        /// placement and set again only by the CanAcceptNextCustomScan handler when its queue is
        /// empty.
        /// </summary>
        private bool m_canPlaceCustomScanDirectly = true;
        private IScans m_scans;
        /// <summary>
        /// First-in, first-out queue of custom scans created while the instrument was busy; one is
        /// drained per CanAcceptNextCustomScan event.
        /// </summary>
        private List<ICustomScan> m_scansToBePlaced = new List<ICustomScan>();
        /// <summary>
        /// Parallel to ions_sent: entry i is the LastMass of the i-th pending msx scan, entry i of
        /// ions_sent holds the ions it targeted, and both lists are trimmed together.
        /// </summary>
        private List<double> last_masses_sent = new List<double>();
        private List<List<IncludedIon>> ions_sent = new List<List<IncludedIon>>();


        /// <summary>
        /// imported_time is in minutes and is rounded up to whole minutes before conversion, e.g.
        /// 12.3 becomes 13 and runtime becomes 780000 ms. A null imported_path leaves path null.
        /// </summary>
        internal DataReceiver(List<IncludedIon> imported_inclusion, MS2Settings imported_ms2Settings, string imported_path, double imported_ppm, double imported_time, bool imported_match_rt)
        {
            m_inclusion_list = imported_inclusion;
            mS2Settings = imported_ms2Settings;
            if (imported_path != null)
            {
                path = imported_path;
            }
            ppm = imported_ppm;
            runtime = Convert.ToInt32(Math.Ceiling(imported_time) * 60 * 1000);
            check_for_RT = imported_match_rt;
            Console.WriteLine("The PPM is: {0}", ppm);
            Console.WriteLine("The runtime is: {0}", imported_time);
            Console.WriteLine("*************METHOD STARTING*************");
        }

        /// <summary>
        /// Writes the session header to the log, then opens the instrument connection, wires the
        /// four event handlers, blocks this thread for runtime milliseconds and unhooks the
        /// handlers in reverse order. m_scans must be assigned before the handlers are attached,
        /// because they place scans through it.
        /// </summary>
        internal void DoJob()
        {
            filename = "C:\\ProgramData\\Thermo\\Exploris\\instrument\\Moonshot\\";
            System.IO.Directory.CreateDirectory(filename);
            // The name carries the time only to the minute, so two sessions started in the same
            // minute share a name, and the non-append StreamWriter below overwrites the earlier
            // file.
            filename += DateTime.Now.ToString("yyyy'_'M'_'d'_'HH'_'mm");
            filename += " Moonshot Workflow.txt";
            using (StreamWriter sw = new StreamWriter(filename))
            {
                sw.WriteLine("Moonshot Started: " + DateTime.Now.ToString("yyyy'_'M'_'d'_'h'_'m'_'ss"));
                sw.WriteLine();
                //This next section will output the settings used in Moonshot. 
                sw.WriteLine("SETTINGS USED");
                sw.WriteLine("The PPM is: {0}", ppm);
                sw.WriteLine("The runtime is: {0}", runtime/60000);
                sw.WriteLine("Retention time check is: {0}", check_for_RT);
                sw.WriteLine("MS Intensity Threshold: {0}", mS2Settings.MS_intensity_check);
                sw.WriteLine("AGC Target: {0}", mS2Settings.AGC);
                sw.WriteLine("Maximum IT: {0}", mS2Settings.Max_IT);
                sw.WriteLine("Dynamic Exclusion: {0}", mS2Settings.Dynamic_exclusion);
                sw.WriteLine("Endo Only: {0}", mS2Settings.EndoOnly);
                sw.WriteLine("Independent Params: {0}", mS2Settings.IndepententParam);
                if (mS2Settings.IndepententParam)
                {
                    sw.WriteLine("Endo AGC: {0}", mS2Settings.EndoAGC);
                    sw.WriteLine("Endo Max IT: {0}", mS2Settings.EndoMaxIT);
                }
                else
                {
                    sw.WriteLine("Endo AGC: N/A");
                    sw.WriteLine("Endo Max IT: N/A");
                }
                sw.WriteLine();
                //This section outputs the contents of the inclusion list. 
                sw.WriteLine("INCLUSION TABLE UPLOADED");
                sw.WriteLine("Parent Mass\tParent Charge\tRetention Time Low\tRetention Time High\tTriggered Mass\tParent Ion Fragments");
                foreach (IncludedIon ion in m_inclusion_list)
                {
                    String fragments = "";
                    // Each fragment is followed by a tab, so each table row ends with a trailing
                    // tab.
                    foreach (double fragment in ion.Fragments)
                    {
                        fragments += fragment.ToString() + "\t";
                    }
                    sw.WriteLine(ion.Parent_mass.ToString() + "\t" + ion.Parent_charge.ToString() + "\t" + ion.RT_low.ToString() +
                                "\t" + ion.RT_high.ToString() + "\t" + ion.Triggered_mass.ToString() + "\t" + fragments);
                }
                sw.WriteLine();
                // The scan handlers append their records after this header through Output_to_file.
                sw.WriteLine("SCAN DATA");
            }
            //Create the connection with the Mass Spec
            using (var container = Connection.Get())
            {
                IExplorisInstrumentAccess api = container.Get(1);

                Connection.CheckApi(container, api, TimeSpan.FromSeconds(2));

                m_scans = api.Control.GetScans(false);
                try
                {
                    var msScanContainer = api.GetMsScanContainer(0);
                    

                    api.Control.Acquisition.AcquisitionStreamOpening += Orbitrap_AcquisitionStreamOpening;
                    api.Control.Acquisition.AcquisitionStreamClosing += Orbitrap_AcquisitionStreamClosing; //run when the acquisitionstream is closed (signals end of the method)
                    m_scans.CanAcceptNextCustomScan += M_scans_CanAcceptNextCustomScan;
                    msScanContainer.MsScanArrived += Orbitrap_MsScanArrived;
                    // A thread cannot finish while it waits on itself, so this waits out the full
                    // timeout; all work during the wait happens in the event handlers.
                    Thread.CurrentThread.Join(runtime); //Method paused until runtime has expired (which is set in the constructor)
                    msScanContainer.MsScanArrived -= Orbitrap_MsScanArrived;
                    m_scans.CanAcceptNextCustomScan -= M_scans_CanAcceptNextCustomScan;
                    api.Control.Acquisition.AcquisitionStreamClosing -= Orbitrap_AcquisitionStreamClosing;
                    api.Control.Acquisition.AcquisitionStreamOpening -= Orbitrap_AcquisitionStreamOpening;
                }
                finally
                {
                    // Disposal sits in finally, so the scans interface is released even if
                    // subscribing or the wait throws.
                    m_scans?.Dispose();
                }
            }
        }

        /// <summary>
        /// Full scans (MSOrder "MS") drive the inclusion screening and may place an msx scan; other
        /// scans may be the result of a pending msx scan. Header values arrive as strings and are
        /// null when a key is absent.
        /// </summary>
        private void Orbitrap_MsScanArrived(object sender, MsScanEventArgs e)
        {
            using(var scan = e.GetScan())
            {
                scan.Header.TryGetValue("MSOrder", out string MSOrder);
                scan.Header.TryGetValue("Scan", out string scan_number);
                scan.Header.TryGetValue("HighMass", out string highMass);

                //This segment will caclulate the noise band average for each mass spec
                double noise_sum = 0;
                // Sums each intensity divided by the count, which gives the mean, e.g. 100, 200
                // and 300 give 200. An empty noise band leaves the average at 0.
                foreach (var mass_noise in scan.NoiseBand)
                {
                    noise_sum += mass_noise.Intensity / scan.NoiseBand.Count();
                }

                //This segment determines what to do when a fullscan is detected
                if (MSOrder == "MS")
                {
                    // The first full scan of a run, or a later scan 1, restarts the clock and clears
                    // every ion's exclusion state.
                    if (!stopwatch_started || scan_number == "1")
                    {
                        run_time.Restart();
                        stopwatch_started = true;
                        foreach (IncludedIon ion in m_inclusion_list)
                        {
                            ion.Current_Exclusion = false;
                            ion.Exclusion_Expiration_time = 0;
                            ion.Failed_sn_checks = 0;
                            ion.Successful_Trigger = false;
                        }
                    }
                    double current_RT = run_time.ElapsedMilliseconds; //Will take the run time and convert it into minutes so that it can be compared to the RT from the inclusion file
                    // e.g. 90000 ms becomes 1.5 minutes.
                    current_RT /= 60000;
                    List<Thermo.Interfaces.SpectrumFormat_V1.ICentroid> precursorList = scan.Centroids.ToList();
                    List<IncludedIon> ions_to_fragment_with_msx = new List<IncludedIon>();
                    String key = "Scan" + scan_number;   //This is to set the string for the key that will be used in the rf_precursor dictionary.  
                    // Dictionary.Add throws on a repeated key, so each full-scan number must be
                    // new since the last stream opening cleared the dictionary.
                    rf_precursors.Add(key, precursorList);
                    foreach (IncludedIon ion in m_inclusion_list)
                    {
                        // This boolean determines if the m/z and charge of the precursor scan are within the tolerance of the inclusion list
                        bool passed_initial_checks = false;
                        //Add in a condition so that molecules that have failed three times in a row waiting period will be under a waiting period
                        if (ion.Failed_sn_checks >= 3) {
                            if (!ion.Current_Exclusion)
                            {
                                ion.Current_Exclusion = true;
                                // Expiration is the current RT plus Dynamic_exclusion divided by
                                // 60, e.g. RT 10.0 and Dynamic_exclusion 60 give 11.0. Until then
                                // the Failed_sn_checks < 3 test below skips the ion.
                                ion.Exclusion_Expiration_time = current_RT + mS2Settings.Dynamic_exclusion / 60;
                                Console.WriteLine("The following Ion was Excluded until {0}: Ion Mass - {1}", Math.Round(ion.Exclusion_Expiration_time,2).ToString(), ion.Parent_mass);
                                String output = "Ion " + ion.Parent_mass.ToString() + " is excluded until " + Math.Round(ion.Exclusion_Expiration_time,2).ToString();
                                Output_to_file(output);
                            }
                            else if (current_RT >= ion.Exclusion_Expiration_time)
                            {
                                String output = "RT: " + Math.Round(current_RT,2).ToString() + ": Ion " + ion.Parent_mass.ToString() + " no longer excluded";
                                Console.WriteLine(output);
                                Output_to_file(output);
                                // Resetting the count lets the ion be screened again in this same
                                // scan, because the next test is a separate if, not an else.
                                ion.Failed_sn_checks = 0;
                                ion.Current_Exclusion = false;
                            }
                        }
                        if (ion.Failed_sn_checks < 3)
                        {
                            // Mass, charge, S/N and intensity are checked only inside the RT
                            // window; outside it the ion is skipped for this scan without any
                            // change to its failure count.
                            bool RT_check = Check_RT(ion, current_RT);
                            if (RT_check)
                            {
                                passed_initial_checks = Check_mass_charge(ion, precursorList, noise_sum);
                            }
                            if (RT_check && passed_initial_checks)
                            {
                                Console.WriteLine("The ion {0} passed all checks for msx. It will be sent for analysis", ion.Parent_mass);
                                String output = "Scan number: " + scan_number + "\t" + ion.Parent_mass.ToString() + " was found" +
                                                "\tRetention Time: \t" + Math.Round(current_RT, 2).ToString();
                                Output_to_file(output);
                                ions_to_fragment_with_msx.Add(ion);
                            }
                        }
                    }
                    // All ions that pass in one full scan share a single msx scan.
                    if (ions_to_fragment_with_msx.Count()>0)
                    {
                        PlaceScanForMS2_with_msx(ions_to_fragment_with_msx);
                    }
                }
                
                // Any non-MS scan after a custom scan is checked, but only a scan whose HighMass
                // equals the LastMass of an msx scan still waiting is counted as its result.
                // Matching is by exact double equality of the parsed header value, read before
                // the MS check.
                if(custom_scan_sent && MSOrder != "MS")
                {
                    List<Thermo.Interfaces.SpectrumFormat_V1.ICentroid> precursorList = scan.Centroids.ToList();
                    // IndexOf returns the earliest pending entry with this LastMass, e.g. pending
                    // [1042, 1530, 1042] and HighMass 1042 give index 0.
                    int sent = last_masses_sent.IndexOf(Double.Parse(highMass));
                    if (sent >= 0)
                    {
                        Analyze_MSX_Scan(ions_sent[sent], precursorList,noise_sum,scan_number);
                        // The msx scans go out in order, so this result also ends the wait of any
                        // msx scan placed before it.
                        last_masses_sent.RemoveRange(0, sent + 1);
                        ions_sent.RemoveRange(0, sent + 1);
                        // Stays true while later msx scans are still pending.
                        custom_scan_sent = ions_sent.Count != 0;
                    }
                }
            }

        }

        /// <summary>
        /// Marks the end of a raw file in the log and writes this run's full-scan centroids to
        /// rf_filename. It relies on AcquisitionStreamOpening having set rf_filename, and the dump
        /// overwrites that file rather than appending.
        /// </summary>
        private void Orbitrap_AcquisitionStreamClosing(object sender, EventArgs e)
        {
            String output = "";
            Output_to_file(output);
            // Puts 11 '=' on each side of the text, the same width as the opening banner.
            for(int i = 0; i < 11; i++)
            {
                output += "=";
            }
            output += "END OF RAW FILE";
            for(int i = 0; i < 11; i++)
            {
                output += "=";
            }
            output += " \n";
            Output_to_file(output);
            Console.WriteLine("\n{0:HH:mm:ss,fff} {1}", DateTime.Now, "Acquisition stream closed (end of method)");
            Debug_output(rf_precursors, rf_filename);
        }

        /// <summary>
        /// Writes a banner with the full raw-file path to the log, derives rf_filename from the raw
        /// file's name and clears the previous run's centroids.
        /// </summary>
        private void Orbitrap_AcquisitionStreamOpening(object sender, ExplorisAcquisitionOpeningEventArgs e)
        {
            Console.WriteLine("\n{0:HH:mm:ss,fff} {1}", DateTime.Now, "Acquisition stream opens (start of method)");
            String output = "";
            for (int i = 0; i < 11; i++)
            {
                output += "=";
            }
            e.StartingInformation.TryGetValue("RawFileName", out string rfname);
            output += rfname;
            // Keeps the last path segment and drops its last four characters, e.g. "Sample01.raw"
            // becomes "Sample01", which is then placed after a minute-resolution timestamp in the
            // Moonshot folder.
            string[] rfname_parts = rfname.Split('\\');
            String raw_file_name = rfname_parts.Last();
            raw_file_name = raw_file_name.Remove(raw_file_name.Length - 4);
            rf_filename = "C:\\ProgramData\\Thermo\\Exploris\\instrument\\Moonshot\\";
            rf_filename += DateTime.Now.ToString("yyyy'_'M'_'d'_'HH'_'mm");
            rf_filename += " ";
            rf_filename += raw_file_name + ".txt";
            for (int i = 0; i < 11; i++)
            {
                output += "=";
            }
            output += " \n";
            Output_to_file(output);
            if (rf_precursors.Count() != 0)
            {
                rf_precursors.Clear();
            }
        }

        /// <summary>
        /// Runs when the instrument can take another custom scan. It places the oldest queued scan
        /// or, with nothing queued, records that the next scan may be placed directly. Holding
        /// _locker keeps the queue check and the flag update atomic against the placement code.
        /// </summary>
        private void M_scans_CanAcceptNextCustomScan(object sender, EventArgs e)
        {
            lock (_locker)
            {
                if (m_scansToBePlaced.Count == 0)
                {
                    m_canPlaceCustomScanDirectly = true;
                    return;
                }

                // Taking First and then RemoveAt(0) keeps first-in, first-out order.
                var scanToPlace = m_scansToBePlaced.First();
                m_scansToBePlaced.RemoveAt(0);
                m_scans.SetCustomScan(scanToPlace);
            }
        }

        /// <summary>
        /// e.g. RT_low 5 and RT_high 7 pass an RT of 6.2 but fail both 5 and 7.
        /// </summary>
        private Boolean Check_RT(IncludedIon inclusion_ion, double retention_time)
        {
            Boolean pass = false;
            // The bounds are strict, so an RT exactly equal to RT_low or RT_high fails. Both the
            // bounds and the RT are in minutes since the last stopwatch restart. With the check
            // off, every RT passes.
            if (!check_for_RT || inclusion_ion.RT_low < retention_time && inclusion_ion.RT_high > retention_time)
            {
                pass = true;
            }
            return pass;
        }

        /// <summary>
        /// Scans the full-scan centroids for one whose m/z lies strictly inside ±ppm of
        /// Parent_mass, e.g. 500 at 50 ppm gives (499.975, 500.025). The result is true if any
        /// centroid in that window passes, and a later centroid never resets it to false.
        /// </summary>
        private bool Check_mass_charge(IncludedIon inclusion_ion, List<Thermo.Interfaces.SpectrumFormat_V1.ICentroid> precursorList, double noise_level)
        {
            Boolean pass = false;
            foreach (Thermo.Interfaces.SpectrumFormat_V1.ICentroid inspection in precursorList)
            {
                double min_mz = -inclusion_ion.Parent_mass * ppm / 1000000 + inclusion_ion.Parent_mass;
                double max_mz = inclusion_ion.Parent_mass * ppm / 1000000 + inclusion_ion.Parent_mass;
                if (inspection.Mz > min_mz && inspection.Mz < max_mz)
                {
                     //After checking if the precursor is within the ppm range, the program will see if it is supposed to check the charges.  
                    if (check_for_charge)
                    {
                        double charge;
                        if (inspection.Charge != null)
                        {
                            // A centroid without a charge is treated as charge 1, so it can match
                            // only inclusion ions with Parent_charge 1.
                            charge = Convert.ToDouble(inspection.Charge);
                        }
                        else
                        {
                            charge = 1;
                        }
                        // S/N is the centroid intensity over the scan's average noise and must
                        // strictly exceed the ion's own SN_Threshold; the absolute intensity must
                        // reach MS_intensity_check.
                        if (charge == inclusion_ion.Parent_charge && (inspection.Intensity / noise_level) > inclusion_ion.SN_Threshold && inspection.Intensity >= mS2Settings.MS_intensity_check)
                        {
                            pass = true;
                        }
                    }
                    else
                    {
                        pass = true;
                    }
                }
            }
            return pass;
        }

        /// <summary>
        /// Builds one multiplexed MS2 custom scan with one isolation window per ion, logs its
        /// settings, and places or queues it. It also records the scan's LastMass and ion list in
        /// last_masses_sent and ions_sent, so the result scan can be matched later.
        /// </summary>
        private void PlaceScanForMS2_with_msx(List<IncludedIon> precursorList)
        {

            ICustomScan newScan = m_scans.CreateCustomScan();
            newScan.RunningNumber = m_outgoingScanId++;

            //The following section will set the scan settings 
            List<string> outputScanSettings = new List<string>();
            outputScanSettings.Add("Scan ID:\t" + newScan.RunningNumber);
            outputScanSettings.Add("Scan Type:\tTargeted MS2");

            string ms2Scan_Ranges = "[";
            string ms2Scan_AGC = "[";
            string ms2Scan_MaxIT = "[";
            double last_mass = 0;
            foreach (IncludedIon ion in precursorList)
            {
                // The largest charge × m/z among the ions sets LastMass, e.g. 500 at charge 2
                // gives 1000.
                double product = ion.Parent_charge * ion.Parent_mass;
                if (product > last_mass)
                {
                    last_mass= product;
                }
                // Each window is DDA_ISO wide and centred on Parent_mass, e.g. 500 with DDA_ISO 2
                // gives (499,501).
                string low_mass = Convert.ToString(ion.Parent_mass - mS2Settings.DDA_ISO / 2);
                string high_mass = Convert.ToString(ion.Parent_mass + mS2Settings.DDA_ISO / 2);
                string ion_zone = "(" + low_mass + "," + high_mass + "),";
                ms2Scan_Ranges += ion_zone;
                // One AGC entry and one max IT entry per window keep the three lists the same
                // length.
                ms2Scan_AGC = ms2Scan_AGC + mS2Settings.AGC + ",";
                ms2Scan_MaxIT = ms2Scan_MaxIT + mS2Settings.Max_IT + ",";
                // Contains keeps an ion listed twice in the argument only once in the analysis
                // list, though each of its windows was still added above.
                if (!ions_to_analyze.Contains(ion))
                {
                    ions_to_analyze.Add(ion); //This function adds the ions that the msx scan tried to analyze.  This will be used when the
                                                //resulting analysis is being interpreted.                           
                }
            }
            // e.g. last_mass 1000 gives round(1040) + 2 = 1042, capped at max_last_mass; the
            // follow-up scans' LastMass formulas have no +2.
            double last_mass_scan = Math.Min(max_last_mass, Math.Round(1.02 * last_mass + 20, 0) + 2);
            last_masses_sent.Add(last_mass_scan);
            ions_sent.Add(ions_to_analyze);
            ions_to_analyze = new List<IncludedIon>();
            // Strips the trailing comma left by the loop before the brackets are closed, e.g.
            // "[(499,501)," becomes "[(499,501)]".
            ms2Scan_Ranges = ms2Scan_Ranges.Remove(ms2Scan_Ranges.Length - 1);
            ms2Scan_AGC = ms2Scan_AGC.Remove(ms2Scan_AGC.Length - 1);
            ms2Scan_MaxIT = ms2Scan_MaxIT.Remove(ms2Scan_MaxIT.Length - 1);
            ms2Scan_Ranges += "]";
            ms2Scan_AGC += "]";
            ms2Scan_MaxIT += "]";

            Output_to_file("\t" + ms2Scan_Ranges + " was sent");
            
            newScan.Values["MsxInjectRanges"] = ms2Scan_Ranges;
            outputScanSettings.Add("MsxInjectRanges\t" + ms2Scan_Ranges);
            newScan.Values["FirstMass"] = mS2Settings.FirstMass.ToString();
            outputScanSettings.Add("FirstMass\t" + mS2Settings.FirstMass.ToString());
            newScan.Values["NCE"] = mS2Settings.DDA_NCE.ToString();
            outputScanSettings.Add("NCE\t" + mS2Settings.DDA_NCE.ToString());
            newScan.Values["LastMass"] = last_mass_scan.ToString();
            outputScanSettings.Add("LastMass\t" + last_mass_scan.ToString());
            newScan.Values["MsxInjectTargets"] = ms2Scan_AGC;
            outputScanSettings.Add("MsxInjectTargets\t" + ms2Scan_AGC);
            //This adds the maximum injection time  
            newScan.Values["MsxInjectMaxITs"] = ms2Scan_MaxIT;
            outputScanSettings.Add("MsxInjectMaxITs\t" + ms2Scan_MaxIT);


            Output_to_file(String.Join("\t", outputScanSettings)); //This will output to the analysis file 

            // Under the lock the instrument gets the scan at once if it is free; otherwise the
            // scan joins the queue drained by M_scans_CanAcceptNextCustomScan. If SetCustomScan
            // throws, the flag stays true and the scan is not queued.
            lock (_locker)
            {
                if (m_canPlaceCustomScanDirectly)
                {
                    try
                    {
                        m_scans.SetCustomScan(newScan);
                        m_canPlaceCustomScanDirectly = false;
                    }
                    catch (Exception)
                    {
                    Console.WriteLine("Error");
                    }
                }
                else
                {
                    m_scansToBePlaced.Add(newScan);
                }
            }
            // This is set even when placement failed, so a failed scan still waits for a matching
            // HighMass, until the result of a later msx scan arrives.
            custom_scan_sent = true;
        }
        /// <summary>
        ///  This is the analysis of the msx scan which uses the inclusion ion, list of centroids and the scan number
        ///  This will look to see if the values of each centroid are within the ppm of that value, then record how many 
        ///  of the fragments were able to be analyzed. If at least half of the fragements are within the minimum and
        ///  maximum value a signal to noise check will be performed on each the fragment.  Only the values that had highest
        ///  value will be considered for the average s/n.  If the s/n is high enough the ion will be sent to the list of ions
        ///  to be fragmented.
        /// </summary>
        /// <param name="ions_to_analyze"></param>
        /// <param name="centroids"></param>
        /// <param name="noise_level"></param>
        /// <param name="scan_number"></param>
        private void Analyze_MSX_Scan(List<IncludedIon> ions_to_analyze, List<Thermo.Interfaces.SpectrumFormat_V1.ICentroid> centroids, double noise_level, String scan_number)
        {
            // Each ion that passes here gets one follow-up custom scan, built in the second half
            // of this method.
            List<IncludedIon> success_triggers = new List<IncludedIon>();
            foreach (IncludedIon inc_ion in ions_to_analyze)
            {
                List<String> msx_reason = new List<string>();
                String msx_reasons = "";
                //Determine if there are at least four out of the original five fragments.
                int msx_counts = 0;
                double sn_check = 0;
                for (int i = 0; i < inc_ion.Fragments.Count; i++)
                {
                    // msx_reason pairs each fragment with the m/z found or "(Not Found)" for the
                    // log line written below.
                    msx_reason.Add("\t" + inc_ion.Fragments[i]);
                    List<Thermo.Interfaces.SpectrumFormat_V1.ICentroid> fragment_mz = new List<Thermo.Interfaces.SpectrumFormat_V1.ICentroid>();
                    foreach (Thermo.Interfaces.SpectrumFormat_V1.ICentroid single_pt in centroids)
                    {
                        double min_m = -ppm * inc_ion.Fragments[i] / 1000000 + inc_ion.Fragments[i];
                        double max_m = ppm * inc_ion.Fragments[i] / 1000000 + inc_ion.Fragments[i];
                        if (single_pt.Mz > min_m && single_pt.Mz < max_m)
                        {
                            fragment_mz.Add(single_pt);
                        }
                    }
                    //If the fragment lies within a range it will be added to the represented list.  Otherwise
                    //nothing will be added and only 3 or less fragments will successfully fall within the range.
                    if (fragment_mz.Count != 0)
                    {
                        // Only the most intense centroid in the fragment's ppm window counts
                        // toward the S/N.
                        Thermo.Interfaces.SpectrumFormat_V1.ICentroid max_inten = Determine_Max_Intensity(fragment_mz);
                        sn_check += max_inten.Intensity / noise_level;
                        msx_counts++;
                        msx_reason.Add("(" + max_inten.Mz.ToString() + ")");
                    }
                    else
                    {
                        msx_reason.Add("(Not Found)");
                    }
                }
                // The average is over found fragments only, e.g. best S/N values of 10, 20, 30 and
                // 40 with one fragment missing give 100 / 4 = 25. With none found, sn_check stays
                // 0.
                if (msx_counts != 0)
                {
                    sn_check /= msx_counts;
                }
                //Check the S/N for the molecule and add the ion to the success list if it it equal to or great than the threshold.
                if (sn_check < inc_ion.SN_Threshold)
                {
                    inc_ion.Failed_sn_checks++;
                    Console.WriteLine("The fragments of {0} did not have an average S/N of {1}.  The measured avg S/N was {2}", inc_ion.Parent_mass,
                                                                                                                            inc_ion.SN_Threshold, sn_check);
                    Output_to_file("Scan: " + scan_number + "\t FAILURE: The fragments of " + inc_ion.Parent_mass.ToString() + " did not have an average S/N of " +
                        inc_ion.SN_Threshold.ToString() + " The measured avg S/N was " + sn_check + "\n\tThe ion " + inc_ion.Parent_mass.ToString() +
                        " has a number of failed SN checks of " + inc_ion.Failed_sn_checks.ToString());
                    for (int i = 0; i< msx_reason.Count();i++)
                    {
                        msx_reasons += msx_reason[i];
                    }
                    Output_to_file(msx_reasons);
                }
                else if (msx_counts >= 4 | msx_counts == inc_ion.Fragments.Count && inc_ion.Failed_sn_checks < 3)
                {
                    // A success lowers the failure count by one, not below zero, so an ion that
                    // alternates between success and failure rises toward the exclusion threshold
                    // of 3 more slowly.
                    if (inc_ion.Failed_sn_checks > 0)
                    {
                        inc_ion.Failed_sn_checks--;
                    }
                    Console.WriteLine("MSX successfully analyzed: {0} will trigger {1}", inc_ion.Parent_mass, inc_ion.Triggered_mass);
                    Output_to_file("Scan: " + scan_number + "\t SUCCESS: MSX successfully analyzed: " + inc_ion.Parent_mass.ToString() + " will trigger " + inc_ion.Triggered_mass.ToString());
                    for (int i = 0; i < msx_reason.Count(); i++)
                    {
                        msx_reasons += msx_reason[i];
                    }
                    Output_to_file(msx_reasons);
                    success_triggers.Add(inc_ion);
                    if (!inc_ion.Successful_Trigger)
                    {
                        Output_to_file("First Success for Ion: " + inc_ion.Parent_mass.ToString() + " occured at Scan " +
                        scan_number + " !");
                        inc_ion.Successful_Trigger = true;
                    }                  
                }
                else
                {
                    // Reached with enough S/N but too few fragments, or with three or more
                    // failures already; either way it counts as one more failure.
                    Output_to_file("Scan: " + scan_number + "\t Failure: MSX unsuccessfully analyzed: ");
                    inc_ion.Failed_sn_checks++;
                    for (int i = 0; i < msx_reason.Count(); i++)
                    {
                        msx_reasons += msx_reason[i];
                    }
                    Output_to_file(msx_reasons);
                }
            }
            if (success_triggers != null)
            {
                //This section will determine whether to attempt analysis on the endogenous ion or to 
                //just send a fragmenattion scan.  
                if (!mS2Settings.EndoOnly)
                {
                    // Without EndoOnly, each follow-up scan isolates both the Triggered_mass
                    // window and the Parent_mass window; the EndoOnly branch below isolates only
                    // the Triggered_mass window.
                    foreach (IncludedIon temp_ion in success_triggers)
                    {
                        // These follow-up scans are not added to last_masses_sent or ions_sent, so
                        // no result analysis is tied to them.
                        ICustomScan newScan = m_scans.CreateCustomScan();
                        newScan.RunningNumber = m_outgoingScanId++;

                        List<String> outputScanSettings = new List<String>();
                        outputScanSettings.Add("Scan ID:\t" + newScan.RunningNumber);
                        outputScanSettings.Add("Scan Type:\tmsx");
                        string low_mass = Convert.ToString(temp_ion.Triggered_mass - mS2Settings.DDA_ISO / 2);
                        string high_mass = Convert.ToString(temp_ion.Triggered_mass + mS2Settings.DDA_ISO / 2);
                        // Uses the larger of Triggered_mass and Parent_mass times the charge, e.g.
                        // 510 and 500 at charge 2 give round(1.02 × 1020 + 20) = round(1060.4) =
                        // 1060, capped at max_last_mass.
                        double final_mass = Math.Min(max_last_mass, Math.Round(1.02 * temp_ion.Parent_charge * Math.Max(temp_ion.Triggered_mass, temp_ion.Parent_mass) + 20, 0));
                        string mzInjectRanges = "[(" + low_mass + "," + high_mass + "),";
                        low_mass = Convert.ToString(temp_ion.Parent_mass - mS2Settings.DDA_ISO / 2);
                        high_mass = Convert.ToString(temp_ion.Parent_mass + mS2Settings.DDA_ISO / 2);
                        mzInjectRanges = mzInjectRanges + "(" + low_mass + "," + high_mass + ")]";
                        newScan.Values["MsxInjectRanges"] = mzInjectRanges;
                        outputScanSettings.Add("MsxInjectRanges\t" + mzInjectRanges);
                        newScan.Values["FirstMass"] = mS2Settings.FirstMass.ToString();
                        outputScanSettings.Add("FirstMass\t" + mS2Settings.FirstMass.ToString());
                        newScan.Values["NCE"] = mS2Settings.DDA_NCE.ToString();
                        outputScanSettings.Add("NCE\t" + mS2Settings.DDA_NCE.ToString());
                        newScan.Values["LastMass"] = final_mass.ToString();
                        outputScanSettings.Add("LastMass\t" + final_mass.ToString());
                        // Entries follow the window order, Triggered_mass first; with
                        // IndepententParam the Triggered_mass window gets EndoAGC and EndoMaxIT,
                        // while the Parent_mass window keeps AGC and Max_IT.
                        if (!mS2Settings.IndepententParam)
                        {
                            string mzInjectTargets_AGC = "[" + mS2Settings.AGC + "," + mS2Settings.AGC + "]";
                            newScan.Values["MsxInjectTargets"] = mzInjectTargets_AGC;
                            outputScanSettings.Add("MsxInjectTargets\t" + mzInjectTargets_AGC);
                            //This adds the maximum injection time  
                            string mzInjectMaxITs = "[" + mS2Settings.Max_IT + "," + mS2Settings.Max_IT + "]";
                            newScan.Values["MsxInjectMaxITs"] = mzInjectMaxITs;
                            outputScanSettings.Add("MsxInjectMaxITs\t" + mzInjectMaxITs);
                        }
                        else
                        {
                            string mzInjectTargets_AGC = "[" + mS2Settings.EndoAGC + "," + mS2Settings.AGC + "]";
                            newScan.Values["MsxInjectTargets"] = mzInjectTargets_AGC;
                            outputScanSettings.Add("MsxInjectTargets\t" + mzInjectTargets_AGC);
                            //This adds the maximum injection time  
                            string mzInjectMaxITs = "[" + mS2Settings.EndoMaxIT + "," + mS2Settings.Max_IT + "]";
                            newScan.Values["MsxInjectMaxITs"] = mzInjectMaxITs;
                            outputScanSettings.Add("MsxInjectMaxITs\t" + mzInjectMaxITs);
                        }

                   
                        Output_to_file(String.Join("\t", outputScanSettings));

                        // Same direct-or-queue placement as in PlaceScanForMS2_with_msx; once one
                        // scan is placed directly the flag is false, so later scans in this loop
                        // queue until the handler frees it.
                        lock (_locker)
                        {
                            if (m_canPlaceCustomScanDirectly)
                            {
                                try
                                {
                                    m_scans.SetCustomScan(newScan);
                                    m_canPlaceCustomScanDirectly = false;
                                }
                                catch (Exception)
                                {
                                Console.WriteLine("Error");
                                }
                            }
                            else
                            {
                                m_scansToBePlaced.Add(newScan);
                            }
                        }
                    }
                    success_triggers.Clear();
                }
                else
                {
                    foreach (IncludedIon temp_ion in success_triggers)
                    {
                        ICustomScan newScan = m_scans.CreateCustomScan();
                        newScan.RunningNumber = m_outgoingScanId++;

                        List<String> outputScanSettings = new List<String>();
                        outputScanSettings.Add("Scan ID:\t" + newScan.RunningNumber);
                        outputScanSettings.Add("Scan Type:\tmsx");
                        string low_mass = Convert.ToString(temp_ion.Triggered_mass - mS2Settings.DDA_ISO / 2);
                        string high_mass = Convert.ToString(temp_ion.Triggered_mass + mS2Settings.DDA_ISO / 2);
                        // e.g. Triggered_mass 510 at charge 2 gives round(1060.4) = 1060;
                        // Parent_mass plays no part here.
                        double final_mass = Math.Min(max_last_mass, Math.Round(1.02 * temp_ion.Parent_charge * temp_ion.Triggered_mass + 20, 0));
                        string mzInjectRanges = "[(" + low_mass + "," + high_mass + ")]";
                        newScan.Values["MsxInjectRanges"] = mzInjectRanges;
                        outputScanSettings.Add("MsxInjectRanges\t" + mzInjectRanges);
                        newScan.Values["FirstMass"] = mS2Settings.FirstMass.ToString();
                        outputScanSettings.Add("FirstMass\t" + mS2Settings.FirstMass.ToString());
                        newScan.Values["NCE"] = mS2Settings.DDA_NCE.ToString();
                        outputScanSettings.Add("NCE\t" + mS2Settings.DDA_NCE.ToString());
                        newScan.Values["LastMass"] = final_mass.ToString();
                        outputScanSettings.Add("LastMass\t" + final_mass.ToString());
                        // Single-window lists: with IndepententParam the window uses EndoAGC and
                        // EndoMaxIT, otherwise AGC and Max_IT.
                        if (!mS2Settings.IndepententParam)
                        {
                            string mzInjectTargets_AGC = "[" + mS2Settings.AGC + "]";
                            newScan.Values["MsxInjectTargets"] = mzInjectTargets_AGC;
                            outputScanSettings.Add("MsxInjectTargets\t" + mzInjectTargets_AGC);
                            //This adds the maximum injection time  
                            string mzInjectMaxITs = "[" + mS2Settings.Max_IT + "]";
                            newScan.Values["MsxInjectMaxITs"] = mzInjectMaxITs;
                            outputScanSettings.Add("MsxInjectMaxITs\t" + mzInjectMaxITs);
                        }
                        else
                        {
                            string mzInjectTargets_AGC = "[" + mS2Settings.EndoAGC + "]";
                            newScan.Values["MsxInjectTargets"] = mzInjectTargets_AGC;
                            outputScanSettings.Add("MsxInjectTargets\t" + mzInjectTargets_AGC);
                            //This adds the maximum injection time  
                            string mzInjectMaxITs = "[" + mS2Settings.EndoMaxIT + "]";
                            newScan.Values["MsxInjectMaxITs"] = mzInjectMaxITs;
                            outputScanSettings.Add("MsxInjectMaxITs\t" + mzInjectMaxITs);
                        }
                      
                        Output_to_file(String.Join("\t", outputScanSettings));

                        lock (_locker)
                        {
                            if (m_canPlaceCustomScanDirectly)
                            {
                                try
                                {
                                    m_scans.SetCustomScan(newScan);
                                    m_canPlaceCustomScanDirectly = false;
                                }
                                catch (Exception)
                                {
                                Console.WriteLine("Error");
                                }
                            }
                            else
                            {
                                m_scansToBePlaced.Add(newScan);
                            }
                        }
                    }
                    success_triggers.Clear();
                }
            }

        }
        /// <summary>
        ///  This function will output to a string that is the name of the file. 
        /// </summary>
        /// <param name="output_line"></param>
        private void Output_to_file(String output_line)
        {
            // Opens in append mode and disposes per call, so each record is flushed to disk when
            // written; filename must already be set by DoJob.
            using (StreamWriter sw = new StreamWriter(filename, true))
            {
                sw.WriteLine(output_line);
            }
        }
        /// <summary>
        /// This function will look at the current centroid lists and return the precursor with the highest
        /// intensity. 
        /// </summary>
        /// <param name="centroid_list"></param>
        /// <returns></returns>
        private Thermo.Interfaces.SpectrumFormat_V1.ICentroid Determine_Max_Intensity(List<Thermo.Interfaces.SpectrumFormat_V1.ICentroid> centroid_list)
        {
            // Needs a non-empty list, which the caller checks before calling. Ties keep the
            // earlier centroid, and if no intensity exceeds 0 the first centroid is returned.
            Thermo.Interfaces.SpectrumFormat_V1.ICentroid result = centroid_list[0];
            double intensity = 0;
            foreach (Thermo.Interfaces.SpectrumFormat_V1.ICentroid single_point in centroid_list)
            {
                if (single_point.Intensity > intensity)
                {
                    result = single_point;
                    intensity = single_point.Intensity;
                }
            }
            return result;
        }
        /// <summary>
        /// This function will combine the scan number, ICentroid mz, Charge, Intensity and 
        /// resolution and then output it.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="debug_path"></param>
        private void Debug_output(Dictionary<string, List<Thermo.Interfaces.SpectrumFormat_V1.ICentroid>> data, String debug_path)
        {
            // Overwrites debug_path and writes one tab-separated row per centroid under the
            // header. String.Join renders a null Charge as an empty field.
            using (StreamWriter sw = new StreamWriter(debug_path))
            {
                List<String> headers = new List<String>() { "Scan Number", "mz", "Charge", "Intensity", "Resolution" };
                sw.WriteLine(String.Join("\t", headers));
                foreach (var scan_centroids in data)
                {
                    string scannum = scan_centroids.Key;
                    foreach (var data_point in scan_centroids.Value)
                    {
                        List<Object> debug_lines = new List<Object>();
                        debug_lines.Add(scannum);
                        debug_lines.Add(data_point.Mz);
                        debug_lines.Add(data_point.Charge);
                        debug_lines.Add(data_point.Intensity);
                        debug_lines.Add(data_point.Resolution);
                        sw.WriteLine(String.Join("\t", debug_lines));
                    }
                }
            }
        }
    }
}
