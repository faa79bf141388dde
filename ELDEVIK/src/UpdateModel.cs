/*
 * Drives one OPOS scanner control through connect, firmware update and disconnect, tracking the
 * current step in State and reporting through the Message, Notification and FinishedUpdate events.
 * ConnectToScanner writes claim and serial settings into the scanner's profile key around Open and
 * ClaimDevice, and UpdateScanner starts the firmware transfer and moves to Updating. From then on
 * the control's status-update events drive a console progress bar. A completion or failure code
 * returns State to Connected and raises FinishedUpdate. State-check failures, connect failures and
 * exceptions go through Error, which logs and sets State to Error.
 */
using System;
using System.Text;
using Microsoft.Win32;
using OposScanner_CCO;
using OPOSCONSTANTSLib;
using System.Linq;

namespace ELDEVIK {
    public partial class UpdateModel {
        /// <summary>
        /// A status-update value handled outside the OPOS codes: it only draws the bar at 100% and
        /// logs, leaving State and FinishedUpdate to OPOS_SUE_UF_COMPLETE.
        /// </summary>
        const int FIRMWARE_UPDATE_COMPLETE = 666;

        public delegate void FinishUpdate(int finish_code);
        public event FinishUpdate FinishedUpdate;

        public delegate void UpdateState(UpdateStates state);
        public event UpdateState Notification;

        public delegate void StatusMessage(string message);
        public event StatusMessage Message;

        int ReconnectBaudRate;
        RegistryKey OposKey;
        OPOSScannerClass Scanner;
        UpdateStates State;

        public UpdateModel(Options options) {
            // These empty handlers keep all three events non-null, so Log, ChangeState and the
            // status handler can invoke them without a subscriber check.
            FinishedUpdate += UpdateModel_FinishedUpdate;
            Notification += UpdateModel_Notification;
            Message += UpdateModel_Message;

            // The scanner's profile, written by ConnectToScanner and the status handler.
            OposKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OLEforRetail\ServiceOPOS\Scanner\" + options.ScannerName, true);

            Scanner = new OPOSScannerClass();
            Scanner.ErrorEvent += Scanner_ErrorEvent;
            Scanner.DirectIOEvent += Scanner_DirectIOEvent;
            Scanner.DataEvent += Scanner_DataEvent;
            Scanner.StatusUpdateEvent += Scanner_StatusUpdateEvent;
        }

        private void UpdateModel_FinishedUpdate(int finish_code) {
        }

        public bool UpdateScanner(Options options) {
            try {
                // Only a Connected model may start; a refusal goes through Error and leaves State
                // at Error.
                if (State != UpdateStates.Connected) {
                    return Error("Called Update Scanner While: " + State);
                }

                // Kept for the status handler, which writes it into the profile when the transfer
                // reports its first step.
                ReconnectBaudRate = options.ReconnectBaudRate;
                int result = Scanner.UpdateFirmware(options.HostDownloadFile);
                if (result == (int)OPOS_Constants.OPOS_SUCCESS) {
                    Log("Begining Firmware Update.");
                    // Success means the transfer has started; its end arrives later through
                    // Scanner_StatusUpdateEvent.
                    ChangeState(UpdateStates.Updating);
                    return true;
                }
                else {
                    Log("Failed to start Firmware Error code: " + result + " : " + (OPOS_Constants)result);
                    int resultext = Scanner.ResultCodeExtended;
                    // Only the two extended codes the messages name get a file-type hint. State
                    // stays Connected on this path, so the caller can still disconnect.
                    if (resultext == 668) {
                        Log("  Extended Error code: " + resultext + " : This device requires a .DAT file.");
                    }
                    else if (resultext == 669) {
                        Log("  Extended Error code: " + resultext + " : This device requires a .S37 file.");
                    }
                    else {
                        Log("  Extended Error code: " + resultext + " : Unknown.");
                    }

                    options.TimeoutDelay = 0;
                    return false;
                }
            }
            catch (Exception e) {
                return Exception(e);
            }
        }

        public bool DisconnectFromScanner(Options options) {
            try {
                // Disconnecting is refused mid-update, and that refusal also moves State to Error.
                if (State == UpdateStates.Disconnected || State == UpdateStates.Updating) {
                    return Error("Disconnect From Scanner While: " + State);
                }

                // Teardown runs disable, release, then close, the reverse of connect. Each failure
                // is only logged, and State still ends at Disconnected.
                Scanner.DeviceEnabled = false;
                if (Scanner.DeviceEnabled) {
                    Log("FAILED to Disable Scanner.");
                }

                int result = Scanner.ReleaseDevice();
                if (result != (int)OPOS_Constants.OPOS_SUCCESS) {
                    Log("FAILED to Release Device. Result code is: " + result);
                }

                result = Scanner.Close();
                if (result != (int)OPOS_Constants.OPOS_SUCCESS) {
                    Log("FAILED to Close Device. Result code is: " + result);
                }

                ChangeState(UpdateStates.Disconnected);
                return true;
            }
            catch (Exception e) {
                return Exception(e);
            }
        }

        public bool ConnectToScanner(Options options, bool reconnecting) {
            try {
                if (State != UpdateStates.Disconnected) {
                    return Error("Connect To Scanner While: " + State);
                }
                else if (OposKey == null) {
                    return Error("Invalid Registry Key.");
                }

                OposKey.SetValue("CheckIHSOnClaim", "1");
                int result = Scanner.Open(options.ScannerName);
                if (result != (int)OPOS_Constants.OPOS_SUCCESS) {
                    return Error("Invalid Open Result: " + result);
                }

                // Serial settings are written only for a serial device with a positive COM port;
                // otherwise the profile's existing values stay. When reconnecting, BaudRate uses
                // ReconnectBaudRate, the same option the status handler writes during an update.
                if (options.IsSerialDevice() && options.ComPort > 0) {
                    OposKey.SetValue("Port", "COM" + options.ComPort.ToString());

                    if (reconnecting) {
                        OposKey.SetValue("BaudRate", options.ReconnectBaudRate.ToString());
                    }
                    else {
                        OposKey.SetValue("BaudRate", options.ConnectBaudRate.ToString());
                    }

                    OposKey.SetValue("DataBits", options.DataBits.ToString());
                    OposKey.SetValue("Parity", options.ParityString);
                    OposKey.SetValue("StopBits", options.StopBits.ToString());
                }

                OposKey.SetValue("WMIOnClaim", "1");
                // Waits up to 5000 ms for exclusive access to the device.
                result = Scanner.ClaimDevice(5000);
                if (result != (int)OPOS_Constants.OPOS_SUCCESS) {
                    return Error("FAILED to Claim Device. Result code is: " + result);
                }

                Scanner.DeviceEnabled = true;
                // Reads DeviceEnabled back to confirm that the enable took effect.
                if (Scanner.DeviceEnabled == false) {
                    return Error("FAILED to Enable Device");
                }

                Scanner.DecodeData = true;
                // OPOS clears DataEventEnabled when it delivers a data event, so Scanner_DataEvent
                // turns it back on each time.
                Scanner.DataEventEnabled = true;
                ChangeState(UpdateStates.Connected);
                return true;
            }
            catch (Exception e) {
                return Exception(e);
            }
        }

        /// <summary>
        /// Unlike the controller's version, this one also moves State to Error, through Error.
        /// </summary>
        private bool Exception(Exception e) {
            StringBuilder builder = new StringBuilder();
            while (e != null) {
                builder.AppendLine(e.Message);
                e = e.InnerException;
            }

            return Error(builder.ToString());
        }

        /// <summary>
        /// A State left at Error is rejected by ConnectToScanner and UpdateScanner but accepted by
        /// DisconnectFromScanner.
        /// </summary>
        private bool Error(string s) {
            Log(s);
            ChangeState(UpdateStates.Error);
            return false;
        }

        private void Log(string s) {
            Message(s);
        }

        /// <summary>
        /// The controller's Notification handler copies the state and logs it, then this method
        /// logs the change again.
        /// </summary>
        private void ChangeState(UpdateStates state) {
            State = state;
            Notification(state);
            Log(string.Format("Change State: {0}", state));
        }

        /// <summary>
        /// pErrorResponse is logged but left unchanged, so the control keeps the response it passed
        /// in.
        /// </summary>
        private void Scanner_ErrorEvent(int ResultCode, int ResultCodeExtended, int ErrorLocus, ref int pErrorResponse) {
            Log(string.Format("ERROR_EVENT: ResultCode {0}, ResultCodeExtended {1}, ErrorLocus {2}, pErrorResponse {3}", ResultCode, ResultCodeExtended, ErrorLocus, pErrorResponse));
            ChangeState(UpdateStates.Error);
        }

        private void Scanner_DirectIOEvent(int EventNumber, ref int pData, ref string pString) {
            Log(string.Format("DirectIOEvent: EventNumer {0}, pData {1}, pString {2}", EventNumber, pData, pString));
        }

        private void Scanner_DataEvent(int Status) {
            Log(string.Format("DataEvent: {0}", Status));
            Scanner.DataEventEnabled = true;
        }

        private void Scanner_StatusUpdateEvent(int Data) {
            const int FIRMWARE_BEGIN = 2100;
            const int FIRMWARE_END = 2200;

            // Progress codes: delta is Data minus 2100, so 2150 draws 50%. The range ends at 2199,
            // so delta stays between 0 and 99. The early return keeps these values out of the
            // switch. At delta 1 the profile's BaudRate becomes ReconnectBaudRate, unless that is
            // 0 or less.
            if (Data >= FIRMWARE_BEGIN && Data < FIRMWARE_END) {
                var delta = Data - FIRMWARE_BEGIN;
                if (delta == 1 && ReconnectBaudRate > 0) {
                    OposKey.SetValue("BaudRate", ReconnectBaudRate.ToString());
                }

                ProgressBarUpdate(delta);
                return;
            }
            else if (Data == FIRMWARE_UPDATE_COMPLETE) {
                ProgressBarUpdate(100);
                Log("\nFirmware Update completed successfully. Resetting scanner.");
                return;
            }

            // The success code and each failure code return State to Connected and raise
            // FinishedUpdate with the raw code, which the controller maps or passes on. Any other
            // code is only logged.
            switch ((OPOS_Constants)Data) {
                case OPOS_Constants.OPOS_SUE_UF_COMPLETE:
                    Log(string.Format("Firmware Update Completed Successfully: {0}", (OPOS_Constants)Data));
                    ChangeState(UpdateStates.Connected);
                    FinishedUpdate(Data);
                    break;
                case OPOS_Constants.OPOS_SUE_UF_FAILED_DEV_OK:
                case OPOS_Constants.OPOS_SUE_UF_FAILED_DEV_UNRECOVERABLE:
                case OPOS_Constants.OPOS_SUE_UF_FAILED_DEV_NEEDS_FIRMWARE:
                case OPOS_Constants.OPOS_SUE_UF_FAILED_DEV_UNKNOWN:
                case OPOS_Constants.OPOS_SUE_UF_COMPLETE_DEV_NOT_RESTORED:
                    Log(string.Format("Status Update Event Failed Firmware Results: {0}", (OPOS_Constants)Data));
                    ChangeState(UpdateStates.Connected);
                    FinishedUpdate(Data);
                    break;
                default:
                    Log(string.Format("StatusUpdateEvent: {0}", Data));
                    break;
            }
        }

        private void ProgressBarUpdate(int delta) {
            // The width is the console width capped at 80, raised to at least 10, minus the 8
            // characters of the "nnnn% [" prefix and the closing "]". Example: a 120-column
            // console gives 72 columns, and delta 50 draws 36 '#' and 36 spaces.
            int width = Console.WindowWidth;
            width = width > 80 ? 80 : width;
            width = (Math.Max(width, 10) - 8);

            var zeroToOne = (float)(delta / 100d);

            var progressWidth = (int)(width * zeroToOne);
            var percent = (int)(100 * zeroToOne);
            string bar = new string('#', progressWidth);
            string rest = new string(' ', width - progressWidth);
            // The leading carriage return moves back to the start of the line, so each call
            // overwrites the previous bar.
            Console.Write(string.Format("\r{0,4}% [{1}{2}]", percent, bar, rest));
        }

        private void UpdateModel_Notification(UpdateStates state) {
        }

        private void UpdateModel_Message(string message) {
        }
    }
}
