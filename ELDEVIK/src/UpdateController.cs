/*
 * Checks an OPOS scanner against firmware-update rules and runs the update through an UpdateModel,
 * turning the model's event-driven finish into a blocking call. ConnectToScanner opens the device
 * and then loads the scanner's PRF statistics file into PRFNamedValues. IsCorrectScanner and
 * ECLevelCheck read that dictionary, so a connect or GetScannerDetails must succeed first.
 * UpdateScanner clears a flag, starts the update and polls until the model's finish event sets the
 * flag.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using OPOSCONSTANTSLib;

namespace ELDEVIK {
    public partial class UpdateController {
        public event UpdateModel.StatusMessage Log;
        bool FinishedUpdate;
        int FinishCode = -1;
        string ModelNumberFilter;
        bool UseShortModelNames;
        UpdateModel ScannerModel;
        /// <summary>
        /// Name/value pairs from the last PRF load; cleared at the start of each parse.
        /// </summary>
        Dictionary<string, string> PRFNamedValues = new Dictionary<string, string>();

        public UpdateController(Options options) {
            ScannerModel = new UpdateModel(options);
            ScannerModel.Message += ScannerModel_Message;
            ScannerModel.Notification += ScannerModel_Notification;
            ScannerModel.FinishedUpdate += ScannerModel_FinishedUpdate;

            ModelNumberFilter = options.ModelNumberFilter;
            UseShortModelNames = options.UseShortModelNames;
            // Gives Log a subscriber, so invoking it never hits a null delegate.
            Log += UpdateController_Message;
        }

        /// <summary>
        /// FinishCode is written before the flag, so the polling loop in UpdateScanner reads the
        /// final code once it sees the flag.
        /// </summary>
        void ScannerModel_FinishedUpdate(int finish_code) {
            if (finish_code == (int)OPOS_Constants.OPOS_SUE_UF_COMPLETE)
                FinishCode = (int)OPOS_Constants.OPOS_SUCCESS; // let success response to be consistent with OPOS_SUCCESS
            else
                FinishCode = finish_code;
            FinishedUpdate = true;
        }

        public bool ConnectToScanner(Options o, bool reconnecting) {
            bool ret = false;
            if (ScannerModel.ConnectToScanner(o, reconnecting)) {
                // A failed PRF load makes the connect return false even though the model is
                // already Connected.
                ret = LoadPRFFile(o.ScannerName);
            }
            return ret;
        }

        public int UpdateScanner(Options o) {
            FinishedUpdate = false;
            if (ScannerModel.UpdateScanner(o)) {
                // Sleep(0) only yields the time slice; the loop ends when the model's status
                // handler reports a completion or failure code.
                while (!FinishedUpdate)
                    System.Threading.Thread.Sleep(0);
                return FinishCode;
            }
            return -1; // there was a problem at the start of the process
        }

        public Dictionary<string, string> GetScannerDetails(Options o) {
            Dictionary<string, string> ret = null;
            if (LoadPRFFile(o.ScannerName)){
                // A copy, so a later load, which clears PRFNamedValues, leaves the returned
                // dictionary as it was; null means the load failed.
                ret = new Dictionary<string, string>(PRFNamedValues);
            }
            return ret;
        }

        /// <summary>
        /// Stops at the first of the three keys that differs. Both arguments must be non-null, and
        /// GetScannerDetails returns null on a failed load.
        /// </summary>
        public bool AreScannerVersionsDifferent(Dictionary<string, string> first, Dictionary<string, string> second) {
            bool ret = false;
            List<string> importantKeys = new List<string>();
            importantKeys.Add("ApplicationROM");
            importantKeys.Add("ApplicationRevisionLevel");
            importantKeys.Add("ConfigurationFileID");
            foreach (var key in importantKeys) {
                if (AreNamedValuesDifferent(first, second, key)) {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// A name missing from both counts as equal, and a name missing from one counts as
        /// different. Values present in both are compared with culture-sensitive String.CompareTo.
        /// </summary>
        bool AreNamedValuesDifferent(Dictionary<string, string> first, Dictionary<string, string> second, string name) {
            bool ret = false;

            if (first.ContainsKey(name) && second.ContainsKey(name)) {
                if (first[name].CompareTo(second[name]) != 0) {
                    ret = true;
                }
            }
            else if (first.ContainsKey(name) == false && second.ContainsKey(name) == true) {
                ret = true;
            }
            else if (first.ContainsKey(name) == true && second.ContainsKey(name) == false) {
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Example: revision "5" with o.ECLevel 6 gives true, while "6" or higher gives false and a
        /// log line. A missing or non-integer revision also gives false.
        /// </summary>
        bool ECLevelCheck(Options o) {
            bool ret = false;

            if (PRFNamedValues.ContainsKey("ApplicationRevisionLevel")) {
                string rev = PRFNamedValues["ApplicationRevisionLevel"];
                int rev_num = 0;
                if (int.TryParse(rev, out rev_num)) {
                    ret = rev_num < o.ECLevel;
                    if (ret == false) {
                        Log("Scanner EC Level " + rev_num + " is greater than or equal to " + o.ECLevel);
                    }
                }
                else {
                    Log("Failed to Parse EC Level from File: " + rev);
                }
            }
            else {
                Log("Failed to Load Application Revision Level From Scanner.");
            }

            return ret;
        }

        public bool IsCorrectScanner(Options o) {
            bool ret = false;

            // Without TopModelNumber in the PRF values, this branch returns false and logs
            // nothing.
            if (o.HasModelNumberFilter()) {                
                if (PRFNamedValues.ContainsKey("TopModelNumber")) {
                    bool foundIt = false;
                    string actual_model_number = PRFNamedValues["TopModelNumber"];
                    if (o.UseShortModelNames) {
                        var shortModelNames = o.ShortModelNumbers;
                        // An entry matches when the model number starts with its key and its value
                        // equals o.ModelNumberFilter. Example: key "AB" and value "F1" match model
                        // "AB123" under filter "F1". The first match decides the result through
                        // ECLevelCheck.
                        foreach (var model in shortModelNames) {
                            // Checking the length first keeps Substring from throwing when the key
                            // is longer than the model number.
                            if (model.Key.Length > actual_model_number.Length) {
                                continue;
                            }

                            var short_model_number = actual_model_number.Substring(0, model.Key.Length);

                            if (model.Key == short_model_number && model.Value == o.ModelNumberFilter) {
                                foundIt = true;
                                ret = ECLevelCheck(o);
                                break;
                            }
                        }
                    }
                    else if (o.ModelNumberFilter.Length <= actual_model_number.Length) {
                        string model_number = actual_model_number.Substring(0, o.ModelNumberFilter.Length);
                        if (o.ModelNumberFilter == model_number) {
                            foundIt = true;
                            ret = ECLevelCheck(o);
                        }
                    }

                    if (foundIt == false) {
                        Log("Scanner Model Is Incorrect for Firmware Update.");
                    }
                }
            }
            else { // isn't a filter needed, just check the revision level
                ret = ECLevelCheck(o);
            }

            return ret;
        }

        private void ScannerModel_Notification(UpdateStates state) {
            _CurrentState = state;
            Log(string.Format("Scanner Model State Change: {0}", state));
        }

        private void ScannerModel_Message(string message) {
            Log(message);
        }

        private void UpdateController_Message(string message) {
        }

        bool LoadPRFFile(string scanner_name) {
            RegistryKey regKey = null;
            try {
                // The ServiceOPOS value names a second HKLM key. Its StatsFile value is joined
                // directly to the scanner name and ".PRF", so it needs a trailing path separator.
                // A missing key or value throws, and the catch logs it and returns false.
                regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\OLEforRetail\\ServiceOPOS");
                string service_opos_key = regKey.GetValue("ServiceOPOS").ToString();
                regKey.Close();
                regKey = null;

                regKey = Registry.LocalMachine.OpenSubKey(service_opos_key);
                string stats_file = regKey.GetValue("StatsFile").ToString();

                string[] lines = File.ReadAllLines(stats_file + scanner_name + ".PRF");
                PRFNamedValues.Clear();
                foreach (var line in lines) {
                    if (line.StartsWith("#") == false && line.Contains('=')) {
                        int index = line.IndexOf('=');
                        // Expects one space on each side of the first "=". For "ApplicationROM =
                        // X12" the "=" sits at index 15, the name is the 14 characters before the
                        // space, and the value starts at 17. A repeated name or a leading "="
                        // throws, leaving the entries parsed so far in PRFNamedValues.
                        var name = line.Substring(0, index - 1);
                        var value = line.Substring(index + 2, line.Length - (index + 2));
                        PRFNamedValues.Add(name, value);
                    }
                }

                regKey.Close();
                regKey = null;
                return true;
            }
            catch (Exception e) {
                if (regKey != null) {
                    regKey.Close();
                    regKey = null;
                }

                return Exception(e);
            }
        }

        /// <summary>
        /// Logs the exception's message and each inner message, outermost first and one per line.
        /// Returns false so callers can return its result directly.
        /// </summary>
        private bool Exception(Exception e) {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            while (e != null) {
                builder.AppendLine(e.Message);
                e = e.InnerException;
            }

            Log(builder.ToString());
            return false;
        }

        internal void DisconnectFromScanner(Options options) {
            ScannerModel.DisconnectFromScanner(options);
        }
    }
}
