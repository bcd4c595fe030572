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

        public async Task<S3Result> DownloadFileAsync(string bucket, string key, string localPath, string region, string accessKey, string secretKey,
            IProgressReport progress, double startPct, double endPct, LoggerMod logger)
        {
            S3Result result = new S3Result();
            try
            {
                using AmazonS3Client client = CreateClient(region, accessKey, secretKey);
                using TransferUtility transfer = new TransferUtility(client);
                TransferUtilityDownloadRequest request = new TransferUtilityDownloadRequest { BucketName = bucket, Key = key, FilePath = localPath };
                request.WriteObjectProgressEvent += (sender, e) => progress?.SetProgressPct(startPct + (endPct - startPct) * e.PercentDone / 100.0);
                await transfer.DownloadAsync(request);
                progress?.SetProgressPct(endPct);
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "S3 download of s3://" + bucket + "/" + key + " failed: " + ex.Message;
                logger.LogMessage(LoggerMod.Level.Error, result.ErrorMessage);
            }
            return result;
        }

        public async Task<S3Result> UploadFileAsync(string bucket, string key, string localPath, string region, string accessKey, string secretKey,
            IProgressReport progress, double startPct, double endPct, LoggerMod logger)
        {
            S3Result result = new S3Result();
            try
            {
                using AmazonS3Client client = CreateClient(region, accessKey, secretKey);
                using TransferUtility transfer = new TransferUtility(client);
                TransferUtilityUploadRequest request = new TransferUtilityUploadRequest { BucketName = bucket, Key = key, FilePath = localPath };
                request.UploadProgressEvent += (sender, e) => progress?.SetProgressPct(startPct + (endPct - startPct) * e.PercentDone / 100.0);
                await transfer.UploadAsync(request);
                progress?.SetProgressPct(endPct);
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "S3 upload to s3://" + bucket + "/" + key + " failed: " + ex.Message;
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
                string endpoint = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3") ?? "";
                GetPreSignedUrlRequest request = new GetPreSignedUrlRequest
                {
                    BucketName = uri.Host,
                    Key = uri.AbsolutePath.TrimStart('/'),
                    Verb = HttpVerb.GET,
                    Expires = DateTime.UtcNow.AddHours(12),
                    // the URL follows the endpoint's scheme, so a local http endpoint gives an http URL
                    Protocol = endpoint.StartsWith("http://") ? Protocol.HTTP : Protocol.HTTPS
                };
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
