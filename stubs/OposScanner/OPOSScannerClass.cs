// Stand-in for the OPOS scanner control object (OposScanner_CCO COM interop), which only runs on
// Windows with a real scanner. It plays the control object, the service object and the scanner:
// the scanner's state is the "Name = Value" file <StatsFile><name>.device, and firmware files are
// "Name = Value" lines that an update applies to that state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using OPOSCONSTANTSLib;

namespace OposScanner_CCO
{
    /// <summary>
    /// ErrorEvent, DirectIOEvent and DataEvent are never raised in this stub; only
    /// StatusUpdateEvent fires, from UpdateFirmware. The OPOS control object raises them for device
    /// errors, DirectIO and scanned data.
    /// </summary>
    public delegate void ScannerErrorEventHandler(int ResultCode, int ResultCodeExtended, int ErrorLocus, ref int pErrorResponse);
    public delegate void ScannerDirectIOEventHandler(int EventNumber, ref int pData, ref string pString);
    public delegate void ScannerDataEventHandler(int Status);
    public delegate void ScannerStatusUpdateEventHandler(int Data);

    public class OPOSScannerClass
    {
        const string PROFILES_KEY = @"SOFTWARE\OLEforRetail\ServiceOPOS\Scanner\";

        public event ScannerErrorEventHandler ErrorEvent;
        public event ScannerDirectIOEventHandler DirectIOEvent;
        public event ScannerDataEventHandler DataEvent;
        public event ScannerStatusUpdateEventHandler StatusUpdateEvent;

        string m_name;
        bool m_claimed;
        bool m_enabled;

        public bool DecodeData { get; set; }
        public bool DataEventEnabled { get; set; }
        public int ResultCodeExtended { get; private set; }

        public bool DeviceEnabled
        {
            get { return m_enabled; }
            // Setting true while unclaimed silently leaves the device disabled in this stub. The
            // OPOS control object instead reports the failure in its ResultCode, which this stub
            // does not have.
            set { m_enabled = value && m_claimed; }
        }

        public int Open(string name)
        {
            using (RegistryKey profile = Registry.LocalMachine.OpenSubKey(PROFILES_KEY + name))
            {
                if (profile == null)
                    return (int)OPOS_Constants.OPOS_E_NOEXIST;
            }
            m_name = name;
            return (int)OPOS_Constants.OPOS_SUCCESS;
        }

        /// <summary>
        /// The timeout is ignored here, so the claim succeeds or fails at once. The OPOS
        /// ClaimDevice may wait up to that many milliseconds for another holder to release the
        /// device.
        /// </summary>
        public int ClaimDevice(int timeout)
        {
            if (m_name == null)
                return (int)OPOS_Constants.OPOS_E_CLOSED;
            if (!File.Exists(StateFile()))
                return (int)OPOS_Constants.OPOS_E_NOHARDWARE;
            m_claimed = true;

            using (RegistryKey profile = Registry.LocalMachine.OpenSubKey(PROFILES_KEY + m_name))
            {
                if ((profile.GetValue("CheckIHSOnClaim") as string) == "1")
                {
                    // The statistics file: comments with the profile the claim used, then the state.
                    List<string> lines = new List<string>();
                    lines.Add("# Statistics of scanner " + m_name + ", " + DateTime.Now);
                    foreach (string setting in profile.GetValueNames())
                        lines.Add("# " + setting + ": " + profile.GetValue(setting));
                    lines.AddRange(StateRead().Select(pair => pair.Key + " = " + pair.Value));
                    File.WriteAllLines(StatsFolder() + m_name + ".PRF", lines);
                }
            }
            return (int)OPOS_Constants.OPOS_SUCCESS;
        }

        public int ReleaseDevice()
        {
            if (m_name == null)
                return (int)OPOS_Constants.OPOS_E_CLOSED;
            if (!m_claimed)
                return (int)OPOS_Constants.OPOS_E_NOTCLAIMED;
            m_claimed = false;
            m_enabled = false;
            return (int)OPOS_Constants.OPOS_SUCCESS;
        }

        public int Close()
        {
            if (m_name == null)
                return (int)OPOS_Constants.OPOS_E_CLOSED;
            m_claimed = false;
            m_enabled = false;
            m_name = null;
            return (int)OPOS_Constants.OPOS_SUCCESS;
        }

        /// <summary>
        /// Starts the load and returns; progress (2101-2199), 666 and the result (2200, or 2201 when
        /// the file changes nothing) follow as StatusUpdateEvents on another thread.
        /// </summary>
        public int UpdateFirmware(string fileName)
        {
            if (m_name == null)
                return (int)OPOS_Constants.OPOS_E_CLOSED;
            if (!m_claimed)
                return (int)OPOS_Constants.OPOS_E_NOTCLAIMED;

            Dictionary<string, string> state = StateRead();
            string firmwareType = state.ContainsKey("FirmwareType") ? state["FirmwareType"].ToUpperInvariant() : "S37";
            if (Path.GetExtension(fileName).TrimStart('.').ToUpperInvariant() != firmwareType)
            {
                ResultCodeExtended = firmwareType == "DAT" ? 668 : 669;
                return (int)OPOS_Constants.OPOS_E_EXTENDED;
            }

            Dictionary<string, string> firmware = NamedValuesRead(fileName);
            string stateFile = StateFile();
            Thread loader = new Thread(() =>
            {
                Thread.Sleep(200);
                for (int status = 2101; status < 2200; status++)
                    StatusUpdate(status);
                StatusUpdate(666);
                if (firmware.Count == 0)
                {
                    StatusUpdate((int)OPOS_Constants.OPOS_SUE_UF_FAILED_DEV_OK);
                    return;
                }
                foreach (var pair in firmware)
                    state[pair.Key] = pair.Value;
                File.WriteAllLines(stateFile, state.Select(pair => pair.Key + " = " + pair.Value));
                StatusUpdate((int)OPOS_Constants.OPOS_SUE_UF_COMPLETE);
            });
            loader.IsBackground = true;
            loader.Start();
            ResultCodeExtended = 0;
            return (int)OPOS_Constants.OPOS_SUCCESS;
        }

        void StatusUpdate(int data)
        {
            if (StatusUpdateEvent != null)
                StatusUpdateEvent(data);
        }

        Dictionary<string, string> StateRead()
        {
            return NamedValuesRead(StateFile());
        }

        string StateFile()
        {
            return StatsFolder() + m_name + ".device";
        }

        /// <summary>
        /// "Name = Value" lines; blank lines, lines without '=' and "#" comments are passed over.
        /// </summary>
        static Dictionary<string, string> NamedValuesRead(string path)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(path))
            {
                int index = line.IndexOf('=');
                if (index > 0 && !line.TrimStart().StartsWith("#"))
                    values[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
            }
            return values;
        }

        /// <summary>
        /// The service's StatsFile folder, found through the ServiceOPOS value as eldevik finds it.
        /// </summary>
        static string StatsFolder()
        {
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OLEforRetail\ServiceOPOS"))
            using (RegistryKey stats = Registry.LocalMachine.OpenSubKey(service.GetValue("ServiceOPOS").ToString()))
            {
                return stats.GetValue("StatsFile").ToString();
            }
        }
    }
}
