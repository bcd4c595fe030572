/*
 * Shared helpers for the system tests. They locate the repository and its publish folder, start
 * published programs with dotnet, poll for ports and conditions, and send blocking HTTP calls to
 * the tasks, hot-folder and settings services. Services is the fixture of the "services"
 * collection: it empties the three service databases, starts the licence API stub and the three
 * services, and waits for all four ports before any test in that collection runs.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace system_test
{
    /// <summary>
    /// Runs the published programs (README's publish folder) and talks to the REST services.
    /// </summary>
    public static class Programs
    {
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string PublishFolder = Path.Combine(RepoRoot, "publish");
        public const string Tasks = "http://localhost:1877/tasks";
        public const string HotFolders = "http://localhost:1888/hotfolders";
        public const string Settings = "http://localhost:1866/settings";
        /// <summary>
        /// Every request through Send shares this client; a service that stops answering fails the
        /// call after 15 s.
        /// </summary>
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private static string FindRepoRoot()
        {
            string folder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "MediaTasks.sln"))) folder = Path.GetDirectoryName(folder);
            return folder;
        }

        public static Process Start(string program, string args = "", string workingDirectory = null)
        {
            // args is appended unquoted after the quoted dll path, so it may hold several
            // arguments.
            ProcessStartInfo psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(PublishFolder, program + ".dll")}\" {args}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDirectory ?? PublishFolder
            };
            Process process = Process.Start(psi);
            // The empty handlers and the two Begin calls keep both pipes read, so a program that
            // logs a lot does not block on a full pipe.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public static int Run(string program, string args)
        {
            using Process process = Start(program, args);
            // No time limit is set: a program that does not exit stalls the test.
            process.WaitForExit();
            return process.ExitCode;
        }

        public static void WaitForPort(int port)
        {
            // Each try opens a TCP connection and closes it at once; a refused connection counts
            // as not yet listening.
            Until(() =>
            {
                try
                {
                    using TcpClient tcp = new TcpClient("127.0.0.1", port);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, 30);
        }

        public static void Until(Func<bool> condition, int seconds)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // The condition is checked before any wait, so one already true returns at once;
            // otherwise it is retried every 200 ms until more than the given seconds have passed.
            while (!condition())
            {
                if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException("condition not met in " + seconds + " s");
                Thread.Sleep(200);
            }
        }

        public static HttpResponseMessage Send(HttpMethod method, string url, string body = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, url);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            // Synchronous send; a failing status is returned, not thrown.
            return http.Send(request);
        }

        public static string Text(this HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        public static string Post(string url, object item)
        {
            // The anonymous object is serialized with Newtonsoft; the services reply with the new
            // id as the body, which the tests use.
            HttpResponseMessage response = Send(HttpMethod.Post, url, JObject.FromObject(item).ToString());
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Text();
        }

        public static JObject Get(string url, string id)
        {
            return JObject.Parse(Send(HttpMethod.Get, url + "/" + id).Text());
        }

        public static List<string> List(string url)
        {
            // The list endpoint must answer with a JSON array of strings, the ids.
            return JArray.Parse(Send(HttpMethod.Get, url).Text()).Select(t => (string)t).ToList();
        }

        public static void DeleteAll(string url)
        {
            // Responses are not checked.
            foreach (string id in List(url)) Send(HttpMethod.Delete, url + "/" + id);
        }

        public static string NewFolder(string name = "")
        {
            // The random part makes each call a new folder; with no name, that random folder
            // itself is returned.
            string folder = Path.Combine(Path.GetTempPath(), "system_test", Path.GetRandomFileName(), name);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// The three REST services and the licence API's stand-in, on empty databases.
    /// </summary>
    public class Services : IDisposable
    {
        List<Process> processes = new List<Process>();

        public Services()
        {
            Directory.CreateDirectory(dbMngLib.APIUrls.GetDbPath());
            foreach (string db in new[] { "db-tasks.sqlite", "db-settings.sqlite", "db-hotfolders.sqlite" })
            {
                // File.Delete ignores missing files, so a first run needs no database.
                File.Delete(Path.Combine(dbMngLib.APIUrls.GetDbPath(), db));
            }
            processes.Add(Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Programs.RepoRoot, "stubs", "license_api_stub.py")}\" 1899") { RedirectStandardError = true }));
            // Set in this process before the services start, so the programs started after it
            // inherit it.
            Environment.SetEnvironmentVariable("LICENSE_API_URL", "http://127.0.0.1:1899");
            processes.Add(Programs.Start("tasksREST"));
            processes.Add(Programs.Start("settingsREST"));
            processes.Add(Programs.Start("hotfoldersREST"));
            foreach (int port in new[] { 1899, 1877, 1866, 1888 }) Programs.WaitForPort(port);
        }

        public void Dispose()
        {
            // Whole trees are killed first, then each process is awaited before the fixture ends.
            foreach (Process p in processes) p.Kill(true);
            foreach (Process p in processes) p.WaitForExit();
        }
    }

    [CollectionDefinition("services")]
    public class ServicesCollection : ICollectionFixture<Services> { }
}
