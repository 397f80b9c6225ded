/*
 * xUnit tests that run Program.Main end to end against the simulated instrument. Each test writes
 * settings, inclusion and acquisition files to the working directory, starts Main on a background
 * thread and polls the workflow log until it holds the end-of-raw-file marker, then checks the
 * logged settings, found ions, MSX and trigger scans, exclusions and the order of custom scans.
 * The tests share fixed file names and redirect the global console, so they rely on running one at
 * a time, which xUnit does for tests of one class by default.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Moonshot_1_3_RenneLorging
{
    public class DataReceiverTests
    {
        /// <summary>
        /// Baseline settings holding every key Program reads; tests change single values with
        /// Replace, so each key must appear exactly as written here.
        /// </summary>
        private const string Settings = "PPM=10\nRuntime=1\nMatchRT=True\nMS_intensity_check=5000\nAGC=50000\nMax_IT=100\nDynamic_exclusion=30\n" +
            "EndoOnly=False\nIndepententParam=False\nEndoAGC=70000\nEndoMaxIT=200\nDDA_ISO=2\nFirstMass=100\nDDA_NCE=30\n";
        /// <summary>
        /// Captures console output, including the simulator's Custom scan lines; xUnit builds a new
        /// class instance, and so a new writer, for each test.
        /// </summary>
        private StringWriter console = new StringWriter();

        private string Run(string settings, string inclusion, string acquisition)
        {
            // Files matching 'C:*' are the logs that Read looks for; removing them first keeps a
            // previous run's log from satisfying WaitFor.
            foreach (string old in Directory.GetFiles(".", "C:*"))
            {
                File.Delete(old);
            }
            File.WriteAllText("settings.txt", settings);
            // Prepends the header line that Program skips.
            File.WriteAllText("inclusion.txt", "Parent m/z\tz\tRT low\tRT high\tTriggered m/z\tS/N\tFragments\n" + inclusion);
            // Every acquisition needs RawFileName, ScanInterval and Noise; each test adds
            // FullScans and compound lines. ScanInterval=100 makes the simulator sleep 100 ms
            // after each full scan.
            File.WriteAllText("acquisition.txt", "RawFileName=D:\\data\\Test.raw\nScanInterval=100\nNoise=100\n" + acquisition);
            // The simulator reads this variable when the factory constructs it inside Main.
            Environment.SetEnvironmentVariable("EXPLORIS_ACQUISITION", "acquisition.txt");
            Console.SetOut(console);
            // Main runs on its own thread while this one polls the log; as a background thread it
            // cannot keep the test process alive.
            new Thread(() => Program.Main(new[] { "settings.txt", "inclusion.txt" })) { IsBackground = true }.Start();
            string log = "";
            // A run that never logs the end marker fails in WaitFor after about 30 seconds.
            WaitFor(() => (log = Read("Moonshot Workflow.txt")).Contains("END OF RAW FILE"));
            return log;
        }

        private static string Read(string ending)
        {
            // Returns the first file whose name starts with 'C:' and ends with the given text, or
            // empty text while none exists yet.
            string path = Directory.GetFiles(".", "C:*" + ending).FirstOrDefault();
            if (path == null)
            {
                return "";
            }
            // FileShare.ReadWrite lets the log be read while the program may still hold it open
            // for writing.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds, then asserts the condition once
            // more.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        [Fact]
        public void StartLogsSettingsAndInclusionTable()
        {
            // With one argument Main prints usage and returns 1 before reading any file.
            Assert.Equal(1, Program.Main(new[] { "settings.txt" }));
            // One row with fragments 300.15 and 401.2; the expected table lists them after the
            // triggered mass, each followed by a tab, and leaves out the S/N column.
            string log = Run(Settings.Replace("IndepententParam=False", "IndepententParam=True"), "500.25\t2\t0\t1\t504.26\t5\t300.15\t401.2\n", "FullScans=1\n");
            Assert.Contains("SETTINGS USED\nThe PPM is: 10\nThe runtime is: 1\nRetention time check is: True\nMS Intensity Threshold: 5000\n" +
                "AGC Target: 50000\nMaximum IT: 100\nDynamic Exclusion: 30\nEndo Only: False\nIndependent Params: True\nEndo AGC: 70000\nEndo Max IT: 200\n", log);
            Assert.Contains("INCLUSION TABLE UPLOADED\nParent Mass\tParent Charge\tRetention Time Low\tRetention Time High\tTriggered Mass\tParent Ion Fragments\n" +
                "500.25\t2\t0\t1\t504.26\t300.15\t401.2\t\n", log);
        }

        [Fact]
        public void RawFileBannerEndAndPeakDump()
        {
            // 500.25 with charge 2 elutes in full scans 1 and 2, 300.5 with charge 0, which the
            // simulator turns into no charge, only in scan 2; the inclusion list is empty.
            string log = Run(Settings, "", "FullScans=2\n500.25 2 100000 1 2\n300.5 0 20000 2 2\n");
            Assert.Contains("SCAN DATA\n===========D:\\data\\Test.raw=========== \n", log);
            Assert.Contains("\n===========END OF RAW FILE=========== \n", log);
            // The peak dump ending in Test.txt is expected to list every centroid by scan, with an
            // empty column for the missing charge; it is polled because the log's end marker does
            // not prove the dump is complete.
            WaitFor(() => Read("Test.txt") == "Scan Number\tmz\tCharge\tIntensity\tResolution\n" +
                "Scan1\t500.25\t2\t100000\t60000\nScan2\t500.25\t2\t100000\t60000\nScan2\t300.5\t\t20000\t60000\n");
        }

        [Fact]
        public void FoundIonsGoOutInOneMsx()
        {
            string log = Run(Settings, "500.25\t2\t-1\t10\t504.25\t10\n300.5\t1\t-1\t10\t304.5\t10\n",
                "FullScans=1\n500.25 2 100000 1 1\n300.5 0 100000 1 1\n");
            Assert.Contains("Scan number: 1\t500.25 was found", log);
            Assert.Contains("Scan number: 1\t300.5 was found", log);
            // Each window is the parent m/z plus or minus half of DDA_ISO=2, e.g. 500.25 gives
            // (499.25,501.25); targets and max ITs repeat AGC 50000 and Max_IT 100 once per ion.
            Assert.Contains("Scan ID:\t1\tScan Type:\tTargeted MS2\tMsxInjectRanges\t[(499.25,501.25),(299.5,301.5)]\tFirstMass\t100\tNCE\t30\t" +
                "LastMass\t1043\tMsxInjectTargets\t[50000,50000]\tMsxInjectMaxITs\t[100,100]\n", log);
        }

        [Fact]
        public void IonsOutsideTheirChecksAreNotFound()
        {
            // Each row differs from its peak in one respect: 1000.5 has RT window 5 to 10; 600.21
            // is 0.01 off 600.2, about 16.7 ppm against PPM=10; 700.5 has charge 3 against 2;
            // 300.5 has no charge; 800.5 reaches S/N 6000/100=60 under its 100; 900.5 has
            // intensity 3000 under MS_intensity_check 5000.
            string inclusion = "1000.5\t2\t5\t10\t1004.5\t10\n600.21\t2\t-1\t10\t604.2\t10\n700.5\t2\t-1\t10\t704.5\t10\n" +
                "300.5\t2\t-1\t10\t304.5\t10\n800.5\t2\t-1\t10\t804.5\t100\n900.5\t2\t-1\t10\t904.5\t10\n";
            string acquisition = "FullScans=1\n1000.5 2 100000 1 1\n600.2 2 100000 1 1\n700.5 3 100000 1 1\n300.5 0 100000 1 1\n" +
                "800.5 2 6000 1 1\n900.5 2 3000 1 1\n";
            string log = Run(Settings, inclusion, acquisition);
            Assert.DoesNotContain("was found", log);
            // With MatchRT off only 1000.5, the row whose one difference is its RT window, is
            // expected to be found.
            log = Run(Settings.Replace("MatchRT=True", "MatchRT=False"), inclusion, acquisition);
            Assert.Contains("1000.5 was found", log);
            Assert.Single(log.Split('\n'), line => line.Contains("was found"));
        }

        [Fact]
        public void ConfirmedIonSendsTriggerScan()
        {
            // Expected MSX for runs i=0 to 3: IndepententParam (odd i) gives the first window
            // EndoAGC 70000 and EndoMaxIT 200; EndoOnly (i of 2 or more) keeps only the window
            // around the triggered mass 496.25, and LastMass drops from 1041 to 1032.
            string[] expected =
            {
                "[(495.25,497.25),(499.25,501.25)]\tFirstMass\t100\tNCE\t30\tLastMass\t1041\tMsxInjectTargets\t[50000,50000]\tMsxInjectMaxITs\t[100,100]",
                "[(495.25,497.25),(499.25,501.25)]\tFirstMass\t100\tNCE\t30\tLastMass\t1041\tMsxInjectTargets\t[70000,50000]\tMsxInjectMaxITs\t[200,100]",
                "[(495.25,497.25)]\tFirstMass\t100\tNCE\t30\tLastMass\t1032\tMsxInjectTargets\t[50000]\tMsxInjectMaxITs\t[100]",
                "[(495.25,497.25)]\tFirstMass\t100\tNCE\t30\tLastMass\t1032\tMsxInjectTargets\t[70000]\tMsxInjectMaxITs\t[200]"
            };
            for (int i = 0; i < expected.Length; i++)
            {
                // The bools format as True or False, which bool.Parse accepts.
                string log = Run(Settings.Replace("EndoOnly=False", "EndoOnly=" + (i > 1)).Replace("IndepententParam=False", "IndepententParam=" + (i % 2 == 1)),
                    "500.25\t2\t-1\t10\t496.25\t10\t200\t300\t400\t500\t600\n", "FullScans=1\n500.25 2 100000 1 1 200:5000 300:5000 400:5000 500:5000\n");
                // Scan 2 is the first custom scan after full scan 1; four fragments at 5000 over
                // noise 100 give S/N 50, above the threshold 10.
                Assert.Contains("Scan: 2\t SUCCESS: MSX successfully analyzed: 500.25 will trigger 496.25\n", log);
                Assert.Contains("Scan ID:\t2\tScan Type:\tmsx\tMsxInjectRanges\t" + expected[i] + "\n", log);
            }
        }

        [Fact]
        public void UnconfirmedIonsFail()
        {
            // 600.5's four fragments at 500 over noise 100 average S/N 5, below its threshold 10;
            // 700.5 lists five fragments but its peak carries two, so three are expected as Not
            // Found.
            string log = Run(Settings, "600.5\t2\t-1\t10\t604.5\t10\t210\t310\t410\t510\n700.5\t2\t-1\t10\t704.5\t10\t220\t320\t420\t520\t620\n",
                "FullScans=1\n600.5 2 100000 1 1 210:500 310:500 410:500 510:500\n700.5 2 100000 1 1 220:5000 320:5000\n");
            Assert.Contains("Scan: 2\t FAILURE: The fragments of 600.5 did not have an average S/N of 10 The measured avg S/N was 5\n" +
                "\tThe ion 600.5 has a number of failed SN checks of 1\n\t210(210)\t310(310)\t410(410)\t510(510)\n", log);
            Assert.Contains("Scan: 2\t Failure: MSX unsuccessfully analyzed: \n\t220(220)\t320(320)\t420(Not Found)\t520(Not Found)\t620(Not Found)\n", log);
            Assert.DoesNotContain("SUCCESS", log);
        }

        [Fact]
        public void ThreeFailuresExcludeAnIonForAWhile()
        {
            // Weak fragments give S/N 1 and strong ones 50; 600.5 stays weak through all 14 full
            // scans, while 500.25 is weak for at most two full scans in a row.
            string weak = " 200:100 300:100 400:100 500:100\n", strong = " 200:5000 300:5000 400:5000 500:5000\n";
            // Dynamic_exclusion=0.5 keeps exclusion short enough that 600.5 is expected back and
            // found again within this run.
            string log = Run(Settings.Replace("Dynamic_exclusion=30", "Dynamic_exclusion=0.5"),
                "600.5\t2\t-1\t10\t604.5\t10\t210\t310\t410\t510\n500.25\t2\t-1\t10\t504.25\t10\t200\t300\t400\t500\n",
                "FullScans=14\n600.5 2 100000 1 14 210:100 310:100 410:100 510:100\n500.25 2 100000 1 1" + strong +
                "500.25 2 100000 2 3" + weak + "500.25 2 100000 4 4" + strong + "500.25 2 100000 5 5" + weak + "500.25 2 100000 6 14" + strong);
            Assert.Contains("Ion 600.5 is excluded until", log);
            Assert.Matches(@"Ion 600.5 no longer excluded\nScan number: \d+\t600.5 was found", log);
            Assert.DoesNotContain("Ion 500.25 is excluded", log);
            Assert.Single(log.Split('\n'), line => line.StartsWith("First Success for Ion: 500.25"));
            Assert.DoesNotContain("First Success for Ion: 600.5", log);
            // The second run lets the simulator play one custom scan per full scan and keeps
            // 500.25 strong throughout; 600.5 must still leave exclusion.
            log = Run(Settings.Replace("Dynamic_exclusion=30", "Dynamic_exclusion=0.5"), "600.5\t2\t-1\t10\t604.5\t10\t210\t310\t410\t510\n500.25\t2\t-1\t10\t504.25\t10\t200\t300\t400\t500\n",
                "FullScans=14\nCustomScansPerFullScan=1\n600.5 2 100000 1 14 210:100 310:100 410:100 510:100\n500.25 2 100000 1 14" + strong);
            Assert.Contains("Ion 600.5 no longer excluded", log);
        }

        [Fact]
        public void QueuedScansGoOutInOrder()
        {
            // Both ions confirm; the first four custom scans are the MSX of both parents, 500.25's
            // trigger window (503.25,505.25) with its parent, 600.5's trigger window with its
            // parent, then a new MSX of both.
            Run(Settings, "500.25\t2\t-1\t10\t504.25\t10\t200\t300\t400\t500\n600.5\t2\t-1\t10\t604.5\t10\t210\t310\t410\t510\n",
                "FullScans=2\n500.25 2 100000 1 2 200:5000 300:5000 400:5000 500:5000\n600.5 2 100000 1 2 210:5000 310:5000 410:5000 510:5000\n");
            Assert.Equal(new[]
            {
                "Custom scan 1: MsxInjectRanges [(499.25,501.25),(599.5,601.5)] LastMass 1247",
                "Custom scan 2: MsxInjectRanges [(503.25,505.25),(499.25,501.25)] LastMass 1049",
                "Custom scan 3: MsxInjectRanges [(603.5,605.5),(599.5,601.5)] LastMass 1253",
                "Custom scan 4: MsxInjectRanges [(499.25,501.25),(599.5,601.5)] LastMass 1247"
            }, console.ToString().Split('\n').Where(line => line.StartsWith("Custom scan")).Take(4));
            // The simulator numbers full and custom scans in one sequence, so 600.5's success is
            // expected on scan 6.
            Assert.Contains("Scan: 6\t SUCCESS: MSX successfully analyzed: 600.5 will trigger 604.5", Read("Moonshot Workflow.txt"));
            // With one custom scan per full scan and 600.5 eluting only from full scan 3, queued
            // scans drain one at a time; no failure is expected and 600.5 succeeds on scan 8.
            string log = Run(Settings, "500.25\t2\t-1\t10\t504.25\t10\t200\t300\t400\t500\n600.5\t2\t-1\t10\t604.5\t10\t210\t310\t410\t510\n",
                "FullScans=4\nCustomScansPerFullScan=1\n500.25 2 100000 1 4 200:5000 300:5000 400:5000 500:5000\n600.5 2 100000 3 4 210:5000 310:5000 410:5000 510:5000\n");
            Assert.DoesNotContain("FAILURE", log);
            Assert.Contains("Scan: 8\t SUCCESS: MSX successfully analyzed: 600.5 will trigger 604.5", log);
        }
    }
}
