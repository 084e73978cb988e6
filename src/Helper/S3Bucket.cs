using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace Bravibex.Helper
{
    /// <summary>
    /// Lists and downloads the files of one S3 bucket. The service endpoint is a setting, so the
    /// bucket may sit on any S3-compatible server.
    /// </summary>
    public class S3Bucket
    {
        public delegate void TransferEventHandler(TransferEventArgs args);

        public class TransferEventArgs : EventArgs
        {
            public int PercentDone;
            public long TotalBytes;
            public long TransferredBytes;

            public TransferEventArgs(long transferredBytes, long totalBytes)
            {
                TransferredBytes = transferredBytes;
                TotalBytes = totalBytes;
                // An unknown or zero total reads as 100 instead of dividing by zero. For example,
                // 40960 of 163840 bytes gives 25.
                PercentDone = totalBytes > 0 ? (int)(transferredBytes * 100 / totalBytes) : 100;
            }
        }

        /// <summary>
        /// Raised on the thread that calls DownloadFile, after every chunk is written. Handlers
        /// that touch controls must marshal to the UI thread themselves.
        /// </summary>
        public event TransferEventHandler TransferEvents;

        private readonly string _bucketName;
        private readonly AmazonS3Client _client;

        public S3Bucket(string bucketName, string accessKey, string secretKey, string serviceUrl)
        {
            _bucketName = bucketName;
            // ForcePathStyle puts the bucket name in the URL path, not the host name, which
            // servers without per-bucket host names need. No retries and a 10 second timeout keep
            // a dead server from blocking long.
            AmazonS3Config config = new AmazonS3Config
            {
                ServiceURL = serviceUrl,
                ForcePathStyle = true,
                Timeout = TimeSpan.FromSeconds(10),
                MaxErrorRetry = 0
            };
            _client = new AmazonS3Client(new BasicAWSCredentials(accessKey, secretKey), config);
        }

        public bool IsAvailable
        {
            get
            {
                try
                {
                    // Any error counts as unavailable: unreachable server, wrong keys or missing
                    // bucket. MaxKeys 1 keeps the probe small. Each read of the property makes a
                    // network call.
                    _client.ListObjects(new ListObjectsRequest { BucketName = _bucketName, MaxKeys = 1 });
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// File name to size of every file in the folder remotePath; subfolders are left out.
        /// </summary>
        public Dictionary<string, int> GetAllFileDetails(string remotePath)
        {
            Dictionary<string, int> details = new Dictionary<string, int>();
            // "Device/Firmwares" and "Device/Firmwares/" both give the prefix "Device/Firmwares/".
            // An empty remotePath gives "/", not the bucket root. The delimiter keeps keys below
            // subfolders out of S3Objects.
            string prefix = remotePath.TrimEnd('/') + "/";
            ListObjectsV2Request request = new ListObjectsV2Request { BucketName = _bucketName, Prefix = prefix, Delimiter = "/" };
            ListObjectsV2Response response;
            do
            {
                response = _client.ListObjectsV2(request);
                foreach (S3Object s3Object in response.S3Objects)
                {
                    string name = s3Object.Key.Substring(prefix.Length);
                    // A folder placeholder key equals the prefix itself and would give an empty
                    // name.
                    if (name != "")
                    {
                        details[name] = (int)s3Object.Size;
                    }
                }
                // One listing returns at most one page of keys. The token resumes after the last
                // page until IsTruncated is false.
                request.ContinuationToken = response.NextContinuationToken;
            }
            while (response.IsTruncated);
            return details;
        }

        public List<string> GetFileNameList(string remotePath)
        {
            return new List<string>(GetAllFileDetails(remotePath).Keys);
        }

        /// <summary>
        /// Stores remotePath/fileName as destPath/fileName. A failed or cancelled download leaves
        /// no file behind.
        /// </summary>
        public bool DownloadFile(string fileName, string destPath, string remotePath, CancellationToken cancellationToken)
        {
            string filePath = Path.Combine(destPath, fileName);
            try
            {
                GetObjectRequest request = new GetObjectRequest { BucketName = _bucketName, Key = remotePath.TrimEnd('/') + "/" + fileName };
                using (GetObjectResponse response = _client.GetObject(request))
                using (FileStream file = File.Create(filePath))
                {
                    // 81920 bytes per read, so one progress event follows each chunk of that size
                    // or less.
                    byte[] buffer = new byte[81920];
                    long total = response.ContentLength;
                    long transferred = 0;
                    int read;
                    while ((read = response.ResponseStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked after each read, so a cancel takes effect at the next chunk. The
                        // exception lands in the catch below, which deletes the partial file.
                        cancellationToken.ThrowIfCancellationRequested();
                        file.Write(buffer, 0, read);
                        transferred += read;
                        TransferEvents?.Invoke(new TransferEventArgs(transferred, total));
                    }
                }
                return true;
            }
            catch
            {
                if (File.Exists(filePath))
                {
                    // The using blocks have already closed the stream, so the file can be deleted.
                    File.Delete(filePath);
                }
                return false;
            }
        }
    }
}
