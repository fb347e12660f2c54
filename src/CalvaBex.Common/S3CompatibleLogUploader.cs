/*
 * Zips every file under the product's Logs folder into a temporary archive and uploads it with one
 * HTTP PUT. It returns whether the server answered with a success status. The temporary zip is
 * deleted in every case. Errors are logged rather than thrown and give false.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;

namespace CalvaBex.Common
{
    public class S3CompatibleLogUploader
    {
        /// <summary>
        /// logPath is used as the PUT target URL. The zip's contents always come from the Logs data
        /// folder.
        /// </summary>
        public bool UploadHostLog(string logPath, string machineId)
        {
            // A timestamp down to milliseconds keeps repeated uploads for one machine on distinct
            // file names.
            string zipFile = Path.Combine(Path.GetTempPath(), "HostLog_" + machineId + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".zip");
            try
            {
                string logFolder = RpcAppDef.GetDataPath("Logs");
                LogWriter.Info("Uploading host log for machine " + machineId + " from " + logFolder);
                // The archive is fully written and closed before the upload begins, so the read
                // stream sees complete content.
                CreateZip(logFolder, zipFile);

                using (HttpClient client = new HttpClient())
                using (FileStream stream = File.OpenRead(zipFile))
                {
                    // Set before the first request, because HttpClient rejects timeout changes
                    // once it has sent one.
                    client.Timeout = TimeSpan.FromMinutes(2);
                    StreamContent content = new StreamContent(stream);
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                    // .Result blocks the calling thread, and failures arrive wrapped in an
                    // AggregateException, which is why the catch logs the InnerException.
                    HttpResponseMessage response = client.PutAsync(logPath, content).Result;
                    LogWriter.Info("Host log upload for machine " + machineId + " finished with status " + (int)response.StatusCode + " " + response.ReasonPhrase);
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in UploadHostLog: " + (ex.InnerException ?? ex).Message);
            }
            finally
            {
                try
                {
                    // Runs after the using blocks have closed the stream, so the file is no longer
                    // open. A failed delete is only logged.
                    File.Delete(zipFile);
                }
                catch (Exception ex)
                {
                    LogWriter.Error("Exception in UploadHostLog temp file delete: " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Creates the archive even when the folder is missing, in which case an empty zip is
        /// uploaded.
        /// </summary>
        private void CreateZip(string folder, string zipFile)
        {
            using (ZipArchive archive = ZipFile.Open(zipFile, ZipArchiveMode.Create))
            {
                if (!Directory.Exists(folder))
                {
                    return;
                }

                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    // Entry names are relative to the folder and use forward slashes. For example,
                    // Logs\sub\a.log becomes sub/a.log.
                    string entryName = file.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');
                    ZipArchiveEntry entry = archive.CreateEntry(entryName);
                    // ReadWrite and Delete sharing let the copy proceed on files that other
                    // writers still hold open.
                    using (FileStream source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (Stream target = entry.Open())
                    {
                        source.CopyTo(target);
                    }
                }
            }
        }
    }
}
