/*
 * Starts a local S3 server and the licence API stub on free ports for the tests in the servers
 * collection. It points the process at them through environment variables and creates the test
 * bucket. Test parallelization is off for the whole assembly, so two tests never use these
 * process-wide settings at once.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace videotask_test
{
    /// <summary>
    /// A local S3 (moto) and the licence API's stand-in, started once for the tests that need them.
    /// </summary>
    public class Servers : IDisposable
    {
        public const string Region = "us-east-1";
        public const string Bucket = "media";
        public readonly string RepoRoot;
        List<Process> processes = new List<Process>();

        public Servers()
        {
            // Walks up from the test output folder until it reaches the folder holding
            // MediaTasks.sln.
            RepoRoot = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(RepoRoot, "MediaTasks.sln"))) RepoRoot = Path.GetDirectoryName(RepoRoot);

            int s3Port = FreePort();
            Start("moto_server", $"-H 127.0.0.1 -p {s3Port}", s3Port);
            // This is set before the client below is built. That client names no endpoint of its
            // own and uses path-style addressing, since a bare IP endpoint can't take a bucket
            // host name.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", $"http://127.0.0.1:{s3Port}");
            using AmazonS3Client client = new AmazonS3Client(new BasicAWSCredentials("test", "test"),
                new AmazonS3Config { RegionEndpoint = RegionEndpoint.GetBySystemName(Region), ForcePathStyle = true });
            client.PutBucketAsync(Bucket).Wait();

            int licensePort = FreePort();
            Start("python3", $"\"{Path.Combine(RepoRoot, "stubs", "license_api_stub.py")}\" {licensePort}", licensePort);
            Environment.SetEnvironmentVariable("LICENSE_API_URL", $"http://127.0.0.1:{licensePort}");
        }

        private void Start(string program, string args, int port)
        {
            processes.Add(Process.Start(new ProcessStartInfo(program, args) { RedirectStandardOutput = true, RedirectStandardError = true }));
            // Polls with TCP connects up to 100 times, 100 ms apart, which gives a server about 10
            // s to start listening.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using TcpClient tcp = new TcpClient("127.0.0.1", port);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new Exception(program + " did not start");
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is released again for the server to
            // use.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill(true) ends each process together with its child processes.
            foreach (Process p in processes) p.Kill(true);
        }
    }

    /// <summary>
    /// xUnit creates one Servers for all tests in this collection and disposes it afterwards.
    /// </summary>
    [CollectionDefinition("servers")]
    public class ServersCollection : ICollectionFixture<Servers> { }
}
