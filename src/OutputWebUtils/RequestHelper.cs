/*
 * Wraps one shared HttpClient so that the GET, POST, PUT, DELETE and ranged download methods all
 * go through WebRequestRetryer with a single cancellation token. Each call registers its request
 * delegate in an active list under a lock, and an event is set when the list drains. Dispose
 * cancels the token and uses that event to hold off freeing the client until in-flight requests
 * end. After Dispose the request and header methods return empty, null or nothing without sending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace OutputWebUtils
{
    public sealed class RequestHelper : IRequestHelper, IDisposable
    {
        private readonly HttpClient _client;
        private readonly CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Set first in Dispose and checked at the top of each request and header method, so calls
        /// made after disposal never reach the client.
        /// </summary>
        private bool _disposed;

        public RequestHelper()
        {
            _client = new HttpClient();
            _cancellationTokenSource = new CancellationTokenSource();
        }

        public void Dispose()
        {
            _disposed = true;
            _cancellationTokenSource.Cancel();

            //Don't block main thread if stuck on a bad web request
            if (!_requestsAllFinishedSignal.WaitOne(0))
            {
                // When requests are still active, the wait happens on a pool thread. The event
                // starts unset, so if no request has ever run, this path is also taken and
                // disposal waits the full five seconds.
                Task.Run(() => DisposeWhenReady());
                return;
            }

            DisposeWhenReady();
        }

        public HttpClient GetHttpClient()
        {
            return _client;
        }

        /// <summary>
        /// Only SendGetRequestAsync sets this. It holds the failed response, or null when the
        /// retryer gave up or was cancelled.
        /// </summary>
        public HttpResponseMessage LastHttpResponseMessageError { get; private set; }

        private void DisposeWhenReady()
        {
            _requestsAllFinishedSignal.WaitOne(5000); // Wait for graceful shutdown of HTTP request.
            _requestsAllFinishedSignal?.Dispose();
            _cancellationTokenSource?.Dispose();
            _client?.Dispose();
        }

        private readonly List<Func<Task<HttpResponseMessage>>> _activeRequests = new List<Func<Task<HttpResponseMessage>>>();
        private readonly object _activeRequestsLock = new object();
        private readonly ManualResetEvent _requestsAllFinishedSignal = new ManualResetEvent(false);

        public void AuthenticateRequests(string accessToken)
        {
            if (_disposed) return;

            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        public void ClearAuthentication()
        {
            if (_disposed) return;
            _client.DefaultRequestHeaders.Authorization = null;
        }

        private async Task<HttpResponseMessage> DoRequestAsync(Func<Task<HttpResponseMessage>> request)
        {
            lock (_activeRequestsLock)
            {
                // Resetting and adding here under the same lock as the removal below means the
                // event is set only once the last listed request has finished.
                _requestsAllFinishedSignal.Reset();
                _activeRequests.Add(request);
            }

            try
            {
                // The retryer may call the delegate several times, and it returns null when it
                // gives up or is cancelled, so callers test the response with the null-conditional
                // operator.
                return await WebRequestRetryer.DoRequestAsync(request, _cancellationTokenSource.Token);
            }
            finally
            {
                lock (_activeRequestsLock)
                {
                    // Each call passes a new lambda, so removal drops only this call's own entry
                    // even when several requests run at once.
                    _activeRequests.Remove(request);
                    if (_activeRequests.Count == 0)
                    {
                        _requestsAllFinishedSignal.Set();
                    }
                }
            }
        }

        public async Task<string> SendPostRequestAsync(string endpoint, HttpContent content)
        {
            if (_disposed) return string.Empty;

            var responseMessage = await DoRequestAsync(() => _client.PostAsync(endpoint, content, _cancellationTokenSource.Token));
            if (responseMessage?.IsSuccessStatusCode == true)
            {
                return await responseMessage.Content.ReadAsStringAsync();
            }
            return string.Empty;
        }

        public async Task<HttpResponseMessage> SendGetRequestResponseMessageAsync(string endpoint)
        {
            if (_disposed) return null;
            return await DoRequestAsync(() => _client.GetAsync(endpoint, _cancellationTokenSource.Token));
        }

        public async Task<string> SendGetRequestAsync(string endpoint)
        {
            if (_disposed) return string.Empty;

            var responseMessage = await DoRequestAsync(() => _client.GetAsync(endpoint, _cancellationTokenSource.Token));
            if (responseMessage?.IsSuccessStatusCode == true)
            {
                return await responseMessage.Content.ReadAsStringAsync();
            }

            LastHttpResponseMessageError = responseMessage;
            return string.Empty;
        }

        public async Task<string> SendPutRequestAsync(string endpoint, byte[] bytes, long from, long to, long total)
        {
            if (_disposed) return string.Empty;

            // a new content for each try: the client disposes the one it has sent
            var responseMessage = await DoRequestAsync(() => _client.PutAsync(endpoint, new ByteArrayContent(bytes)
            {
                Headers = { ContentRange = new ContentRangeHeaderValue(from, to, total) }
            }, _cancellationTokenSource.Token));
            // The range header uses inclusive positions: from 0, to 1023, total 4096 sends bytes
            // 0-1023/4096, the first 1 KB of a 4 KB upload. A failed status or a null response
            // yields an empty string.
            if (responseMessage?.IsSuccessStatusCode == true)
            {
                return await responseMessage.Content.ReadAsStringAsync();
            }
            return string.Empty;
        }

        public async Task SendDeleteRequestAsync(string endpoint)
        {
            if (_disposed) return;

            await DoRequestAsync(() => _client.DeleteAsync(endpoint, _cancellationTokenSource.Token));
        }

        public async Task<Stream> DownloadFileAsync(string endpoint, long from, long to)
        {
            if (_disposed) return null;

            // the range goes on this request alone, not on the client that other requests share
            var response = await DoRequestAsync(() => _client.SendAsync(new HttpRequestMessage(HttpMethod.Get, endpoint)
            {
                Headers = { Range = new RangeHeaderValue(from, to) }
            }, _cancellationTokenSource.Token));

            // This range is inclusive too, so from 0 to 1023 asks for 1024 bytes. Null is returned
            // both for a failed status and when the retryer gave up.
            if (response?.IsSuccessStatusCode == true)
            {
                return await response.Content.ReadAsStreamAsync();
            }

            return null;
        }
    }
}
