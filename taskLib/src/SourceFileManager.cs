using System;
using System.Text.Json;
using System.Threading.Tasks;
using dbMngLib;
using mediaLib;
using s3Lib;
using System.IO;


namespace taskLib
{
    public class SourceFileManager : IDisposable
    {
        private s3Utils s3Utils;
        private bool disposed = false;
        /// <summary>
        /// An empty string means no file has been downloaded, and DeleteLocalSource then does
        /// nothing.
        /// </summary>
        private string localDownloadedFile = "";
      
        public SourceFileManager(  )
        {
            s3Utils = new s3Utils();
        }

        /// <summary>
        /// Deletes a leftover download if Dispose was never called.
        /// </summary>
        ~SourceFileManager()
        {
            Dispose(false);
        }

        /// <summary>
        /// The explicit and finalizer paths do the same cleanup, and the disposed flag makes it run
        /// only once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                DeleteLocalSource();
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Checks run in order: existing file, http prefix, s3 prefix, then fallback. The progress
        /// percentages are used only by the S3 download branch.
        /// </summary>
        public async Task<string> GetSourceThatCanBeUsedLocally(string source, string awsRegion, string accessKey, string secretKey, string tempFolderToUse,
            IProgressReport progressReporter, double taskStartProgressPct, double taskEndProgressPct, dbmng.LoggerMod logger)
        {
            try
            {
                                // Check if the source is a local file with the exact form provided
                if ( File.Exists(source) )
                {
                    Console.WriteLine("Returning local file path: " + source);
                    return source;
                }
                
                // http links are used as they are
                if( source.StartsWith("http") )
                {
                    return source;
                }

                // Check if the source is an S3 URI
                if (source.StartsWith("s3://"))
                {
                    Console.WriteLine("Processing S3 file: " + source);
                    var presignedUrlResult = s3Utils.GenerateS3PresignedURLForGET(source, awsRegion, accessKey, secretKey, logger);

                    if (presignedUrlResult.Success)
                    {
                        Console.WriteLine("Generated pre-signed URL: " + presignedUrlResult.PresignedURL);
                        return presignedUrlResult.PresignedURL;
                    }
                    else
                    {
                        Console.WriteLine("Failed to generate pre-signed URL. Will try to download S3 file path."  );
                        //AWS4 cannot be signed with this endpoint , so try to download directly into this machine
                        var (bucketName, objectKey, filename) = S3UriParser.ParseS3Uri(source);

                        // A second download overwrites this field, so only the latest downloaded
                        // file is deleted on dispose.
                        localDownloadedFile = Path.Combine(tempFolderToUse, filename);
                        logger.LogMessage(dbmng.LoggerMod.Level.Detail, "will download from s3 to " + localDownloadedFile);
                       
                        await s3Utils.DownloadFileAsync(
                            bucketName,
                            objectKey,
                            localDownloadedFile,
                            awsRegion,
                            accessKey,
                            secretKey,
                            progressReporter,
                            taskStartProgressPct,
                            taskEndProgressPct,
                            logger
                     
                        );
                        return localDownloadedFile;
                    }
                }
             
                // Return the source unchanged if it doesn't match any of the above conditions
                return source;

            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to handle source: " + ex.Message);
                return source;
            }
        }


       public void DeleteLocalSource()
        {
            if (localDownloadedFile == "")
                return;
            try
            {
                // The file may already be gone, and delete errors are only logged, so cleanup
                // never throws.
                if (File.Exists(localDownloadedFile))
                {
                    File.Delete(localDownloadedFile);
                    Console.WriteLine("Deleted locally downloaded file: " + localDownloadedFile);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error deleting local file: " + ex.Message);
            }
        }
    }
}
