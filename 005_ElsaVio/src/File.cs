/*
 * Wraps the file operations of a remote REST storage API: whole or byte-range downloads,
 * whole-file uploads, temporary chunk uploads, joining chunks into one file, and reading change
 * lists. Each method builds a fresh rest caller through the Item base helpers, sets query
 * parameters or a body, and sends one request. Range download, chunk upload and super-file
 * creation repeat the request in a loop that asks ShouldRetry whether to go again, and ShouldRetry
 * sleeps before saying yes. UploadChunk returns an MD5 signature, and CreateSuperFile takes a list
 * of such signatures to assemble the target file.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Collections.Specialized;
using System.IO;
using ElsaVio.DataContracts;
using System.Net;
using System.Linq;

namespace ElsaVio
{
    public class File : Item
    {
        public File(Session session)
            : base(session)
        {
            // With these defaults a call that keeps timing out is tried 16 times. Attempts 1
            // through 15 pass the check in ShouldRetry, and the 16th failure is rethrown. That
            // adds 15 sleeps of 10 seconds, about 150 seconds in total.
            MaxRetries = 15;
            RetryDelay = 10000;
        }

        public int MaxRetries { get; set; }

        /// <summary>
        /// Milliseconds, passed straight to Thread.Sleep.
        /// </summary>
        public int RetryDelay { get; set; }

        /// <summary>
        /// Only these two statuses are retried. Other statuses, and exceptions whose inner
        /// exception is not a WebException, propagate at once. The list is static, so it is shared
        /// by all instances.
        /// </summary>
        protected static List<WebExceptionStatus> ErrorsThatShouldBeRetried = new List<WebExceptionStatus>()
        {
            WebExceptionStatus.Timeout,
            WebExceptionStatus.ConnectionClosed
        };

        public System.IO.Stream Download(string path)
        {
            var restCaller = this.CreateDownloadRestCaller();
            restCaller.QueryParameters.Add("path", path);

            // There is no retry here, and the stream is not disposed, so the caller must dispose
            // it.
            System.IO.Stream file = restCaller.GetRequest();

            return file;
        }

        // startIndex/endIndex are both inclusive, making them equal will only get one byte
        public System.IO.Stream Download(string path, long startIndex, long endIndex)
        {
            var restCaller = this.CreateDownloadRestCaller();
            restCaller.QueryParameters.Add("path", path);
            // Because both ends are inclusive, (0, 1023) asks for 1024 bytes.
            restCaller.Range = new Tuple<long,long>(startIndex, endIndex);

            int attempts = 0;
            // The same caller is reused on every attempt, so the path and range never change
            // between tries. The loop ends only by returning or by rethrowing.
            while (true)
            {
                try
                {
                    attempts++;
                    return restCaller.GetRequest();
                }
                catch (BaiduApiException ex)
                {
                    if (ShouldRetry(ex, attempts))
                    {
                        continue;
                    }

                    throw;
                }
            }
        }

        public void Upload(string path, byte[] data)
        {
            var restCaller = this.CreateUploadRestCaller();
            // The indexer replaces any existing "path" value instead of adding a second one.
            restCaller.QueryParameters["path"] = path;
            restCaller.Body = data;

            restCaller.PutRequest();
        }

        public string UploadChunk(byte[] data, int count)
        {
            var restCaller = this.CreateUploadRestCaller();
            restCaller.QueryParameters["type"] = "tmpfile";
            restCaller.QueryParameters["ondup"] = "overwrite";
            // Only the first count bytes are copied, so a larger reusable buffer can be passed in.
            // If count exceeds data.Length, Array.Copy throws.
            restCaller.Body = new byte[count];
            Array.Copy(data, restCaller.Body, count);

            int attempts = 0;
            while (true)
            {
                try
                {
                    attempts++;
                    return (restCaller.PutRequest(typeof(UploadInformation)) as UploadInformation).Md5Signature;
                }
                catch (BaiduApiException ex)
                {
                    if (ShouldRetry(ex, attempts))
                    {
                        continue;
                    }

                    throw;
                }
            }
        }

        // http://developer.baidu.com/wiki/index.php?title=docs/pcs/rest/file_data_apis_list#.E6.96.B9.E6.B3.95.E4.BA.8C.EF.BC.9A.E5.88.9B.E5.BB.BA.E5.A4.A7.E6.96.87.E4.BB.B6.EF.BC.88.E8.BF.9C.E7.A8.8B.EF.BC.89.EF.BC.88upload.EF.BC.89-.E4.B8.8D.E6.8E.A8.E8.8D.90
        public void CreateSuperFile(string path, IEnumerable<string> signatures)
        {
            var restCaller = this.CreateRestCaller("createsuperfile");
            restCaller.QueryParameters["path"] = path;
            restCaller.QueryParameters["ondup"] = "overwrite";

            // Each signature is wrapped in quotes with no escaping, and the input order is kept.
            // For example, "a" and "b" become {"block_list":["a","b"]}, and an empty sequence
            // gives {"block_list":[]}.
            string[] blockList = signatures.Select(signature => "\"" + signature + "\"").ToArray();
            string jsonBlockList = "{\"block_list\":[" + string.Join(",", blockList) + "]}";

            NameValueCollection parameters = new NameValueCollection();
            // The JSON goes in a form field named "param" sent by UploadValues, not in the query
            // string.
            parameters.Add("param", jsonBlockList);

            int attempts = 0;
            while (true)
            {
                try
                {
                    attempts++;
                    restCaller.UploadValues(parameters);
                    return;
                }
                catch (BaiduApiException ex)
                {
                    if (ShouldRetry(ex, attempts))
                    {
                        continue;
                    }

                    throw;
                }
            }
        }

        public DiffInformation GetDifferences(string cursor)
        {
            var restCaller = this.CreateRestCaller("diff");
            restCaller.QueryParameters.Add("cursor", cursor);

            using (Stream responseStream = restCaller.GetRequest())
            {
                using (StreamReader textReader = new StreamReader(responseStream))
                {
                    var deserializer = new System.Web.Script.Serialization.JavaScriptSerializer();

                    // The whole response is read into memory, then parsed into dictionaries
                    // through dynamic access.
                    var dynamicResponse = deserializer.Deserialize<dynamic>(textReader.ReadToEnd());
                    var response = new DiffInformation();
                    response.Entries = new List<ElsaVio.DataContracts.MetaData>();
                    foreach (var entry in dynamicResponse["entries"])
                    {
                        var metaData = new ElsaVio.DataContracts.MetaData();
                        metaData.Path = entry.Value["path"];
                        // These casts expect numeric JSON values; ctime and mtime become uint and
                        // size becomes ulong.
                        metaData.CreationTime = (uint)entry.Value["ctime"];
                        metaData.ModifiedTime = (uint)entry.Value["mtime"];
                        metaData.Size = (ulong)entry.Value["size"];
                        // Any non-zero number counts as true.
                        metaData.IsDirectory = entry.Value["isdir"] != 0;
                        metaData.IsDeleted = entry.Value["isdelete"] != 0;

                        response.Entries.Add(metaData);
                    }

                    response.HasMore = dynamicResponse["has_more"];
                    response.Reset = dynamicResponse["reset"];
                    // The returned cursor is the value to pass to the next GetDifferences call.
                    response.Cursor = dynamicResponse["cursor"];

                    return response;
                }
            }
        }

        private BaiduRestCaller CreateDownloadRestCaller()
        {
            BaiduRestCaller restCaller = this.CreateRestCallerWithApiUrl("download", BaiduRestCaller.DownloadUrl);
            return restCaller;
        }

        private BaiduRestCaller CreateUploadRestCaller()
        {
            BaiduRestCaller restCaller = this.CreateRestCallerWithApiUrl("upload", BaiduRestCaller.UploadUrl);
            return restCaller;
        }

        /// <summary>
        /// attemptCount includes the attempt that just failed.
        /// </summary>
        protected bool ShouldRetry(BaiduApiException exception, int attemptCount)
        {
            bool shouldRetry = false;
            if (attemptCount <= this.MaxRetries)
            {
                var webException = exception.InnerException as WebException;
                if (webException != null)
                {
                    shouldRetry = ErrorsThatShouldBeRetried.Contains(webException.Status);
                    if (shouldRetry)
                    {
                        // The sleep blocks the calling thread, and it runs before the caller's
                        // loop makes its next attempt.
                        System.Threading.Thread.Sleep(this.RetryDelay);
                    }
                }
            }

            return shouldRetry;
        }
    }
}
