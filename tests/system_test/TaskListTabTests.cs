/*
 * Drives the TaskList page component through bUnit against the running tasks service. Each test
 * clears the service with DeleteAll, seeds records with Post, renders the component inside a WebUI
 * host, then checks the rendered markup or the component's private state. Private fields and
 * methods are reached by reflection through the WebUI Set, Get and Call helpers, so renaming those
 * members in the page breaks these tests at run time, not at compile time. Licence state is
 * switched by writing preference files with SetPreference before rendering. Sharing the "services"
 * collection keeps xunit from running these tests in parallel with others that use the same task
 * list.
 */
using Bunit;
using qWebUI.Pages;
using Xunit;
using static system_test.Programs;
using static system_test.WebUI;

namespace system_test
{
    [Collection("services")]
    public class TaskListTabTests
    {
        [Fact]
        public void TaskListShowsTasksExpandsFiltersAndRefreshes()
        {
            DeleteAll(Tasks);
            // The start time four minutes back is the source of the "~4 min" text asserted below.
            // The running status, 50.0 progress and rate of 50 give the blue badge, "50.0%" and
            // "Convert to 50fps".
            Post(Tasks, new { taskType = "FRC", sourceFilename = "/in/a.mp4", outputFilename = "/out/a.mov", outputFrameRate = "50", status = "running", progressPct = "50.0", dtStart = DateTime.Now.AddMinutes(-4).ToString() });
            // This failed task has used 1 of its 2 attempts. It is the one expected to show as
            // "error*" in red, and its expanded row reports the current attempt as 2/2, one more
            // than the stored attempts.
            Post(Tasks, new { taskType = "TimeReduction", sourceFilename = "/in/b.mp4", outputFilename = "/out/b.mov", timeReductionSec = "2", status = "task-error", error = "Boom", maxAttempts = "2", attempts = "1" });
            using WebUI ui = new WebUI();

            // Rendering starts the component's own load from the service, so no task is in the
            // markup until that fetch returns; hence the wait below with a 10 second limit.
            var cut = ui.Context.Render<TaskList>();

            // Only this first check waits. The assertions after it expect both seeded tasks to be
            // present as soon as "running" is.
            cut.WaitForAssertion(() => Assert.Contains("running", cut.Markup), TimeSpan.FromSeconds(10));
            Assert.Contains("background-color: dodgerblue", cut.Markup);
            Assert.Contains("50.0%", cut.Markup);
            Assert.Contains("~4 min", cut.Markup);
            Assert.Contains("Convert to 50fps", cut.Markup);
            Assert.Contains("error*", cut.Markup);
            Assert.Contains("background-color: red", cut.Markup);
            Assert.Contains("Shorten by 2sec", cut.Markup);

            // The expand button is found by its ma-n3 class inside the row that holds /out/b.mov,
            // so changing that button's classes breaks this lookup.
            cut.FindAll("tr").First(r => r.TextContent.Contains("/out/b.mov")).QuerySelector("button.ma-n3").Click();
            cut.WaitForAssertion(() => Assert.Contains("Source: /in/b.mp4.  Task Type: AdMax", cut.Markup));
            Assert.Contains("Current attempt: 2/2", cut.Markup);
            Assert.Contains("Error: Boom", cut.Markup);

            // Input raises the field's input event. The typed "boom" matches the stored error
            // "Boom", so the filter is expected to look at error text without regard to case, and
            // to hide task a.
            cut.Find("input[placeholder=Search]").Input("boom");
            cut.WaitForAssertion(() => Assert.DoesNotContain("/out/a.mov", cut.Markup));
            Assert.Contains("/out/b.mov", cut.Markup);

            // The search is cleared first so the filter does not hide the new task. The task is
            // posted straight to the service, so it can only appear through the page's own
            // periodic refresh, which the 12 second wait allows for.
            cut.Find("input[placeholder=Search]").Input("");
            Post(Tasks, new { taskType = "DummyTask", sourceFilename = "Normal", outputFilename = "/out/c.mov" });
            cut.WaitForAssertion(() => Assert.Contains("/out/c.mov", cut.Markup), TimeSpan.FromSeconds(12));
        }

        [Fact]
        public void AFailedRefreshKeepsTheTasksShown()
        {
            DeleteAll(Tasks);
            Post(Tasks, new { taskType = "DummyTask", sourceFilename = "a", outputFilename = "/out/kept.mov" });
            using WebUI ui = new WebUI();
            var cut = ui.Context.Render<TaskList>();
            cut.WaitForAssertion(() => Assert.Contains("/out/kept.mov", cut.Markup));

            // Pointing apiUrlTasks at a path the service does not serve makes the next fetch fail.
            // Setting dataUpdateRequested asks for a refresh, and the poll treats the flag being
            // cleared again as the end of that attempt.
            Set(cut.Instance, "apiUrlTasks", Tasks + "/no-such-list");
            Set(cut.Instance, "dataUpdateRequested", true);
            Until(() => !Get<bool>(cut.Instance, "dataUpdateRequested"), 10);

            // After the failed fetch, the collection must still hold exactly the one task loaded
            // before. A failed refresh may neither empty nor replace the list.
            Assert.Single(Get<System.Collections.ObjectModel.ObservableCollection<qWebUI.TaskData>>(cut.Instance, "TaskDataList"));
            Assert.Contains("/out/kept.mov", cut.Markup);
            DeleteAll(Tasks);
        }

        [Fact]
        public void CreateTasksNeedsALicenceAndThenPostsOneTaskPerSource()
        {
            DeleteAll(Tasks);
            // Clearing the licenseInstanceID preference leaves the licence unactivated, so the
            // dialog's Create button is answered with "License Not Activated".
            SetPreference("licenseInstanceID", "");
            using WebUI ui = new WebUI();
            // These defaults for codecs and attempts are the values later expected on each created
            // FRC record.
            var cut = ui.Context.Render<TaskList>(p => p.Add(t => t.DefaultVideoCodec, "ProRes").Add(t => t.DefaultAudioCodec, "PCM").Add(t => t.DefaultMaxAttempts, 3));
            cut.WaitForAssertion(() => Assert.Contains("Create Tasks...", cut.Markup));

            cut.FindAll("button").First(b => b.TextContent.Contains("Create Tasks...")).Click();
            // Dialogs render inside the separate MudDialogProvider, so their content is awaited on
            // ui.Dialogs rather than on cut.
            ui.Dialogs.WaitForAssertion(() => Assert.Contains(ui.Dialogs.FindAll("button"), b => b.TextContent == "Create"));
            ui.Dialogs.FindAll("button").First(b => b.TextContent == "Create").Click();
            ui.Dialogs.WaitForAssertion(() => Assert.Contains("License Not Activated", ui.Dialogs.Markup));

            // behind the licence check
            var list = cut.Instance;
            // With an empty output folder, SubmitDialog still answers with the licence message,
            // not a missing-field one. This shows that the licence check comes before field
            // validation.
            Set(list, "dlgOutputFolder", "");
            Call(list, "SubmitDialog");
            ui.Dialogs.WaitForAssertion(() => Assert.Contains("License Not Activated", ui.Dialogs.Markup));
            // SourceFileList is filled in place through the reference that Get returns, standing
            // in for the dialog's file picker.
            Get<List<TaskList.MyFileInfo>>(list, "SourceFileList").AddRange(new[] { new TaskList.MyFileInfo { Filename = "/in/a.mp4" }, new TaskList.MyFileInfo { Filename = "/in/b.mxf" } });
            Set(list, "dlgOutputFolder", "/out");
            // With folder /out and source /in/b.mxf, this scheme is expected to give
            // /out/b_50.mov: the source's extension is dropped for {basename} and the folder is
            // joined in front.
            Set(list, "dlgOutputFilenameScheme", "{basename}_50.mov");
            Set(list, "dlgOutputFrameRate", 50.0);
            // SubmitNewTasks is called directly, past SubmitDialog and its licence check.
            // dlgTaskType is not set before this call, so the component's initial type is what
            // gives the FRC records asserted below.
            Call(list, "SubmitNewTasks");
            Set(list, "dlgTaskType", "TimeReduction");
            Set(list, "dlgTimeReductionSec", 1.5);
            Call(list, "SubmitNewTasks");
            Set(list, "dlgTaskType", "DummyTask");
            Call(list, "SubmitNewTasks");

            // List yields task ids only, so each record is fetched in full. The expected total of
            // 5 is 2 FRC, 2 TimeReduction and 1 DummyTask.
            var tasks = List(Tasks).Select(id => Get(Tasks, id)).ToList();
            Assert.Equal(5, tasks.Count);
            var frc = tasks.Single(t => (string)t["taskType"] == "FRC" && (string)t["sourceFilename"] == "/in/b.mxf");
            Assert.Equal("/out/b_50.mov", (string)frc["outputFilename"]);
            Assert.Equal("50", (string)frc["outputFrameRate"]);
            Assert.Equal("ProRes", (string)frc["videoCodec"]);
            Assert.Equal("PCM", (string)frc["audioCodec"]);
            Assert.Equal("3", (string)frc["maxAttempts"]);
            Assert.Equal(2, tasks.Count(t => (string)t["taskType"] == "TimeReduction" && (string)t["timeReductionSec"] == "1.5"));
            Assert.Single(tasks, t => (string)t["taskType"] == "DummyTask");
            DeleteAll(Tasks);
        }

        /// <summary>
        /// The source list is empty in every case, so the dialog may name several missing fields;
        /// each case checks only that its own message is among them. The third case keeps a valid
        /// folder, so only the empty source list applies.
        /// </summary>
        [Theory]
        [InlineData("dlgOutputFilenameScheme", "", "Output Filename Scheme cannot be empty")]
        [InlineData("dlgOutputFolder", "", "Output Folder cannot be empty")]
        [InlineData("dlgOutputFolder", "/out", "Source file list cannot be empty")]
        public void CreateTasksRefusesMissingFields(string field, string value, string message)
        {
            // A non-empty instance ID gets past the licence check so that validation is reached.
            // The finally block clears it again so later tests see no activated licence.
            SetPreference("licenseInstanceID", "test-instance");
            try
            {
                using WebUI ui = new WebUI();
                var cut = ui.Context.Render<TaskList>();
                cut.WaitForAssertion(() => Assert.Contains("Create Tasks...", cut.Markup));
                Set(cut.Instance, "dlgOutputFolder", "/out");
                Set(cut.Instance, field, value);

                // SubmitDialog is run on the renderer's dispatcher through InvokeAsync instead of
                // being called directly.
                cut.InvokeAsync(() => Call(cut.Instance, "SubmitDialog"));

                ui.Dialogs.WaitForAssertion(() => Assert.Contains("Missing Field(s)", ui.Dialogs.Markup));
                Assert.Contains(message, ui.Dialogs.Markup);
                // A refused submission must post no task at all.
                Assert.Empty(List(Tasks));
            }
            finally
            {
                SetPreference("licenseInstanceID", "");
            }
        }

        [Fact]
        public void RestartCancelAndRemoveChangeTheSelectedTasks()
        {
            DeleteAll(Tasks);
            // The stored progress of 40 lets the restart be seen resetting progressPct to 0.
            string failed = Post(Tasks, new { taskType = "DummyTask", sourceFilename = "a", outputFilename = "/out/f.mov", status = "task-error", progressPct = "40" });
            // a process number that no process can have: a scheduler that runs later may try to end it
            string running = Post(Tasks, new { taskType = "DummyTask", sourceFilename = "a", outputFilename = "/out/r.mov", status = "running", processID = int.MaxValue.ToString() });
            using WebUI ui = new WebUI();
            var cut = ui.Context.Render<TaskList>();
            cut.WaitForAssertion(() => Assert.Contains("/out/r.mov", cut.Markup));
            var rows = Get<System.Collections.ObjectModel.ObservableCollection<qWebUI.TaskData>>(cut.Instance, "TaskDataList");
            // Select replaces the component's selection with the loaded row whose Id matches, as
            // SelectedItemsChanged receives it from the table.
            void Select(string id) => Call(cut.Instance, "SelectedItemsChanged", new HashSet<qWebUI.TaskData>(rows.Where(r => r.Id == id)));

            // a running task is left as it is, and the other selected tasks restart
            Call(cut.Instance, "SelectedItemsChanged", new HashSet<qWebUI.TaskData>(rows.OrderBy(r => r.Id != running)));
            // In OrderBy, false sorts before true, so the running task leads the selection and the
            // failed task follows it. The failed task is still expected to be restarted after the
            // running one is skipped.
            Call(cut.Instance, "OnRestartSelectedTasks");
            // Narrowing the selection to the running task here prepares the cancel step; the
            // asserts that follow read the service, not the selection.
            Select(running);
            Assert.Equal("queue", (string)Get(Tasks, failed)["status"]);
            Assert.Equal(0, (double)Get(Tasks, failed)["progressPct"]);
            Assert.Equal("running", (string)Get(Tasks, running)["status"]);

            // Cancelling only sets the status to "cancelling". The processID is asserted
            // unchanged, so ending the process is left to whatever acts on that status later.
            Call(cut.Instance, "OnCancelSelectedTasks");
            Assert.Equal("cancelling", (string)Get(Tasks, running)["status"]);
            Assert.Equal(int.MaxValue.ToString(), (string)Get(Tasks, running)["processID"]);
            Select(failed);
            // Delete likewise only sets the status to "deleting"; the record is still there to be
            // read.
            Call(cut.Instance, "OnDeleteSelectedTasks");
            Assert.Equal("deleting", (string)Get(Tasks, failed)["status"]);
            DeleteAll(Tasks);
        }
    }
}
