/*
 * Renders the settings tab, the index page and the folder field against the running services and
 * checks what they show and store. It covers licence activation refused with the library's error,
 * encoding slots saved as taskSlots, theme and task defaults kept across a new render, and
 * subfolders offered for a typed path. Preferences are set before rendering so each test starts
 * from a known state.
 */
using Bunit;
using qWebUI.Pages;
using Index = qWebUI.Pages.Index;
using SettingsTab = qWebUI.Pages.Settings;
using Xunit;
using static system_test.Programs;
using static system_test.WebUI;

namespace system_test
{
    [Collection("services")]
    public class SettingsTabTests
    {
        [Fact]
        public void LicenceActivationIsRefusedHereAndDeactivateStaysDisabled()
        {
            SetPreference("licenseInstanceID", "");
            SetPreference("LicenseStr", "");
            using WebUI ui = new WebUI();
            var cut = ui.Context.Render<SettingsTab>();
            // A function, so the button is looked up again after each re-render.
            var activate = () => cut.FindAll("button").First(b => b.TextContent == "Activate");

            activate().Click();
            ui.Dialogs.WaitForAssertion(() => Assert.Contains("The License key is empty", ui.Dialogs.Markup));
            // Dismisses the empty-key notice before the second try, so the next dialog is seen on
            // its own.
            ui.Dialogs.FindAll("button").First(b => b.TextContent == "OK").Click();

            // The key goes into the first input on the tab.
            cut.Find("input").Change("some-key");
            activate().Click();
            ui.Dialogs.WaitForAssertion(() => Assert.Contains("Activation Failed", ui.Dialogs.Markup), TimeSpan.FromSeconds(10));
            // The error is the one the licence library returns, shown inside the failure dialog.
            Assert.Contains("license_key not found.", ui.Dialogs.Markup);
            Assert.True(cut.FindAll("button").First(b => b.TextContent == "Deactivate").HasAttribute("disabled"));
            Assert.Contains("Version: 1.0.0", cut.Markup);
        }

        [Fact]
        public void SimultaneousEncodingTasksLoadsAndSavesTaskSlots()
        {
            DeleteAll(Programs.Settings);
            using WebUI ui = new WebUI();
            var cut = ui.Context.Render<SettingsTab>();

            // Setting the property alone must save the value; the first set creates the only
            // settings record.
            cut.InvokeAsync(() => cut.Instance.EncodingSlots = 3).Wait();
            string id = Assert.Single(List(Programs.Settings));
            Assert.Equal("3", (string)Get(Programs.Settings, id)["taskSlots"]);
            cut.InvokeAsync(() => cut.Instance.EncodingSlots = 4).Wait();
            // The second set must update that record, not add another one.
            Assert.Equal("4", (string)Get(Programs.Settings, Assert.Single(List(Programs.Settings)))["taskSlots"]);

            var reloaded = ui.Context.Render<SettingsTab>();
            // A new render must load 4 from the service.
            reloaded.WaitForAssertion(() => Assert.Equal(4, reloaded.Instance.EncodingSlots));
            DeleteAll(Programs.Settings);
        }

        [Fact]
        public void IndexShowsTheNoLicenceNoticeAndKeepsThemeAndDefaultsAcrossReloads()
        {
            SetPreference("licenseInstanceID", "");
            SetPreference("UseDarkMode", "1");
            SetPreference("DefaultVideoCodec", "H.264");
            using WebUI ui = new WebUI();
            var index = ui.Context.Render<Index>();

            ui.Popovers.WaitForAssertion(() => Assert.Contains("No active License", ui.Popovers.Markup));
            ui.Popovers.FindAll("button").First(b => b.TextContent == "Close").Click();
            ui.Popovers.WaitForAssertion(() => Assert.DoesNotContain("No active License", ui.Popovers.Markup));

            var tabs = index.FindComponent<MudBlazor.MudTabs>();
            // Opens the panel at index 2, where the settings tab sits, so its switch can be found.
            index.InvokeAsync(() => tabs.Instance.ActivatePanel(2)).Wait();
            var settings = index.FindComponent<SettingsTab>();
            // Turning the dark-mode switch off must change the theme provider at once.
            settings.Find("input.mud-switch-input").Change(false);
            index.WaitForAssertion(() => Assert.False(index.FindComponent<MudBlazor.MudThemeProvider>().Instance.IsDarkMode));
            index.InvokeAsync(() => settings.Instance.DefaultVideoCodec = "ProRes").Wait();
            index.InvokeAsync(() => settings.Instance.DefaultMaxAttempts = 3).Wait();

            var reloaded = ui.Context.Render<Index>();
            // A new Index render starts light, so the switch choice was kept.
            Assert.False(reloaded.FindComponent<MudBlazor.MudThemeProvider>().Instance.IsDarkMode);
            var taskList = reloaded.FindComponent<TaskList>();
            taskList.WaitForAssertion(() => Assert.Contains("Create Tasks...", taskList.Markup));
            // Opening the new-task dialog fills its fields from the saved defaults.
            taskList.InvokeAsync(() => Call(taskList.Instance, "OnCreateNewTask")).Wait();
            Assert.Equal("ProRes", Get<string>(taskList.Instance, "dlgVideoCodec"));
            Assert.Equal(3, Get<int>(taskList.Instance, "dlgMaxAttempts"));
            // Restores dark mode for later tests; the other preferences stay as set here.
            SetPreference("UseDarkMode", "1");
        }

        [Fact]
        public void FolderFieldOffersTheSubfoldersOfATypedPath()
        {
            string root = NewFolder();
            Directory.CreateDirectory(Path.Combine(root, "clips"));
            Directory.CreateDirectory(Path.Combine(root, "renders"));
            using WebUI ui = new WebUI();
            var cut = ui.Context.Render<FolderAutocomplete>();

            // A path ending in "/" asks for the folders inside it.
            var offered = (Task<IEnumerable<string>>)Call(cut.Instance, "SearchFolders", root + "/", CancellationToken.None);

            // Sorted before comparing, since only the set of folders is checked.
            Assert.Equal(new[] { Path.Combine(root, "clips"), Path.Combine(root, "renders") }, offered.Result.OrderBy(f => f));
        }
    }
}
