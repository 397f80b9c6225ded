/*
 * Holds one inclusion-list row as Program parses it (parent mass, charge, RT window, triggered
 * mass, S/N threshold, fragments); the remaining fields start at their defaults.
 */
using System.Collections.Generic;

namespace Moonshot_1_3_RenneLorging
{
    class IncludedIon
    {
        public double Parent_mass;
        public int Parent_charge;
        public double RT_low;
        public double RT_high;
        public double Triggered_mass;
        public double SN_Threshold;
        public List<double> Fragments;
        public bool Current_Exclusion;
        public double Exclusion_Expiration_time;
        public int Failed_sn_checks;
        public bool Successful_Trigger;
    }
}
