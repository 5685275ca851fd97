/*
 * Runs one WebSocket connection on a background thread. Link checks a ws or wss address and stores
 * it. Open starts a thread that retries the connect with a growing delay, raises onOpened, may
 * start a silence watchdog, and then reads frames until the socket ends. Each connection's data
 * lives in a ConnectionState object that is put into and taken out of _state under _syncRoot, so
 * Close, Dispose and the thread's own cleanup can each detach it without racing. Sends use the
 * current state's runner, and a one-slot semaphore keeps them from overlapping the close
 * handshake. Close(true) reopens through a timer, and a Send made while no thread exists calls
 * Open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// At most one connection thread is owned at a time: _state is non-null from the moment Open
    /// starts a thread until Close, Dispose or that thread's cleanup detaches it.
    /// </summary>
    public class CPLLCWS : IDisposable
    {
        //================================================================================
        //                               EVENT DELEGATES
        //================================================================================
        public Action onOpened = null;
        /// <summary>
        /// Gets a plain message for each failed connect attempt, for a fatal failure before
        /// opening, and for receive errors; onException carries the exception object itself.
        /// </summary>
        public Action<string> onError = null;
        public Action onClosed = null;
        /// <summary>
        /// Gets each whole frame decoded as UTF-8, but only while onBytesReceived is null.
        /// </summary>
        public Action<string> onMessageReceived = null;
        /// <summary>
        /// When set, every frame is handed over as raw bytes and onMessageReceived is not called at
        /// all.
        /// </summary>
        public Action<byte[]> onBytesReceived = null;
        /// <summary>
        /// Receives a context label plus the exception; failing onOpened, onClosed, onError,
        /// onMessageReceived and onBytesReceived handlers are also reported here.
        /// </summary>
        public Action<string, Exception> onException = null;
        /// <summary>
        /// Trace lines, including the full text of every string passed to Send.
        /// </summary>
        public Action<string> onConsole = null;

        //================================================================================
        //                               PRIVATE FIELDS
        //================================================================================
        private bool _connected;
        /// <summary>
        /// Picks which runner type each connect attempt builds; when false and the URL is wss, the
        /// SSL setup call in SOLNOTECHttp runs once before the first attempt.
        /// </summary>
        private bool _useOwnClient;
        private string _subProtocol;
        /// <summary>
        /// Idle limit in seconds for the watchdog; zero or below turns the watchdog off.
        /// </summary>
        private int _silentSeconds;
        private string _serverUrl;
        /// <summary>
        /// The state of the running connection thread; Open will not start a second thread while
        /// this is set.
        /// </summary>
        private ConnectionState _state;
        private Thread _connectionThread;
        /// <summary>
        /// Made by Close(true) to call Open again; disposed by Dispose or when another reset is
        /// requested.
        /// </summary>
        private SOLNOTECTimer _resetTimer;
        /// <summary>
        /// Volatile so that Open, Send and the reset callback on other threads see Dispose's flag
        /// without taking the lock.
        /// </summary>
        private volatile bool _disposed;
        /// <summary>
        /// The three timeouts below are in seconds; at each use a value of zero or below is
        /// replaced by 10, 10 and 30.
        /// </summary>
        private int _connectTimeoutSeconds = 10;
        private int _sendTimeoutSeconds = 10;
        private int _maxRetryDelaySeconds = 30;
        /// <summary>
        /// Guards _state, _connectionThread, _requestHeaders, _resetTimer and each state's Runner
        /// and SilenceTimer; the runner's own blocking calls are made outside it.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Lets only one send run at a time and keeps the close handshake from starting in the
        /// middle of a send.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Keys compare case-insensitively, so "Origin" and "origin" are one entry.
        /// </summary>
        private readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        //================================================================================
        //                               PUBLIC PROPERTIES
        //================================================================================
        public bool Connected
        {
            // Becomes true only after a connect attempt succeeds, and false on Close, on Dispose,
            // or when the thread cleans up its own state; setting it from outside does not touch
            // the socket.
            get { return _connected; }
            set { _connected = value; }
        }

        /// <summary>
        /// Limit for each single connect attempt; the retry loop still continues after a timeout.
        /// </summary>
        public int ConnectTimeout
        {
            get { return _connectTimeoutSeconds; }
            set { _connectTimeoutSeconds = value; }
        }

        /// <summary>
        /// Used for each send and for each watchdog ping.
        /// </summary>
        public int SendTimeout
        {
            get { return _sendTimeoutSeconds; }
            set { _sendTimeoutSeconds = value; }
        }

        /// <summary>
        /// Caps the delay between connect attempts, not the number of attempts.
        /// </summary>
        public int MaxRetryDelay
        {
            get { return _maxRetryDelaySeconds; }
            set { _maxRetryDelaySeconds = value; }
        }

        /// <summary>
        /// Read again at each attempt, so a change applies from the next retry.
        /// </summary>
        public bool UseOwnClient
        {
            get { return _useOwnClient; }
            set { _useOwnClient = value; }
        }

        /// <summary>
        /// Passed unchanged to every connect attempt.
        /// </summary>
        public string SubProtocol
        {
            get { return _subProtocol; }
            set { _subProtocol = value; }
        }

        /// <summary>
        /// Read once when the watchdog starts, so a change applies only to the next connection.
        /// </summary>
        public int SilentSeconds
        {
            get { return _silentSeconds; }
            set { _silentSeconds = value; }
        }

        //================================================================================
        //                               PUBLIC METHODS
        //================================================================================
        public void SetRequestHeader(string name, string value)
        {
            onConsole?.Invoke("SetRequestHeader() called | name: " + name);

            // An empty name is ignored; headers are copied at the start of each connect attempt,
            // so changes reach only later attempts, never an open socket.
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            lock (_syncRoot)
            {
                // A null or empty value deletes the header instead of storing an empty one.
                if (string.IsNullOrEmpty(value))
                {
                    _requestHeaders.Remove(name);
                    return;
                }

                _requestHeaders[name] = value;
            }
        }

        public void ClearRequestHeaders()
        {
            onConsole?.Invoke("ClearRequestHeaders() called");

            // Like SetRequestHeader, this affects only later connect attempts.
            lock (_syncRoot)
            {
                _requestHeaders.Clear();
            }
        }

        public bool Link(string url)
        {
            try
            {
                onConsole?.Invoke("Link() called | url: " + url);

                // The Uri constructor throws on null or malformed input; that and a wrong scheme
                // both go to the catch, so Link returns false and the earlier URL stays stored.
                Uri parsedUri = new Uri(url);

                if (parsedUri.Scheme != "ws" && parsedUri.Scheme != "wss")
                {
                    throw new ArgumentException("WebSocket URL must use ws:// or wss://. Received: " + parsedUri.Scheme);
                }

                // Only the string is kept; ConnectionThreadMain parses it again when a thread
                // starts.
                _serverUrl = url;

                return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke("Link() failed", ex);
            }

            return false;
        }

        public void Open()
        {
            if (_disposed)
            {
                onConsole?.Invoke("Open() skipped | client disposed");
                return;
            }

            // Reported through onException rather than thrown, so callers get no return value to
            // check.
            if (string.IsNullOrEmpty(_serverUrl))
            {
                onException?.Invoke("Open() failed", new InvalidOperationException("WebSocket URL has not been set. Call Link() first."));
                return;
            }

            lock (_syncRoot)
            {
                // The check and the store of _state share one lock, so two concurrent Open calls
                // start only one thread.
                if (_state != null)
                {
                    onConsole?.Invoke("Open() skipped | connection thread is already running");
                    return;
                }

                // Each thread captures its own state object, so a thread that outlives a Close
                // cannot affect the state of a newer connection.
                ConnectionState state = new ConnectionState();
                Thread thread = new Thread(() => ConnectionThreadMain(state))
                {
                    IsBackground = true,
                    Name = "SOLNOTEC WebSocket Connection Thread"
                };

                _state = state;
                _connectionThread = thread;

                thread.Start();
            }
        }

        /// <summary>
        /// Runs the whole life of one connection: retry until connected or cancelled, raise
        /// onOpened, watch and receive, then always clean up in finally. The thread does not retry
        /// after an established connection ends, so a new connection needs another Open.
        /// </summary>
        private void ConnectionThreadMain(ConnectionState state)
        {
            ConnectionRunner runner = null;
            // Counts attempts from 1 and drives the retry delay.
            int retryCount = 0;
            // Records whether onOpened fired; it picks the error label and decides whether
            // onClosed is raised on exit.
            bool openedRaised = false;
            Uri uri = null;

            try
            {
                uri = new Uri(_serverUrl);

                if (uri.Scheme == "wss" && UseOwnClient == false)
                {
                    SOLNOTECHttp.InitializeTrustAndConfigureSslStreamWrapper();
                }

                while (state.CancellationTokenSource.IsCancellationRequested == false)
                {
                    retryCount++;

                    onConsole?.Invoke("Connecting attempt " + retryCount + " | url: " + _serverUrl + " | UseOwnClient: " + UseOwnClient);

                    if (UseOwnClient == true)
                    {
                        // A fresh runner is built for every attempt; a failed one is disposed
                        // before the wait.
                        runner = new InternalClient(() => onConsole);
                    }
                    else
                    {
                        runner = new CrestronClient(() => onConsole);
                    }

                    lock (_syncRoot)
                    {
                        // Publishing the runner at once lets Close abort a connect that is still
                        // in progress.
                        state.Runner = runner;
                    }

                    Dictionary<string, string> headersCopy;

                    lock (_syncRoot)
                    {
                        // Copy taken under the lock so SetRequestHeader on another thread cannot
                        // change the dictionary while Connect reads it.
                        headersCopy = new Dictionary<string, string>(_requestHeaders, StringComparer.OrdinalIgnoreCase);
                    }

                    try
                    {
                        // Blocks until connected; a normal return ends the retry loop through the
                        // break.
                        runner.Connect(uri,
                                       headersCopy,
                                       SubProtocol,
                                       ConnectTimeout > 0 ? ConnectTimeout : 10,
                                       state.CancellationTokenSource.Token);

                        break;
                    }
                    catch (Exception ex) when (IsExpectedConnectionException(ex) == true && state.CancellationTokenSource.IsCancellationRequested == false)
                    {
                        // Only the exception types listed in IsExpectedConnectionException are
                        // retried, and only while not cancelled; any other failure skips the retry
                        // and goes to the outer handlers.
                        ClearRunner(state, runner);

                        // The delay grows by two seconds per attempt up to the cap: attempt 1
                        // waits 2 s, attempt 4 waits 8 s, attempt 20 would be 40 s but waits 30 s
                        // with the default cap.
                        int delaySeconds = Math.Min(retryCount * 2, MaxRetryDelay > 0 ? MaxRetryDelay : 30);
                        string connectErrorMessage = GetExceptionMessage(ex);

                        onConsole?.Invoke("Connect attempt " + retryCount + " failed: " + connectErrorMessage + " | retrying in " + delaySeconds + " seconds");

                        InvokeError(connectErrorMessage);

                        // WaitOne returns true as soon as the token is cancelled, so Close ends
                        // the wait at once and the thread leaves without raising onClosed.
                        if (state.CancellationTokenSource.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(delaySeconds)) == true)
                        {
                            return;
                        }
                    }
                }

                // Cancellation may arrive just as Connect succeeds; the thread then leaves without
                // raising onOpened.
                if (state.CancellationTokenSource.IsCancellationRequested == true)
                {
                    return;
                }

                // Set before the callback so any later failure is labelled a runtime error and
                // onClosed is raised on exit.
                openedRaised = true;
                Connected = true;

                onConsole?.Invoke("Connected | raising onOpened");

                InvokeNoThrow(onOpened, "onOpened callback failed");

                StartSilenceWatchdog(state);

                // Blocks until the socket ends, fails, or is cancelled.
                ReceiveLoop(state);

                return;
            }
            catch (OperationCanceledException) when (state.CancellationTokenSource.IsCancellationRequested == true)
            {
                // Cancellations caused by Close or Dispose end the thread without any report.
                return;
            }
            catch (Exception ex)
            {
                // Failures are reported only when Close did not cause them; before opening,
                // onError also gets the flattened message.
                if (state.CancellationTokenSource.IsCancellationRequested == false)
                {
                    onException?.Invoke(openedRaised == true ? "WebSocket runtime error" : "Open() failed",
                                        ex);
                }

                if (openedRaised == false && state.CancellationTokenSource.IsCancellationRequested == false)
                {
                    InvokeError(GetExceptionMessage(ex));
                }

                return;
            }
            finally
            {
                SOLNOTECTimer timerToDispose = null;
                ConnectionRunner runnerToDispose = null;

                // Runner and timer are taken out under the lock and disposed outside it, so a slow
                // Dispose does not block other callers.
                lock (_syncRoot)
                {
                    runnerToDispose = state.Runner;
                    timerToDispose = state.SilenceTimer;
                    state.Runner = null;
                    state.SilenceTimer = null;

                    // Shared fields are cleared only if this state is still current; if Close
                    // detached it or a newer Open replaced it, they are left alone.
                    if (ReferenceEquals(_state, state) == true)
                    {
                        _state = null;
                        _connectionThread = null;
                        Connected = false;
                    }
                }

                try
                {
                    if (timerToDispose != null)
                    {
                        timerToDispose.Dispose();
                    }
                }
                catch
                {
                }

                try
                {
                    if (runnerToDispose != null)
                    {
                        runnerToDispose.Dispose();
                    }
                }
                catch
                {
                }

                try
                {
                    // Only this thread disposes the token source; Close and Dispose just cancel
                    // it.
                    state.CancellationTokenSource.Dispose();
                }
                catch
                {
                }

                onConsole?.Invoke("Connection thread exiting");

                // onClosed is raised only after onOpened; RaiseClosedOnce skips it when Close has
                // already raised it or Dispose has blocked it.
                if (openedRaised == true)
                {
                    RaiseClosedOnce(state);
                }
            }
        }

        /// <summary>
        /// Creates the timer that pings an idle socket and aborts one that stays silent too long.
        /// </summary>
        private void StartSilenceWatchdog(ConnectionState state)
        {
            int silenceTimeoutSeconds = SilentSeconds;

            if (silenceTimeoutSeconds <= 0)
            {
                return;
            }

            onConsole?.Invoke("Starting silence watchdog | silence timeout: " + silenceTimeoutSeconds + " seconds");

            // The check period is a third of the limit but at least 5 s: 60 gives 20 s, 9 gives 5
            // s.
            int checkSeconds = Math.Max(5, silenceTimeoutSeconds / 3);

            SOLNOTECTimer timer = new SOLNOTECTimer(delegate
            {
                SilenceTimerCallback(state, silenceTimeoutSeconds);
            }, checkSeconds, true, false);

            lock (_syncRoot)
            {
                // Rechecked under the lock: if the thread has already cleaned up or Close
                // cancelled, the timer is disposed here because no cleanup would dispose it later.
                if (state.Runner == null || state.CancellationTokenSource.IsCancellationRequested == true)
                {
                    timer.Dispose();
                    return;
                }

                state.SilenceTimer = timer;
            }
        }

        /// <summary>
        /// Runs on the timer's thread and reads the runner fresh each time, because the connection
        /// thread may have cleared it.
        /// </summary>
        private void SilenceTimerCallback(ConnectionState state, int silenceTimeoutSeconds)
        {
            onConsole?.Invoke("SilenceTimerCallback() called");

            try
            {
                ConnectionRunner runner;

                lock (_syncRoot)
                {
                    runner = state.Runner;
                }

                if (runner == null || state.CancellationTokenSource.IsCancellationRequested == true)
                {
                    return;
                }

                // The tick difference is divided by 1000 into whole seconds, so 45,500 gives 45.
                long ageSeconds = (MonotonicTickCount64.Read() - runner.GetLastReceiveTickCount64()) / 1000L;

                // With SilentSeconds at 60, an idle time of 25 s sends a ping, 60 s or more
                // aborts, and below 20 s does nothing.
                if (ageSeconds >= silenceTimeoutSeconds)
                {
                    onConsole?.Invoke("Silence timeout exceeded | idle: " + ageSeconds + " seconds | aborting runner to force reconnect");

                    // The runner is aborted directly, with no close handshake and without taking
                    // _sendLock.
                    runner.Abort();
                }
                else if (ageSeconds >= Math.Max(5, silenceTimeoutSeconds / 3))
                {
                    runner.SendPing(SendTimeout > 0 ? SendTimeout : 10);
                }
            }
            catch (Exception ex)
            {
                // Failures here are only written to onConsole.
                onConsole?.Invoke("SilenceTimerCallback failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Decides which connect failures are retried; an AggregateException counts whatever it
        /// wraps.
        /// </summary>
        private static bool IsExpectedConnectionException(Exception ex)
        {
            if (ex is WebSocketException)
            {
                return true;
            }

            if (ex is OperationCanceledException)
            {
                return true;
            }

            if (ex is WebException)
            {
                return true;
            }

            if (ex is IOException)
            {
                return true;
            }

            if (ex is SocketException)
            {
                return true;
            }

            if (ex is AuthenticationException)
            {
                return true;
            }

            if (ex is AggregateException)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Joins the whole inner-exception chain, for example "outer | inner: middle | inner:
        /// root".
        /// </summary>
        private static string GetExceptionMessage(Exception ex)
        {
            StringBuilder sb = new StringBuilder(ex.Message);

            Exception inner = ex.InnerException;

            while (inner != null)
            {
                sb.Append(" | inner: " + inner.Message);
                inner = inner.InnerException;
            }

            return sb.ToString();
        }

        public void Send(string message)
        {
            // A null message is sent as an empty text frame.
            onConsole?.Invoke("Send string called | message: " + message);

            Send(Encoding.UTF8.GetBytes(message ?? string.Empty), false);
        }

        public void SendBytes(byte[] data)
        {
            onConsole?.Invoke("SendBytes called | bytes to send: " + (data == null ? 0 : data.Length));

            // A null array is sent as an empty binary frame.
            Send(data ?? new byte[0], true);
        }

        private void Send(byte[] data, bool binary)
        {
            ConnectionRunner runner;
            ConnectionState state;

            // State and runner are read together so the send and any abort refer to the same
            // connection.
            lock (_syncRoot)
            {
                state = _state;
                runner = state != null ? state.Runner : null;
            }

            string socketState = runner == null ? "null" : runner.GetSocketState();

            onConsole?.Invoke("Send() called | socket: " + socketState + " | bytes to send: " + data.Length + " | binary: " + binary);

            if (runner == null || runner.IsSocketOpen == false)
            {
                onConsole?.Invoke("Send skipped | socket is not connected");

                // Open is called again only when no thread exists at all; while a thread is still
                // connecting the data is dropped, not queued.
                if (state == null && _disposed == false && string.IsNullOrEmpty(_serverUrl) == false)
                {
                    Open();
                }

                return;
            }

            // Waits without a limit for the lock; the send itself is bounded by SendTimeout.
            _sendLock.Wait();

            try
            {
                if (binary == true)
                {
                    runner.SendBinary(data, SendTimeout > 0 ? SendTimeout : 10, state.CancellationTokenSource.Token);
                }
                else
                {
                    runner.SendText(data, SendTimeout > 0 ? SendTimeout : 10, state.CancellationTokenSource.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // Raised by a send timeout or by Close; AbortRunner does nothing when Close caused
                // it.
                onConsole?.Invoke("Send cancelled | closing socket to reconnect");

                AbortRunner(state, runner);
            }
            catch (Exception ex) when (ex is ObjectDisposedException || ex is IOException || ex is WebSocketException || ex is SocketException)
            {
                onConsole?.Invoke("Send failed | closing socket to reconnect | details: " + ex.Message);

                AbortRunner(state, runner);
            }
            catch (Exception ex)
            {
                // Other exceptions are reported but leave the socket open.
                onException?.Invoke("Send failed unexpectedly", ex);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private void AbortRunner(ConnectionState state, ConnectionRunner runner)
        {
            onConsole?.Invoke("AbortRunner() called | closing socket to trigger reconnect");

            // Starts as true so that if reading the flag throws, nothing is aborted.
            bool cancelled = true;

            try
            {
                cancelled = state.CancellationTokenSource.IsCancellationRequested;
            }
            catch
            {
            }

            if (cancelled == true)
            {
                return;
            }

            try
            {
                runner.Abort();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads frames one after another and dispatches each to onBytesReceived or else
        /// onMessageReceived, on the connection thread.
        /// </summary>
        private void ReceiveLoop(ConnectionState state)
        {
            onConsole?.Invoke("ReceiveLoop() called");

            ConnectionRunner runner;

            lock (_syncRoot)
            {
                runner = state.Runner;
            }

            if (runner == null)
            {
                return;
            }

            try
            {
                while (state.CancellationTokenSource.IsCancellationRequested == false && runner.IsSocketOpen == true)
                {
                    // A new stream per frame keeps payloads from running into each other.
                    using (MemoryStream payload = new MemoryStream())
                    {
                        string receiveErrorMessage;

                        onConsole?.Invoke("Waiting for incoming frame");

                        // A false return is only logged and the runner aborted; this path raises
                        // no onError.
                        if (runner.ReceivePayload(payload,
                                                  state.CancellationTokenSource.Token,
                                                  out receiveErrorMessage) == false)
                        {
                            onConsole?.Invoke("Receive payload failed: " + receiveErrorMessage);

                            runner.Abort();

                            return;
                        }

                        Action<byte[]> bytesReceived = onBytesReceived;

                        if (bytesReceived != null)
                        {
                            try
                            {
                                bytesReceived(payload.ToArray());
                            }
                            catch (Exception ex)
                            {
                                onException?.Invoke("onBytesReceived callback failed", ex);
                            }
                        }
                        else
                        {
                            // GetBuffer may be longer than the data, so only Length bytes are
                            // decoded; this avoids the copy that ToArray makes.
                            string message = Encoding.UTF8.GetString(payload.GetBuffer(), 0, (int)payload.Length);

                            try
                            {
                                onMessageReceived?.Invoke(message);
                            }
                            catch (Exception ex)
                            {
                                onException?.Invoke("onMessageReceived callback failed", ex);
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (state.CancellationTokenSource.IsCancellationRequested == true)
            {
            }
            catch (ObjectDisposedException) when (state.CancellationTokenSource.IsCancellationRequested == true)
            {
            }
            catch (Exception ex) when (ex is WebSocketException || ex is IOException || ex is ObjectDisposedException || ex is SocketException || ex is OperationCanceledException)
            {
                // Reached for network errors and for cancellations that Close did not cause; those
                // caused by Close or Dispose end in the two empty handlers above.
                if (state.CancellationTokenSource.IsCancellationRequested == true)
                {
                    return;
                }

                string errorMessage = GetExceptionMessage(ex);

                onConsole?.Invoke("Receive loop ended with exception: " + errorMessage + " | socket state: " + runner.GetSocketState());

                InvokeError("Receive exception " + errorMessage);
            }
        }

        /// <summary>
        /// Stops the current connection and, with reset set, arranges a reopen through _resetTimer
        /// unless the client is disposed.
        /// </summary>
        public void Close(bool reset = false)
        {
            onConsole?.Invoke("Close() called | reset: " + reset);

            try
            {
                ConnectionState state;
                Thread thread;

                // Detaching first means the thread's cleanup finds the state no longer current and
                // leaves the fields alone, and Open can start a new thread at once.
                lock (_syncRoot)
                {
                    state = _state;
                    thread = _connectionThread;

                    _state = null;
                    _connectionThread = null;
                }

                if (state != null)
                {
                    CloseState(state, thread);
                    Connected = false;
                    // Raised here even when the connection never opened, at most once per state.
                    RaiseClosedOnce(state);
                }

                if (reset == false || _disposed == true)
                {
                    return;
                }

                lock (_syncRoot)
                {
                    if (_resetTimer != null)
                    {
                        // Only the newest reset timer is kept; the earlier one is disposed first.
                        _resetTimer.Dispose();
                    }

                    _resetTimer = new SOLNOTECTimer(ResetTimerCallback, 1, false, false);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("Close() failed", ex);
            }
        }

        /// <summary>
        /// Runs the close handshake if it can, then cancels, aborts, and waits briefly for the
        /// thread; this order lets the handshake run on a live socket.
        /// </summary>
        private void CloseState(ConnectionState state, Thread thread)
        {
            ConnectionRunner runner;

            lock (_syncRoot)
            {
                runner = state.Runner;
            }

            // The handshake is skipped if the socket is not open or a send holds the lock for more
            // than 2 s.
            if (runner != null && runner.IsSocketOpen == true && _sendLock.Wait(TimeSpan.FromSeconds(2)))
            {
                try
                {
                    runner.CloseHandshake();
                }
                catch
                {
                }
                finally
                {
                    _sendLock.Release();
                }
            }

            try
            {
                // Cancelling ends the retry wait and the receive loop's checks of the token.
                state.CancellationTokenSource.Cancel();
            }
            catch
            {
            }

            try
            {
                if (runner != null)
                {
                    runner.Abort();
                }
            }
            catch
            {
            }

            // Close can run on the connection thread itself, for example from onMessageReceived;
            // Join there would only wait out the 3 s.
            if (thread != null && ReferenceEquals(thread, Thread.CurrentThread) == false)
            {
                if (thread.Join(TimeSpan.FromSeconds(3)) == false)
                {
                    onConsole?.Invoke("Connection thread did not exit within timeout");
                }
            }
        }

        /// <summary>
        /// Clears the state's runner only if it is still this one, but always disposes the given
        /// runner.
        /// </summary>
        private void ClearRunner(ConnectionState state, ConnectionRunner runner)
        {
            lock (_syncRoot)
            {
                if (ReferenceEquals(state.Runner, runner) == true)
                {
                    state.Runner = null;
                }
            }

            try
            {
                runner.Dispose();
            }
            catch
            {
            }
        }

        private void RaiseClosedOnce(ConnectionState state)
        {
            // Only the first caller sees 0, so Close and the thread's cleanup cannot both raise
            // onClosed.
            if (Interlocked.Exchange(ref state.ClosedRaised, 1) != 0)
            {
                return;
            }

            InvokeNoThrow(onClosed, "onClosed callback failed");
        }

        /// <summary>
        /// Calls onError and reports a throwing handler through onException.
        /// </summary>
        private void InvokeError(string errorMessage)
        {
            try
            {
                if (onError != null)
                {
                    onError(errorMessage);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("onError callback failed", ex);
            }
        }

        /// <summary>
        /// Shared guard for parameterless callbacks such as onOpened and onClosed.
        /// </summary>
        private void InvokeNoThrow(Action callback, string errorMessage)
        {
            if (callback == null)
            {
                return;
            }

            try
            {
                callback();
            }
            catch (Exception ex)
            {
                onException?.Invoke(errorMessage, ex);
            }
        }

        public void Dispose()
        {
            if (_disposed == true)
            {
                return;
            }

            // Set before the teardown so reset timers and Send no longer call Open.
            _disposed = true;

            onConsole?.Invoke("Dispose() called");

            try
            {
                ConnectionState state;
                Thread thread;

                lock (_syncRoot)
                {
                    if (_resetTimer != null)
                    {
                        _resetTimer.Dispose();
                        _resetTimer = null;
                    }

                    state = _state;
                    thread = _connectionThread;
                    _state = null;
                    _connectionThread = null;
                }

                if (state != null)
                {
                    // Marking the state as closed first means Dispose raises no onClosed, either
                    // here or from the thread's cleanup.
                    Interlocked.Exchange(ref state.ClosedRaised, 1);
                    CloseState(state, thread);
                }

                Connected = false;
            }
            catch (Exception ex)
            {
                onException?.Invoke("Dispose() called", ex);
            }
        }

        /// <summary>
        /// Reopens after Close(true), unless Dispose ran in the meantime.
        /// </summary>
        private void ResetTimerCallback()
        {
            onConsole?.Invoke("ResetTimerCallback() called");

            if (_disposed == false)
            {
                Open();
            }
        }

        /// <summary>
        /// Holds everything that belongs to one connection thread; a new instance is made for each
        /// Open.
        /// </summary>
        private sealed class ConnectionState
        {
            /// <summary>
            /// Cancelled by CloseState and disposed only by the thread's own cleanup.
            /// </summary>
            public readonly CancellationTokenSource CancellationTokenSource = new CancellationTokenSource();
            public ConnectionRunner Runner;
            /// <summary>
            /// 0 until onClosed has been handled; an int so Interlocked.Exchange can set it.
            /// </summary>
            public int ClosedRaised;
            /// <summary>
            /// Watchdog timer of this connection, disposed by the thread's cleanup.
            /// </summary>
            public SOLNOTECTimer SilenceTimer;
        }
    }
}
