using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Moonshot_1_3_RenneLorging
{
    public class DataReceiverTests
    {
        private const string Settings = "PPM=10\nRuntime=1\nMatchRT=True\nMS_intensity_check=5000\nAGC=50000\nMax_IT=100\nDynamic_exclusion=30\n" +
            "EndoOnly=False\nIndepententParam=False\nEndoAGC=70000\nEndoMaxIT=200\nDDA_ISO=2\nFirstMass=100\nDDA_NCE=30\n";
        private StringWriter console = new StringWriter();

        private string Run(string settings, string inclusion, string acquisition)
        {
            foreach (string old in Directory.GetFiles(".", "C:*"))
            {
                File.Delete(old);
            }
            File.WriteAllText("settings.txt", settings);
            File.WriteAllText("inclusion.txt", "Parent m/z\tz\tRT low\tRT high\tTriggered m/z\tS/N\tFragments\n" + inclusion);
            File.WriteAllText("acquisition.txt", "RawFileName=D:\\data\\Test.raw\nScanInterval=100\nNoise=100\n" + acquisition);
            Environment.SetEnvironmentVariable("EXPLORIS_ACQUISITION", "acquisition.txt");
            Console.SetOut(console);
            new Thread(() => Program.Main(new[] { "settings.txt", "inclusion.txt" })) { IsBackground = true }.Start();
            string log = "";
            WaitFor(() => (log = Read("Moonshot Workflow.txt")).Contains("END OF RAW FILE"));
            return log;
        }

        private static string Read(string ending)
        {
            string path = Directory.GetFiles(".", "C:*" + ending).FirstOrDefault();
            if (path == null)
            {
                return "";
            }
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        [Fact]
        public void StartLogsSettingsAndInclusionTable()
        {
            Assert.Equal(1, Program.Main(new[] { "settings.txt" }));
            string log = Run(Settings.Replace("IndepententParam=False", "IndepententParam=True"), "500.25\t2\t0\t1\t504.26\t5\t300.15\t401.2\n", "FullScans=1\n");
            Assert.Contains("SETTINGS USED\nThe PPM is: 10\nThe runtime is: 1\nRetention time check is: True\nMS Intensity Threshold: 5000\n" +
                "AGC Target: 50000\nMaximum IT: 100\nDynamic Exclusion: 30\nEndo Only: False\nIndependent Params: True\nEndo AGC: 70000\nEndo Max IT: 200\n", log);
            Assert.Contains("INCLUSION TABLE UPLOADED\nParent Mass\tParent Charge\tRetention Time Low\tRetention Time High\tTriggered Mass\tParent Ion Fragments\n" +
                "500.25\t2\t0\t1\t504.26\t300.15\t401.2\t\n", log);
        }
    }
}
