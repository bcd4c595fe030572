/*
 * Runs whole tasks against the local S3 server from the shared servers fixture. A clip uploaded to
 * the bucket goes through frame rate conversion and comes back. An upload to a bucket that doesn't
 * exist must fail the run, and a missing source object must end the run with an error code.
 */
using s3Lib;
using taskLib;
using Xunit;

namespace videotask_test
{
    /// <summary>
    /// Joining this collection starts the local servers and sets their endpoint variables before
    /// these tests run.
    /// </summary>
    [Collection("servers")]
    public class S3Tests
    {
        [OpenCvFact]
        public async Task S3SourceIsReadAndS3OutputUploaded()
        {
            string folder = Media.NewFolder();
            string clip = Media.MakeClip(folder);
            s3Utils s3 = new s3Utils();
            Assert.True((await s3.UploadFileAsync(Servers.Bucket, "in/my clip.mp4", clip, Servers.Region, "test", "test", null, 0, 1, Media.Logger)).Success);
            RecordingReporter reporter = new RecordingReporter();
            TaskRunFRC runner = new TaskRunFRC(reporter.AsReporters());
            runner.SetAWSInfo("test", "test", Servers.Region);

            int result = await runner.RunTask($"s3://{Servers.Bucket}/in/my clip.mp4", $"s3://{Servers.Bucket}/out/my clip.mov", 50, new TaskRunFRCOptions(), new string[0], Media.Logger);

            Assert.Empty(reporter.Errors);
            Assert.Equal(0, result);
            string downloaded = Path.Combine(folder, "back.mov");
            Assert.True((await s3.DownloadFileAsync(Servers.Bucket, "out/my clip.mov", downloaded, Servers.Region, "test", "test", reporter, 0, 1, Media.Logger)).Success);
            // The 4 s, 100-frame clip converted at 50 should come back with about twice its
            // frames, within 3 of 200.
            Assert.InRange(Media.CountFrames(downloaded), 197, 203);
        }

        [OpenCvTheory]
        [InlineData("FRC")]
        [InlineData("TimeReduction")]
        public async Task AnS3UploadThatFailsFailsTheRun(string taskType)
        {
            string clip = Media.MakeClip(Media.NewFolder());
            RecordingReporter reporter = new RecordingReporter();
            string output = "s3://no-such-bucket/out.mov";

            // The task starts here but is only awaited inside ThrowsAnyAsync, which must see it
            // fail. The one recorded error must then name the bucket.
            Task<int> run = taskType == "FRC"
                ? new TaskRunFRC(reporter.AsReporters()).RunTask(clip, output, 50, new TaskRunFRCOptions(), new string[0], Media.Logger)
                : new TaskRunTimeReduction(reporter.AsReporters()).RunTask(clip, output, 0.5, new TaskRunTimeReductionOptions(), new string[0], Media.Logger);

            await Assert.ThrowsAnyAsync<Exception>(() => run);
            Assert.Contains("no-such-bucket", Assert.Single(reporter.Errors));
        }

        [Fact]
        public async Task MissingS3ObjectEndsAsAnError()
        {
            RecordingReporter reporter = new RecordingReporter();
            TaskRunTimeReduction runner = new TaskRunTimeReduction(reporter.AsReporters());
            runner.SetAWSInfo("test", "test", Servers.Region);
            s3Utils s3 = new s3Utils();

            // The run starts, and a direct download of the same key is made while it goes.
            Task<int> run = runner.RunTask($"s3://{Servers.Bucket}/missing.mp4", Path.Combine(Media.NewFolder(), "out.mov"), 1, new TaskRunTimeReductionOptions(), new string[0], Media.Logger);
            var download = await s3.DownloadFileAsync(Servers.Bucket, "missing.mp4", Path.Combine(Media.NewFolder(), "m.mp4"), Servers.Region, "test", "test", null, 0, 1, Media.Logger);

            // The 60 s delay bounds the wait: if the run hangs, the delay wins and the assertion
            // fails instead of blocking.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(60000)));
            Assert.Equal(1, await run);
            Assert.Single(reporter.Errors);
            Assert.False(download.Success);
            Assert.Contains("missing.mp4", download.ErrorMessage);
        }
    }
}
