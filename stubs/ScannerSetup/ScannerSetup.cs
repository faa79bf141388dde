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

            ScannerAdd(stats, "usbscanner", "USBScanner", "9521-0000", "S37");
            ScannerAdd(stats, "serialscanner", SERIAL_DEVICE, "8423-0000", "DAT");
            Set(PROFILES_KEY + "serialscanner", "Port", "COM3");
            Set(PROFILES_KEY + "serialscanner", "BaudRate", "9600");
            Set(PROFILES_KEY + "serialscanner", "Parity", "Odd");
            Set(PROFILES_KEY + "serialscanner", "DataBits", "7");
            Set(PROFILES_KEY + "serialscanner", "StopBits", "1");

            Console.WriteLine("OPOS stand-in set up; statistics folder " + stats);
            return 0;
        }

        /// <summary>
        /// A scanner's profile and its starting state at level 0100, taking one firmware type.
        /// </summary>
        static void ScannerAdd(string stats, string name, string abstractDevice, string model, string firmwareType)
        {
            Set(PROFILES_KEY + name, "AbstractDevice", abstractDevice);
            Set(PROFILES_KEY + name, "DisableOnReleaseAndClose", "1");
            File.WriteAllLines(stats + name + ".device", new[] {
                "TopModelNumber = " + model,
                "ApplicationROM = APP-0100",
                "ApplicationRevisionLevel = 0100",
                "ConfigurationFileID = CFG-0100",
                "FirmwareType = " + firmwareType });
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
