/*
 * Collects the command-line settings for a scanner firmware or config update, with each property
 * bound to an option attribute that the CommandLine parser fills in. Setters validate as they run
 * and add messages to a shared error list instead of throwing. They check scanner names against
 * OPOS registry subkeys, COM ports against the serial device map, the download file against the
 * file system, and serial parameters against fixed lists. Callers must parse first and then check
 * HasErrors and ErrorsGet. The class also builds usage text, lists valid scanner names and short
 * model names, and tells serial devices apart by a registry value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using Microsoft.Win32;
using CommandLine;
using CommandLine.Text;

namespace ELDEVIK
{
    public class Options
    {
        /// <summary>
        /// Validation messages gathered by the property setters while the parser assigns them, so
        /// problems pile up here rather than stopping the parse; HasErrors and ErrorsGet read this
        /// list afterward.
        /// </summary>
        private List<string> m_errmsgs = new List<string>();

        private string _ScannerName = null;
        private string _HostDownloadFile = null;
        public const int EC_CHECK_NOT_REQUIRED = 9999;
        /// <summary>
        /// Starts at the EC_CHECK_NOT_REQUIRED sentinel of 9999 and keeps it when --EC is not
        /// given.
        /// </summary>
        private int _ECLevel = EC_CHECK_NOT_REQUIRED;
		private string _logFileName="";
		private bool _LeaveEnabled = false;
        private int _TimeoutDelay = 60;
        private string _modelNumberFilter = null;

        /// <summary>
        /// These defaults match the Default values in the option attributes below: 9600 baud, odd
        /// parity, 7 data bits and 1 stop bit. A ComPort of 0 means no port was set.
        /// </summary>
        private int _ConnectBaudRate = 9600;
        private int _ReconnectBaudRate = 9600;
        private Parity _Parity = Parity.Odd;
        private int _DataBits = 7;
        private int _StopBits = 1;
        private int _ComPort = 0;

        public bool HasErrors()
        {
            return (m_errmsgs.Count > 0);
        }
        public string ErrorsGet()
        {
            StringBuilder strErrs = new StringBuilder();
            // Messages are joined with no separator added, so only the scanner-name message, which
            // ends with its own line breaks, stays apart from the next one.
            foreach (string str in m_errmsgs)
            {
                strErrs.Append(str);
            }
            return strErrs.ToString();
        }

        public string GetUsage()
        {
            var help = new HelpText
            {
                AdditionalNewLineAfterOption = true,
                AddDashesToOption = true,
            };

            // Without any of the three listing flags, only the short usage line is returned.
            // Otherwise each requested section is appended in the order help, short model names,
            // scanner names.
            if (!(Help || ShowFilters || ShowScannerNames))
            {
                return "usage:\neldevik [options] --scanner <scanner name> --file <firmware file>\neldevik --help";
            }

            string rslt = "";
            if (Help)
            {
                // The option rows come from this class's [Option] attributes.
                help.AddOptions(new Parser().ParseArguments<Options>(new string[0]));
                rslt += help.ToString();
            }
            if (ShowFilters)
            {
                rslt += PrintShortModelNumbers();
            }
            if (ShowScannerNames)
            {
                rslt += PrintScannerNames();
            }
            return rslt;
        }

        [Option]
        public bool Help
        { get; set; }
        /// <summary>
        /// The Windows Scanner Device to be manipulated
        /// </summary>
        /// <returns></returns>
        [Option('a', "scanner", HelpText = "The OPOS scanner name to be used. Use --Names to list all valid OPOS scanner names.")]
        public string ScannerName
        {
            get
            {
                return _ScannerName;
            }
            set
            {
                // The valid names are the subkey names under this OPOS scanner key. If the key
                // cannot be opened, an error is recorded and the name stays unset.
                RegistryKey keySelf = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OLEforRetail\ServiceOPOS\Scanner");

                //D'oh! we can't query the registry, dead in the water
                if (keySelf == null)
                {
                    m_errmsgs.Add("Unable to Open [HKLM\\SOFTWARE\\OLEforRetail\\ServiceOPOS\\Scanner] Registry Location.");
                    return;
                }

                //Validate the given scanner Name
                string[] names = keySelf.GetSubKeyNames();
                // Contains is an exact, case-sensitive match against the subkey names, so a name
                // that differs only in case is rejected, and the error text then lists every valid
                // name.
                if (names.Contains(value))
                {
                    _ScannerName = value;
                }
                else
                {
                    StringBuilder bld = new StringBuilder();
                    bld.AppendFormat("The given scanner name is not valid: {0}\r\n", value);
                    bld.AppendLine("Use one of the following scanner names:");
                    foreach (string name in names)
                    {
                        bld.AppendLine(name);
                    }
                    m_errmsgs.Add(bld.ToString());
                }
                keySelf.Close();

            }
        }

        [Option('f', "file", Required = false, HelpText = "Update the scanner with the firmware or config file X. The scanner's ID, health, and status is recorded before and after the firmware update. If No File is specified, then no download will occur.")]
        public string HostDownloadFile
        { get 
            { return _HostDownloadFile;
        }
            set
            {
                // Null is ignored. A path that does not exist records an error and keeps the
                // previous value, so on a fresh instance HasHostDownloadFile stays false.
                if (value != null)
                {
                    if (System.IO.File.Exists(value) == false)
                    {
                        m_errmsgs.Add("Unable to locate Host Download File: " + value);
                        return;
                    }
                    _HostDownloadFile = value;
                }
            }
        }
        public bool HasHostDownloadFile()
        {
            return IsNonEmpty(_HostDownloadFile);
        }
		[Option('E', "Enabled", Required = false, HelpText = "Leave the scanner in the Enabled state after firmware update. [Default = false]")]
		public bool LeaveEnabled
		{ 
			get 
			{ return _LeaveEnabled;
			}
			set
			{ _LeaveEnabled = value;	
			}
		}
		
		
        [Option('e', "EC", Required = false, HelpText = "Checks the scanners EC Level before starting a firmware update. The x value is a 4 character numeric string. The EC Level should match the new firmware file. If the scanner responds with an EC Level “equal to” or“greater than” the value on the command line the firmwareupdate will be aborted. If the scanner responds with an EC Level “less than” the value on the command line the firmware update will continue.")]
        public int ECLevel
        {
            get { return _ECLevel; }
            set { _ECLevel = value; }
        }
		
		[Option('l', "log", Required = false, HelpText = "File to use for logging. The specified file will be written to your local directory unless otherwise specified. If this option is absent, logging information will be written to the default logging directory as eldevik.log")]
		public String LogFileName
		{get
			{ if (!IsNonEmpty(_logFileName))
				{ return "";
				}
				// Null and empty both come back as an empty string, which GetLogPath in Program
				// takes as a request for the default log name.
				return _logFileName;
			}
			set
			{ _logFileName = value; 	
			}
		}
		public bool HasLogFileName()
		{
			return IsNonEmpty(_logFileName);
		}

        public Dictionary<string, string> ShortModelNumbers
        {
            get
            {
                // A new dictionary is built on every read, so changes made to a returned instance
                // are not kept.
                return LoadShortModelNumbers();
            }
        }

        private static Dictionary<string, string> LoadShortModelNumbers()
        {
            // Keys are three-character codes, and several codes share one display name; for
            // example, 952, 953 and 954 all map to the same name.
            return new Dictionary<string, string>()
        {
			{ "952", "9500 SS" },
        	{ "953", "9500 SS" },
        	{ "954", "9500 SS" },
        	{ "951", "9500 SO" },
            { "955", "9500 SO" },
			{ "852", "8500 SS" },
			{ "851", "8500 S0" },
			{ "M23", "2300 HS" },
			{ "M22", "2200 VS" },
			{ "842", "8400 SS" },
			{ "832", "8300 SS" },
			{ "841", "8400 SO" },
			{ "831", "8300 SO" },
			{ "822", "8200 SS" },
			{ "821", "8200 SO" },
			{ "859", "8500XT SO" },
			{ "857", "8500XTS SO" },
			{ "858", "8500XT SS" },
			{ "855", "8500XT SS" },
			{ "868", "8500XTS SS" },
			{ "865", "8500XTS SS" },
            { "981", "9800i SO" },
			{ "982", "9800i SS" },
			{ "984", "9800i SS" },
			{ "931", "9300i SO" },
			{ "932", "9300i SS" },
			{ "936", "9300i SS" },
			{ "941", "9400i SO" },
			{ "942", "9400i SS" },
			{ "946", "9400i SS" }
		};
        }

        [Option('r', "short", HelpText = "Use Short Model Names. ***The short model numbers must be quoted on the command line***")]
        public bool UseShortModelNames { get; set; }

        [Option('F', "filter", Required = false, Default = null, HelpText = "Model Number Validation.  Validate the scanners model number before performing firmware/config update. x = scanner model number. The model number entered on the command line is compared to the model number extracted from the scanner. If the model numbers match the firmware/config update will proceed, if this does not match firmware/config update is performed. This option is only used when performing a firmware/config update. If this switch is not present, no comparison is performed and update will proceed. If the -r short model number option is used the command line must have one of the models listed. ***The short model numbers must be quoted on the command line***")]
        public string ModelNumberFilter
        {
            get
            {
                return _modelNumberFilter;
            }
            set
            {
                _modelNumberFilter = value;
            }
        }

        public bool HasModelNumberFilter()
        {
            return IsNonEmpty(_modelNumberFilter);
        }

        [Option('q', "quiet", HelpText = "Suppress command line output.")]
        public bool Quiet { get; set; }

        [Option('M', "Models", HelpText = "Display valid short model name parameters.")]
        public bool ShowFilters
        { get; set; }

        [Option('N', "Names", HelpText = "Display valid scanner names.")]
        public bool ShowScannerNames
        { get; set; }
        public string PrintScannerNames()
        {
            StringBuilder bld = new StringBuilder();
            bld.AppendLine("The following scanner names are valid:");
            try
            {
                // Unlike the ScannerName setter, this reports failures in the returned text. A
                // missing key adds a notice, and an exception adds its message followed by each
                // inner exception's message.
                RegistryKey keySelf = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OLEforRetail\ServiceOPOS\SCANNER", false);
                if (keySelf == null)
                {

                    bld.AppendLine(@"Service Objects are not Registered! Missing Registry Key: [HKLM\SOFTWARE\OLEforRetail\ServiceOPOS\SCANNER]");
                    return bld.ToString();
                }
                string[] names = keySelf.GetSubKeyNames();
                foreach (string name in names)
                {
                    bld.AppendLine(name);
                }
                keySelf.Close();

            }
            catch (Exception e)
            {
                while (e != null)
                {
                    bld.AppendLine(e.Message);
                    e = e.InnerException;
                }
            }
            return bld.ToString();
        }
        public string PrintShortModelNumbers()
        {
            StringBuilder bld = new StringBuilder();
            bld.AppendLine("The following short model name filters are valid:");
            List<string> models = new List<string>();
            // Duplicates are skipped so each display name appears once. Each is printed in quotes,
            // since the help text says short names must be quoted on the command line.
            foreach (string model in ShortModelNumbers.Values)
            {
                if (!models.Contains(model))
                { models.Add(model); }
            }

            foreach (string model in models)
            {
                bld.AppendLine("\"" + model + "\"");
            }
            return bld.ToString();
        }
        [Option('v', "timeout", Default = 60, HelpText = "Set Timeout Delay after update completes. In Seconds: Minimum 0, Default 60.")]
        public int TimeoutDelay
        {
            get { return _TimeoutDelay; }
            set
            {
                // A negative delay records an error but is still stored, so rejecting it depends
                // on the caller checking HasErrors.
                if (value < 0)
                {
                    m_errmsgs.Add("Timeout Delay must be at least 0 seconds: " + value);
                }
                _TimeoutDelay = value;
            }
        }

        [Option('c', "comport", Required = false, HelpText = "The COM Port number used to connect to the scanner (applicable only to Serial Interfaces). NOTE: There are two categories of user (A) those who use OPOS and (B) those who don't. If you belong to category (A) and you never change your communication protocol then there is no need to specify the COM Port number or any of the other communication parameters because all of the parameters will be retrieved from your device profile. Otherwise, you *must* supply the COM Port number and all of the other communication parameters (Baud, Parity, Stopbits, etc.)")]
        public int ComPort
        {
            get { return _ComPort; }
            set
            {
                // Zero leaves the port unchanged and records nothing. Any other number is accepted
                // only if some value under SERIALCOMM holds data exactly equal to COM plus the
                // number; for example, 3 must match COM3. With no match or no key, an error is
                // recorded and the previous port is kept.
                if (value != 0)
                {
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM", false);
                    if (key != null)
                    {
                        string comport = ("COM" + value);
                        string[] valueNames = key.GetValueNames();
                        foreach (string valueName in valueNames)
                        {
                            if (key.GetValue(valueName).ToString().CompareTo(comport) == 0)
                            {
                                _ComPort = value;
                                key.Close();
                                return;
                            }
                        }
                        key.Close();
                    }
                    m_errmsgs.Add("Unable to validate comport : " + value);
                }
            }
        }
        /// <summary>
        /// Returns the rate unchanged even when it is not in the list, so the baud setters store an
        /// invalid rate alongside the recorded error.
        /// </summary>
        private int ValidBaudRate(int baud)
        {
            switch (baud)
            {
                case 2400:
                case 4800:
                case 9600:
                case 19200:
                case 38400:
                case 57600:
                case 115200:
                    break;
                default:
                    m_errmsgs.Add("Invalid Baud Rate Specified: " + baud);
                    break;

            }
            return baud;
        }
        [Option('b', "baud", Default = 9600, Required = false, HelpText = "Baud rate to connect with before and during download. Valid baud rates must be one of (2400|4800|9600|19200|38400|57600|115200)")]
        public int ConnectBaudRate
        {
            get { return _ConnectBaudRate; }
            set { _ConnectBaudRate = ValidBaudRate(value); }
        }

        [Option('t', "tbaud", Default = 9600, Required = false, HelpText = "Baud rate to Re-Connect with after download completes. Valid baud rates must be one of (2400|4800|9600|19200|38400|57600|115200)")]
        public int ReconnectBaudRate
        {
            get { return _ReconnectBaudRate; }
            set { _ReconnectBaudRate = ValidBaudRate(value); }
        }

        [Option('p', "parity", Default = "Odd", Required = false, HelpText = "Parity setting. Valid parity setting must be one of (O|Odd|N|None|E|Even|M|Mark|S|Space)")]
        public string ParityString
        {
            get
            {
                return _Parity.ToString();
            }
            set
            {
                // Only the first character counts, without regard to case: odd, Odd and O all
                // select Parity.Odd, while Mark and Space are told apart by M and S. Any other
                // letter records an error and keeps the previous parity.
                switch (char.ToUpper(value[0]))
                {
                    case 'O': _Parity = Parity.Odd; break;
                    case 'N': _Parity = Parity.None; break;
                    case 'E': _Parity = Parity.Even; break;
                    case 'M': _Parity = Parity.Mark; break;
                    case 'S': _Parity = Parity.Space; break;
                    default:
                        m_errmsgs.Add("Invalid Parity Specification: " + value);
                        break;
                }
            }
        }

        [Option('d', "databits", Default = 7, Required = false, HelpText = "Data Bits. Valid data bit settings must be one of (7|8)")]
        public int DataBits
        {
            get { return _DataBits; }
            set
            {
                // Values other than 7 or 8 record an error and leave the previous setting in
                // place.
                switch (value)
                {
                    case 7:
                    case 8:
                        _DataBits = value;
                        break;
                    default:
                        m_errmsgs.Add("Invalid Databits Specified: " + value);
                        break;
                }
            }
        }

        [Option('s', "stopbits", Default = 1, Required = false, HelpText = "Stop Bits. Valid stop bit settings must be one of (1|2)")]
        public int StopBits
        {
            get { return _StopBits; }
            set
            {
                // Follows the same pattern as DataBits: 1 or 2 is stored, and anything else
                // records an error and keeps the previous value.
                switch (value)
                {
                    case 1:
                    case 2:
                        _StopBits = value;
                        break;
                    default:
                        m_errmsgs.Add("Invalid Stopbits Specified: " + value);
                        break;

                }
            }
        }

        public bool IsNonEmpty(string str)
        {
            // A string of only whitespace counts as non-empty.
            return (((str != null) && str != ""));
        }

        public bool IsSerialDevice()
        {
            bool rslt = false;
            // The scanner's own subkey holds its AbstractDevice value. If the key or the value is
            // missing, the result stays false.
            string key = "SOFTWARE\\OLEforRetail\\ServiceOPOS\\Scanner\\" + ScannerName;
            RegistryKey theScannerKey = Registry.LocalMachine.OpenSubKey(key);
            if (theScannerKey != null)
            {
                // Must determine if this is a serial device. If it is a USB device all of these requests are N/A!
                String abstractDevice = theScannerKey.GetValue("AbstractDevice", "").ToString().ToUpper();
                // The value is uppercased before these comparisons, so the letter case of the
                // registry entry does not matter.
                rslt = (abstractDevice == "817614FD_C918_4060_9767_CC92B6CF5C43") || // Old Serial Device ID
                       (abstractDevice == "2D226B97_3A6A_4C97_8AF8_B1B716C8AA2E"); // Newer Serial Device ID
                theScannerKey.Close();
            }
            return rslt;
        }
    }
}
