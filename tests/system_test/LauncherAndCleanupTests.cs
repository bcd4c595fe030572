/*
 * Checks two published programs on Linux. qAppLauncher must start the three services as its own
 * children and replace one that is killed. qCleanupOldTempFiles must remove only task work folders
 * older than ten days. Children are found by scanning /proc for a matching command line and parent
 * id.
 */
using System.Diagnostics;
using Xunit;
using static system_test.Programs;

namespace system_test
{
    public class LauncherAndCleanupTests
    {
        /// <summary>
        /// The launcher's child whose command line holds commandLinePart, or 0.
        /// </summary>
        private static int FindChild(Process parent, string commandLinePart)
        {
            // Non-numeric entries are skipped by TryParse; a process that ends mid-scan makes a
            // read throw IOException, which is ignored.
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    // In /proc/<pid>/stat the field after the closing ") " of the name is the
                    // state, then the parent id: "812 (dotnet) S 640 ..." splits to "S 640 ...",
                    // whose second field is 640.
                    if (int.TryParse(Path.GetFileName(dir), out int pid) && File.ReadAllText(Path.Combine(dir, "cmdline")).Contains(commandLinePart)
                        && File.ReadAllText(Path.Combine(dir, "stat")).Split(") ")[1].Split(' ')[1] == parent.Id.ToString()) return pid;
                }
                catch (IOException) { }
            }
            return 0;
        }

        [Fact]
        public void LauncherStartsTheServicesAndRestartsOneThatEnds()
        {
            using Process launcher = Start("qAppLauncher");
            try
            {
                // 1877, 1866 and 1888 are the tasks, settings and hot-folder services.
                foreach (int port in new[] { 1877, 1866, 1888 }) WaitForPort(port);
                int first = FindChild(launcher, "tasksREST.dll");
                Assert.NotEqual(0, first);
                Assert.NotEqual(0, FindChild(launcher, "qTaskRun.dll"));
                Assert.NotEqual(0, FindChild(launcher, "qHotFolderRun.dll"));

                Process.GetProcessById(first).Kill();
                // The replacement child must have a different pid from the killed one.
                Until(() => FindChild(launcher, "tasksREST.dll") != 0 && FindChild(launcher, "tasksREST.dll") != first, 30);
                WaitForPort(1877);
                // every request is logged to the console: the launcher must keep reading it
                for (int i = 0; i < 1500; i++) Assert.True(Send(HttpMethod.Get, Tasks + "/no-such-task").StatusCode == System.Net.HttpStatusCode.NotFound);
            }
            finally
            {
                // Kills the whole tree, so the launcher's children end too.
                launcher.Kill(true);
            }
        }

        [Fact]
        public void CleanupDeletesWorkFoldersOlderThanTenDays()
        {
            string parent = taskLib.TaskUtils.GetTaskRunTempFolderParent();
            string old = Directory.CreateDirectory(Path.Combine(parent, "old" + Path.GetRandomFileName())).FullName;
            string recent = Directory.CreateDirectory(Path.Combine(parent, "new" + Path.GetRandomFileName())).FullName;
            // Eleven and nine days fall on either side of the ten-day limit.
            Directory.SetCreationTime(old, DateTime.Now.AddDays(-11));
            Directory.SetCreationTime(recent, DateTime.Now.AddDays(-9));

            Assert.Equal(0, Run("qCleanupOldTempFiles", ""));

            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(recent));
            // The recent folder is left by the program, so the test removes it.
            Directory.Delete(recent);
        }
    }
}
