/*
 * Exercises the hot-folder watcher and the task scheduler as separate processes against the REST
 * services, then checks how files on disk and task records change. The watcher tests build a set
 * of folders under a new root, register them through the hot folders service and wait for files to
 * move. The scheduler tests seed tasks in each status and wait for the scheduler's rounds to
 * settle them. Each test kills the processes it started and removes its records in finally. The
 * last class starts and stops the hot folders and tasks services itself, and it is not in the
 * "services" collection.
 */
using System.Diagnostics;
using Xunit;
using static system_test.Programs;

namespace system_test
{
    [Collection("services")]
    public class WatcherAndSchedulerTests
    {
        [Fact]
        public void WatcherMovesAStableFileAndQueuesItsTaskButNotAGrowingOne()
        {
            string root = NewFolder();
            // These five folders back the hot folder record; the processing, output and error
            // folders are what the task is later expected to name.
            string[] f = { "in", "proc", "done", "err", "out" };
            foreach (string name in f) Directory.CreateDirectory(Path.Combine(root, name));
            // outputFrameRate and maxAttempts are sent as numbers and are expected back as numbers
            // on the queued task, as the double and int casts below show.
            string hotFolder = Post(HotFolders, new { sourceInboxFolder = Path.Combine(root, "in"), sourceProcessingFolder = Path.Combine(root, "proc"), sourceCompletionFolder = Path.Combine(root, "done"), sourceErrorFolder = Path.Combine(root, "err"), outputFolder = Path.Combine(root, "out"), taskType = "FRC", outputFrameRate = 50.0, maxAttempts = 2 });
            // clip.mp4 is written once and then left alone, so it becomes stable. growing.mp4 is
            // appended to every 500 ms in the loop below, so it never stops changing.
            File.WriteAllText(Path.Combine(root, "in", "clip.mp4"), "video");
            string growing = Path.Combine(root, "in", "growing.mp4");
            using Process watcher = Start("qHotFolderRun");
            try
            {
                string moved = Path.Combine(root, "proc", "clip.mp4");
                Stopwatch sw = Stopwatch.StartNew();
                // The loop waits up to 45 seconds for the stable file to reach the processing
                // folder, and on each pass it lengthens growing.mp4 so the watcher keeps seeing it
                // change.
                while (!File.Exists(moved) && sw.Elapsed.TotalSeconds < 45)
                {
                    File.AppendAllText(growing, "more");
                    Thread.Sleep(500);
                }

                Assert.True(File.Exists(moved));
                Assert.True(File.Exists(growing));
                // Exactly one task must appear: the moved clip, not the growing file.
                Until(() => List(Tasks).Count == 1, 10);
                var task = Get(Tasks, List(Tasks)[0]);
                Assert.Equal(moved, (string)task["sourceFilename"]);
                // The output name is the output folder joined with the source's base name and a
                // .mov extension, so clip.mp4 becomes out/clip.mov.
                Assert.Equal(Path.Combine(root, "out", "clip.mov"), (string)task["outputFilename"]);
                Assert.Equal("FRC", (string)task["taskType"]);
                Assert.Equal(50.0, (double)task["outputFrameRate"]);
                Assert.Equal(Path.Combine(root, "err"), (string)task["sourceErrorFolder"]);
                Assert.Equal(2, (int)task["maxAttempts"]);
                Assert.Equal("queue", (string)task["status"]);
            }
            finally
            {
                watcher.Kill();
                Send(HttpMethod.Delete, HotFolders + "/" + hotFolder);
                DeleteAll(Tasks);
            }
        }

        [Fact]
        public void SchedulerCancelsDeletesDetectsStallsAndFinishesTasks()
        {
            string root = NewFolder();
            string doneSource = Path.Combine(root, "done.mp4"), errorSource = Path.Combine(root, "error.mp4");
            File.WriteAllText(doneSource, "v");
            File.WriteAllText(errorSource, "v");
            string cancelling = Post(Tasks, new { taskType = "DummyTask", sourceFilename = "a", outputFilename = "b", status = "cancelling" });
            string deleting = Post(Tasks, new { taskType = "DummyTask", sourceFilename = "a", outputFilename = "b", status = "deleting" });
            // stalled last reported progress 20 minutes ago, running reported just now, and
            // unreported has no progress time at all. Only stalled is expected to be failed.
            string stalled = Post(Tasks, new { taskType = "DummyTask", sourceFilename = "a", outputFilename = "b", status = "running", dtLastProgressSet = DateTime.Now.AddMinutes(-20).ToString() });
            string running = Post(Tasks, new { taskType = "DummyTask", sourceFilename = "a", outputFilename = "b", status = "running", dtLastProgressSet = DateTime.Now.ToString() });
            string unreported = Post(Tasks, new { taskType = "DummyTask", sourceFilename = "a", outputFilename = "b", status = "running" });
            // The done and error tasks point at real files so that moving them to the completion
            // or error folder can be checked.
            string done = Post(Tasks, new { taskType = "DummyTask", sourceFilename = doneSource, outputFilename = "b", status = "task-done", sourceCompletionFolder = NewFolder("completed") });
            string error = Post(Tasks, new { taskType = "DummyTask", sourceFilename = errorSource, outputFilename = "b", status = "task-error", sourceErrorFolder = NewFolder("failed") });
            using Process scheduler = Start("qTaskRun");
            try
            {
                // The wait ends once done and stalled have settled. The other asserts expect the
                // scheduler to have dealt with the remaining tasks by then.
                Until(() => (string)Get(Tasks, done)["status"] == "all-done" && (string)Get(Tasks, stalled)["status"] == "all-error", 20);

                Assert.Equal("Task was cancelled", (string)Get(Tasks, cancelling)["error"]);
                // A cancelled task may already have been moved on from "task-error" to "all-error"
                // by a later round, so either status is accepted.
                Assert.Contains((string)Get(Tasks, cancelling)["status"], new[] { "task-error", "all-error" });
                // A "deleting" task is removed from the service entirely.
                Assert.DoesNotContain(deleting, List(Tasks));
                Assert.Equal("Task stall detected", (string)Get(Tasks, stalled)["error"]);
                Assert.Equal("running", (string)Get(Tasks, running)["status"]);
                Assert.Equal("running", (string)Get(Tasks, unreported)["status"]);
                Assert.True(File.Exists(Path.Combine((string)Get(Tasks, done)["sourceCompletionFolder"], "done.mp4")));
                Assert.Equal("all-error", (string)Get(Tasks, error)["status"]);
                Assert.True(File.Exists(Path.Combine((string)Get(Tasks, error)["sourceErrorFolder"], "error.mp4")));
                // Both sources must be gone from where they started, so they were moved and not
                // copied.
                Assert.False(File.Exists(doneSource) || File.Exists(errorSource));
            }
            finally
            {
                scheduler.Kill();
                DeleteAll(Tasks);
            }
        }

        [Fact]
        public void SchedulerKeepsReadingWhatItsRunnerWrites()
        {
            // the scheduler beside a runner that writes far more than a pipe holds before it ends
            string folder = NewFolder();
            // A private copy of the published programs is built: every file is linked,
            // qTaskRun.dll is replaced with a real copy, and DoTaskFromID is replaced with a shell
            // script.
            foreach (string file in Directory.GetFiles(PublishFolder)) File.CreateSymbolicLink(Path.Combine(folder, Path.GetFileName(file)), file);
            File.Delete(Path.Combine(folder, "qTaskRun.dll"));
            File.Copy(Path.Combine(PublishFolder, "qTaskRun.dll"), Path.Combine(folder, "qTaskRun.dll"));
            string runner = Path.Combine(folder, "DoTaskFromID"), ended = Path.Combine(folder, "ended");
            File.Delete(runner);
            // The script prints 200000 lines with seq and only then touches the ended file. The
            // file appears only if the script is never left blocked writing output, that is, only
            // if the scheduler keeps reading it.
            File.WriteAllText(runner, $"#!/bin/sh\nseq 200000\ntouch \"{ended}\"\n");
            // Owner read, write and execute let the scheduler start the script as its runner.
            File.SetUnixFileMode(runner, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            string settings = Post(Settings, new { taskSlots = "1" });
            Post(Tasks, new { taskType = "DummyTask", sourceFilename = "a", outputFilename = "b" });
            using Process scheduler = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(folder, "qTaskRun.dll")}\"") { RedirectStandardOutput = true });
            scheduler.BeginOutputReadLine();
            try
            {
                Until(() => File.Exists(ended), 30);
            }
            finally
            {
                scheduler.Kill();
                DeleteAll(Tasks);
                Send(HttpMethod.Delete, Settings + "/" + settings);
            }
        }

        [Fact]
        public void AFileThatCannotBeCopiedStaysWhereItWas()
        {
            // A directory named clip.mp4 at the destination stands in the way of both moving and
            // copying the file.
            string source = Path.Combine(NewFolder(), "clip.mp4"), destination = NewFolder();
            File.WriteAllText(source, "video");
            Directory.CreateDirectory(Path.Combine(destination, "clip.mp4"));

            // MoveOrCopyFile returns an empty string when neither move nor copy succeeds, and the
            // source file must still be in place.
            Assert.Equal("", dbMngLib.FileMover.MoveOrCopyFile(source, destination, true));
            Assert.True(File.Exists(source));
        }
    }

    /// <summary>
    /// This class runs the watcher with only the hot folders service started, and brings up the
    /// tasks service partway through.
    /// </summary>
    public class WatcherWithoutTasksServiceTests
    {
        [Fact]
        public void WatcherPutsTheFileBackWhileTheTasksServiceIsDownAndQueuesItLater()
        {
            string root = NewFolder();
            foreach (string name in new[] { "in", "proc", "out" }) Directory.CreateDirectory(Path.Combine(root, name));
            using Process hotFolders = Start("hotfoldersREST");
            // WaitForPort blocks until the hot folders service listens, so the post that follows
            // can reach it.
            WaitForPort(1888);
            string hotFolder = Post(HotFolders, new { sourceInboxFolder = Path.Combine(root, "in"), sourceProcessingFolder = Path.Combine(root, "proc"), sourceCompletionFolder = "", sourceErrorFolder = "", outputFolder = Path.Combine(root, "out"), taskType = "DummyTask" });
            string source = Path.Combine(root, "in", "clip.mp4"), moved = Path.Combine(root, "proc", "clip.mp4");
            File.WriteAllText(source, "video");
            using Process watcher = Start("qHotFolderRun");
            Process tasks = null;
            try
            {
                // two rounds of the watcher: the file is stable, but no task can be posted
                Thread.Sleep(30000);
                // After the wait the file must be back in the inbox with nothing in processing: a
                // move whose task could not be posted is undone.
                Assert.True(File.Exists(source));
                Assert.False(File.Exists(moved));

                // tasks stays null until this point, so the finally block only cleans up and kills
                // the tasks service if it was started.
                tasks = Start("tasksREST");
                WaitForPort(1877);
                // The watcher's next round should queue the file, now naming its path in the
                // processing folder, within 30 seconds.
                Until(() => List(Tasks).Any(id => (string)Get(Tasks, id)["sourceFilename"] == moved), 30);
                Assert.True(File.Exists(moved));
            }
            finally
            {
                watcher.Kill();
                Send(HttpMethod.Delete, HotFolders + "/" + hotFolder);
                hotFolders.Kill();
                if (tasks != null)
                {
                    DeleteAll(Tasks);
                    tasks.Kill();
                }
            }
        }
    }
}
