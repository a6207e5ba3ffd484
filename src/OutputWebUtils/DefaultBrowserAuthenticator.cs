using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;

namespace OutputWebUtils
{
    // This class handles receiving the interactive credentials. It opens the
    // default browser to get the user's credentials and return them by redirecting
    // to a localhost port that is monitored by a separate thread.
    internal sealed class DefaultBrowserAuthenticator : IDisposable
    {
        internal sealed class SocketBundle
        {
            public const int ReceiveBufferSize = 1024;
            public byte[] ReceiveBuffer { get; } = new byte[ReceiveBufferSize];
            public MemoryStream Received { get; } = new MemoryStream();
            public Socket Listener { get; set; }
            public Socket Worker { get; set; }
        }

        private const int DefaultPort = 8080;
        private readonly string _authSuccessMarker;
        private readonly string _authenticatedHtml;
        private readonly string _errorHtml;

        private Thread _authorizeThread;
        private CancellationTokenSource _cancelToken;
        public string AuthParams { get; private set; }
        public SocketException ListenerError { get; private set; }
        public bool SignInSuccess => AuthParams.Contains(_authSuccessMarker) && _cancelToken?.IsCancellationRequested != true;  // success redirect URI

        private readonly AutoResetEvent _acceptCallbackCompleteEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent _signInFinishedEvent = new AutoResetEvent(false);
        private readonly IPEndPoint _ipEndPoint = new IPEndPoint(IPAddress.Loopback, DefaultPort);

        public DefaultBrowserAuthenticator(string authSuccessMarker, string authenticatedHtml, string errorHtml)
        {
            _authSuccessMarker = authSuccessMarker;
            _authenticatedHtml = authenticatedHtml;
            _errorHtml = errorHtml;
        }

        public string GetRedirectUrl()
        {
            return $"http://{_ipEndPoint.Address}:{_ipEndPoint.Port}/";
        }

        public Thread SignInAsync(Uri requestUrl)
        {
            AuthParams = string.Empty;
            ListenerError = null;
            CancelSignIn(); //If we're multiple tries in, cancel the previous attempt.

            _cancelToken?.Dispose();
            _cancelToken = new CancellationTokenSource();

            OpenNewBrowserWindow(requestUrl);

            this._authorizeThread = new Thread(this.StartListening) { IsBackground = true };
            this._authorizeThread.Start();

            return this._authorizeThread;
        }

        public void CancelSignIn()
        {
            _cancelToken?.Cancel();

            _authorizeThread?.Join();
        }

        private void StartListening()
        {
            Socket listener = null;
            try
            {
                listener = new Socket(_ipEndPoint.Address.AddressFamily, SocketType.Stream, ProtocolType.IP);

                // Associate a local endpoint with the socket.
                listener.Bind(_ipEndPoint);
                // Place the socket in the listening state and specify a backlog.
                listener.Listen(100);

                var socketBundle = new SocketBundle
                {
                    Listener = listener
                };
                listener.BeginAccept(AsyncAcceptCallback, socketBundle);

                // Wait until a message returns and is parsed with the auth code, 10 min timeout
                if (WaitHandle.WaitAny(new WaitHandle[] { _signInFinishedEvent, _cancelToken.Token.WaitHandle }, TimeSpan.FromMinutes(10)) == WaitHandle.WaitTimeout)
                {
                    _cancelToken.Cancel();
                }

                if (_cancelToken.IsCancellationRequested)
                {
                    CloseSocket(listener);

                    _acceptCallbackCompleteEvent.WaitOne();
                }
            }
            catch (SocketException ex)
            {
                // the port could not be bound or listened on: sign-in fails, and the caller finds why in ListenerError
                ListenerError = ex;
                listener?.Close();
            }
            catch (ObjectDisposedException)
            {
                // expected behavior when being terminated
            }
            catch (SecurityException)
            {
                // do not throw for security violations
            }
        }

        private void AsyncAcceptCallback(IAsyncResult ar)
        {
            var socketBundle = (SocketBundle)ar.AsyncState;
            var listener = socketBundle.Listener;

            try
            {
                if (_cancelToken.IsCancellationRequested) return;
                socketBundle.Worker = listener.EndAccept(ar);

                socketBundle.Worker.BeginReceive(socketBundle.ReceiveBuffer, 0, SocketBundle.ReceiveBufferSize, SocketFlags.None, AsyncReceiveCallback, socketBundle);

                // Stop listening for new clients after we receive already-received message
                listener.Close();

                return;
            }
            catch (SocketException)
            {
                _signInFinishedEvent.Set();
                // expected behavior when being terminated
            }
            catch (ObjectDisposedException)
            {
                _signInFinishedEvent.Set();
                // expected behavior when being terminated
            }
            finally
            {
                _acceptCallbackCompleteEvent.Set();
            }
        }

        private void AsyncReceiveCallback(IAsyncResult ar)
        {
            var socketBundle = (SocketBundle)ar.AsyncState;
            var worker = socketBundle.Worker;

            try
            {
                int receivedDataLength = worker.EndReceive(ar);
                socketBundle.Received.Write(socketBundle.ReceiveBuffer, 0, receivedDataLength);

                var charBuffer = Encoding.UTF8.GetString(socketBundle.Received.ToArray());

                // The request may arrive in several pieces: read on until the blank line that ends its headers.
                if (receivedDataLength > 0 && !charBuffer.Contains("\r\n\r\n"))
                {
                    worker.BeginReceive(socketBundle.ReceiveBuffer, 0, SocketBundle.ReceiveBufferSize, SocketFlags.None, AsyncReceiveCallback, socketBundle);
                    return;
                }

                AuthParams = FormatBuffer(charBuffer);

                if (SignInSuccess)
                {
                    SendHtmlToBrowser(_authenticatedHtml, ref worker, socketBundle);
                }
                else
                {
                    SendHtmlToBrowser(_errorHtml, ref worker, socketBundle);
                }
            }
            catch (SocketException)
            {
                _signInFinishedEvent.Set();

                // expected behavior when being terminated
            }
            catch (ObjectDisposedException)
            {
                _signInFinishedEvent.Set();

                // expected behavior when being terminated
            }
        }

        private static string FormatBuffer(string buffer)
        {
            var splitBuffer = buffer.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // We are looking for a request line such as "GET http://localhost:4200/?code=blah HTTP/1.1"
            // followed by a number of headers in the form Name: Value
            if (splitBuffer.Length > 0)
            {
                var requestLine = splitBuffer[0];
                var splitRequestLine = requestLine.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                if (splitRequestLine[0].ToUpperInvariant() == "GET")
                {
                    return splitRequestLine[1];
                }
            }

            return string.Empty;
        }

        public void OpenNewBrowserWindow(Uri requestUrl)
        {
            Process.Start(new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = requestUrl.AbsoluteUri
            });
        }

        private void SendHtmlToBrowser(string html, ref Socket worker, SocketBundle bundle)
        {
            var httpResponse = "HTTP/1.1 200 Okay\r\n" +
                "Content-Type: text/html; charset=UTF-8 \r\n\r\n" +
                html;

            var byteToSend = Encoding.UTF8.GetBytes(httpResponse);

            worker.BeginSend(byteToSend, 0, byteToSend.Length, SocketFlags.None, AsyncSendCallback, bundle);
        }

        private void AsyncSendCallback(IAsyncResult ar)
        {
            var socketBundle = (SocketBundle)ar.AsyncState;
            var worker = socketBundle.Worker;

            try
            {
                worker.EndSend(ar);
                CloseSocket(worker);
            }
            catch (SocketException)
            {
                // expected behavior when being terminated
            }
            catch (ObjectDisposedException)
            {
                // expected behavior when being terminated
            }

            _signInFinishedEvent.Set();
        }

        private static void CloseSocket(Socket socket)
        {
            if (socket.Connected)
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            socket.Close();
        }

        public void Dispose()
        {
            _acceptCallbackCompleteEvent.Dispose();
            _signInFinishedEvent.Dispose();
            _cancelToken?.Dispose();
        }
    }
}
