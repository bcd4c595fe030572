using System;

namespace taskLib {
	public class S3UriParser {
		/// <summary>
		/// Returns all nulls on any parse failure or a non-s3 scheme instead of throwing.
		/// </summary>
		public static (string bucket, string key, string suggestedFileName) ParseS3Uri(string s3Uri) {
			try {
				// Create a URI object
				Uri uri = new Uri(s3Uri);

				// Check if the scheme is "s3"
				if (uri.Scheme != "s3") {
					throw new ArgumentException("Invalid S3 URI");
				}

				// Extract bucket name from host
				string bucketName = uri.Host;

				// Extract key name from path
				string keyName = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));

				// Get suggested file name
				string suggestedFileName = GetSuggestedFileName(keyName);

				return (bucketName, keyName, suggestedFileName);
			} catch (Exception ex) {
				Console.WriteLine("Error parsing S3 URI: " + ex.Message);
				return (null, null, null);
			}
		}

		/// <summary>
		/// A key with no slash is used whole as the file name.
		/// </summary>
		private static string GetSuggestedFileName(string keyName) {
			int lastSlashIndex = keyName.LastIndexOf('/');
			if (lastSlashIndex == -1) {
				return keyName;
			}
			return keyName.Substring(lastSlashIndex + 1);
		}
	}
}
