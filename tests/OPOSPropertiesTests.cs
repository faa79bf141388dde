/*
 * These tests write registry values under one example key, point OPEXML at the example maps
 * folder, then feed map XML files into a real PropertyGrid and check the rows it builds: category,
 * display name, help text, value, standard values and editor. xUnit builds a new instance per
 * test, so each test gets a fresh grid and OPEXML, a freshly seeded registry and the include
 * folder already set. Dispose removes the registry subtree and the grid. Row reads descriptors
 * from whatever object the grid currently shows, so it works only after PropertyGridPopulate has
 * set SelectedObject.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using OPOSProperties;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The example's maps through OPEXML into a real PropertyGrid (under xvfb-run), with the
    /// registry values the maps name.
    /// </summary>
    public class OPOSPropertiesTests : IDisposable
    {
        const string Scanner = @"HKEY_LOCAL_MACHINE\SOFTWARE\VELRARA\Example\Scanner";
        static readonly string Maps = EldevikTests.Root + "examples/PropertiesWindow/maps/";
        /// <summary>
        /// Sorted so the expected value is the same on every run; it is "" on a machine with no
        /// serial ports, a case the port test checks for.
        /// </summary>
        static readonly string FirstPort = SerialPort.GetPortNames().OrderBy(p => p).FirstOrDefault() ?? "";
        PropertyGrid Grid = new PropertyGrid();
        OPEXML Opexml = new OPEXML();

        public OPOSPropertiesTests()
        {
            // DecodeData "1" is the raw value that the first test expects the Decode combo to show
            // as "On".
            Registry.SetValue(Scanner, "Description", "Front lane");
            Registry.SetValue(Scanner, "DecodeData", "1");
            Registry.SetValue(Scanner, "Port", FirstPort);
            Registry.SetValue(Scanner, "StatsFile", "/tmp/");
            Registry.SetValue(Scanner, "Owner", "Store 12");
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\VELRARA\Example\Scale", "Capacity", "15");
            // The include folder is static, so it must be set before any map is read; Owner only
            // appears in the grid through an include line expanded from this folder.
            OPEXML.IncludeFolderSet(Maps);
        }

        public void Dispose()
        {
            // Deleting the parent removes both the Scanner and Scale keys; passing false means no
            // exception if the subtree is already gone.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\VELRARA\Example", false);
            Grid.Dispose();
        }

        /// <summary>
        /// Rows are named group then name, as in "Scanner.Description"; the collection indexer
        /// gives null for an unknown name.
        /// </summary>
        PropertyDescriptor Row(string name)
        {
            return TypeDescriptor.GetProperties(Grid.SelectedObject)[name];
        }

        LocalProperties Properties()
        {
            // The cast holds only while the grid's selected object is the one PropertyGridPopulate
            // put there.
            return ((LocalPropertyGridObject)Grid.SelectedObject).LocalPropertiesGet();
        }

        [Fact]
        public void AMapBecomesGroupedRowsWithTheRegistryValues()
        {
            Opexml.PropertyGridPopulate(Maps + "Scanner.xml", ref Grid);

            PropertyDescriptor description = Row("Scanner.Description");
            Assert.Equal("Scanner", description.Category);
            Assert.Equal("Description", description.DisplayName);
            Assert.Equal("Free text shown for this scanner.", description.Description);
            Assert.Equal("Front lane", description.GetValue(Grid.SelectedObject));

            PropertyDescriptor decode = Row("Scanner.Decode");
            Assert.Equal("On", decode.GetValue(Grid.SelectedObject));
            // The standard values come from the map in its own order, Off then On.
            Assert.Equal(new[] { "Off", "On" }, decode.Converter.GetStandardValues().Cast<string>());

            PropertyDescriptor port = Row("Scanner.Port");
            Assert.Equal(FirstPort, port.GetValue(Grid.SelectedObject));
            Assert.Equal(SerialPort.GetPortNames().OrderBy(p => p), port.Converter.GetStandardValues().Cast<string>());

            PropertyDescriptor folder = Row("Scanner.Statistics");
            Assert.Equal("/tmp/", folder.GetValue(Grid.SelectedObject));
            Assert.IsType<MyFolderSelector>(folder.GetEditor(typeof(UITypeEditor)));

            // A second map on the same grid adds its rows under their own category rather than
            // replacing the Scanner rows.
            Opexml.PropertyGridPopulate(Maps + "Scale.xml", ref Grid);
            Assert.Equal("Scale", Row("Scale.Capacity").Category);

            // An element without a field is skipped and ends at its own closing tag.
            string[] elements = { "text", "combo", "comport", "folder" };
            // For each element kind this builds a group whose element has no field, then a group
            // named "After" plus the kind with a valid text element; for "combo" that is group
            // "Nocombo" followed by group "Aftercombo".
            string group = "<group key=\"HKEY_LOCAL_MACHINE\\SOFTWARE\\VELRARA\\Example\\Scale\" group=\"";
            string map = Path.GetTempFileName();
            File.WriteAllText(map, "<map>" + string.Concat(elements.Select(e => group + "No" + e + "\"><" + e + "><name>Capacity</name></" + e + "></group>"
                + group + "After" + e + "\"><text><name>Capacity</name><field>Capacity</field></text></group>")) + "</map>");
            Opexml.PropertyGridPopulate(map, ref Grid);
            File.Delete(map);
            foreach (string e in elements)
                Assert.Equal("15", Row("After" + e + ".Capacity")?.GetValue(Grid.SelectedObject));
        }

        [Fact]
        public void AComboWithoutAMatchIsEmptyAndAnUnknownPortIsReplacedByThisMachines()
        {
            // "7" matches none of the combo's values, and COM99 is taken not to be one of this
            // machine's ports.
            Registry.SetValue(Scanner, "DecodeData", "7");
            Registry.SetValue(Scanner, "Port", "COM99");
            Opexml.PropertyGridPopulate(Maps + "Scanner.xml", ref Grid);

            Assert.Equal("", Row("Scanner.Decode").GetValue(Grid.SelectedObject));
            // Populating writes the first local port back to the registry; with no ports at all
            // the stored COM99 is left alone.
            Assert.Equal(FirstPort == "" ? "COM99" : FirstPort, Registry.GetValue(Scanner, "Port", null));
        }

        [Fact]
        public void SeveralMapsFillOneGridAndKeepTypedValues()
        {
            Opexml.PropertyGridPopulate(Maps + "Scanner.xml", ref Grid);
            // Setting the value through the descriptor stands in for typing it; the second
            // populate must not reload this row from the registry.
            Row("Scanner.Description").SetValue(Grid.SelectedObject, "Typed");
            Opexml.PropertyGridPopulate(Maps + "Scale.xml", ref Grid);

            Assert.Equal("Typed", Row("Scanner.Description").GetValue(Grid.SelectedObject));
            Assert.Equal("15", Row("Scale.Capacity").GetValue(Grid.SelectedObject));
        }

        [Fact]
        public void IncludeLinesAreExpandedFromTheIncludeFolder()
        {
            Opexml.PropertyGridPopulate(Maps + "Scanner.xml", ref Grid);

            Assert.Equal("Store 12", Row("Scanner.Owner").GetValue(Grid.SelectedObject));
        }

        [Fact]
        public void TheDebugBufferHandsBackTheXmlReadOnce()
        {
            // A debug folder makes OPEXML keep the XML it reads; the finally block resets this
            // static setting so it does not carry over into other tests.
            OPEXML.DebugXmlFolderSet("/tmp/");
            try
            {
                Opexml.PropertyGridPopulate(Maps + "Scanner.xml", ref Grid);
                string buffer = null;
                // The buffer holds the XML after include expansion, which is why the included
                // Owner name is found; the second read returns "", so a read clears the buffer.
                OPEXML.DebugXmlBufferGet(ref buffer);
                Assert.StartsWith("<?xml", buffer);
                Assert.Contains("<name>Owner</name>", buffer);
                OPEXML.DebugXmlBufferGet(ref buffer);
                Assert.Equal("", buffer);
            }
            finally
            {
                OPEXML.DebugXmlFolderSet("");
            }
        }

        [Fact]
        public void SystemAdditionsEnableMarksThePropertiesMadeAfterIt()
        {
            Opexml.PropertyGridPopulate(Maps + "Scanner.xml", ref Grid);
            // Properties created before this call keep IsInstalled true; those created after it
            // get false.
            Opexml.SystemAdditionsEnable(false);
            Opexml.PropertyGridPopulate(Maps + "Scale.xml", ref Grid);

            Assert.True(Properties()["Scanner.Description"].IsInstalled);
            Assert.False(Properties()["Scale.Capacity"].IsInstalled);
        }

        [Fact]
        public void EditingAValueMakesThePropertiesDirty()
        {
            Opexml.PropertyGridPopulate(Maps + "Scanner.xml", ref Grid);
            // A freshly populated grid counts as clean; only a later edit makes it dirty.
            Assert.False(Properties().ArePropertiesDirty());

            Row("Scanner.Decode").SetValue(Grid.SelectedObject, "Off");
            Assert.True(Properties().ArePropertiesDirty());
        }

        [Fact]
        public void AMapIsClonedUnderANewNameAndDeleted()
        {
            // A unique folder per run; the trailing slash is needed because file paths are built
            // by plain concatenation, as in folder + "Lane2.xml".
            string folder = Path.Combine(Path.GetTempPath(), "maps-" + Guid.NewGuid().ToString("N")) + "/";
            try
            {
                // The clone swaps the key's last segment and the group name for the new name and
                // adds a comment recording the source key and group.
                FileUtilities.XmlFileClone(Maps, "Scanner", folder, "Lane2");
                string clone = File.ReadAllText(folder + "Lane2.xml");
                Assert.Contains("<!-- cloned from \"HKEY_LOCAL_MACHINE\\SOFTWARE\\VELRARA\\Example\\Scanner\" group=\"Scanner\" -->", clone);
                Assert.Contains("<group key=\"HKEY_LOCAL_MACHINE\\SOFTWARE\\VELRARA\\Example\\Lane2\" group=\"Lane2\">", clone);

                // A source map that does not exist produces no file and no exception.
                FileUtilities.XmlFileClone(Maps, "Missing", folder, "Lane3");
                Assert.False(File.Exists(folder + "Lane3.xml"));

                FileUtilities.XmlFileDelete(folder, "Lane2");
                Assert.False(File.Exists(folder + "Lane2.xml"));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
