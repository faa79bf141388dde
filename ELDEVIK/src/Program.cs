using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using OPOSCONSTANTSLib;
using CommandLine;
using CommandLine.Text;


namespace ELDEVIK
{
    class Program
    {
        const string REGISTRY_KEY = @"SOFTWARE\VELRARA\DL_OPOS_Service";
		const string DEFAULT_LOG_NAME = "eldevik.log";

        static StreamWriter LogFile = null;
        // The Options from the Command Line
		static Options options;

        static int Main(string[] args)
        {
            //Capture our output stream - Scanner software has hissy fit, resets user's console buffer to default in bizarre fashion.
            System.IO.Stream consoleOutput = Console.OpenStandardOutput();

            //Redirect our output accordingly whether or not a stream was provided
            Console.SetOut(new StreamWriter(consoleOutput, System.Text.Encoding.ASCII) { AutoFlush = true });


            options = new Options();
            // With no arguments the short usage is shown and nothing is parsed.
            if (args.Length < 1)
            {
                Log(options.GetUsage());
                return -1;
            }
            try
            {
                var parser = new Parser(s => { s.IgnoreUnknownArguments = false; });
                var result = parser.ParseArguments<Options>(args);
                // A failed parse yields a result that is not Parsed, so the cast gives null.
                var parsed = result as Parsed<Options>;
                if (parsed == null)
                {
                    var help = HelpText.AutoBuild(result, h => HelpText.DefaultParsingErrorsHandler(result, h), e => e, verbsIndex: false, maxDisplayWidth: 80);
                    Log(help.ToString());
                    return -2;
                }
				// Replaces the placeholder options so later code sees the parsed values.
				options = parsed.Value;
				
				if (!OptionsPreprocess(options))
				{ return -1;
				}
            }
            catch (Exception e)
            {
                Log(e.Message);
                return -3;
            }

			String logPath = GetLogPath(options.LogFileName);



			FileStream theLog;
			try
			{// logPath points to a valid file/can be created. 
				// FileShare.ReadWrite lets other processes read or write the log while this run
				// has it open.
				theLog = File.Open(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
			}
			catch(Exception ex)
			{// logPath is invalid, use default logging location. 
				string message="";
				if (ex is System.UnauthorizedAccessException)
				{ message = "Access to \"" + logPath + "\" was denied. ";
				}
				else if (ex is System.IO.DirectoryNotFoundException)
				{ message = "File \"" + logPath + "\" was not found. ";
				}

				// Falls back to the default name; if this open also fails, the exception is not
				// caught and the program ends.
				logPath = GetLogPath(DEFAULT_LOG_NAME);

				Log(message + "Logs will be written to \"" + logPath + "\"");
				theLog = File.Open(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);

			}

			LogFile = new StreamWriter(theLog);
			LogFile.AutoFlush = true;

			//Erase old PRF file
			string prf = PRFFileName(options);
			// The old statistics file is removed before the update so stale data is not kept.
			if (File.Exists(prf)) { File.Delete(prf); }

			//Reading from the registry.
			SaveRestoreRegistry regSaver = new SaveRestoreRegistry(options.ScannerName);
			// Registry values are saved before any change so Restore can put them back after the
			// update.
			regSaver.Save();
	
			if (options.LeaveEnabled)
			{
				regSaver.ValueSet("DisableOnReleaseAndClose","0");
			}
	
			/*
			* If the OPOS device is a serial device -AND-
			* the ComPort is NOT specified AND
			* Any of the other communication parameters are NOT specified then
			* Read * all * of     the communication settings from the registry.
			* Else
			* Report this as a use case no. Where the use case we identify is....
			*/
			int useCase = 0;

			if (options.IsSerialDevice())			// Must determine if this is a serial device. If it is a USB device all of these requests are N/A
			{ useCase += 1;

				// useCase ends as 0 for non-serial, 1 for serial using the registry, 2 for serial
				// with a port given.
				if (options.ComPort > 0)
				{ useCase += 1;
				}

				// READ PARAMS FROM REGISTRY
				OptionsUpdate(regSaver, ref options);
				// PROCEED WITH FIRMWARE DOWNLOAD/UPDATE
			}

			CommandLineOptionsRecord(options, useCase);


			Log(Assembly.GetEntryAssembly().FullName);

			
			Log("Start: " + DateTime.Now.ToLongDateString());
			
			int rslt;
			try
			{
				rslt = BeginUpdateProcedure(options);
			}
			finally
			{
				// Restore runs after the update whatever the result code is, and when it throws.
				regSaver.Restore();
			}

			Log("Finish: " + DateTime.Now.ToLongDateString());
			Log("");

			//Cleanup
			Process[] pcs = Process.GetProcessesByName("SingleCableSpliter");
			// Kills every process with this name, including ones this run did not start.
			foreach (Process process in pcs)
			{
				process.Kill();
			}

			LogFile.Close();

            return rslt;


        }



        /* Validate Parse Results, Do actions which do not need update. */
        static bool OptionsPreprocess(Options options)
        {
            bool doUpdate = true;
            if (options.HasErrors())
            {
                Log(options.ErrorsGet());
                Log("");
                doUpdate = false;
            }
            if (options.ShowScannerNames)
            {
                Log(options.PrintScannerNames());
                Log("");
                doUpdate = false;
            }
            if (options.ShowFilters)
            {
                Log(options.PrintShortModelNumbers());
                Log("");
                doUpdate = false;
            }

            if (doUpdate)
            {
                // Even without errors, no update is attempted unless a valid scanner name was set.
                doUpdate = (options.ScannerName != null);
            }
            return doUpdate;
        }

        static void LogException(Exception e)
        {
            while (e != null)
            {
                if (LogFile != null)
                {
                    LogFile.WriteLine(e.Message);
                }
                QWriteLine(e.Message);
                e = e.InnerException;
            }
        }

        static string PRFFileName(Options options)
        {
            string prfFileName = "";
            RegistryKey key = null;
            try
            {
                key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OLEforRetail\ServiceOPOS");
                // A missing key or value throws here and the empty name is returned from the
                // catch.
                string opossvc = key.GetValue("ServiceOPOS").ToString();
                key.Close();
                key = null;
                key = Registry.LocalMachine.OpenSubKey(opossvc);
                string prfpath = key.GetValue("StatsFile").ToString();
                key.Close();
                // The stats path is joined by plain concatenation, so it must already end in a
                // separator.
                prfFileName = prfpath + options.ScannerName + ".PRF";


            }
            catch (Exception)
            { }
            return prfFileName;
        }

        static int BeginUpdateProcedure(Options options)
        {
            // MinValue marks "not yet set"; every branch below assigns a code before the return.
            int rslt = Int32.MinValue;
            UpdateController uc = new UpdateController(options);
            uc.Log += new UpdateModel.StatusMessage(uc_Message);
            if (uc.ConnectToScanner(options, false))
            {   //Pre Update Connection
                Dictionary<string, string> preScannerDetails = uc.GetScannerDetails(options);
                PrintDict(preScannerDetails);

                if (uc.IsCorrectScanner(options))
                {   // COrrect scanner, proceed
                    if (options.HasHostDownloadFile())
                        {   // Firmware Update
                        rslt = uc.UpdateScanner(options);
                        // Disconnects before the wait so the device can reset.
                        uc.DisconnectFromScanner(options);
        
                        int delay = options.TimeoutDelay;
                        //Give the Device sufficient time to reset itself
                        if (delay > 0)
                        {
                            Log(string.Format("Waiting for {0} seconds for scanner to reset and come back online.", delay));
                            // Delay is in seconds; 60 gives 60000 ms of blocking wait.
                            Thread.Sleep(delay * 1000);
                        }

                        if (rslt == (int)OPOS_Constants.OPOS_SUCCESS || rslt == (int)OPOS_Constants.OPOS_SUE_UF_COMPLETE)
                        {   // Update Success, Connect and retrieve post update scanner information
                            if (uc.ConnectToScanner(options, true))
                            {
                                Dictionary<string, string> postScannerDetails = uc.GetScannerDetails(options);
                                PrintDict(postScannerDetails);

                                if (!uc.AreScannerVersionsDifferent(preScannerDetails, postScannerDetails))
                                {   //Firmware/Config versions are the same pre/post.
                                    Log("Scanner firmware EC level and configuration file name pre and post are identical.");
                                    // Negative codes are local results: -2 unchanged versions, -3
                                    // wrong scanner, -4 connect failed, -5 update failed.
                                    rslt = -2;
                                }
                                else
                                {
                                    Log("Scanner updated successfully.");
                                    rslt = (int)OPOS_Constants.OPOS_SUCCESS;
                                }
                            }
                            else
                            {   // Updated, but the scanner did not come back
                                rslt = -4;
                            }
                        }
                        else
                        {   // Update Failed, do not reconnect
                            rslt = -5;
                        }
                    }
                    else
                    {   // There is no file specified to update

                        rslt = (int)OPOS_Constants.OPOS_SUCCESS;
                    }
                }
                else
                {   // Incorrect Scanner
                    rslt = -3;
                }
            }
            else
            {// Failed Connect;
                rslt = -4;
            }

            // With LeaveEnabled set the scanner stays connected; after a firmware update it was
            // already disconnected above.
            if (!options.LeaveEnabled)
            { uc.DisconnectFromScanner(options);
            }

            return rslt;
        }

        static void PrintDict(Dictionary<string, string> dict)
        {
            foreach (KeyValuePair<string, string> pair in dict)
            {
                Log(pair.Key + " : " + pair.Value);
            }
        }

        static void uc_Message(string message)
        {
            Log(message);
        }

		/* Interprets given String.  Returns expanded registry value or given Path to remain in tact.*/
		static string LogPathGet(string givenPath)
		{
			string theFullPath = Path.GetFullPath(givenPath);

			if (theFullPath == "")
			{// givenPath is empty string, falling back to registry/default or exit.

				RegistryKey rk = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY);
				if (rk != null)
				{// Registry key exists, falling back to stats file, then Default location!
					theFullPath = Path.Combine(rk.GetValue("StatsFile").ToString(), givenPath);
					rk.Close();
				}
				else
				{theFullPath = givenPath;
					
				}
			}

			
			return theFullPath;
		}

		// Determines where the file will be written or quit.
		static string GetLogPath(string path)
		{
			// An empty name means the default log file under the stats path from the registry.
			if (path == "")
			{ return GetRegPath(DEFAULT_LOG_NAME); 
			}

			return Path.GetFullPath(path);
		}

 	 /* Interprets given String.  Returns expanded registry value or given Path to remain in tact.*/
		static string GetRegPath(string path)
		{
			string theFullPath;
			RegistryKey rk = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY);
			if (rk != null)
			{// Registry key exists, falling back to stats file, then Default location!
				theFullPath = Path.Combine(rk.GetValue("StatsFile").ToString(), path);
				rk.Close();
			}
			else
			{
				QWriteLine("Registry key " + REGISTRY_KEY + "missing for default logging.");
				// An empty path makes the later File.Open throw.
				theFullPath = "";//return not useful path.  
			}


			return theFullPath;
		}

        static void OptionsUpdate(SaveRestoreRegistry srr, ref Options options)
        {
            // Only runs when no port was given, so command line serial settings win over the
            // registry.
            if (options.IsSerialDevice() && options.ComPort == 0)
            {// Reading params from registry
                string port = srr.Value("Port");
                // Drops the first three characters, so "COM3" gives 3; a shorter value throws.
                string portNumber = port.Substring(3);
                options.ComPort = Int32.Parse(portNumber);
                options.ConnectBaudRate = Int32.Parse(srr.Value("BaudRate"));
                // The reconnect rate follows the connect rate when settings come from the
                // registry.
                options.ReconnectBaudRate = options.ConnectBaudRate;
                options.ParityString = srr.Value("Parity");
                options.DataBits = Int32.Parse(srr.Value("DataBits"));
                options.StopBits = Int32.Parse(srr.Value("StopBits"));
            }
        } // Ends useCase for reading params from registry

        static void CommandLineOptionsRecord(Options options, int useCase)
        {
            if (LogFile != null)
            {
				string s;
                if (options.IsSerialDevice())
                {
                    // useCase 1 means registry values; 2 means the port came from the command
                    // line.
                    LogFile.WriteLine(Timestamp() + (useCase == 1 ? "Using registry values." : "Using command line values."));
                    string t = "--scanner {0} --comport {1} --baud {2} --tbaud {3} --parity {4} --databits {5} --stopbits {6} --EC {7} --timeout {8}";
                    s = string.Format(t,
                          options.ScannerName,
                          options.ComPort,//1
                          options.ConnectBaudRate,//2
                          options.ReconnectBaudRate,//3
                          options.ParityString,//4
                          options.DataBits,//5
                          options.StopBits,//6
                          options.ECLevel,
                          options.TimeoutDelay
                          );
                }
                else
                {
                    string t = "--scanner {0} --EC {1} --timeout {2}";
                    s = string.Format(t,
                       options.ScannerName,
                       options.ECLevel,
                       options.TimeoutDelay
                       );

                }
                LogFile.WriteLine(Timestamp() + s);
            }
            Log("");
        }

		/* Interdicts console Printing if desired.*/
		static void QWriteLine(string s)
		{ if (!options.Quiet) 
			{
				Console.WriteLine(s);
			}
		}

		static string Timestamp()
		{
			DateTime dt = DateTime.Now;
			// Example output: "2024:01:05 09:03:07:042 " with a trailing space before the message.
			return string.Format("{0}:{1}:{2} {3}:{4}:{5}:{6} ",
					dt.Year.ToString("D4"),
					dt.Month.ToString("D2"),
					dt.Day.ToString("D2"),
					dt.Hour.ToString("D2"),
					dt.Minute.ToString("D2"),
					dt.Second.ToString("D2"),
					dt.Millisecond.ToString("D3")
					);
		}

		static void Log(string s)
		{
			if (LogFile != null)
			{
				// An empty message writes a bare line break without a timestamp.
				LogFile.WriteLine((s == "" ? "\r\n" : Timestamp() + s));
			}
			QWriteLine(s == "" ? "\r\n" : s);
		}


    }

}
