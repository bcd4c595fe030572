/*
 * Starts qGetFileInfoAsLoggedInUser.exe from the running assembly's folder with no window, stdout
 * redirected and read to the end before waiting for exit. For a folder or file pick, each call
 * passes a new GUID-named .txt path under CommonApplicationData\DorrarelFlow and a mode word, then
 * reads that file's lines after the process exits and deletes the file. A first line of "cancel"
 * counts as no selection. Results come back through a ref parameter plus a bool; the third method
 * only asks the helper to show a file, passing the path and the mode word.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Principal;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components.Forms;
using SqueezeLicense;
using System.Runtime.CompilerServices;

namespace qWebUI
{
    public class OpenFileOrFolder
    {
        /// <summary>
        /// Set by the constructor; the static methods below use the logger passed to them instead.
        /// </summary>
        private readonly LoggerMod _logger;

        public OpenFileOrFolder(LoggerMod logger)
        {
            _logger = logger;
        }

	/// <summary>
	/// Returns true only when the file's first line is non-empty and not "cancel". openFolder is
	/// overwritten even on a false result (null, "cancel" or ""), except when the launch fails,
	/// where it keeps the caller's value.
	/// </summary>
	public static bool GetOpenFolder(ref string openFolder, LoggerMod logger)
    {
        // Specify the filename for the text file in the common application data folder
        string filenameFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
        string guid = Guid.NewGuid().ToString();
        filenameFolder = Path.Combine(filenameFolder, "DorrarelFlow");
        // Gives a path such as <CommonApplicationData>\DorrarelFlow\<new guid>.txt; a fresh GUID
        // per call keeps two simultaneous picks from sharing one file.
        filenameFolder = Path.Combine(filenameFolder, guid + ".txt");

        string processOutput = "";
        int processExitCode = 0;
        try
        {
            // The path is quoted because it may contain spaces; the second argument, folder,
            // selects the mode.
            string scriptArguments = "\"" + filenameFolder + "\" folder";
            // Get the path to the directory of the currently executing assembly
            string assemblyLocation = Assembly.GetExecutingAssembly().Location;
            string assemblyDirectory = Path.GetDirectoryName(assemblyLocation);
            // Construct the method to the qGetFile.. in the executing directory
            string qGetFileInfoApplicationPath = Path.Combine(assemblyDirectory, "qGetFileInfoAsLoggedInUser.exe");
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = qGetFileInfoApplicationPath,
                Arguments = scriptArguments,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (Process process = new Process())
            {
                process.StartInfo = psi;
                process.Start();
                // Reading stdout to the end before WaitForExit keeps the child from blocking on a
                // full output pipe while this side waits.
                processOutput = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                processExitCode = process.ExitCode;
            }
        }
        catch (Exception ex)
        {
                // handle the exception
                processOutput = "Error: " + ex.Message;
            // Launch failures, such as a missing executable, end here before any file is read.
            return false;
        }

        // Null means the file was empty or could not be read; both cases return false on the next
        // check.
        openFolder = GetFolderFromFilename(filenameFolder);
        if (openFolder == null)
        {
                return false;
        }
            // Sentinel line for a dismissed pick; the file is deleted before returning.
            if (openFolder == "cancel")
        {
            File.Delete(filenameFolder);
            return false;
        }

        // Remove folder guid info file
        try
        {
            // A failed delete is ignored, so it never changes the result.
            File.Delete(filenameFolder);
        }
        catch (Exception ex)
        {
        }

        // An empty first line counts as no folder chosen.
        if (openFolder == "")
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Each line of the file becomes one entry. Returns true only when at least one line exists and
    /// the first is not "cancel"; only the first entry is checked for the sentinel. listFiles is
    /// replaced even when false is returned and can be null.
    /// </summary>
    public static bool GetOpenFiles(ref List<string> listFiles, LoggerMod logger)
    {
            // Generate a unique filename for the files info guid file
            string guid = Guid.NewGuid().ToString();
            // Get path to the common application data folder
            string filenameFiles = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            filenameFiles = Path.Combine(filenameFiles, "DorrarelFlow");
            filenameFiles = Path.Combine(filenameFiles, guid + ".txt");

            string processOutput = "";
        int processExitCode = 0;
        try
        {
                // Same launch as the folder pick, with mode word files.
                string scriptArguments = "\"" + filenameFiles + "\" files";
            // Get the path to the directory of the currently executing assembly
            string assemblyLocation = Assembly.GetExecutingAssembly().Location;
            string assemblyDirectory = Path.GetDirectoryName(assemblyLocation);
            // Construct the method to the qGetFile.. in the executing directory
            string qGetFileInfoApplicationPath = Path.Combine(assemblyDirectory, "qGetFileInfoAsLoggedInUser.exe");
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = qGetFileInfoApplicationPath,
                Arguments = scriptArguments,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (Process process = new Process())
            {
                process.StartInfo = psi;
                process.Start();
                processOutput = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                processExitCode = process.ExitCode;
            }
        }
        catch (Exception ex)
        {
                // Unlike the other two launchers, this failure is written to the logger.
                logger.LogMessage(LoggerMod.Level.Error, "GetOpenFiles exc: " + ex.Message);
                // handle the exception
                processOutput = "Error: " + ex.Message;
                return false;
        }

        // Null here means the file could not be read, which is different from an empty file (empty
        // list).
        listFiles = GetFilenames(filenameFiles);

        // Remove folder guid info file
        try
        {
            // The file is deleted before the result is checked, so it is removed on success,
            // cancel and empty alike.
            File.Delete(filenameFiles);
        }
        catch (Exception ex)
        {
        }

        if (listFiles == null)
        {
            return false;
        }

        if (listFiles.Count() == 0)
        {
            return false;
        }

        if (listFiles[0] == "cancel")
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// ArgumentList escapes each argument itself, so no manual quoting is needed; a null filename
    /// is passed as an empty string. Returns true whenever the process starts and exits, whatever
    /// its exit code.
    /// </summary>
    public static bool ShowFileInWindowsExplorer(string filenameToShow)
    {
        string processOutput = "";
        int processExitCode = 0;
        try
        {
            // Get the path to the directory of the currently executing assembly
            string assemblyLocation = Assembly.GetExecutingAssembly().Location;
            string assemblyDirectory = Path.GetDirectoryName(assemblyLocation);
            // Construct the method to the qGetFile.. in the executing directory
            string qGetFileInfoApplicationPath = Path.Combine(assemblyDirectory, "qGetFileInfoAsLoggedInUser.exe");
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = qGetFileInfoApplicationPath,
                ArgumentList = { filenameToShow ?? "", "showfileinexplorer" },
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (Process process = new Process())
            {
                process.StartInfo = psi;
                process.Start();
                processOutput = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                processExitCode = process.ExitCode;
            }
        }
        catch (Exception ex)
        {
            // handle the exception
            processOutput = "Error: " + ex.Message;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reads only as far as the first line; an empty file gives null through FirstOrDefault, and
    /// read errors print to the console and also give null.
    /// </summary>
    private static string GetFolderFromFilename(string infoFilename)
    {
        try
        {
            string firstLine = File.ReadLines(infoFilename).FirstOrDefault();
            return firstLine;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine("Error reading file: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Keeps every line as it is, blank ones included; on a read error it returns null, not an
    /// empty list.
    /// </summary>
    private static List<string> GetFilenames(string infoFilename)
    {
        List<string> files = new List<string>();
        try
        {
            IEnumerable<string> allLines = File.ReadLines(infoFilename);
            files.AddRange(allLines);
            return files;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine("Error reading file: " + ex.Message);
            return null;
        }
    }

}
}
