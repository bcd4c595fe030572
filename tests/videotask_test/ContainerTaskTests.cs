/*
 * Tests the container entry point DockerProgram in process. Main is driven with licence settings
 * taken from environment variables, and the private SetupAndRunTask is reached by reflection to
 * get at runner selection behind the licence. Console output from each call is captured and
 * searched for the expected messages. Environment variables set here stay set for the rest of the
 * test process.
 */
using System.Reflection;
using dbmng;
using taskLib;
using Xunit;

namespace videotask_test
{
    [Collection("servers")]
    public class ContainerTaskTests
    {
        private static (int, string) RunCapturingConsole(Func<Task<int>> run)
        {
            // Console.Out and Console.Error both go to one writer, so messages from either stream
            // are searched together. The finally block restores both even if the run throws.
            StringWriter console = new StringWriter();
            TextWriter output = Console.Out, error = Console.Error;
            Console.SetOut(console);
            Console.SetError(console);
            try
            {
                return (run().Result, console.ToString());
            }
            finally
            {
                Console.SetOut(output);
                Console.SetError(error);
            }
        }

        [Theory]
        [InlineData("some-key", "Application license error")]
        [InlineData("", "LICENSE_KEY environment variable not specified")]
        public void LicenceIsCheckedFirstAndRefusedHere(string key, string message)
        {
            // An empty LICENSE_KEY is reported as not specified, while a key that cannot be found
            // gives the licence error plus "license_key not found". Both cases return 1.
            Environment.SetEnvironmentVariable("LICENSE_KEY", key);
            Environment.SetEnvironmentVariable("TASK_TYPE", "DummyTask");

            var (result, console) = RunCapturingConsole(() => DockerProgram.Main(new string[0], false));

            Assert.Equal(1, result);
            Assert.Contains(message, console);
            if (key != "") Assert.Contains("license_key not found", console);
        }

        private static Task<int> SetupAndRunTask(bool frcOnly, string taskType, string source, string output)
        {
            LoggerMod logger = new LoggerMod(new string[0]);
            logger.SetContainerMode();
            MethodInfo method = typeof(DockerProgram).GetMethod("SetupAndRunTask", BindingFlags.NonPublic | BindingFlags.Static);
            // The arguments are positional: logger, frcOnly, taskType, source, output, then H.264
            // and AAC codecs and three empty strings. A change to the method's parameters fails
            // only when this test runs.
            return (Task<int>)method.Invoke(null, new object[] { logger, frcOnly, taskType, source, output, "H.264", "AAC", "", "", "" });
        }

        [OpenCvFact]
        public void BehindTheLicenceTheConfiguredRunnerRuns()
        {
            string folder = Media.NewFolder();
            string clip = Media.MakeClip(folder);
            string output = Path.Combine(folder, "out.mov");
            // At 50 fps, a range of 197 to 203 frames means a clip of about 4 seconds, 200 frames,
            // within 3 frames either way.
            Environment.SetEnvironmentVariable("OUTPUT_FRAME_RATE", "50");

            var (result, console) = RunCapturingConsole(() => SetupAndRunTask(false, "FRC", clip, output));

            Assert.Equal(0, result);
            Assert.Contains("[Progress]: 100.0%", console);
            Assert.InRange(Media.CountFrames(output), 197, 203);
        }

        /// <summary>
        /// frcOnly with TimeReduction gives the unlicensed-type message, an empty type is
        /// unexpected, and FRC with a missing source logs an [ERROR] line. All three are expected
        /// to return 1.
        /// </summary>
        [Theory]
        [InlineData(true, "TimeReduction", "Unlicensed task type (AdMax)")]
        [InlineData(false, "", "Unexpected task type")]
        [InlineData(false, "FRC", "[ERROR]")]
        public void BehindTheLicenceABadConfigurationGivesOne(bool frcOnly, string taskType, string message)
        {
            Environment.SetEnvironmentVariable("TIME_REDUCTION_SEC", "1");
            Environment.SetEnvironmentVariable("OUTPUT_FRAME_RATE", "50");

            var (result, console) = RunCapturingConsole(() => SetupAndRunTask(frcOnly, taskType, "/no/such/source.mp4", "/tmp/out.mov"));

            Assert.Equal(1, result);
            Assert.Contains(message, console);
        }
    }
}
