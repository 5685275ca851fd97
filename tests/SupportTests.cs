// The shared support the jobs rest on: the flag file and the folder watcher, a held button, the
// web servers and the web socket, the gateway's address rules, MD5, JSON and the logger.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;

namespace Tests
{
    public class SupportTests : IDisposable
    {
        /// <summary>
        /// A fresh temporary folder for each test, removed recursively with its contents in
        /// Dispose.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("solnotec-test-").FullName;

        public void Dispose() { Directory.Delete(folder, true); }

        /// <summary>
        /// Waits up to five seconds by default and returns whether the condition came true.
        /// </summary>
        private static bool Within(Func<bool> done, int milliseconds = 5000) { return SpinWait.SpinUntil(done, milliseconds); }

        [Fact]
        public void TheFileFlagFollowsItsFile()
        {
            var changes = new ConcurrentQueue<bool>();
            using var flag = new SOLNOTECFileFlag(folder, "Pause.flag") { onChanged = on => changes.Enqueue(on) };
            flag.Start();
            Assert.False(flag.isSet);

            File.WriteAllText(Path.Combine(folder, "Pause.flag"), "");
            Assert.True(Within(() => flag.isSet));
            File.Delete(Path.Combine(folder, "Pause.flag"));
            Assert.True(Within(() => !flag.isSet));
            // Distinct folds repeated notifications of the same state; the first true must come
            // before the first false.
            Assert.Equal(new[] { true, false }, changes.Distinct());
        }

        [Fact]
        public void TheWatcherReportsMatchingFilesByTheirPathInItsFolder()
        {
            var events = new ConcurrentQueue<SOLNOTECFileEvent>();
            // The folder is given with a trailing slash; paths come back relative to it with '/'
            // separators, subfolders included.
            using var watcher = new SOLNOTECFileWatcher(folder + "/", "*.txt") { onEvent = change => events.Enqueue(change) };
            Assert.True(watcher.Start());

            // The .log file lies outside the "*.txt" pattern and must never be reported.
            File.WriteAllText(Path.Combine(folder, "notes.log"), "skipped");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "one");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "inner.txt"), "two");

            // On failure the message lists every event received.
            Assert.True(Within(() => events.Any(e => e.relativePath == "sub/inner.txt")), string.Join(", ", events));
            Assert.Contains(events, e => e.change == SOLNOTECFileChange.Created && e.relativePath == "notes.txt");
            Assert.DoesNotContain(events, e => e.name == "notes.log");
        }

        [Fact]
        public void AHeldButtonRepeatsUntilReleasedOrItsLimit()
        {
            var repeats = 0;
            using (var hold = new SOLNOTECHold { intervalMs = 40 })
            {
                hold.start(() => Interlocked.Increment(ref repeats));
                Assert.True(Within(() => repeats >= 2));
                hold.stop();
                // After stop, the count must not move during 200 ms, five intervals of 40 ms.
                var released = repeats;
                Thread.Sleep(200);
                Assert.Equal(released, repeats);
                Assert.False(hold.isHeld);
            }

            repeats = 0;
            // With maxRepeats at 3, the hold must end by itself and clear isHeld.
            using (var hold = new SOLNOTECHold { intervalMs = 20, maxRepeats = 3 })
            {
                hold.start(() => Interlocked.Increment(ref repeats));
                Assert.True(Within(() => !hold.isHeld), "the hold never ended by itself");
                // A further 100 ms, five intervals, proves no fourth repeat follows.
                Thread.Sleep(100);
                Assert.Equal(3, repeats);
            }
        }

        [Fact]
        public void TheCwsAnswersRequestsAndRefusesASecondServerOnItsPort()
        {
            const string url = "http://127.0.0.1:18090/test/";
            using var http = new HttpClient();
            using (var cws = new SOLNOTECHttpCws())
            {
                // A returned pair is the body and content type; null gives 404 Not Found and an
                // exception gives 500.
                cws.onRespondBody = (path, body) =>
                {
                    if (path.EndsWith("fail")) throw new InvalidOperationException("no answer");
                    // The path arrives without a leading slash, as "test/press".
                    return path.EndsWith("press") ? Tuple.Create(Encoding.UTF8.GetBytes("got " + path + " " + body), "text/plain") : null;
                };
                Assert.True(cws.Link(url));
                var answer = http.PostAsync(url + "press", new StringContent("button=1")).Result;
                Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                Assert.Equal("got test/press button=1", answer.Content.ReadAsStringAsync().Result);
                Assert.Equal(HttpStatusCode.NotFound, http.GetAsync(url + "other").Result.StatusCode);
                Assert.Equal(HttpStatusCode.InternalServerError, http.GetAsync(url + "fail").Result.StatusCode);
            }

            // A port that something else holds is taken for another instance of the service.
            var holder = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 18092);
            // Holding the port makes the next Link fail as a duplicate.
            holder.Start();
            try
            {
                var duplicate = false;
                using var second = new SOLNOTECHttpCws { onDuplicate = () => duplicate = true };
                Assert.False(second.Link("http://127.0.0.1:18092/test/"));
                Assert.True(duplicate);
            }
            finally { holder.Stop(); }

            // Without a responder, a posted body is handed on, its line breaks removed when asked.
            var requests = new ConcurrentQueue<string>();
            // Each carriage return and line feed becomes a space, so "a\r\nb" arrives as "a  b"
            // with two spaces.
            using (var cws = new SOLNOTECHttpCws { RemoveCRLF = true, onRequest = (path, body) => requests.Enqueue(path + ": " + body) })
            {
                Assert.True(cws.Link(url));
                Assert.Equal(HttpStatusCode.OK, http.PostAsync(url + "note", new StringContent("a\r\nb")).Result.StatusCode);
                Assert.True(Within(() => requests.Count > 0));
                Assert.Equal("test/note: a  b", requests.Single());
            }
        }

        [Fact]
        public void TheWebSocketExchangesMessages()
        {
            using var server = new EchoServer("http://127.0.0.1:18091/");
            using var ws = new CPLLCWS();
            var received = new ConcurrentQueue<string>();
            // Sent from onOpened, so "hello" goes out only once the connection is open.
            ws.onOpened = () => ws.Send("hello");
            ws.onMessageReceived = text => received.Enqueue(text);
            // Link refuses the http scheme and accepts ws.
            Assert.False(ws.Link("http://127.0.0.1:18091/"));
            Assert.True(ws.Link("ws://127.0.0.1:18091/"));
            ws.Open();
            Assert.True(Within(() => received.Count > 0));
            Assert.Equal("echo hello", received.Single());
            Assert.True(ws.Connected);
        }

        // A web-socket server on 127.0.0.1 that echoes every text it receives.
        private sealed class EchoServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();

            public EchoServer(string prefix)
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                new Thread(serve) { IsBackground = true }.Start();
            }

            private void serve()
            {
                try
                {
                    // Accepts a single connection and serves only that one client.
                    var socket = listener.GetContext().AcceptWebSocketAsync(null).Result.WebSocket;
                    var buffer = new byte[4096];
                    while (socket.State == WebSocketState.Open)
                    {
                        var got = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                        // Ends at the client's close; exceptions, such as those when the listener
                        // closes, are swallowed.
                        if (got.MessageType == WebSocketMessageType.Close) break;
                        var text = Encoding.UTF8.GetBytes("echo " + Encoding.UTF8.GetString(buffer, 0, got.Count));
                        socket.SendAsync(new ArraySegment<byte>(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                    }
                }
                catch (Exception) { }
            }

            public void Dispose() { listener.Close(); }
        }

        [Fact]
        public void TheGatewayAddressIsTakenFromWhatWasPasted()
        {
            // clean trims spaces and drops scheme and path, whatever the scheme's case, but keeps
            // a port.
            Assert.Equal("10.0.0.5:8443", SOLNOTECEnphase.clean(" https://10.0.0.5:8443/home "));
            Assert.Equal("gateway.local", SOLNOTECEnphase.clean("HTTP://gateway.local"));
            // Port 443 is left out of the URL; any other port is written out.
            Assert.Equal("https://gateway.local/", SOLNOTECEnphase.baseUrl("https", "gateway.local", 443));
            Assert.Equal("https://gateway.local:18443/", SOLNOTECEnphase.baseUrl("https", "gateway.local", 18443));
            // "D7.6.175" gives 7; a string without a version gives 0.
            Assert.Equal(7, SOLNOTECEnphase.firmwareMajor("D7.6.175"));
            Assert.Equal(0, SOLNOTECEnphase.firmwareMajor("unknown"));
        }

        [Fact]
        public void Md5AndJsonReadTheirInput()
        {
            // Lower-case hex by default; passing true gives upper case.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", CPLLCMD5.computeHex("abc"));
            Assert.Equal("D41D8CD98F00B204E9800998ECF8427E", CPLLCMD5.computeHex("", true));
            var large = new string('x', 1000);
            // A 1000-character input, far beyond one 64-byte block, is checked against .NET's MD5
            // of its UTF-8 bytes.
            Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(large))), CPLLCMD5.computeHex(large));

            var reading = SOLNOTECJson.parse("{\"production\":[{\"wNow\":\"2100.5\",\"active\":\"yes\",\"count\":2.5}]}");
            // A numeric string is read as a number, but with true it is not accepted and null
            // comes back.
            Assert.Equal(2100.5, SOLNOTECJson.number(SOLNOTECJson.get(reading, "production", "0", "wNow")));
            Assert.Null(SOLNOTECJson.number(SOLNOTECJson.get(reading, "production", "0", "wNow"), true));
            // 2.5 gives 3, so whole does not round to even, which would give 2.
            Assert.Equal(3L, SOLNOTECJson.whole(SOLNOTECJson.get(reading, "production", "0", "count")));
            Assert.True(SOLNOTECJson.flag(SOLNOTECJson.get(reading, "production", "0", "active")));
            // A missing array index gives null instead of throwing.
            Assert.Null(SOLNOTECJson.get(reading, "production", "1", "wNow"));
            Assert.Null(SOLNOTECJson.parse("{not json"));
        }

        [Fact]
        public void TheLoggerWritesAFileOnlyWhileFileLoggingIsOn()
        {
            // The logger writes to "logs" under the current directory, so that is moved to the
            // temporary folder and restored in finally.
            var was = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            try
            {
                var shown = new ConcurrentQueue<string>();
                var logger = new SOLNOTECLogger { displayMessage = text => shown.Enqueue(text) };
                logger.Start();
                logger.Log("not kept");
                Assert.True(Within(() => shown.Count == 1));
                logger.Stop();
                Assert.False(SOLNOTECLogger.isFileLogging);
                Assert.False(Directory.Exists("logs") && Directory.GetFiles("logs").Length > 0);

                // Turning file logging on reports success and records since when it has been on.
                Assert.True(SOLNOTECLogger.setFileLogging(true));
                Assert.True(SOLNOTECLogger.isFileLogging);
                Assert.NotNull(SOLNOTECLogger.fileLoggingSince);
                logger = new SOLNOTECLogger { displayMessage = text => shown.Enqueue(text) };
                logger.Start();
                logger.Log("first line");
                Assert.True(Within(() => shown.Count == 2));
                logger.Stop();
                var written = Directory.GetFiles("logs").Select(File.ReadAllText);
                Assert.Contains("first line", string.Concat(written));
                // The line logged before file logging was on must not appear in any written file.
                Assert.DoesNotContain("not kept", string.Concat(written));
            }
            finally { Directory.SetCurrentDirectory(was); }
        }
    }
}
