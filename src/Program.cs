/*
 * Deserializes the embedded patch list into the static patches field, reads the game's install
 * folder from the registry, and opens PatchForm on it; PatchForm's OK handler reads
 * Program.patches, so Main fills it before Application.Run.
 */
using System;
using System.Collections;
using Microsoft.Win32;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

namespace MorrowindPatch
{
	public class Program
	{
		public static BinaryFormatter formatter = new BinaryFormatter();
		public static ArrayList patches = new ArrayList();
		[STAThread]
		static void Main()
		{
			try
			{
				// extract patches
				patches = (ArrayList)(formatter.Deserialize(PatchCode.GetData()));
			}
			catch 
			{
				MessageBox.Show("Error extracting patch", "Error");
				return;
			}
			
			// Find installation path, 
			RegistryKey mwKey = Registry.LocalMachine.OpenSubKey(@"Software\Bethesda softworks\morrowind");
			// A missing key or value gives null, which becomes an empty textbox.
			string path = mwKey == null ? null : (string)mwKey.GetValue("Installed Path", null);
			// dont set path if it could not be found in registry
			if (path == null) 
			{
				path="";
			}

			Application.Run(new PatchForm(path));
		}
	}
}
