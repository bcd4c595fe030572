using System;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using dbmng;
using dbMngLib;

namespace s3Lib
{
    /// <summary>
    /// Success stays false unless the operation completed; ErrorMessage is set only on failure.
    /// </summary>
    public class S3Result
    {
        public bool Success;
        public string ErrorMessage = "";
        public string PresignedURL = "";
    }

    /// <summary>
    /// S3 downloads, uploads and pre-signed URLs. The endpoint can be set by AWS_ENDPOINT_URL_S3,
    /// which the SDK reads itself.
    /// </summary>
    public class s3Utils
    {
        private static AmazonS3Client CreateClient(string region, string accessKey, string secretKey)
        {
            AmazonS3Config config = new AmazonS3Config
            {
                RegionEndpoint = RegionEndpoint.GetBySystemName(region),
                ForcePathStyle = true
            };
            return new AmazonS3Client(new BasicAWSCredentials(accessKey, secretKey), config);
        }

        public Task<S3Result> DownloadFileAsync(string bucket, string key, string localPath, string region, string accessKey, string secretKey,
            IProgressReport progress, double startPct, double endPct, LoggerMod logger)
        {
            TransferUtilityDownloadRequest request = new TransferUtilityDownloadRequest { BucketName = bucket, Key = key, FilePath = localPath };
            // 25 percent done between startPct 10 and endPct 50 reports 20.
            request.WriteObjectProgressEvent += (sender, e) => progress?.SetProgressPct(startPct + (endPct - startPct) * e.PercentDone / 100.0);
            // The phrase "download of" is only used in the error message.
            return TransferAsync("download of", bucket, key, transfer => transfer.DownloadAsync(request), region, accessKey, secretKey, progress, endPct, logger);
        }

        public Task<S3Result> UploadFileAsync(string bucket, string key, string localPath, string region, string accessKey, string secretKey,
            IProgressReport progress, double startPct, double endPct, LoggerMod logger)
        {
            TransferUtilityUploadRequest request = new TransferUtilityUploadRequest { BucketName = bucket, Key = key, FilePath = localPath };
            request.UploadProgressEvent += (sender, e) => progress?.SetProgressPct(startPct + (endPct - startPct) * e.PercentDone / 100.0);
            return TransferAsync("upload to", bucket, key, transfer => transfer.UploadAsync(request), region, accessKey, secretKey, progress, endPct, logger);
        }

        /// <summary>
        /// The SDK's progress events may come out of order or stop short, so endPct is reported
        /// once the transfer is done.
        /// </summary>
        private static async Task<S3Result> TransferAsync(string what, string bucket, string key, Func<TransferUtility, Task> run,
            string region, string accessKey, string secretKey, IProgressReport progress, double endPct, LoggerMod logger)
        {
            S3Result result = new S3Result();
            try
            {
                using AmazonS3Client client = CreateClient(region, accessKey, secretKey);
                using TransferUtility transfer = new TransferUtility(client);
                await run(transfer);
                // Runs only if the transfer did not throw, so a failure leaves progress where the
                // last event put it.
                progress?.SetProgressPct(endPct);
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "S3 " + what + " s3://" + bucket + "/" + key + " failed: " + ex.Message;
                logger.LogMessage(LoggerMod.Level.Error, result.ErrorMessage);
            }
            return result;
        }

        public S3Result GenerateS3PresignedURLForGET(string s3Uri, string region, string accessKey, string secretKey, LoggerMod logger)
        {
            S3Result result = new S3Result();
            try
            {
                Uri uri = new Uri(s3Uri);
                using AmazonS3Client client = CreateClient(region, accessKey, secretKey);
                // An unset variable becomes empty, which selects HTTPS below.
                string endpoint = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3") ?? "";
                // The URL is valid for 12 hours from the moment it is signed.
                GetPreSignedUrlRequest request = new GetPreSignedUrlRequest
                {
                    BucketName = uri.Host,
                    Key = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/')),
                    Verb = HttpVerb.GET,
                    Expires = DateTime.UtcNow.AddHours(12),
                    // the URL follows the endpoint's scheme, so a local http endpoint gives an http URL
                    Protocol = endpoint.StartsWith("http://") ? Protocol.HTTP : Protocol.HTTPS
                };
                // Signing is done locally by the SDK, with no request to S3.
                result.PresignedURL = client.GetPreSignedURL(request);
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "Failed to pre-sign " + s3Uri + ": " + ex.Message;
                logger.LogMessage(LoggerMod.Level.Error, result.ErrorMessage);
            }
            return result;
        }
    }
}
