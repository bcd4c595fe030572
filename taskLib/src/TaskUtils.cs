using System;
using System.IO;

namespace taskLib
{
	// Collection of public static methods that can be used across classes to avoid code duplication.
	public class TaskUtils
    {
		public static string GetTaskRunTempFolderParent()
		{
			if (OperatingSystem.IsLinux())
			{
				// On Linux the fixed /tmp path is used; elsewhere the user's temp folder.
				return Path.Combine("/tmp", "CallaRiaTempFiles");
			}
			else
			{
				return Path.Combine(Path.GetTempPath(), "CallaRiaTempFiles");
			}
		}
		
		/// <summary>
		/// Failures are swallowed, so a missing or locked file does not stop frame generation.
		/// </summary>
		public static void DeleteImg(string filename)
		{
			try
			{
				System.IO.File.Delete(filename);
			}
			catch (Exception)
			{
			}
		}
    }
    
}
