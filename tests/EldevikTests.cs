using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// eldevik.exe run under mono as a user runs it, after the stand-in's setup in a statistics
    /// folder of the test's own.
    /// </summary>
    public class EldevikTests : IDisposable
    {
        /// <summary>
        /// CodeBase is a file URI, and LocalPath turns it into a path. Root lies four folders above
        /// Bin, and GetFullPath keeps the trailing separator that other paths here are concatenated
        /// onto.
        /// </summary>
        internal static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(EldevikTests).Assembly.CodeBase).LocalPath);
        internal static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "../../../../"));
        static readonly string Firmware = Root + "stubs/firmware/";
        /// <summary>
        /// The trailing slash matters because the stub builds file names as StatsFolder() + name,
        /// with no separator added.
        /// </summary>
        readonly string Stats = Path.Combine(Path.GetTempPath(), "eldevik-" + Guid.NewGuid().ToString("N")) + "/";

        public EldevikTests()
        {
            // The work subfolder becomes each child process's working directory, so a relative
            // --log path such as run.log lands in Stats + "work/".
            Directory.CreateDirectory(Stats + "work");
            Assert.Equal(0, Mono("ScannerSetup.exe", Stats).Code);
        }

        public void Dispose()
        {
            // The OLEforRetail tree holds the ServiceOPOS pointer and every scanner profile,
            // including any ghost profile a test adds.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\OLEforRetail", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\VELRARA\DL_OPOS_Service", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"HARDWARE\DEVICEMAP\SERIALCOMM", false);
            Directory.Delete(Stats, true);
        }

        (int Code, string Output) Mono(string exe, params string[] args)
        {
            // Each argument is wrapped in double quotes and joined with spaces, so a value with a
            // space stays one argument. For example, "--filter", "8400 SS" becomes "--filter"
            // "8400 SS".
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Bin, exe) }.Concat(args).Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = Stats + "work";
            using (Process process = Process.Start(info))
            {
                // Standard output is read to the end before WaitForExit, so the child cannot block
                // on a full pipe while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A Unix exit status is 0 to 255, so eldevik's -1 arrives as 255. The sbyte cast
                // maps it back: 255 becomes -1, 254 becomes -2 and 251 becomes -5.
                return ((sbyte)process.ExitCode, output);
            }
        }

        (int Code, string Output) Eldevik(params string[] args)
        {
            return Mono("eldevik.exe", args);
        }

        /// <summary>
        /// The stub writes this file only when a claim finds CheckIHSOnClaim set to "1" in the
        /// profile. It holds "# name: value" profile lines and then the scanner state.
        /// </summary>
        string Prf(string scanner)
        {
            return File.ReadAllText(Stats + scanner + ".PRF");
        }

        [Fact]
        public void NoArgumentsPrintTheUsage()
        {
            var run = Eldevik();
            Assert.Equal(-1, run.Code);
            Assert.Contains("eldevik [options] --scanner <scanner name> --file <firmware file>", run.Output);
        }

        [Fact]
        public void HelpAndUnknownOptionPrintTheGeneratedHelp()
        {
            var help = Eldevik("--help");
            Assert.Equal(-2, help.Code);
            Assert.Contains("--stopbits", help.Output);

            var unknown = Eldevik("--bogus");
            Assert.Equal(-2, unknown.Code);
            Assert.Contains("Option 'bogus' is unknown.", unknown.Output);
            Assert.Contains("--stopbits", unknown.Output);

            // GetUsage is also checked in-process, without running eldevik.
            Assert.Contains("--stopbits", new ELDEVIK.Options { Help = true }.GetUsage());
        }

        [Fact]
        public void EachOptionErrorIsPrintedAndNothingIsUpdated()
        {
            var cases = new[]
            {
                new[] { "--scanner", "nosuch", "The given scanner name is not valid: nosuch" },
                new[] { "--file", Stats + "missing.S37", "Unable to locate Host Download File: " + Stats + "missing.S37" },
                new[] { "--baud", "1234", "Invalid Baud Rate Specified: 1234" },
                new[] { "--parity", "X", "Invalid Parity Specification: X" },
                new[] { "--databits", "5", "Invalid Databits Specified: 5" },
                new[] { "--stopbits", "3", "Invalid Stopbits Specified: 3" },
                new[] { "--timeout", "-1", "Timeout Delay must be at least 0 seconds: -1" },
                new[] { "--comport", "9", "Unable to validate comport : 9" },
            };
            foreach (var c in cases)
            {
                // The base command is a valid update, so each case changes exactly one thing.
                string[] update = { "--scanner", "usbscanner", "--file", Firmware + "level0200.S37", "--timeout", "0" };
                int given = Array.IndexOf(update, c[0]);
                // If the option is already in the base command, only the value after it is
                // replaced. For example, "--file" sits at index 2, so index 3 becomes the missing
                // path. Otherwise the option and value are appended, as with "--baud" "1234".
                var run = Eldevik(given < 0 ? update.Concat(c.Take(2)).ToArray() : update.Select((a, i) => i == given + 1 ? c[1] : a).ToArray());
                Assert.Equal(-1, run.Code);
                Assert.Contains(c[2], run.Output);
            }
            // After every refused run, no claim wrote a .PRF and the device state is still at
            // 0100.
            Assert.False(File.Exists(Stats + "usbscanner.PRF"));
            Assert.Contains("ApplicationRevisionLevel = 0100", File.ReadAllText(Stats + "usbscanner.device"));
        }

        [Fact]
        public void NamesAndModelsAreListed()
        {
            var names = Eldevik("--Names");
            Assert.Contains("The following scanner names are valid:", names.Output);
            Assert.Contains("serialscanner", names.Output);
            Assert.Contains("usbscanner", names.Output);

            var models = Eldevik("--Models");
            Assert.Contains("\"9500 SS\"", models.Output);
            Assert.Contains("\"9800i SO\"", models.Output);
        }

        [Fact]
        public void QueryPrintsTheDetailsFromTheStatisticsFile()
        {
            var run = Eldevik("--scanner", "usbscanner");
            // Without --file this is a query: it claims the scanner and prints the state as "name
            // : value", and the statistics file shows the values were read through the claim.
            Assert.Equal(0, run.Code);
            Assert.Contains("TopModelNumber : 9521-0000", run.Output);
            Assert.Contains("ApplicationRevisionLevel : 0100", run.Output);
            Assert.Contains("Change State: Disconnected", run.Output);
            Assert.Contains("ApplicationRevisionLevel = 0100", Prf("usbscanner"));
        }

        [Fact]
        public void UpdateThenTheSameFirmwareThenRefusedAndFailedFirmware()
        {
            // usbscanner's FirmwareType is S37, as ScannerSetup wrote it, so the stub accepts the
            // file and merges its values, moving ApplicationRevisionLevel from 0100 to 0200.
            var update = Eldevik("--scanner", "usbscanner", "--file", Firmware + "level0200.S37", "--timeout", "1");
            Assert.Equal(0, update.Code);
            Assert.Contains("ApplicationRevisionLevel : 0100", update.Output);
            Assert.Contains(" 100% [", update.Output);
            Assert.Contains("Waiting for 1 seconds", update.Output);
            Assert.Contains("ApplicationRevisionLevel : 0200", update.Output);
            Assert.Contains("Scanner updated successfully.", update.Output);

            // The stub still reports completion for a non-empty file, so the -2 comes from eldevik
            // finding the state the same before and after the update.
            var again = Eldevik("--scanner", "usbscanner", "--file", Firmware + "level0200.S37", "--timeout", "0");
            Assert.Equal(-2, again.Code);
            Assert.Contains("pre and post are identical", again.Output);

            // The extension DAT does not match the device's S37, so the stub returns
            // OPOS_E_EXTENDED with ResultCodeExtended 669, which eldevik maps to -5.
            var wrongType = Eldevik("--scanner", "usbscanner", "--file", Firmware + "level0200.DAT", "--timeout", "0");
            Assert.Equal(-5, wrongType.Code);
            Assert.Contains("Extended Error code: 669 : This device requires a .S37 file.", wrongType.Output);

            // A file with only a "#" line parses to no values, so the stub's loader reports
            // OPOS_SUE_UF_FAILED_DEV_OK (2201) instead of completion.
            File.WriteAllText(Stats + "empty.S37", "# no values\n");
            var failed = Eldevik("--scanner", "usbscanner", "--file", Stats + "empty.S37", "--timeout", "0");
            Assert.Equal(-5, failed.Code);
            Assert.Contains("Failed Firmware Results: OPOS_SUE_UF_FAILED_DEV_OK", failed.Output);
        }

        [Fact]
        public void FilterShortNamesAndECLevelGuardTheUpdate()
        {
            string file = Firmware + "level0300.S37";
            // The device's TopModelNumber is 9521-0000, so the filter 8400 does not match it and
            // the run ends with -3.
            var model = Eldevik("--scanner", "usbscanner", "--file", file, "--timeout", "0", "--filter", "8400");
            Assert.Equal(-3, model.Code);
            Assert.Contains("Scanner Model Is Incorrect for Firmware Update.", model.Output);

            var shortName = Eldevik("--scanner", "usbscanner", "--file", file, "--timeout", "0", "--filter", "8400 SS", "--short");
            Assert.Equal(-3, shortName.Code);
            Assert.Contains("Scanner Model Is Incorrect for Firmware Update.", shortName.Output);

            // The model passes, but the device level 0100 is not below the EC of 0100. The message
            // shows both as 100, with the leading zero gone, and the .device file stays unchanged.
            var level = Eldevik("--scanner", "usbscanner", "--file", file, "--timeout", "0", "--filter", "9521", "--EC", "0100");
            Assert.Equal(-3, level.Code);
            Assert.Contains("Scanner EC Level 100 is greater than or equal to 100", level.Output);
            Assert.Contains("ApplicationRevisionLevel = 0100", File.ReadAllText(Stats + "usbscanner.device"));

            // The short name "9500 SS" matches this 9521 device, and an EC of 0300 is above the
            // level of 0100, so the update goes ahead.
            var right = Eldevik("--scanner", "usbscanner", "--file", file, "--timeout", "0", "--filter", "9500 SS", "--short", "--EC", "0300");
            Assert.Equal(0, right.Code);
            Assert.Contains("ApplicationRevisionLevel : 0300", right.Output);
        }

        [Fact]
        public void SerialSettingsComeFromTheProfileOrTheCommandLineAndTheProfileIsRestored()
        {
            // With no serial options, the claim records the profile's own settings, which
            // ScannerSetup wrote as 9600 and Odd.
            Assert.Equal(0, Eldevik("--scanner", "serialscanner").Code);
            Assert.Contains("# BaudRate: 9600", Prf("serialscanner"));
            Assert.Contains("# Parity: Odd", Prf("serialscanner"));

            // The port number 3 matches the COM3 entry ScannerSetup put in SERIALCOMM, whereas 9
            // was refused above. The other values reach the profile before the claim, so the .PRF
            // shows them.
            Assert.Equal(0, Eldevik("--scanner", "serialscanner", "--comport", "3", "--baud", "19200", "--parity", "Even", "--databits", "8", "--stopbits", "2").Code);
            Assert.Contains("# BaudRate: 19200", Prf("serialscanner"));
            Assert.Contains("# Parity: Even", Prf("serialscanner"));
            Assert.Contains("# DataBits: 8", Prf("serialscanner"));
            Assert.Contains("# StopBits: 2", Prf("serialscanner"));

            // During an update the PRF shows the --tbaud rate of 38400 rather than --baud's 19200,
            // and the log records that command-line values were used.
            var update = Eldevik("--scanner", "serialscanner", "--comport", "3", "--baud", "19200", "--tbaud", "38400", "--file", Firmware + "level0200.DAT", "--timeout", "0");
            Assert.Equal(0, update.Code);
            Assert.Contains("# BaudRate: 38400", Prf("serialscanner"));
            Assert.Contains("Using command line values.", File.ReadAllText(Stats + "eldevik.log"));

            // After the runs the profile holds ScannerSetup's values again, and CheckIHSOnClaim
            // has been removed.
            using (RegistryKey profile = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OLEforRetail\ServiceOPOS\Scanner\serialscanner"))
            {
                Assert.Equal("9600", profile.GetValue("BaudRate"));
                Assert.Equal("Odd", profile.GetValue("Parity"));
                Assert.Equal("7", profile.GetValue("DataBits"));
                Assert.Null(profile.GetValue("CheckIHSOnClaim"));
            }
        }

        [Fact]
        public void LogGivenDefaultAndFallback()
        {
            // The relative log name resolves against the working directory, Stats + "work/".
            Eldevik("--scanner", "usbscanner", "--log", "run.log");
            Assert.Contains("ApplicationROM : APP-0100", File.ReadAllText(Stats + "work/run.log"));

            Eldevik("--scanner", "usbscanner");
            // Without --log, eldevik writes to eldevik.log in the statistics folder and records
            // the command line with the defaults EC 9999 and timeout 60 filled in.
            Assert.Contains("--scanner usbscanner --EC 9999 --timeout 60", File.ReadAllText(Stats + "eldevik.log"));

            var fallback = Eldevik("--scanner", "usbscanner", "--log", Stats + "missing/run.log");
            // A log path whose folder is missing falls back to eldevik.log in the working
            // directory, and a message on standard output says so.
            Assert.Contains("File \"" + Stats + "missing/run.log\" was not found. Logs will be written to \"" + Stats + "work/eldevik.log\"", fallback.Output);
            Assert.Contains("ApplicationROM : APP-0100", File.ReadAllText(Stats + "work/eldevik.log"));
        }

        [Fact]
        public void QuietPrintsNothingAndEnabledLeavesTheScannerConnected()
        {
            var quiet = Eldevik("--scanner", "usbscanner", "--quiet");
            Assert.Equal(0, quiet.Code);
            Assert.Equal("", quiet.Output);

            var enabled = Eldevik("--scanner", "usbscanner", "--Enabled");
            Assert.Equal(0, enabled.Code);
            // ScannerSetup wrote DisableOnReleaseAndClose as "1", so the "0" here shows --Enabled
            // changed the profile before the claim.
            Assert.Contains("# DisableOnReleaseAndClose: 0", Prf("usbscanner"));
            Assert.DoesNotContain("Change State: Disconnected", enabled.Output);
        }

        [Fact]
        public void AProfileWithoutAScannerCannotBeClaimed()
        {
            // The profile exists but ScannerSetup made no .device file for it, so the stub's
            // ClaimDevice returns OPOS_E_NOHARDWARE (107) and eldevik exits with -4. Dispose
            // removes this key with the OLEforRetail tree.
            using (RegistryKey ghost = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OLEforRetail\ServiceOPOS\Scanner\ghost"))
            {
                ghost.SetValue("AbstractDevice", "USBScanner");
            }
            var run = Eldevik("--scanner", "ghost");
            Assert.Equal(-4, run.Code);
            Assert.Contains("FAILED to Claim Device. Result code is: 107", run.Output);
        }
    }
}
