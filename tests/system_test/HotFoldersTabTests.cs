/*
 * Drives the hot-folder page through the UI against the running REST services. A hot folder is
 * refused twice, then created, edited, edited and cancelled, given a file that the qHotFolderRun
 * program turns into a task, and deleted. Page methods are called by name on the renderer's
 * dispatcher. Each step is checked both in the page markup and through the hot-folder service, so
 * the two must agree.
 */
using System.Diagnostics;
using Bunit;
using qWebUI;
using qWebUI.Pages;
using Xunit;
using static system_test.Programs;
using static system_test.WebUI;

namespace system_test
{
    [Collection("services")]
    public class HotFoldersTabTests
    {
        [Fact]
        public void HotFoldersAreAddedEditedRemovedAndTheirFilesBecomeTasks()
        {
            // Both lists start empty so that Assert.Single below sees only the folder made here.
            DeleteAll(HotFolders);
            DeleteAll(Tasks);
            string root = NewFolder();
            using WebUI ui = new WebUI();
            // The page's default parameters must reach the stored folder: the ProRes default is
            // checked in the service record after submit.
            var cut = ui.Context.Render<Hotfolders>(p => p.Add(h => h.DefaultVideoCodec, "ProRes").Add(h => h.DefaultAudioCodec, "AAC").Add(h => h.DefaultMaxAttempts, 2));
            cut.WaitForAssertion(() => Assert.Contains("Add...", cut.Markup));
            // Re-read on each call, so it follows whatever dialog object the page holds after an
            // add, edit or cancel.
            HotFolderData Dialog() => Get<HotFolderData>(cut.Instance, "hotFolderToEdit");
            // Runs the named page method on the renderer's dispatcher and blocks until it ends.
            void Invoke(string method) => cut.InvokeAsync(() => Call(cut.Instance, method)).Wait();

            Invoke("OnAddHotFolder");
            // An empty dialog must be refused before any folder is stored.
            Invoke("SubmitDialog");
            ui.Dialogs.WaitForAssertion(() => Assert.Contains("Missing Field(s)", ui.Dialogs.Markup));
            foreach (string name in new[] { "in", "proc", "done", "err", "out" }) Directory.CreateDirectory(Path.Combine(root, name));
            Dialog().sourceInboxFolder = Path.Combine(root, "in");
            Dialog().sourceProcessingFolder = Path.Combine(root, "proc");
            Dialog().sourceCompletionFolder = Path.Combine(root, "done");
            Dialog().sourceErrorFolder = Path.Combine(root, "err");
            // An output folder equal to the inbox is the second refusal checked.
            Dialog().outputFolder = Path.Combine(root, "in");
            Invoke("SubmitDialog");
            ui.Dialogs.WaitForAssertion(() => Assert.Contains("inbox folder must be different from output folder", ui.Dialogs.Markup));
            Dialog().outputFolder = Path.Combine(root, "out");
            Dialog().outputFrameRate = 50;
            Invoke("SubmitDialog");

            string id = Assert.Single(List(HotFolders));
            Assert.Equal(50.0, (double)Get(HotFolders, id)["outputFrameRate"]);
            Assert.Equal("ProRes", (string)Get(HotFolders, id)["videoCodec"]);
            cut.WaitForAssertion(() => Assert.Contains("Convert framerate to 50.00fps", cut.Markup), TimeSpan.FromSeconds(10));

            var rows = Get<System.Collections.ObjectModel.ObservableCollection<HotFolderData>>(cut.Instance, "HotFolderList");
            // Selects every listed row; only the one made here exists, so the edit and delete
            // below act on it.
            cut.InvokeAsync(() => Call(cut.Instance, "SelectedItemsChanged", new HashSet<HotFolderData>(rows))).Wait();
            Invoke("OnEditSelectedHotFolder");
            Dialog().outputFrameRate = 30;
            // Cancel must discard the 30: reopening the dialog still shows the stored 50.
            Invoke("CancelDialog");
            Invoke("OnEditSelectedHotFolder");
            Assert.Equal(50, Dialog().outputFrameRate);
            Dialog().outputFrameRate = 25;
            Dialog().maxAttempts = 4;
            Invoke("SubmitDialog");
            Assert.Equal(25.0, (double)Get(HotFolders, id)["outputFrameRate"]);
            cut.WaitForAssertion(() => Assert.Contains("Convert framerate to 25.00fps", cut.Markup), TimeSpan.FromSeconds(10));
            // The row list fetched earlier must show the new attempt count.
            Assert.Equal(4, rows.Single().maxAttempts);

            File.WriteAllText(Path.Combine(root, "in", "clip.mp4"), "video");
            // The watcher finds clip.mp4 in the inbox; the task list must then show a task writing
            // out/clip.mov with the 25 fps conversion, waited for up to 50 s.
            using (Process watcher = Start("qHotFolderRun"))
            {
                var taskList = ui.Context.Render<qWebUI.Pages.TaskList>();
                taskList.WaitForAssertion(() => Assert.Contains(Path.Combine(root, "out", "clip.mov"), taskList.Markup), TimeSpan.FromSeconds(50));
                Assert.Contains("Convert to 25", taskList.Markup);
                watcher.Kill();
            }

            // The row selected earlier is still selected, so this deletes the single folder.
            Invoke("OnDeleteSelectedHotFolders");
            Assert.Empty(List(HotFolders));
            cut.WaitForAssertion(() => Assert.DoesNotContain("25.00fps", cut.Markup), TimeSpan.FromSeconds(10));
            // Removes the task the watcher made so that later tests see an empty task list.
            DeleteAll(Tasks);
        }
    }
}
