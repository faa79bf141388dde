// Example: a window whose PropertyGrid is filled by OPEXML.PropertyGridPopulate from the XML map
// files named on the command line; "#include" files are read from the first map's folder.
// usage: mono PropertiesWindow.exe map.xml [map.xml ...]
using System.IO;
using System.Windows.Forms;
using OPOSProperties;

namespace PropertiesWindow
{
	static class Program
	{
		static void Main(string[] args)
		{
			PropertyGrid grid = new PropertyGrid();
			grid.Dock = DockStyle.Fill;

			OPEXML.IncludeFolderSet(Path.GetDirectoryName(Path.GetFullPath(args[0])));
			OPEXML opexml = new OPEXML();
			foreach (string map in args)
			{
				opexml.PropertyGridPopulate(map, ref grid);
			}

			Form form = new Form();
			form.Text = "OPOS Properties";
			form.Width = 520;
			form.Height = 560;
			form.Controls.Add(grid);
			Application.Run(form);
		}
	}
}
