using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECLogger
    {
        public static long maxFileBytes = 1024 * 1024 * 10;
        public static int keepFiles = 3;
        public const string cEnableFlag = "EnableLogging.flag";

        public Action<string> displayMessage;

        PCQueue<string> queue;
        SOLNOTECFileFlag fileFlag;
        volatile FileInfo log;
        long count;
        readonly object gate = new object();

        public SOLNOTECLogger() { Reset(); }

        public void Log(string message) { queue?.TryEnqueue(message); }

        // Stands the logger up: the queue that writes the messages, and the watch on
        // the flag that switches file logging.
        public void Start()
        {
            lock (gate)
            {
                if (queue != null) { return; }
                PCQueue<string> q = new PCQueue<string>("logger", ThreadPriority.Lowest, 100);
                q.onDequeued += SendMessage;
                queue = q;

                fileFlag = new SOLNOTECFileFlag("Logging", cEnableFlag);
                fileFlag.onChanged = DidChangeLogging;
                fileFlag.Start();
            }
        }

        // Takes the queue and the flag watch down.
        public void Stop()
        {
            lock (gate)
            {
                PCQueue<string> q = queue; queue = null;
                q?.Dispose();
                fileFlag?.Dispose(); fileFlag = null;
                log = null;
            }
        }

        // Opens a fresh log. A failure anywhere in here - a read-only directory, a
        // path too long, a storage full condition - leaves the log unset, so writing
        // silently stops while displayMessage keeps everything flowing.
        public void Reset()
        {
            try
            {
                if (!isFileLogging) { log = null; return; }

                Directory.CreateDirectory("logs");

                string full = Assembly.GetExecutingAssembly().GetName().Name;
                PruneLogs(full);

                count = 0;
                log = new FileInfo(String.Format("{0}/{1}.log.{2:00 hh''mm''ss dd'-'MM'-'yyyy}", "logs", full, DateTime.Now));
            }
            catch (Exception) { log = null; }
        }

        //-----------------------------------------------------------------
        // Are we logging to a file?
        //-----------------------------------------------------------------
        public static bool isFileLogging { get { try { return SOLNOTECFile.Exists("Logging", cEnableFlag); } catch (Exception) { return false; } } }

        // Sets or clears the flag that switches file logging.
        public static bool setFileLogging(bool on)
        {
            try { SOLNOTECFile.SetFlag("Logging", cEnableFlag, on); return true; }
            catch (Exception) { return false; }
        }

        // When the flag was last written, or null when it does not exist.
        public static DateTime? fileLoggingSince
        {
            get { try { FileInfo f = new FileInfo(Path.Combine("Logging", cEnableFlag)); return f.Exists ? f.LastWriteTime : (DateTime?)null; } catch (Exception) { return null; } }
        }

        //-----------------------------------------------------------------
        // Removes all but the newest log files of this name
        //-----------------------------------------------------------------
        static void PruneLogs(string name)
        {
            try
            {
                foreach (FileInfo file in Enumerable.OrderByDescending(new DirectoryInfo("logs").GetFiles(name + ".log.*"), f => f.FullName).Skip(Math.Max(keepFiles - 1, 0)))
                    file.Delete();
            }
            catch (Exception) { }
        }

        //-----------------------------------------------------------------
        // Here we come when the flag changes
        //-----------------------------------------------------------------
        void DidChangeLogging(bool on)
        {
            Reset();
        }

        void SendMessage(string message)
        {
            FileInfo file = log;
            if (file != null)
            {
                try
                {
                    bool full = (count + message.Length + 2) >= maxFileBytes;
                    using (StreamWriter w = file.AppendText()) { w.WriteLine(full ? String.Format("{0}\n<<< Log file limit of {1} bytes reached >>>", message, maxFileBytes) : message); }
                    count += message.Length + 2;
                    if (full) { log = null; }         // file logging stops until the next Reset
                }
                catch (Exception) { }
            }
            displayMessage?.Invoke(message);
        }
    }
}
