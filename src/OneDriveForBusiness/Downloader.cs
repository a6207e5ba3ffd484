/*
 * Downloads one drive item into a local file in ranges of at most 1 MB. Download first reads the
 * item's size from its metadata, then requests successive byte ranges and appends each to the
 * file, reporting the percent done after each range. A cancel or a null range ends the loop early;
 * the file is kept and true returned only when the bytes written equal the size, otherwise the
 * file is deleted.
 */
using Newtonsoft.Json.Linq;
using OneDriveForBusiness.Authentication;
using OneDriveForBusiness.Utilities;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace OneDriveForBusiness
{
    /// <summary>
    /// Downloads one drive file, in ranges, into a local file.
    /// </summary>
    class Downloader
    {
        private const int MaxChunkSize = 1024 * 1024; // 1MB
        private readonly AuthenticationManager _authManager;

        public Downloader(AuthenticationManager authManager)
        {
            _authManager = authManager;
        }

        /// <returns>true when the whole file has arrived; otherwise the partial file is removed.</returns>
        public async Task<bool> Download(string fileId, string filePath, Action<int> reportProgress, CancellationToken cancelToken)
        {
            var requestHelper = _authManager.GetAuthenticatedRequestHelper();
            var fileInfo = await requestHelper.SendGetRequestAsync(Endpoints.DriveFileByIdEndpoint(fileId));
            // An empty metadata reply returns before any local file is created, so there is
            // nothing to delete.
            if (string.IsNullOrEmpty(fileInfo))
            {
                return false;
            }

            var size = JObject.Parse(fileInfo)["size"].Value<long>();
            long received = 0;
            using (var file = File.Create(filePath))
            {
                while (received < size && !cancelToken.IsCancellationRequested)
                {
                    // Range ends are inclusive: for a 2621440-byte item the first request is 0 to
                    // 1048575 and the last is 2097152 to 2621439.
                    var chunk = await requestHelper.DownloadFileAsync(Endpoints.DownloadFileEndpoint(fileId), received, Math.Min(received + MaxChunkSize, size) - 1);
                    if (chunk == null)
                    {
                        break;
                    }

                    using (chunk)
                    {
                        await chunk.CopyToAsync(file);
                    }

                    // Taking the file's length, not the requested size, makes the next range start
                    // right after the bytes actually written, even when a range came back short.
                    received = file.Length;
                    // With 1048576 of 2621440 bytes received this reports 40.
                    reportProgress((int)(received * 100 / size));
                }
            }

            // A zero-size item skips the loop and returns true with an empty file.
            if (received == size)
            {
                return true;
            }

            File.Delete(filePath);
            return false;
        }
    }
}
