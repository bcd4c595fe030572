/*
 * Runs the task runners against the running tasks service in three ways. DoTaskFromID runs as its
 * own program; the runner classes run in process with reporters that post progress and errors back
 * to the task record; and the qTaskRun scheduler runs as a child process. Licence state is set by
 * writing two text files into a shared application data folder before a run. The runner classes
 * are called directly to reach the work that sits behind the licence check. Each test removes its
 * tasks or resets the licence files in a finally block or right after the run, so later tests meet
 * the shared service and folder as they found them.
 */
using System.Diagnostics;
using dbmng;
using dbMngLib;
using DoTaskFromID;
using Xunit;
using static system_test.Programs;

namespace system_test
{
    [Collection("services")]
    public class TaskRunnerTests
    {
        /// <summary>
        /// This is the same folder that WebUI.SetPreference writes to, so licenseInstanceID.txt
        /// here is also the UI's licence preference.
        /// </summary>
        static readonly string LicenceFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorrarelFlow");
        static readonly LoggerMod Logger = new LoggerMod(new string[0]);

        /// <summary>
        /// Both files are overwritten on each call. Writing empty values back in the finally blocks
        /// leaves no licence for later tests.
        /// </summary>
        private static void WriteLicence(string key, string instance)
        {
            Directory.CreateDirectory(LicenceFolder);
            File.WriteAllText(Path.Combine(LicenceFolder, "LicenseStr.txt"), key);
            File.WriteAllText(Path.Combine(LicenceFolder, "licenseInstanceID.txt"), instance);
        }

        [Fact]
        public void RunnerRefusedByTheLicenceCountsTheAttemptAndRetriesUntilMaxAttempts()
        {
            WriteLicence("some-key", "some-instance");
            string id = Post(Tasks, new { taskType = "DummyTask", sourceFilename = "a", outputFilename = "b", maxAttempts = "2" });
            try
            {
                // DoTaskFromID exits with 12 when the licence check refuses it. The refused run
                // still counts one attempt and records the error and dtEnd, while dtStart stays
                // empty because the task itself never began.
                Assert.Equal(12, Run("DoTaskFromID", "-i " + id));
                var task = Get(Tasks, id);
                Assert.Equal("Application license error.  license_key not found.", (string)task["error"]);
                Assert.Equal("1", (string)task["attempts"]);
                // One attempt out of a maxAttempts of 2 leaves the task waiting for a retry rather
                // than failed for good.
                Assert.Equal("task-error-awaitingretry", (string)task["status"]);
                Assert.NotEqual("", (string)task["dtEnd"]);
                Assert.Equal("", (string)task["dtStart"]);

                // The second refusal brings attempts to maxAttempts, so the status becomes the
                // final "task-error".
                Assert.Equal(12, Run("DoTaskFromID", "-i " + id));
                Assert.Equal("2", (string)Get(Tasks, id)["attempts"]);
                Assert.Equal("task-error", (string)Get(Tasks, id)["status"]);
                // Run without a task id, the program is expected to exit with 2.
                Assert.Equal(2, Run("DoTaskFromID", ""));
            }
            finally
            {
                WriteLicence("", "");
                DeleteAll(Tasks);
            }
        }

        private static Reporters RestReporters(string id)
        {
            // Both reporters write to the same task record by id. This is how the progress, error
            // and dtLastProgressSet asserted below reach the service.
            return new Reporters { progReporter = new ProgressReportToRestAPI(Tasks, id, Logger), errorReporter = new ErrorReportToRestAPI(Tasks, id, Logger) };
        }

        /// <summary>
        /// A "shouldFail" source makes the dummy runner return 1, report "Dummy failure" and stop
        /// at 75 percent. "Normal" returns 0 with no error and 100 percent.
        /// </summary>
        [Theory]
        [InlineData("Normal", 0, "")]
        [InlineData("shouldFail", 1, "Dummy failure")]
        public void BehindTheLicenceTheDummyRunnerReportsToTheTasksService(string source, int expected, string error)
        {
            string id = Post(Tasks, new { taskType = "DummyTask", sourceFilename = source, outputFilename = "dummy" });

            // The runner is handed the record's own JSON, exactly as the service returns it.
            int result = new RunTaskDummy().RunTask(id, Get(Tasks, id).ToString(), Logger, RestReporters(id));

            var task = Get(Tasks, id);
            // The record is read first and deleted before the asserts, so a failing assert leaves
            // nothing behind.
            Send(HttpMethod.Delete, Tasks + "/" + id);
            Assert.Equal(expected, result);
            Assert.Equal(error, (string)task["error"]);
            Assert.Equal(expected == 0 ? 100 : 75, (double)task["progressPct"]);
            // A dtLastProgressSet within the last 30 seconds shows the progress report of this run
            // reached the service.
            Assert.True(DateTime.Now - DateTime.Parse((string)task["dtLastProgressSet"]) < TimeSpan.FromSeconds(30));
        }

        [Theory]
        [InlineData("FRC")]
        [InlineData("TimeReduction")]
        public async Task BehindTheLicenceTheVideoRunnersWriteTheMov(string taskType)
        {
            string folder = NewFolder();
            string clip = Path.Combine(folder, "clip.mp4"), output = Path.Combine(folder, "clip.mov");
            // ffmpeg makes a 2 second, 160x120, 25 fps test pattern with a sine tone, encoded as
            // H.264 and AAC. WaitForExit makes sure the clip is complete before the task refers to
            // it.
            Process.Start("ffmpeg", $"-v error -f lavfi -i testsrc2=size=160x120:rate=25:duration=2 -f lavfi -i sine=duration=2 -c:v libx264 -pix_fmt yuv420p -c:a aac \"{clip}\"").WaitForExit();
            // One record carries both outputFrameRate and timeReductionSec, so the same post
            // serves either runner type in this theory.
            string id = Post(Tasks, new { taskType, sourceFilename = clip, outputFilename = output, outputFrameRate = "50", timeReductionSec = "0.2", videoCodec = "H.264", audioCodec = "AAC" });

            string json = Get(Tasks, id).ToString();
            int result = taskType == "FRC"
                ? await new RunTaskFRC().RunTask(id, json, Logger, RestReporters(id))
                : await new RunTaskTimeReduction().RunTask(id, json, Logger, RestReporters(id));

            var task = Get(Tasks, id);
            Send(HttpMethod.Delete, Tasks + "/" + id);
            Assert.Equal("", (string)task["error"]);
            Assert.Equal(0, result);
            Assert.Equal(100, (double)task["progressPct"]);
            // An output of more than 1000 bytes is the evidence that a real movie file was
            // written.
            Assert.True(new FileInfo(output).Length > 1000);
        }

        [Fact]
        public void SchedulerStartsQueuedTasksWithTheRunnerWhichEndsThemThroughTheLicence()
        {
            // Empty licence files make every run end in a licence error, which is the final state
            // this test waits for.
            WriteLicence("", "");
            // A settings record with a single task slot makes the scheduler start tasks one at a
            // time.
            string settings = Post(Settings, new { taskSlots = "1" });
            string errorFolder = NewFolder("failed");
            List<string> ids = new List<string>();
            for (int i = 0; i < 2; i++)
            {
                // Each source gets its own new folder and some content, so it can later be moved
                // into errorFolder under its own name.
                string source = Path.Combine(NewFolder(), $"src{i}.mp4");
                File.WriteAllText(source, "v");
                ids.Add(Post(Tasks, new { taskType = "DummyTask", sourceFilename = source, outputFilename = "b", sourceErrorFolder = errorFolder }));
            }
            using Process scheduler = Start("qTaskRun");
            try
            {
                // one slot: the second task starts only in a later round of the scheduler
                Dictionary<string, DateTime> started = new Dictionary<string, DateTime>();
                // Each poll records the moment a task first shows a processID, so each task's
                // start time is only as precise as the polling.
                Until(() =>
                {
                    foreach (string id in ids.Where(id => !started.ContainsKey(id) && (string)Get(Tasks, id)["processID"] != "")) started[id] = DateTime.Now;
                    return started.Count == 2;
                }, 30);
                Assert.True(Math.Abs((started[ids[0]] - started[ids[1]]).TotalSeconds) > 1.5);
                // Tasks without a maxAttempts are expected to end as "all-error" after a single
                // attempt, with the source moved into sourceErrorFolder.
                Until(() => ids.All(id => (string)Get(Tasks, id)["status"] == "all-error"), 40);

                foreach (string id in ids)
                {
                    var task = Get(Tasks, id);
                    Assert.NotEqual(0, (int)task["processID"]);
                    Assert.StartsWith("Application license error.", (string)task["error"]);
                    Assert.Equal("1", (string)task["attempts"]);
                    Assert.True(File.Exists(Path.Combine(errorFolder, Path.GetFileName((string)task["sourceFilename"]))));
                }
            }
            finally
            {
                // The scheduler is killed in finally so it cannot go on starting tasks while later
                // tests run.
                scheduler.Kill();
                DeleteAll(Tasks);
                Send(HttpMethod.Delete, Settings + "/" + settings);
            }
        }
    }
}
