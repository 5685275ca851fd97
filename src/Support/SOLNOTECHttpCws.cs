using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Tp = System.Tuple<byte[], string>;

namespace SOLNOTEC.Support
{
    public class SOLNOTECHttpCws : IDisposable
    {
        //-----------------------------------------------------------------
        // Callbacks
        //-----------------------------------------------------------------
        public Action<string> onConsole;                  // text to the console log
        public Action<string, Exception> onException;     // (context, exception)
        public Action onDuplicate;                        // another instance already holds this port/path
        public Action<string> onReceived;                 // every body received, exactly as delivered
        public Action<string> onUrl;                      // the requested path, exactly as received
        public Action<string, string> onRequest;          // (path, body) - an accepted request
        public Func<string, Tp> onRespond;                // turns a request path into a response body
        public Func<string, string, Tp> onRespondBody;    // (path, body) - turns a request into a response body

        private const string RetryPath = "retry";

        private HttpListener http;
        private PCQueue<Tuple<string, string>> queue;
        private Thread loopThread;
        private readonly object gate = new object();

        public bool IsSupported => HttpListener.IsSupported;
        public bool IsListening
        {
            get
            {
                HttpListener l = http;
                try { return l != null && l.IsListening; } catch { return false; }
            }
        }

        //-----------------------------------------------------------------
        // Settings
        //-----------------------------------------------------------------
        //
        // RemoveCRLF replaces every newline and carriage return in a request body with a
        // space as it is read.
        //
        // ReadTimeout is how long, in seconds, the body may take to arrive once a request
        // has connected. The default is ten.
        public bool RemoveCRLF { get; set; }
        public int ReadTimeout { get; set; } = 10;

        //*************************************************************************
        public bool Link(string url)
        {
            onConsole?.Invoke("cws linking " + url);
            UnLink();

            HttpListener listener = null;
            PCQueue<Tuple<string, string>> worker = null;

            try
            {
                listener = new HttpListener();
                listener.Prefixes.Add(url);
                // Start() is what binds the port, and it is the call that reports a port
                // something else already holds.
                listener.Start();
                onConsole?.Invoke("cws listening " + url);
                worker = new PCQueue<Tuple<string, string>>("cws dispatch", ThreadPriority.Normal, 100);
                worker.onDequeued += OnDequeued;
                worker.onException += (ctx, ex) => onException?.Invoke(ctx, ex);

                Thread thread = new Thread(() => Loop(listener, worker)) { IsBackground = true, Name = "cws " + url };
                lock (gate)
                {
                    http = listener;
                    queue = worker;
                    loopThread = thread;
                }
                thread.Start();
                return true;
            }
            catch (HttpListenerException hlex)
            {
                Cleanup(listener, worker);

                // If the Os refuses with "port in use" that likely means the same cws is running
                // elsewhere so the second one should not keep retrying.
                if (IsPortBusy(hlex)) { onConsole?.Invoke(string.Format("cws {0} refused - error {1}: {2}", url, hlex.ErrorCode, hlex.Message)); onDuplicate?.Invoke(); }
                else { onException?.Invoke("cws link", hlex); }
            }
            catch (Exception ex) { Cleanup(listener, worker); onException?.Invoke("cws link", ex); }
            return false;
        }

        // The errors treated as "another instance is running".
        //   183 - ERROR_ALREADY_EXISTS, the URL is already registered.
        //    32 - ERROR_SHARING_VIOLATION.
        // The message is checked as well, for an error code that is mapped differently.
        private static bool IsPortBusy(HttpListenerException e)
        {
            if (e.ErrorCode == 183 || e.ErrorCode == 32) { return true; }
            string text = e.Message ?? string.Empty;
            return text.IndexOf("already", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("in use", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("access denied", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Releases one half-made set: the listener and its queue.
        private static void Cleanup(HttpListener listener, PCQueue<Tuple<string, string>> worker)
        {
            try { if (listener != null && listener.IsListening) { listener.Stop(); } } catch { }
            try { listener?.Close(); } catch { }
            try { worker?.Dispose(); } catch { }
        }

        public void Dispose()
        {
            UnLink();
        }

        //*************************************************************************
        // Always leaves this instance holding nothing, whatever it is holding now.
        public void UnLink()
        {
            HttpListener listener;
            PCQueue<Tuple<string, string>> worker;
            Thread thread;

            lock (gate)
            {
                listener = http; worker = queue; thread = loopThread;
                http = null; queue = null; loopThread = null;
            }
            if (listener == null && worker == null && thread == null) { return; }

            try
            {
                onConsole?.Invoke("cws unlinking");
                try { if (listener != null && listener.IsListening) { listener.Stop(); } } catch { }
                try { listener?.Close(); } catch { }

                // The loop is given a moment to notice and leave before the worker goes.
                if (thread != null && thread != Thread.CurrentThread && !thread.Join(TimeSpan.FromSeconds(3)))
                {
                    onConsole?.Invoke("cws loop did not stop in time");
                }

                worker?.Dispose();
            }
            catch (Exception ex) { onException?.Invoke("cws unlinking", ex); }
        }

        private void OnDequeued(Tuple<string, string> item)
        {
            onConsole?.Invoke("cws dispatch " + item?.Item1);
            if (item == null) { return; }

            // The queue drainer is the one thread that hands bodies to the owner, so
            // onReceived is strictly sequential.
            if (item.Item2 != null)
            {
                try { onReceived?.Invoke(item.Item2); }
                catch (Exception ex) { onException?.Invoke("cws received", ex); }
            }

            if (item.Item1 == RetryPath) { return; }

            try { onRequest?.Invoke(item.Item1, item.Item2 ?? string.Empty); }
            catch (Exception ex) { onException?.Invoke("cws request", ex); }
        }

        private void Respond(HttpListenerContext c, string body, Func<Tp> onRespond, string path)
        {
            onConsole?.Invoke("cws responding to " + body);
            try
            {
                Tp rsp;
                try { rsp = onRespond(); }
                catch (Exception ex) { onException?.Invoke("cws respond " + path, ex); c.Response.StatusCode = 500; return; }

                if (rsp == null || rsp.Item1 == null) { c.Response.StatusCode = 404; return; }

                int len = rsp.Item1.Length;
                c.Response.StatusCode = 200;
                c.Response.ContentType = rsp.Item2 ?? "text/plain";
                c.Response.ContentLength64 = len;
                c.Response.Headers["Access-Control-Allow-Origin"] = "*";
                c.Response.OutputStream.Write(rsp.Item1, 0, len);
                onConsole?.Invoke(string.Format("cws responded to {0} - {1} bytes", body, len));
            }
            catch (Exception ex) { onException?.Invoke("cws respond", ex); }
            finally { try { c.Response.Close(); } catch { } }
        }

        //-----------------------------------------------------------------
        // Request body
        //-----------------------------------------------------------------
        //
        // Returns null when the body does not arrive within ReadTimeout; the response
        // has then already been aborted.
        private string ReadBody(HttpListenerContext c, bool removeCRLF)
        {
            onConsole?.Invoke("cws reading request body");
            int timeout = ReadTimeout > 0 ? ReadTimeout : 10;
            StreamReader sr = new StreamReader(c.Request.InputStream, c.Request.ContentEncoding ?? Encoding.UTF8);
            Task<string> read = sr.ReadToEndAsync();

            // A timeout that abandons the read, rather than waiting on it: a client that
            // sends its headers and then goes quiet cannot be allowed to hold the service.
            if (!read.Wait(TimeSpan.FromSeconds(timeout)))
            {
                onConsole?.Invoke(string.Format("cws request body not received within {0}s - aborting request", timeout));
                read.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                try { c.Response.Abort(); } catch { }
                return null;
            }

            string body = read.GetAwaiter().GetResult();
            sr.Dispose();

            if (removeCRLF) { body = body.Replace('\n', ' ').Replace('\r', ' '); }
            onConsole?.Invoke("cws request body:\n" + body + "\n");
            return body;
        }

        //*************************************************************************
        // Takes requests from the listener until it stops listening.
        private void Loop(HttpListener listener, PCQueue<Tuple<string, string>> worker)
        {
            onConsole?.Invoke("cws loop entered");
            try
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx = null;
                    try
                    {
                        ctx = listener.GetContext();
                        string raw = ctx.Request.RawUrl ?? "/";
                        string path = raw.StartsWith("/") ? raw.Substring(1) : raw;
                        bool probe = (raw == "/");
                        Func<string, Tp> respond;

                        // onRespond is honoured whenever it is assigned.
                        if ((respond = onRespond) != null)
                        {
                            HttpListenerContext c = ctx; ctx = null;
                            ThreadPool.QueueUserWorkItem(_ => Respond(c, null, () => respond(path), path));
                            continue;
                        }

                        // The body or no body, handed over together with the path.
                        Func<string, string, Tp> respondBody;
                        if ((respondBody = onRespondBody) != null)
                        {
                            string body = string.Empty;
                            if (ctx.Request.HasEntityBody)
                            {
                                body = ReadBody(ctx, false);
                                if (body == null) { ctx = null; continue; }
                            }
                            HttpListenerContext c = ctx; ctx = null;
                            ThreadPool.QueueUserWorkItem(_ => Respond(c, body, () => respondBody(path, body), path));
                            continue;
                        }

                        // The path is handed to the owner before anything else happens
                        // with the request. This is a notification only.
                        if (!probe) { try { onUrl?.Invoke(path); } catch (Exception ex) { onException?.Invoke("cws origin", ex); } }

                        string body2 = null;
                        if (ctx.Request.HasEntityBody)
                        {
                            body2 = ReadBody(ctx, RemoveCRLF);
                            if (body2 == null) { ctx = null; continue; }   // timed out; response already aborted
                        }

                        if (body2 != null || (!probe && onRequest != null))
                        {
                            if (!worker.TryEnqueue(Tuple.Create(path, body2)))
                            {
                                onConsole?.Invoke("cws dispatch queue is full");
                            }
                        }
                        ctx.Response.StatusCode = 200;
                        ctx.Response.StatusDescription = "OK";
                    }
                    // Once the listener no longer listens the cws is stopping, and these
                    // leave the loop rather than being reported.
                    catch (HttpListenerException) when (!listener.IsListening) { break; }
                    catch (InvalidOperationException) when (!listener.IsListening) { break; }
                    catch (ObjectDisposedException) when (!listener.IsListening) { break; }
                    catch (Exception ex)
                    {
                        onException?.Invoke("cws loop", ex);
                        if (ctx == null) { Thread.Sleep(250); }
                        else { try { ctx.Response.StatusCode = 500; } catch { } }
                    }
                    finally
                    {
                        // Exactly one Close per context; a context handed over or aborted
                        // has already been set to null.
                        if (ctx != null) { try { ctx.Response.Close(); } catch { } }
                    }
                }
            }
            finally
            {
                onConsole?.Invoke("cws loop exited");
            }
        }
    }
}
