/*
 * Checks the three REST services directly over HTTP. It covers storing, listing, filtering,
 * updating and deleting records, the 400 messages for bad input, the valid example a refusal
 * shows, and a 500 reply when the settings database is unreadable. Tests delete what they create,
 * since the services and their databases are shared by the whole "services" collection.
 */
using System.Net;
using Xunit;
using static system_test.Programs;

namespace system_test
{
    [Collection("services")]
    public class RestServiceTests
    {
        [Fact]
        public void TasksServiceStoresListsFiltersUpdatesAndDeletesTasks()
        {
            // Only taskType FRC needs outputFrameRate; the second task sets status running so the
            // queue filter has something to exclude.
            string id = Post(Tasks, new { taskType = "FRC", sourceFilename = "/in/a.mp4", outputFilename = "/out/a.mov", outputFrameRate = "50" });
            string other = Post(Tasks, new { taskType = "DummyTask", sourceFilename = "x", outputFilename = "y", status = "running" });

            Assert.Contains(id, List(Tasks));
            // A task posted without a status is stored as queue, so only the first one matches.
            Assert.Equal(new List<string> { id }, List(Tasks + "?status=queue"));
            var task = Get(Tasks, id);
            Assert.Equal("queue", (string)task["status"]);
            Assert.Equal("0", (string)task["attempts"]);
            Assert.Equal("", (string)task["error"]);

            task["status"] = "cancelling";
            // PUT sends the whole record back with only the status changed.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, Tasks + "/" + id, task.ToString()).StatusCode);
            Assert.Equal("cancelling", (string)Get(Tasks, id)["status"]);

            Send(HttpMethod.Delete, Tasks + "/" + id);
            Send(HttpMethod.Delete, Tasks + "/" + other);
            // Requires no other task in the service, which the other tests keep by deleting
            // theirs.
            Assert.Empty(List(Tasks));
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, Tasks + "/" + id).StatusCode);
        }

        [Theory]
        [InlineData("{\"taskType\":\"FRC\",\"sourceFilename\":\"a\",\"outputFilename\":\"b\"}", "missing outputFrameRate")]
        [InlineData("{\"taskType\":\"Other\",\"sourceFilename\":\"a\",\"outputFilename\":\"b\"}", "Invalid taskType: Other")]
        [InlineData("{\"sourceFilename\":\"a\"}", "Missing required element")]
        [InlineData("not json", "The data was not proper json")]
        public void TasksServiceRefusesBadTasks(string body, string message)
        {
            // Each row pairs a body with a phrase the 400 reply must contain: FRC without a frame
            // rate, an unknown taskType, a body missing required fields, and text that is not
            // JSON.
            HttpResponseMessage response = Send(HttpMethod.Post, Tasks, body);

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains(message, response.Text());
        }

        [Theory]
        [InlineData(Tasks)]
        [InlineData(HotFolders)]
        public void TheValidExampleThatARefusalShowsIsAccepted(string url)
        {
            string refusal = Send(HttpMethod.Post, url, "{}").Text();
            // Takes everything after "Valid example: " to the end of the reply as the body to
            // post.
            string example = refusal.Substring(refusal.IndexOf("Valid example: ") + "Valid example: ".Length);

            HttpResponseMessage response = Send(HttpMethod.Post, url, example);
            // The new record is deleted before the assert, so it is removed even if the status
            // check fails.
            Send(HttpMethod.Delete, url + "/" + response.Text());

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }

        [Fact]
        public void AFailingRequestIsAServerErrorAndTheServiceGoesOn()
        {
            string db = Path.Combine(dbMngLib.APIUrls.GetDbPath(), "db-settings.sqlite");
            byte[] stored = File.ReadAllBytes(db);
            // 4096 bytes of 'x' replace the database, so the next read fails in the service.
            File.WriteAllText(db, new string('x', 4096));
            HttpResponseMessage failed = Send(HttpMethod.Get, Settings);
            // The saved bytes go back before any assert, so later tests get the database back
            // whatever happens here.
            File.WriteAllBytes(db, stored);

            Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
            Assert.Contains("Unexpected error", failed.Text());
            // The service must answer normally once the file is back.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, Settings).StatusCode);
        }

        [Fact]
        public void HotFolderServiceStoresUpdatesAndDeletesHotFolders()
        {
            var folder = new { sourceInboxFolder = "/hf/in", sourceProcessingFolder = "/hf/proc", sourceCompletionFolder = "/hf/done", sourceErrorFolder = "/hf/err", outputFolder = "/hf/out", taskType = "TimeReduction", timeReductionSec = 2.0 };
            string id = Post(HotFolders, folder);

            var stored = Get(HotFolders, id);
            Assert.Equal("/hf/in", (string)stored["sourceInboxFolder"]);
            // dtCreation is not posted, so the service must add it.
            Assert.NotNull(stored["dtCreation"]);
            stored["outputFolder"] = "/hf/out2";
            Send(HttpMethod.Put, HotFolders + "/" + id, stored.ToString());
            Assert.Equal("/hf/out2", (string)Get(HotFolders, id)["outputFolder"]);

            Send(HttpMethod.Delete, HotFolders + "/" + id);
            Assert.DoesNotContain(id, List(HotFolders));
        }

        [Theory]
        [InlineData("sourceProcessingFolder")]
        [InlineData("sourceCompletionFolder")]
        [InlineData("sourceErrorFolder")]
        public void HotFolderServiceRefusesAnInboxEqualToAnotherSourceFolder(string field)
        {
            var folder = Newtonsoft.Json.Linq.JObject.FromObject(new { sourceInboxFolder = "/hf/in", sourceProcessingFolder = "/hf/proc", sourceCompletionFolder = "/hf/done", sourceErrorFolder = "/hf/err", outputFolder = "/hf/out", taskType = "FRC", outputFrameRate = 50 });
            // Each case sets one other source folder to the inbox path.
            folder[field] = "/hf/in";

            HttpResponseMessage response = Send(HttpMethod.Post, HotFolders, folder.ToString());

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("sourceInboxFolder must be different from " + field, response.Text());
        }

        [Fact]
        public void SettingsServiceStoresUpdatesDeletesAndRefusesNotJson()
        {
            string id = Post(Settings, new { taskTimeoutMinutes = "20" });
            Assert.Equal("20", (string)Get(Settings, id)["taskTimeoutMinutes"]);

            Send(HttpMethod.Put, Settings + "/" + id, "{\"taskTimeoutMinutes\":\"30\"}");
            Assert.Equal("30", (string)Get(Settings, id)["taskTimeoutMinutes"]);
            // "[1,2" is cut-off JSON and must be refused.
            HttpResponseMessage refused = Send(HttpMethod.Post, Settings, "[1,2");
            // Deleted before the asserts, so the record is gone even if they fail.
            Send(HttpMethod.Delete, Settings + "/" + id);

            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("The data was not proper json", refused.Text());
            Assert.DoesNotContain(id, List(Settings));
        }
    }
}
