/*
 * Each test writes a device table to a fresh temporary file, runs the built program against it
 * through Run, and then checks the table the program leaves and the event log text. Run finds the
 * repository root, passes the table path, log folder and stubs library folder through environment
 * variables, and fails the test on a nonzero exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Fix_HDA.Tests
{
    // Runs the built Fix_HDA.exe as a user does (xvfb-run -a mono), with the device manager
    // stand-in of stubs/ on a device table written here, and reads the table and the event log it leaves.
    public class ProgramTests
    {
        const string SystemClass = "{4d36e97d-e325-11ce-bfc1-08002be10318}";
        const string UsbClass = "{36fc9e60-c465-11cf-8056-444553540000}";
        const string NetClass = "{4d36e972-e325-11ce-bfc1-08002be10318}";

        static string[] Run(string table, out string log)
        {
            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
            // A new folder per run keeps each test's table and log apart.
            string dir = Directory.CreateTempSubdirectory("fix_hda").FullName;
            string devices = Path.Combine(dir, "devices.txt");
            File.WriteAllText(devices, table);

            var start = new ProcessStartInfo("xvfb-run", "-a mono " + Path.Combine(root, "src/Project2/bin/Debug/net48/Fix_HDA.exe"));
            start.Environment["SETUPAPI_DEVICES"] = devices;
            start.Environment["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(dir, "log");
            start.Environment["LD_LIBRARY_PATH"] = Path.Combine(root, "stubs");
            // The test blocks until the program exits, so the table and log read below are final.
            using (var process = Process.Start(start)!)
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }

            string outLog = Path.Combine(dir, "log", "OutLog");
            // Concatenates every file under OutLog. A run that logs nothing leaves no folder and
            // gives "", which tests expect when no entry is fixed.
            log = Directory.Exists(outLog) ? string.Concat(Directory.GetFiles(outLog).Select(File.ReadAllText)) : "";
            return File.ReadAllLines(devices);
        }

        [Fact]
        public void HdaDeviceWithProblemIsLoggedAndRestarted()
        {
            string[] table = Run(SystemClass + " 1024 43 PCI\\VEN_10DE&DEV_1AEB&SUBSYS_95E61558;PCI\\VEN_10DE&DEV_1AEB\n", out string log);

            // In the log, the two hardware IDs of the entry are joined by a null character, while
            // the table separates them with ';'.
            Assert.Contains("Fix PCI\\VEN_10DE&DEV_1AEB&SUBSYS_95E61558\0PCI\\VEN_10DE&DEV_1AEB", log);
            Assert.Equal(SystemClass + " 8 0 PCI\\VEN_10DE&DEV_1AEB&SUBSYS_95E61558;PCI\\VEN_10DE&DEV_1AEB", table[0]);
        }

        [Fact]
        public void Usb31ControllerWithProblemIsLoggedRemovedAndInstalledAgain()
        {
            string[] table = Run("# the USB 3.1 controller\n" + UsbClass + " 1024 10 PCI\\VEN_10DE&DEV_1ADA\n", out string log);

            Assert.Contains("Fix PCI\\VEN_10DE&DEV_1ADA", log);
            Assert.Equal(new[] { "# the USB 3.1 controller", UsbClass + " 8 0 PCI\\VEN_10DE&DEV_1ADA" }, table);
        }

        [Fact]
        public void ScanForHardwareChangesInstallsRemovedDevice()
        {
            string[] table = Run(NetClass + " removed 0 PCI\\VEN_8086&DEV_2723\n", out string log);

            Assert.Equal(NetClass + " 8 0 PCI\\VEN_8086&DEV_2723", table[0]);
            // Bringing back a removed device writes nothing to the log.
            Assert.Equal("", log);
        }

        [Fact]
        public void DevicesThatAreNotNvidiaDevicesWithProblemsAreLeftAlone()
        {
            string table =
                SystemClass + " 1024 28 -\n" +                                 // no hardware IDs
                UsbClass + " 1024 43 PCI\\VEN_10DE&DEV_10F9\n" +               // an HDA hardware ID in another class
                SystemClass + " 1024 10 PCI\\VEN_10DE&DEV_1AEC\n" +            // a USB 3.1 hardware ID in another class
                SystemClass + " 8 0 PCI\\VEN_10DE&DEV_10F9\n" +                // a healthy HDA device
                UsbClass + " 8 0 PCI\\VEN_10DE&DEV_1AEC\n";                    // a healthy USB 3.1 controller

            string[] after = Run(table, out string log);

            // Trimming the final newline and then splitting gives exactly the five input lines, so
            // equality means no entry changed.
            Assert.Equal(table.TrimEnd('\n').Split('\n'), after);
            Assert.Equal("", log);
        }
    }
}
