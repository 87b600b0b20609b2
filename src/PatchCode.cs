using System;
using System.IO;

namespace MorrowindPatch
{
	public class PatchCode
	{
		// patch list embedded in the assembly
		public static Stream GetData()
		{
			return typeof(PatchCode).Assembly.GetManifestResourceStream("patch.dat");
		}
	}
}
