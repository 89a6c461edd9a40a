using System;
using System.IO;




namespace NetSim.Gui
{
	public sealed class FileSystem
	{
		/// <summary>
		/// Functions get trough the 'src' directory and copy it over to the 'dst' directory
		/// </summary>
		public static void CopyDirectory(string src, string dst, bool recursive)
		{
			// This also creates missing parent folders. A file that already exists in dst makes
			// File.Copy throw, because overwrite is not requested.
			Directory.CreateDirectory(dst);

			foreach (string file in Directory.GetFiles(src))
				File.Copy(file, Path.Combine(dst, Path.GetFileName(file)));

			if (recursive)
				foreach (string dir in Directory.GetDirectories(src))
					CopyDirectory(dir, Path.Combine(dst, Path.GetFileName(dir)), recursive);
		}

		// no instances should be created		
		private FileSystem()
		{
		}

		public static bool IsFileInPath(string file)
		{
			// Entries are split on both ';' and ','. Each entry is joined with the file name and
			// checked for existence.
			string[] paths = Environment.GetEnvironmentVariable("PATH").Split(new char[] {';', ','});
			foreach (string path in paths)
				if (File.Exists(Path.Combine(path, file)))
					return true;
			return false;
		}
	}
}
