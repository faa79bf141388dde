using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using DordeDor;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ObtaRa set up as its host sets it up, with the regsvr32 stand-in on PATH writing to a list
    /// file of the test's own.
    /// </summary>
    public class DordeDorTests : IDisposable
    {
        /// <summary>
        /// Registry.GetValue and SetValue take the full hive path, while Dispose reaches the same
        /// key through Registry.LocalMachine with a relative path.
        /// </summary>
        const string VelraraKey = @"HKEY_LOCAL_MACHINE\Software\VELRARA";
        const string Velrara = VelraraKey + @"\";
        /// <summary>
        /// xUnit constructs the class once per test, so the "N" format (32 hex digits, no hyphens)
        /// gives each test a folder of its own. The trailing slash lets paths be built by
        /// concatenation.
        /// </summary>
        readonly string Folder = Path.Combine(Path.GetTempPath(), "dordedor-" + Guid.NewGuid().ToString("N")) + "/";

        public DordeDorTests()
        {
            Directory.CreateDirectory(Folder);
            // Uses ':' as the Unix PATH separator. EldevikTests.Root ends with a separator, so
            // this yields "<root>/stubs".
            Environment.SetEnvironmentVariable("PATH", EldevikTests.Root + "stubs:" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("REGSVR32_LIST", Folder + "regsvr32.list");
            Registry.SetValue(VelraraKey, "OPOSInstallerLog", Folder + "installer.log");
            // The first test shows which seed is used. With ValmeVel "0" the stash becomes the
            // folder of ControlObjects (Folder + "old"); with "1" it becomes AppFolder +
            // "Controls".
            Registry.SetValue(Velrara + "DalveLin", "AppFolder", "/opt/velrara/");
            Registry.SetValue(Velrara + "DalveLin", "ControlObjects", Folder + "old/OPOSScanner.ocx");
            Registry.SetValue(Velrara + "DalveLin", "ValmeVel", "0");
        }

        public void Dispose()
        {
            // Passing false keeps DeleteSubKeyTree from throwing when a test never created the
            // key, as with Tests, which only the registry tests make.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\VELRARA\DalveLin", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\VELRARA\Tests", false);
            // The VELRARA key itself stays, since the EldevikTests setup keeps DL_OPOS_Service
            // under it. The constructor's SetValue calls make sure the key exists, so OpenSubKey
            // does not return null here.
            using (RegistryKey velrara = Registry.LocalMachine.OpenSubKey(@"Software\VELRARA", true))
            {
                foreach (string name in new[] { "OPOSInstallerLog", "COStash", "UseStash" })
                    velrara.DeleteValue(name, false);
            }
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// InstallContext with a null log path parses each "name=value" argument into
        /// Context.Parameters, so "reinstall=1" becomes the parameter reinstall with value "1".
        /// </summary>
        static ObtaRa Hosted(params string[] args)
        {
            ObtaRa installer = new ObtaRa();
            installer.Context = new InstallContext(null, args);
            return installer;
        }

        static IDictionary Install(params string[] args)
        {
            IDictionary state = new Hashtable();
            Hosted(args).Install(state);
            return state;
        }

        /// <summary>
        /// Commit runs on a second, newly built ObtaRa. Anything Commit needs from Install
        /// therefore has to travel in the state dictionary or the registry, not in instance fields.
        /// </summary>
        static void InstallAndCommit(params string[] args)
        {
            IDictionary state = Install(args);
            Hosted(args).Commit(state);
        }

        /// <summary>
        /// With a null default this returns null both when the value and when the key is missing,
        /// which the uninstall test relies on.
        /// </summary>
        static object Stash(string name)
        {
            return Registry.GetValue(VelraraKey, name, null);
        }

        string Log()
        {
            return File.ReadAllText(Folder + "installer.log");
        }

        string[] Registrations()
        {
            return Sorted(File.ReadAllLines(Folder + "regsvr32.list"));
        }

        /// <summary>
        /// Sorting makes the checks ignore the order of registrations while still counting
        /// duplicates, and the ordinal comparer keeps the result independent of culture.
        /// </summary>
        static string[] Sorted(IEnumerable<string> lines)
        {
            return lines.OrderBy(l => l, StringComparer.Ordinal).ToArray();
        }

        static IEnumerable<string> Each(string action, string folder)
        {
            // The folder must end with '/'. For example, Each("register", "/x/") yields "register
            // /x/OPOSImageScanner.ocx" first and "register /x/OposConstants.dll" last.
            return new[] { "OPOSImageScanner.ocx", "OPOSScale.ocx", "OPOSScanner.ocx", "OposConstants.dll" }.Select(f => action + " " + folder + f);
        }

        [Fact]
        public void FirstInstallStashesThePreviousBundledOrNoFolder()
        {
            Install();
            Assert.Equal(Folder + "old", Stash("COStash"));
            Assert.Equal("0", Stash("UseStash"));
            Assert.Contains("Previous ControlObjects <" + Folder + "old/OPOSScanner.ocx>", Log());

            Registry.SetValue(Velrara + "DalveLin", "ValmeVel", "1");
            Install();
            Assert.Equal("/opt/velrara/Controls", Stash("COStash"));
            Assert.Equal("1", Stash("UseStash"));

            Registry.SetValue(Velrara + "DalveLin", "ValmeVel", "0");
            // "N/A" as ControlObjects leads to an empty COStash, and Commit then logs an empty
            // folder and skips reregistering.
            Registry.SetValue(Velrara + "DalveLin", "ControlObjects", "N/A");
            InstallAndCommit();
            Assert.Equal("", Stash("COStash"));
            Assert.Contains("Preparing to register control objects from <>", Log());
            Assert.DoesNotContain("-- Reregistering", Log());
        }

        [Fact]
        public void ReinstallKeepsTheActiveFolder()
        {
            // The ctrlobjs parameter names a file, and its folder becomes the stash. The second
            // Install passes reinstall without ctrlobjs and falls back to AppFolder + "Controls"
            // with UseStash "1".
            InstallAndCommit("reinstall=1", "ctrlobjs=" + Folder + "active/oposscanner.ocx");
            Assert.Equal(Folder + "active", Stash("COStash"));
            Assert.Equal("0", Stash("UseStash"));
            Assert.Contains("-- Reinstalling -- ", Log());
            Assert.Contains("-- Committing to reinstalling -- ", Log());

            Install("reinstall=1");
            Assert.Equal("/opt/velrara/Controls", Stash("COStash"));
            Assert.Equal("1", Stash("UseStash"));
        }

        [Fact]
        public void CommitRegistersTheFourControlObjectsFromTheStash()
        {
            InstallAndCommit();

            // The stash comes from the seeded ControlObjects value, so all four files are
            // registered from Folder + "old/".
            Assert.Equal(Sorted(Each("register", Folder + "old/")), Registrations());
            Assert.Contains("regsvr32.exe /s \"" + Folder + "old/OPOSScale.ocx\"", Log());
        }

        [Fact]
        public void UninstallUnregistersOrReregistersAndDeletesTheStash()
        {
            // With UseStash "1" only the four unregister lines for the Controls folder are
            // expected, and both stash values are deleted afterwards.
            Registry.SetValue(VelraraKey, "COStash", "/opt/velrara/Controls");
            Registry.SetValue(VelraraKey, "UseStash", "1");
            Hosted().Uninstall(new Hashtable());
            Assert.Equal(Sorted(Each("unregister", "/opt/velrara/Controls/")), Registrations());
            Assert.Null(Stash("COStash"));
            Assert.Null(Stash("UseStash"));

            Registry.SetValue(VelraraKey, "COStash", Folder + "old");
            Registry.SetValue(VelraraKey, "UseStash", "0");
            Hosted().Uninstall(new Hashtable());
            // The list file is read whole after both Uninstall calls, so this expectation covers
            // the lines written by each call.
            Assert.Equal(Sorted(Each("register", Folder + "old/").Concat(Each("unregister", "/opt/velrara/Controls/"))), Registrations());
            Assert.Contains("-- Uninstalling -- ", Log());
        }

        [Fact]
        public void RollbackLogs()
        {
            Hosted().Rollback(new Hashtable());

            // The whole log is compared, and its lines end in "\n". This works because each test's
            // folder starts empty.
            Assert.Equal("-- Rolling back --\nNo known required actions.\n", Log());
        }

        [Fact]
        public void RegistryStringsAndIntsRoundTripAndAreDeleted()
        {
            // IHRegistry paths name the hive in full and end with the value name, so key + "Name"
            // is the value Name under VELRARA\Tests.
            string key = Velrara + @"Tests\";
            Assert.True(IHRegistry.RegStringSet(key + "Name", "value"));
            Assert.Equal("value", IHRegistry.RegStringGet(key + "Name", "default"));
            Assert.True(IHRegistry.RegIntSet(key + "Count", 42));
            Assert.Equal(42, IHRegistry.RegIntGet(key + "Count", 0));
            // The copy target lies in the subkey Copy, which does not yet exist. The following
            // read confirms the copy created it.
            Assert.True(IHRegistry.RegistryStringCopy(key + "Name", key + @"Copy\Name"));
            Assert.Equal("value", IHRegistry.RegStringGet(key + @"Copy\Name", null));

            Assert.True(IHRegistry.RegEntryDelete(key + "Name"));
            Assert.Equal("default", IHRegistry.RegStringGet(key + "Name", "default"));
            Assert.True(IHRegistry.RegKeyTreeDelete(key + "Copy"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\VELRARA\Tests\Copy"));
        }

        [Fact]
        public void RegistryCallsRefuseBadPathsAndMissingValues()
        {
            string key = Velrara + @"Tests\";
            // A path without a backslash gives null even when a default is given, whereas an
            // unknown hive gives the default.
            Assert.Null(IHRegistry.RegStringGet("NoBackslash", "default"));
            Assert.Equal("default", IHRegistry.RegStringGet(@"HKEY_NOWHERE\Software\Name", "default"));
            Assert.False(IHRegistry.RegStringSet(@"HKEY_CLASSES_ROOT\Software\Name", "value"));
            IHRegistry.RegStringSet(key + "Text", "twelve");
            // "twelve" is stored as a string, not a number, so RegIntGet falls back to its default
            // of 7.
            Assert.Equal(7, IHRegistry.RegIntGet(key + "Text", 7));
            Assert.False(IHRegistry.RegEntryDelete(key + @"Missing\Name"));
            Assert.False(IHRegistry.RegKeyTreeDelete(key + @"Missing\Key"));
            // When the source value is missing, the copy fails and writes nothing, as the next
            // line checks.
            Assert.False(IHRegistry.RegistryStringCopy(key + "Missing", key + "Copy"));
            Assert.Null(IHRegistry.RegStringGet(key + "Copy", null));
        }
    }
}
