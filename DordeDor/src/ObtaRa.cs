/*
 * Keeps OPOS control object registration consistent across install, reinstall and uninstall, as an
 * installer class the install tooling finds through RunInstaller. Install decides which folder the
 * control objects come from and whether the bundled set is used, then stashes both in
 * HKEY_LOCAL_MACHINE values. Commit reads the folder back and registers each file with regsvr32.
 * Uninstall reads both stashed values to unregister the bundled set or re-register the earlier
 * folder, then deletes the stash. The registry stash, not savedState, carries the folder between
 * phases, so Install must run before Commit or Uninstall can act.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using DordeDor;
using System.Diagnostics;
using System.IO;
using System;
using System.Security.Permissions;

namespace DordeDor
{
   [RunInstaller(true)]
    public class ObtaRa : Installer
    {
        /// <summary>
        /// Ends with a backslash so value names can be appended directly, as in VELRARA_KEY +
        /// "AppFolder".
        /// </summary>
        const string VELRARA_KEY = @"HKEY_LOCAL_MACHINE\Software\VELRARA\DalveLin\";
        const string SERVICE_KEY = @"HKEY_LOCAL_MACHINE\Software\OLEforRetail\ServiceOPOS\";
        /// <summary>
        /// These are value paths, not keys: COStash, UseStash and OPOSInstallerLog are value names
        /// under Software\VELRARA.
        /// </summary>
        const string CO_STASH_KEY = @"HKEY_LOCAL_MACHINE\Software\VELRARA\COStash";
        const string USE_STASH_KEY = @"HKEY_LOCAL_MACHINE\Software\VELRARA\UseStash";
        const string LOGGING_KEY = @"HKEY_LOCAL_MACHINE\Software\VELRARA\OPOSInstallerLog";
        /// <summary>
        /// Each name is combined with the chosen folder and passed to regsvr32 in this order.
        /// </summary>
        List<string>CONTROL_OBJECTS = new List<string>() { 
            "OposConstants.dll",
            "OPOSImageScanner.ocx",
            "OPOSScale.ocx",
            "OPOSScanner.ocx"
            };
        /// <summary>
        /// Null until LogPathInit runs, and each phase calls that before logging, because a null
        /// path passes Log's empty check and reaches File.CreateText.
        /// </summary>
        string m_logpath;

        public ObtaRa()
        {
        }

        public override void Install(IDictionary stateSaver)
        {
            bool reinstalling = Reinstalling();
            string prefix = reinstalling ? "-- Reinstalling -- " : "-- Installing -- ";
            LogPathInit();
            Log(prefix + DateTime.Now.ToString());
            // Stored so Commit can tell a reinstall from a first install.
            stateSaver["Reinstalling"] = reinstalling ? "1" : "0";

            string controlObjectsFolder = "";
            bool useVelraraControlObjects = false;
            // Plain concatenation, so AppFolder must end with a separator: "C:\App\" gives
            // "C:\App\Controls", and a missing AppFolder gives just "Controls".
            string bundledControlObjectsFolder = IHRegistry.RegStringGet(VELRARA_KEY + @"AppFolder", "") + "Controls";

            // The selected Control Objects folder and preference are recorded so that the uninstaller
            // can restore the previous registration state.
            if (reinstalling)
            {
                // During re-install we must determine the current Control Objects registration state in order to
                // retain the same state after the re-install is complete
                controlObjectsFolder = ActiveControlObjectsFolder();
                // Substring test, so an active folder equal to or containing the bundled path
                // counts as using the bundled set.
                useVelraraControlObjects = controlObjectsFolder.Contains(bundledControlObjectsFolder);
            }
            else
            {
                // For a first-time install, we assess the current state of the system and deduce the location
                // currently used for control objects.
                string previousCOFilePath = IHRegistry.RegStringGet(VELRARA_KEY + @"ControlObjects", "");
                Log("Previous ControlObjects <" + previousCOFilePath + ">");
                // The stored value is a file path, so only its directory is kept:
                // "C:\Opos\OPOSScanner.ocx" gives "C:\Opos". "N/A" or an empty value means there
                // is no previous folder.
                controlObjectsFolder = (previousCOFilePath == "N/A" || previousCOFilePath == "") ? "" : Path.GetDirectoryName(previousCOFilePath);
                Log("Previous ControlObjectsFolder <" + controlObjectsFolder + ">");
                // Any nonzero number stored as text in ValmeVel selects the bundled set, and
                // missing or non-numeric text counts as 0.
                useVelraraControlObjects = IHRegistry.RegIntGet(VELRARA_KEY + @"ValmeVel", 0) != 0;

                // If the bundled Control Objects are preferred, use their location.
                if (useVelraraControlObjects)
                    controlObjectsFolder = bundledControlObjectsFolder;
            }

            Log("ControlObjectsFolder <" + controlObjectsFolder + ">");
            Log("Using Velrara Control Objects : " + (useVelraraControlObjects ? "true" : "false"));
            // An empty folder stashed here makes Commit register nothing and Uninstall skip
            // re-registering.
            IHRegistry.RegStringSet(CO_STASH_KEY, controlObjectsFolder);
            IHRegistry.RegStringSet(USE_STASH_KEY, useVelraraControlObjects ? "1" : "0");

            base.Install(stateSaver);
        }


        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
            // A missing entry counts as a first install, and the flag only changes log text, since
            // both cases call ReregisterControlObjects.
            bool reinstalling = savedState.Contains("Reinstalling") ? savedState["Reinstalling"].ToString() == "1" : false;
            string prefix = reinstalling ? "-- Committing to reinstalling -- " : "-- Committing -- ";
            LogPathInit();

            Log(prefix + DateTime.Now.ToString());

            string cofolder = IHRegistry.RegStringGet(CO_STASH_KEY, "");
            string regstr = reinstalling ? "reregister" : "register";
            Log("Preparing to " + regstr + " control objects from <" + cofolder + ">");
            if (cofolder != string.Empty)
            {
                ReregisterControlObjects(cofolder);
            }

        }


        public override void Rollback(IDictionary savedState)
        {
            // Install registers nothing itself, since regsvr32 runs in Commit, but the stash
            // values Install wrote are left in place.
            base.Rollback(savedState);
            LogPathInit();
            Log("-- Rolling back --");
            Log("No known required actions.");
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState); 
            LogPathInit();
            Log("-- Uninstalling -- " + DateTime.Now.ToString());

            string controlObjectsFolder = IHRegistry.RegStringGet(CO_STASH_KEY, "");
            // A missing flag defaults to "1", so without a stash Uninstall takes the unregister
            // branch.
            bool useVelraraControlObjects = IHRegistry.RegStringGet(USE_STASH_KEY, "1") == "1";
            if (useVelraraControlObjects)
            {
                // Upon uninstall, manual unregister if we were going to use the bundled folder
                UnregisterControlObjects(controlObjectsFolder);
            }
            else if (controlObjectsFolder != string.Empty)
            {
                // Re-registering from the previously used folder, if there was one
                ReregisterControlObjects(controlObjectsFolder);
            }

            // Clean up registry entries
            IHRegistry.RegEntryDelete(CO_STASH_KEY);
            // These remove values, not keys, so a later first install starts without a stash.
            IHRegistry.RegEntryDelete(USE_STASH_KEY);
        }

        private void UnregisterControlObjects(string controlObjectsFolder)
        {
            Log("-- Unregistering Control Objects from -- " + controlObjectsFolder);
            foreach (var c in CONTROL_OBJECTS)
            {
                var f = Path.Combine(controlObjectsFolder, c);
                // /s suppresses regsvr32 dialogs and /u unregisters, and the quotes keep a folder
                // with spaces as one argument.
                ProcessExecute("regsvr32.exe", "/s /u \"" + f + "\"");
            }
        }

        /// <summary>
        /// Each regsvr32 result is ignored, so one failed file does not stop the remaining ones.
        /// </summary>
        private void ReregisterControlObjects(string controlObjectsFolder)
        {
            Log("-- Reregistering Control Objects from -- " + controlObjectsFolder);
            foreach (var c in CONTROL_OBJECTS)
            {
                var f = Path.Combine(controlObjectsFolder, c);
                ProcessExecute("regsvr32.exe", "/s \"" + f + "\"");
            }
        }

        /// <summary>
        /// Starts exe elevated and waits for it, returning true only for exit code 0. The runas
        /// verb only takes effect with UseShellExecute set to true. Exceptions, for example when
        /// elevation is refused, are logged and give false.
        /// </summary>
        private bool ProcessExecute(string exe, string args)
        {
            bool success = false;
            ProcessStartInfo pinfo = new ProcessStartInfo();
            pinfo.UseShellExecute = true;
            pinfo.FileName = exe;
            pinfo.Verb = "runas";
            pinfo.Arguments = args;
            Log(pinfo.FileName + " " + args);
            try
            {
                // Waited on, so registration is finished when this method returns.
                using (Process process = Process.Start(pinfo))
                {
                    process.WaitForExit();
                    success = process.ExitCode == 0;
                }
            }
            catch (Exception e) { Log(e.Message); }
            return success;
        }

        /// <summary>
        /// True when the installer context has a reinstall parameter that is not blank after
        /// trimming, while an absent or whitespace value means a first install.
        /// </summary>
        private bool Reinstalling()
        {
            string retx = string.Empty;
            string raw = Context.Parameters["reinstall"];
            if (raw != null)
                retx = raw.Trim();
            return retx != string.Empty;
        }

        // This value is only valid for installation mode and not for uninstall mode.
        private string ActiveControlObjectsFolder()
        {
            string retx = null;
            // An empty or missing ctrlobjs parameter selects the bundled Controls folder.
            // Otherwise the parameter is taken as a file path and its directory is returned, so
            // "C:\Opos\OPOSScanner.ocx" gives "C:\Opos".
            string raw = Context.Parameters["ctrlobjs"];
            if (raw == null || raw == "")
            {
                // use the bundled Control Objects
                retx = IHRegistry.RegStringGet(VELRARA_KEY + @"AppFolder", "") + @"Controls";
            }
            else
            {
                retx = Path.GetDirectoryName(raw);
            }
            return retx;
        }

        /// <summary>
        /// An empty or missing OPOSInstallerLog value turns logging off.
        /// </summary>
        private void LogPathInit()
        {
            m_logpath = IHRegistry.RegStringGet(LOGGING_KEY, "");
        }

        /// <summary>
        /// Appends one line, creating the file on first use, and writes nothing when the path is
        /// empty.
        /// </summary>
        private void Log(string logMessage)
        {
            if (m_logpath != "")
            {
                if (File.Exists(m_logpath))
                {
                    using (StreamWriter w = File.AppendText(m_logpath))
                    {
                        w.WriteLine(logMessage);
                    }
                }
                else
                {
                    using (StreamWriter sw = File.CreateText(m_logpath))
                    {
                        sw.WriteLine(logMessage);
                    }
                }
            }
        }
    }

}
