/*
 * Plain holder for the MS2 settings that Program parses from the settings file, one field per key
 * of the same name.
 */
namespace Moonshot_1_3_RenneLorging
{
    class MS2Settings
    {
        public double MS_intensity_check;
        public double AGC;
        public double Max_IT;
        public double Dynamic_exclusion;
        public bool EndoOnly;
        public bool IndepententParam;
        public double EndoAGC;
        public double EndoMaxIT;
        public double DDA_ISO;
        public double FirstMass;
        public double DDA_NCE;
    }
}
