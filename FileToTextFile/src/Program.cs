/*
 * Shows a Windows file or folder picker owned by the current foreground window and writes the
 * choice to the text file named by the first argument, so another process can read it back. The
 * optional second argument picks the mode: files (the default), folder, or opening Explorer with
 * the output path selected. Cancelling either picker writes the single word "cancel" instead of
 * paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace FileToTextFile
{
    class ForegroundWindow : IWin32Window
    {
        /// <summary>
        /// Created lazily on first use; it holds no handle, so one instance serves every dialog.
        /// </summary>
        static ForegroundWindow instance;
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        public static ForegroundWindow CurrentWindow
        {
            get
            {
                if (instance == null)
                {
                    instance = new ForegroundWindow();
                }
                return instance;
            }
        }
        public IntPtr Handle
        {
            // Not cached: each read asks Windows for whatever window is in front at that moment.
            get => GetForegroundWindow();
        }
    }
    class Program
    {

        /// <summary>
        /// WinForms common dialogs need a single-threaded apartment; without it ShowDialog throws.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: FileToTextFile <outputFilePath> [files|folder|showfileinexplorer]");
                return;
            }

            string outputFilePath = args[0];
            // A missing second argument leaves mode null, which falls into files mode below.
            string mode = args.Length > 1 ? args[1] : null;

            if (string.IsNullOrEmpty(mode) || mode.Equals("files", StringComparison.OrdinalIgnoreCase))
            {
                string[] selectedFiles = ShowFileDialog();
                if (selectedFiles != null)
                {
                    WriteToFile(outputFilePath, selectedFiles);
                }
                else
                {
                    // Written without a newline, so a reader can tell cancel from a list of paths.
                    WriteToFile(outputFilePath, "cancel");
                }
            }
            else if (mode.Equals("folder", StringComparison.OrdinalIgnoreCase))
            {
                string selectedFolder = ShowFolderDialog();
                if (!string.IsNullOrEmpty(selectedFolder))
                {
                    WriteToFile(outputFilePath, selectedFolder);
                }
                else
                {
                    WriteToFile(outputFilePath, "cancel");
                }
            }
            else if (mode.Equals("showfileinexplorer", StringComparison.OrdinalIgnoreCase))
            {
                // For C:\out.txt this gives /select, "C:\out.txt"; the quotes keep paths with
                // spaces whole. Nothing is written in this mode.
                string argument = $"/select, \"{outputFilePath}\"";

                // Start the Explorer process
                Process.Start("explorer.exe", argument);
            }
            else
            {
                Console.WriteLine("Invalid second argument. Use 'files' or 'folder'.");
            }
        }

        static void WriteToFile(string filePath, string value)
        {
            File.WriteAllText(filePath, value);
        }

        static void WriteToFile(string filePath, string[] values)
        {
            // One path per line, each ending in a newline.
            File.WriteAllLines(filePath, values);
        }

        static string[] ShowFileDialog()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Multiselect = true;
            var result = openFileDialog.ShowDialog(ForegroundWindow.CurrentWindow);
            if (result == DialogResult.OK)
            {
                return openFileDialog.FileNames;
            }
            // Null, not an empty array, marks cancel for Main.
            return null;


        }

        static string ShowFolderDialog()
        {
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
            folderBrowserDialog.Description = "Select a folder";
            var result = folderBrowserDialog.ShowDialog(ForegroundWindow.CurrentWindow);
            if (result == DialogResult.OK)
            {
                return folderBrowserDialog.SelectedPath;
            }
            // Null marks cancel; Main also treats an empty path as cancel.
            return null;

        }
    }
}
