/*
 * Uploads one local file to a drive folder through a Graph upload session and turns the outcome
 * into an output result. It creates the session, reads the whole file into memory, and sends it as
 * 1 MB PUT chunks while reporting percent progress. The response to the last chunk gives the web
 * URL used for the clipboard text and the open action. If the upload stops early through
 * cancellation, an empty response or an empty file, the session is deleted and the result is
 * Cancelled or Failed.
 */
using Newtonsoft.Json.Linq;
using OneDriveForBusiness.Authentication;
using OneDriveForBusiness.Utilities;
using OutputUtils;
using OutputWebUtils;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Threading;
using TechSmith.ExtensibilityFramework.Plugins.Output;

namespace OneDriveForBusiness
{
    class Uploader
    {
        private readonly AuthenticationManager _authManager;

        public Uploader(AuthenticationManager authManager)
        {
            _authManager = authManager;
        }

        public async Task<OutputResultInfo> Upload(string filePath, string uploadFileName, string uploadFolderId, IOutputListener listener, CancellationToken cancelToken)
        {
            var requestHelper = _authManager.GetAuthenticatedRequestHelper();
            var uploadUrl = string.Empty;

            // Sent with a null body. An empty response means no session was created, and the
            // method goes straight to the failed result.
            var response = await requestHelper.SendPostRequestAsync(Endpoints.CreateUploadSessionEndpoint(uploadFolderId, uploadFileName), null);
            if (!string.IsNullOrEmpty(response))
            {
                JObject sessionResult = JObject.Parse(response);
                uploadUrl = sessionResult["uploadUrl"].Value<string>();

                var fileBytes = File.ReadAllBytes(filePath);
                int numBytes = fileBytes.Length;
                int maxChunkSize = 1024 * 1024; // 1MB
                int totalReadBytes = 0;

                using (var stream = new MemoryStream(fileBytes))
                {
                    // Example: a 2621440-byte file gives 3 chunks of 1048576, 1048576 and 524288
                    // bytes. An empty file gives 0 chunks, so nothing is sent and the result is
                    // Failed.
                    int numChunks = (int)Math.Ceiling(((double)stream.Length / maxChunkSize));
                    for (int idx = 0; idx < numChunks; idx++)
                    {
                        // Checked only between chunks, so a chunk that is already being sent
                        // finishes first.
                        if (cancelToken.IsCancellationRequested)
                            break;

                        int currChunkSize = (int)Math.Min(maxChunkSize, stream.Length - stream.Position);
                        var chunkBuffer = new byte[currChunkSize];
                        var readBytes = stream.Read(chunkBuffer, 0, currChunkSize);

                        // Passes this chunk's first and last byte index and the total size. In the
                        // example the ranges are 0–1048575, 1048576–2097151 and 2097152–2621439.
                        response = await requestHelper.SendPutRequestAsync(uploadUrl, chunkBuffer, totalReadBytes, totalReadBytes + readBytes - 1, numBytes);
                        if (string.IsNullOrEmpty(response))
                            break;

                        totalReadBytes += readBytes;
                        // Percent of bytes sent so far. The example reports 40, 80 and 100.
                        listener.ReportOutputProgress((int)((double)totalReadBytes / numBytes * 100), 0);
                        // Only the final chunk's response is parsed, to read the item's webUrl.
                        if (totalReadBytes == numBytes)
                        {
                            sessionResult = JObject.Parse(response);
                            var url = sessionResult["webUrl"].Value<string>();

                            return new OutputResultInfo()
                            {
                                Result = OutputResult.Success,
                                ClipboardData = url,
                                Message = Properties.Resources.UploadSuccessful,
                                OutputLocation = url,
                                OpenOutputDestinationAction = () => { Process.Start(url); }
                            };
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(uploadUrl))
            {
                // The upload did not finish, so the upload session is cancelled
                await requestHelper.SendDeleteRequestAsync(uploadUrl);
            }

            // Handle user cancel
            if (cancelToken.IsCancellationRequested)
            {
                return new OutputResultInfo() { Result = OutputResult.Cancelled };
            }

            return new OutputResultInfo()
            {
                Result = OutputResult.Failed,
                Message = Properties.Resources.ErrorOneDriveCommunication
            };
        }
    }
}
