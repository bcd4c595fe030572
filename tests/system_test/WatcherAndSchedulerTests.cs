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
            string[] f = { "in", "proc", "done", "err", "out" };
            foreach (string name in f) Directory.CreateDirectory(Path.Combine(root, name));
            string hotFolder = Post(HotFolders, new { sourceInboxFolder = Path.Combine(root, "in"), sourceProcessingFolder = Path.Combine(root, "proc"), sourceCompletionFolder = Path.Combine(root, "done"), sourceErrorFolder = Path.Combine(root, "err"), outputFolder = Path.Combine(root, "out"), taskType = "FRC", outputFrameRate = 50.0, maxAttempts = 2 });
            File.WriteAllText(Path.Combine(root, "in", "clip.mp4"), "video");
            string growing = Path.Combine(root, "in", "growing.mp4");
            using Process watcher = Start("qHotFolderRun");
            try
            {
                string moved = Path.Combine(root, "proc", "clip.mp4");
                Stopwatch sw = Stopwatch.StartNew();
                while (!File.Exists(moved) && sw.Elapsed.TotalSeconds < 45)
                {
                    File.AppendAllText(growing, "more");
                    Thread.Sleep(500);
                }

                Assert.True(File.Exists(moved));
                Assert.True(File.Exists(growing));
                Until(() => List(Tasks).Count == 1, 10);
                var task = Get(Tasks, List(Tasks)[0]);
                Assert.Equal(moved, (string)task["sourceFilename"]);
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
            string stalled = Post(Tasks, new { taskType = "DummyTask", sourceFilename = "a", outputFilename = "b", status = "running", dtLastProgressSet = DateTime.Now.AddMinutes(-20).ToString() });
            string running = Post(Tasks, new { taskType = "DummyTask", sourceFilename = "a", outputFilename = "b", status = "running", dtLastProgressSet = DateTime.Now.ToString() });
            string done = Post(Tasks, new { taskType = "DummyTask", sourceFilename = doneSource, outputFilename = "b", status = "task-done", sourceCompletionFolder = NewFolder("completed") });
            string error = Post(Tasks, new { taskType = "DummyTask", sourceFilename = errorSource, outputFilename = "b", status = "task-error", sourceErrorFolder = NewFolder("failed") });
            using Process scheduler = Start("qTaskRun");
            try
            {
                Until(() => (string)Get(Tasks, done)["status"] == "all-done" && (string)Get(Tasks, stalled)["status"] == "all-error", 20);

                Assert.Equal("Task was cancelled", (string)Get(Tasks, cancelling)["error"]);
                Assert.Contains((string)Get(Tasks, cancelling)["status"], new[] { "task-error", "all-error" });
                Assert.DoesNotContain(deleting, List(Tasks));
                Assert.Equal("Task stall detected", (string)Get(Tasks, stalled)["error"]);
                Assert.Equal("running", (string)Get(Tasks, running)["status"]);
                Assert.True(File.Exists(Path.Combine((string)Get(Tasks, done)["sourceCompletionFolder"], "done.mp4")));
                Assert.Equal("all-error", (string)Get(Tasks, error)["status"]);
                Assert.True(File.Exists(Path.Combine((string)Get(Tasks, error)["sourceErrorFolder"], "error.mp4")));
                Assert.False(File.Exists(doneSource) || File.Exists(errorSource));
            }
            finally
            {
                scheduler.Kill();
                DeleteAll(Tasks);
            }
        }
    }
}
