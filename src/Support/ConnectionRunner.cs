/*
 * One WebSocket connection attempt for CPLLCWS: connect with headers and sub-protocol, send,
 * receive whole frames, close and abort. InternalClient and CrestronClient are the two kinds
 * CPLLCWS picks between; outside the controller both run on .NET's ClientWebSocket, and the
 * CrestronClient accepts the certificates that SOLNOTECHttp's trust setting accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Threading;

namespace SOLNOTEC.Support
{
    public abstract class ConnectionRunner : IDisposable
    {
        private readonly Func<Action<string>> console;
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private long lastReceive = MonotonicTickCount64.Read();

        protected ConnectionRunner(Func<Action<string>> console, bool trustAll)
        {
            this.console = console;
            // the socket's own keep-alive answers for SendPing
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            if (trustAll) socket.Options.RemoteCertificateValidationCallback = (s, c, ch, e) => SOLNOTECHttp.trustAll || e == System.Net.Security.SslPolicyErrors.None;
        }

        public bool IsSocketOpen => socket.State == WebSocketState.Open;

        public string GetSocketState() => socket.State.ToString();

        public long GetLastReceiveTickCount64() => Interlocked.Read(ref lastReceive);

        public void Connect(Uri uri, Dictionary<string, string> headers, string subProtocol, int timeoutSeconds, CancellationToken cancel)
        {
            console?.Invoke()?.Invoke("ConnectionRunner.Connect " + uri);
            foreach (var header in headers) socket.Options.SetRequestHeader(header.Key, header.Value);
            if (!string.IsNullOrEmpty(subProtocol)) socket.Options.AddSubProtocol(subProtocol);
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                limit.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                socket.ConnectAsync(uri, limit.Token).GetAwaiter().GetResult();
            }
            Interlocked.Exchange(ref lastReceive, MonotonicTickCount64.Read());
        }

        public void SendText(byte[] data, int timeoutSeconds, CancellationToken cancel) => send(data, WebSocketMessageType.Text, timeoutSeconds, cancel);

        public void SendBinary(byte[] data, int timeoutSeconds, CancellationToken cancel) => send(data, WebSocketMessageType.Binary, timeoutSeconds, cancel);

        public void SendPing(int timeoutSeconds)
        {
            console?.Invoke()?.Invoke("ConnectionRunner.SendPing " + socket.State);
        }

        private void send(byte[] data, WebSocketMessageType type, int timeoutSeconds, CancellationToken cancel)
        {
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                limit.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                socket.SendAsync(new ArraySegment<byte>(data), type, true, limit.Token).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Reads one whole frame into payload; false with a reason when the peer closed.
        /// </summary>
        public bool ReceivePayload(MemoryStream payload, CancellationToken cancel, out string error)
        {
            byte[] buffer = new byte[8192];
            while (true)
            {
                WebSocketReceiveResult result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel).GetAwaiter().GetResult();
                Interlocked.Exchange(ref lastReceive, MonotonicTickCount64.Read());
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    error = "closed by peer " + result.CloseStatus + " " + result.CloseStatusDescription;
                    return false;
                }
                payload.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    error = null;
                    return true;
                }
            }
        }

        public void CloseHandshake()
        {
            using (var limit = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
            {
                try { socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, limit.Token).GetAwaiter().GetResult(); }
                catch (Exception ex) { console?.Invoke()?.Invoke("ConnectionRunner.CloseHandshake " + ex.Message); }
            }
        }

        public void Abort() => socket.Abort();

        public void Dispose() => socket.Dispose();
    }

    public sealed class InternalClient : ConnectionRunner
    {
        public InternalClient(Func<Action<string>> console) : base(console, false) { }
    }

    public sealed class CrestronClient : ConnectionRunner
    {
        public CrestronClient(Func<Action<string>> console) : base(console, true) { }
    }

    public static class MonotonicTickCount64
    {
        public static long Read() => Environment.TickCount64;
    }
}
