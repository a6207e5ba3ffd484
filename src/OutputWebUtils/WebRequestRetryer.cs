using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Windows;

namespace OutputWebUtils
{
    /// <summary>
    /// Provides functions for retrying a web request after a transient exception is thrown.
    /// </summary>
    internal static class WebRequestRetryer
    {
        private const int MaxRetries = 5;
        private static int _masterThreadId = -1;
        private static readonly object ThreadLock = new object();

        private static bool _shouldRetry;
        private static string _errorTitle;
        private static string _errorBody;

        /// <summary>
        /// Sets the title and body of the message box shown when a web request keeps failing.
        /// </summary>
        /// <param name="title">The message box title.</param>
        /// <param name="body">The message box text.</param>
        public static void SetErrorText(string title, string body)
        {
            _errorTitle = title;
            _errorBody = body;
        }

        /// <summary>
        /// Performs an asyncronous web request, and if it throws a transient exception,
        /// implements an expotienial backoff retry, up to MaxRetries, waiting up to 2^(MaxRetries - 1) seconds.
        /// Also offers a chance for an end user to cancel the request when running on main thread through CancellationToken.
        /// </summary>
        /// <param name="request">A function that will make an asyncronous web request, and return an HttpResponse.</param>
        /// <param name="cancelToken">Cancellation Token the retries will watch to stop waiting.</param>
        /// <returns>An HttpResponseMessage from the server.</returns>
        public static async Task<HttpResponseMessage> DoRequestAsync(Func<Task<HttpResponseMessage>> request, CancellationToken cancelToken)
        {
            for (int tries = 0; tries < MaxRetries; ++tries)
            {
                bool isLastTry = tries == (MaxRetries - 1);
                try
                {
                    var response = await request();
                    if (_masterThreadId == Thread.CurrentThread.ManagedThreadId)
                    {
                        _masterThreadId = -1;
                    }
                    return response; // Indicates success.
                }
                catch (HttpRequestException)
                {
                    // Anytime we return before this point, we will have zeroed the master thread, as we succeeded, or threw an unrecoverable error.
                    // So, the master thread doesn't need any help zeroing the number out.
                    if (!isLastTry)
                    {                        
                        await Task.Delay((1 << tries) * 1000 + new Random().Next(1001), cancelToken).ContinueWith(delay => { }); // times in ms. A cancelled wait ends in the null return below.
                    }
                }
                catch (TaskCanceledException)
                {
                    // User can request cancel.
                    if (!(cancelToken.IsCancellationRequested || isLastTry))
                    {
                        await Task.Delay((1 << tries) * 1000 + new Random().Next(1001), cancelToken).ContinueWith(delay => { });
                    }
                }
                catch 
                {
                    // If we got a different exception in the web request, just let the user see it in a messagebox.
                    // Only try this once, not five times.
                    // Treat as last try.
                    isLastTry = true;
                }

                if (cancelToken.IsCancellationRequested)
                {
                    return null; // We were told to, just give up.
                }

                // If we failed on the last try, and we're not retrying because we got a non transient error, ask the user if they want to deal with this.
                if (isLastTry)
                {
                    ShowOrWaitForErrorMessageBox();
                    if (_shouldRetry)
                    {
                        tries = -1; //Give it five more tries!
                    }
                    else
                    {
                        if (_masterThreadId == Thread.CurrentThread.ManagedThreadId)
                        {
                            _masterThreadId = -1; // the next failure asks the user again
                        }
                        return null; //Give Up! I'm not even deadlocked!
                    }
                }
            }
            return null; //Max retries exceeded. Give up. 
        }

        /// <summary>
        /// Asks the user if we should keep trying a web request, if we are the master thread.
        /// Otherwise, blocks until the master thread asks the user, and sees if they quite trying.
        //  Will attempt to retry five more times a couple seconds later.
        /// </summary>
        private static void ShowOrWaitForErrorMessageBox()
        {
            lock (ThreadLock)
            {
                if (_masterThreadId == -1 || _masterThreadId == Thread.CurrentThread.ManagedThreadId)
                {
                    _masterThreadId = Thread.CurrentThread.ManagedThreadId;
                    _shouldRetry = MessageBox.Show(_errorBody, _errorTitle, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
                }
            }
        }
    }
}
