/*
 * Runs the file and folder picker (FileToTextFile.exe under mono) on a virtual X display and types
 * into its dialogs with xdotool. The tests check the paths or "cancel" it writes to its output
 * file, its explorer call, and its refusal of an unknown mode. The Desktop fixture is shared by
 * every test in the "desktop" collection: it starts Xvfb, points HOME, PATH and the explorer log
 * variable at test folders, and restores them on dispose. The last test reaches the same picker
 * through OpenFileOrFolder, using the files copied beside qWebUI.dll.
 */
using System.Diagnostics;
using qWebUI;
using Xunit;
using static system_test.Programs;

namespace system_test
{
    /// <summary>
    /// A virtual X display, a HOME of the tests' own, stubs/ on PATH, and the picker and its
    /// launcher beside qWebUI.dll as the publish step puts them.
    /// </summary>
    public class Desktop : IDisposable
    {
        /// <summary>
        /// A fresh random folder under the temp path; docs/ inside it holds the test files.
        /// </summary>
        public readonly string Home = NewFolder("home");
        public readonly string ExplorerLog;
        Process xvfb;
        /// <summary>
        /// Each variable's value from before SetEnv, null if it was unset, so Dispose can restore
        /// or remove it.
        /// </summary>
        Dictionary<string, string> saved = new Dictionary<string, string>();

        public Desktop()
        {
            Directory.CreateDirectory(Path.Combine(Home, "docs"));
            ExplorerLog = Path.Combine(Home, "explorer.log");
            // There is no wait for Xvfb to accept clients beyond the one-second sleep that
            // follows.
            xvfb = Process.Start("Xvfb", ":97 -nolock -screen 0 1280x800x24");
            Thread.Sleep(1000);
            SetEnv("DISPLAY", ":97");
            SetEnv("HOME", Home);
            SetEnv("EXPLORER_STUB_LOG", ExplorerLog);
            // stubs/ comes first so its commands are found before any installed ones.
            SetEnv("PATH", Path.Combine(RepoRoot, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            foreach (string file in new[] { "qGetFileInfoAsLoggedInUser.exe", "FileToTextFile.exe", "libuser32.so" })
            {
                // Overwrites any earlier copy, so each run uses the current publish output.
                File.Copy(Path.Combine(PublishFolder, file), Path.Combine(Path.GetDirectoryName(typeof(OpenFileOrFolder).Assembly.Location), file), true);
            }
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorrarelFlow"));
        }

        private void SetEnv(string name, string value)
        {
            // Each name is set only once, so this holds the value from before the fixture.
            saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        private static string Xdo(string args)
        {
            // timeout ends a stuck xdotool after 20 s, so one bad call cannot hang the test run.
            Process xdotool = Process.Start(new ProcessStartInfo("timeout", "20 xdotool " + args) { RedirectStandardOutput = true, RedirectStandardError = true });
            string output = xdotool.StandardOutput.ReadToEnd().Trim();
            xdotool.WaitForExit();
            return output;
        }

        /// <summary>
        /// Focuses the dialog (there is no window manager) and gives it time to fill before the keys.
        /// </summary>
        public static void Keys(string windowName, params string[] keys)
        {
            // search --sync waits until a matching window exists; the first output line is the
            // first match's window id.
            string window = Xdo($"search --sync --onlyvisible --maxdepth 1 --name \"{windowName}\"").Split('\n')[0];
            // Up to 50 focus tries 200 ms apart, about ten seconds, stopping once the focused
            // window is the dialog.
            for (int i = 0; i < 50 && Xdo("getwindowfocus") != window; i++)
            {
                Xdo("windowfocus --sync " + window);
                Thread.Sleep(200);
            }
            Thread.Sleep(2000);
            foreach (string key in keys)
            {
                // {window} lets a key command aim at the dialog, as the folder test's mouse click
                // does.
                Xdo(key.Replace("{window}", window));
                Thread.Sleep(400);
            }
        }

        public static (int, string) Picker(string output, string mode, string window, params string[] keys)
        {
            // The arguments are the output file path and the mode.
            Process picker = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(PublishFolder, "FileToTextFile.exe")}\" \"{output}\" {mode}") { RedirectStandardOutput = true });
            if (window != null) Keys(window, keys);
            // A picker still running after 30 s is killed so the test goes on to its asserts.
            if (!picker.WaitForExit(30000)) picker.Kill();
            string printed = picker.StandardOutput.ReadToEnd();
            return (picker.ExitCode, printed);
        }

        public void Dispose()
        {
            // Setting a variable to null removes it, so one that was unset before the fixture ends
            // unset again.
            foreach (var pair in saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            xvfb.Kill();
        }
    }

    [CollectionDefinition("desktop")]
    public class DesktopCollection : ICollectionFixture<Desktop> { }

    [Collection("desktop")]
    public class PickerTests
    {
        Desktop desktop;

        public PickerTests(Desktop desktop)
        {
            this.desktop = desktop;
        }

        [Fact]
        public void FilesModeWritesTheTypedPathsAndCancelWritesCancel()
        {
            string output = Path.Combine(desktop.Home, "files.txt");
            string a = Path.Combine(desktop.Home, "docs", "a.mp4"), b = Path.Combine(desktop.Home, "docs", "b.mp4");
            File.WriteAllText(a, "");
            File.WriteAllText(b, "");

            // With one path typed, the output file holds just that path.
            Desktop.Picker(output, "files", "^Open$", $"type \"{a}\"", "key Return");
            Assert.Equal(new[] { a }, File.ReadAllLines(output));
            // xdotool types "a" "b" with the quotes, which the dialog takes as two files, written
            // one per line.
            Desktop.Picker(output, "files", "^Open$", $"type \"\\\"{a}\\\" \\\"{b}\\\"\"", "key Return");
            Assert.Equal(new[] { a, b }, File.ReadAllLines(output));
            // An empty mode still opens the Open dialog here, and Escape makes the picker write
            // cancel with no newline.
            Desktop.Picker(output, "", "^Open$", "key Escape");
            Assert.Equal("cancel", File.ReadAllText(output));
        }

        [Fact]
        public void FolderModeWritesTheChosenFolderAndEscapeWritesCancel()
        {
            string output = Path.Combine(desktop.Home, "folder.txt");

            // a click on the tree's first node (Desktop) gives the tree the keyboard
            Desktop.Picker(output, "folder", "^Browse For Folder$", "mousemove --window {window} 80 70 click 1", "key Down", "key Return");
            // The test expects the node below Desktop to be the folder set as HOME.
            Assert.Equal(desktop.Home, File.ReadAllText(output));
            Desktop.Picker(output, "folder", "^Browse For Folder$", "key Escape");
            Assert.Equal("cancel", File.ReadAllText(output));
        }

        [Fact]
        public void ShowFileInExplorerReachesExplorerAndAWrongModeIsRefused()
        {
            string file = Path.Combine(desktop.Home, "docs", "shown.mov");

            // No window is given, so no keys are sent; shown.mov is never created.
            var (exitCode, _) = Desktop.Picker(file, "showfileinexplorer", null);
            // Gives the explorer stub time to write its log before the next run.
            Thread.Sleep(500);
            var (_, printed) = Desktop.Picker(Path.Combine(desktop.Home, "wrong.txt"), "sideways", null);

            Assert.Equal(0, exitCode);
            // The stub log must end with the /select, switch and then the path, and the picker
            // must not create the file.
            Assert.Equal(new[] { "/select,", file }, File.ReadAllLines(desktop.ExplorerLog).TakeLast(2));
            Assert.False(File.Exists(file));
            Assert.Contains("Invalid second argument", printed);
            // The refused mode must leave no output file.
            Assert.False(File.Exists(Path.Combine(desktop.Home, "wrong.txt")));
        }

        [Fact]
        public void WebUIReachesThePickerThroughItsLauncher()
        {
            LoggerMod logger = new LoggerMod();
            string a = Path.Combine(desktop.Home, "docs", "c.mp4");
            File.WriteAllText(a, "");
            List<string> files = new List<string>();
            string folder = "";

            // Each picker call runs on its own task while Keys drives the dialog from this thread;
            // the lambdas capture files and folder, so the ref results are seen here.
            Task<bool> pickFiles = Task.Run(() => OpenFileOrFolder.GetOpenFiles(ref files, logger));
            Desktop.Keys("^Open$", $"type \"{a}\"", "key Return");
            Task<bool> pickFolder = Task.Run(() => OpenFileOrFolder.GetOpenFolder(ref folder, logger));
            Desktop.Keys("^Browse For Folder$", "key Escape");

            Assert.True(pickFiles.Wait(30000) && pickFolder.Wait(30000));
            Assert.True(pickFiles.Result);
            Assert.Equal(new List<string> { a }, files);
            // Escape cancels the folder picker, so GetOpenFolder returns false.
            Assert.False(pickFolder.Result);
            Assert.True(OpenFileOrFolder.ShowFileInWindowsExplorer(a));
            Thread.Sleep(500);
            // Only the last log line, the path, is checked here.
            Assert.Equal(a, File.ReadAllLines(desktop.ExplorerLog).Last());
        }
    }
}
