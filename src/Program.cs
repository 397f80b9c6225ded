/*
 * Reads a key=value settings file and a tab-separated inclusion list, builds an MS2Settings and
 * one IncludedIon per data row, and passes both, with the inclusion file path and the PPM, Runtime
 * and MatchRT values, to a DataReceiver before calling DoJob. Returns 1 with usage text when an
 * argument or file is missing, else 0 after DoJob returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Moonshot_1_3_RenneLorging
{
    class Program
    {
        internal static int Main(string[] args)
        {
            if (args.Length < 2 || !File.Exists(args[0]) || !File.Exists(args[1]))
            {
                Console.WriteLine("Usage: DataReceiver <settings file> <inclusion list file>");
                return 1;
            }
            // Only lines containing '=' count, split at the first '=' so a value may hold more,
            // e.g. 'a = b=c' gives key 'a', value 'b=c'; a repeated key makes ToDictionary throw.
            Dictionary<string, string> settings = File.ReadAllLines(args[0]).Where(line => line.Contains('='))
                .Select(line => line.Split('=', 2)).ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
            // Each key must be present and parse in the current culture, or Main throws.
            MS2Settings mS2Settings = new MS2Settings
            {
                MS_intensity_check = double.Parse(settings["MS_intensity_check"]),
                AGC = double.Parse(settings["AGC"]),
                Max_IT = double.Parse(settings["Max_IT"]),
                Dynamic_exclusion = double.Parse(settings["Dynamic_exclusion"]),
                EndoOnly = bool.Parse(settings["EndoOnly"]),
                IndepententParam = bool.Parse(settings["IndepententParam"]),
                EndoAGC = double.Parse(settings["EndoAGC"]),
                EndoMaxIT = double.Parse(settings["EndoMaxIT"]),
                DDA_ISO = double.Parse(settings["DDA_ISO"]),
                FirstMass = double.Parse(settings["FirstMass"]),
                DDA_NCE = double.Parse(settings["DDA_NCE"])
            };
            List<IncludedIon> inclusion_list = new List<IncludedIon>();
            foreach (string line in File.ReadAllLines(args[1]).Skip(1).Where(line => line.Trim().Length > 0))
            {
                // Every column must parse as a double; the charge is rounded by Convert.ToInt32,
                // and columns from the seventh on become fragments, so a six-column row has none.
                List<double> columns = line.Split('\t', StringSplitOptions.RemoveEmptyEntries).Select(double.Parse).ToList();
                inclusion_list.Add(new IncludedIon
                {
                    Parent_mass = columns[0],
                    Parent_charge = Convert.ToInt32(columns[1]),
                    RT_low = columns[2],
                    RT_high = columns[3],
                    Triggered_mass = columns[4],
                    SN_Threshold = columns[5],
                    Fragments = columns.Skip(6).ToList()
                });
            }
            DataReceiver dataReceiver = new DataReceiver(inclusion_list, mS2Settings, args[1], double.Parse(settings["PPM"]),
                double.Parse(settings["Runtime"]), bool.Parse(settings["MatchRT"]));
            dataReceiver.DoJob();
            return 0;
        }
    }
}
