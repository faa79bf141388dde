// Stand-in setup for the OPOS service that eldevik runs against: it writes, through Mono's
// registry, the service's profile, a USB and a serial scanner profile and this machine's COM3,
// and the simulated scanners' starting state files in the statistics folder.
// usage: mono ScannerSetup.exe [statistics folder]   (default: <temp>/opos-stats/)
using System;
using System.IO;
using Microsoft.Win32;

namespace ScannerSetup
{
    class Program
    {
        const string SERVICE_KEY = @"SOFTWARE\VELRARA\DL_OPOS_Service";
        const string PROFILES_KEY = @"SOFTWARE\OLEforRetail\ServiceOPOS\Scanner\";
        const string SERIAL_DEVICE = "2D226B97_3A6A_4C97_8AF8_B1B716C8AA2E";

        static int Main(string[] args)
        {
            string stats = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "opos-stats");
            stats = Path.GetFullPath(stats).TrimEnd('/') + "/";
            Directory.CreateDirectory(stats);

            Set(@"SOFTWARE\OLEforRetail\ServiceOPOS", "ServiceOPOS", SERVICE_KEY);
            Set(SERVICE_KEY, "StatsFile", stats);
            Set(@"HARDWARE\DEVICEMAP\SERIALCOMM", @"\Device\Serial2", "COM3");

            Set(PROFILES_KEY + "usbscanner", "AbstractDevice", "USBScanner");
            Set(PROFILES_KEY + "usbscanner", "DisableOnReleaseAndClose", "1");
            File.WriteAllLines(stats + "usbscanner.device", new[] {
                "TopModelNumber = 9521-0000",
                "ApplicationROM = APP-0100",
                "ApplicationRevisionLevel = 0100",
                "ConfigurationFileID = CFG-0100",
                "FirmwareType = S37" });

            Set(PROFILES_KEY + "serialscanner", "AbstractDevice", SERIAL_DEVICE);
            Set(PROFILES_KEY + "serialscanner", "DisableOnReleaseAndClose", "1");
            Set(PROFILES_KEY + "serialscanner", "Port", "COM3");
            Set(PROFILES_KEY + "serialscanner", "BaudRate", "9600");
            Set(PROFILES_KEY + "serialscanner", "Parity", "Odd");
            Set(PROFILES_KEY + "serialscanner", "DataBits", "7");
            Set(PROFILES_KEY + "serialscanner", "StopBits", "1");
            File.WriteAllLines(stats + "serialscanner.device", new[] {
                "TopModelNumber = 8423-0000",
                "ApplicationROM = APP-0100",
                "ApplicationRevisionLevel = 0100",
                "ConfigurationFileID = CFG-0100",
                "FirmwareType = DAT" });

            Console.WriteLine("OPOS stand-in set up; statistics folder " + stats);
            return 0;
        }

        static void Set(string key, string name, string value)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            {
                k.SetValue(name, value);
            }
        }
    }
}
