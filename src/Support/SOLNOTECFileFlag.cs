/*
 * Turns the presence of one named file in one folder into a boolean flag with a change callback.
 * Start creates the folder, builds a non-recursive watcher filtered to that file name and routes
 * its created, deleted and lost callbacks into flagDeleted. It then checks the disk once.
 * flagDeleted stores the value and raises onChanged only when it flips, and Dispose sets the
 * stopping flag first so late watcher callbacks are ignored.
 */
using System;

namespace SOLNOTEC.Support
{
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<bool> onChanged;
        private bool _isSet;
        private readonly object _lock = new object();
        private readonly string _directory;
        private readonly string _fileName;
        
        private SOLNOTECFileWatcher _watcher;
        private bool _stopping;
        
        public SOLNOTECFileFlag(string directory, string fileName)
        {
            _directory = directory;
            _fileName = fileName;
        }

        public bool isSet => _isSet;
        private void setIsSet(bool b) => _isSet = b;

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECFileFlag.Dispose" + _directory + _fileName);
            
            _stopping = true;
            
            try { _watcher?.Dispose(); _watcher = null; }
            catch (Exception e) { this.onException?.Invoke("SOLNOTECFileFlag.Dispose", e); }
        }

        public void Start()
        {
            onConsole?.Invoke("SOLNOTECFileFlag.Start" + _directory + _fileName);
            
            try
            {
                // Make sure the directory exists to watch
                SOLNOTECFile.EnsureDirectory(_directory);
                
                // Watch the folder
                _watcher = new SOLNOTECFileWatcher(_directory, _fileName, false);
                // Each assignment picks the setIsSet or flagDeleted overload whose parameters
                // match that callback's delegate type. The watcher's log and error text pass
                // straight through, created maps to true, deleted to false, and a lost watcher to
                // a fresh disk check.
                _watcher.onConsole = setIsSet;
                _watcher.onException = setIsSet;
                _watcher.onCreated = setIsSet;
                _watcher.onDeleted = flagDeleted;
                _watcher.onLost = setIsSet;
                _watcher.Start();
                
                // Check now
                flagDeleted(SOLNOTECFile.Exists(_directory, _fileName));
            }
            catch (Exception e)
            {
                this.onException?.Invoke("SOLNOTECFileFlag.Start", e);
            }
        }

        private void flagDeleted(bool b)
        {
            onConsole?.Invoke($"SOLNOTECFileFlag.flagDeleted {_directory}{_fileName} {b}");
            
            if (_stopping) return;
            
            lock (_lock)
            {
                // Only flips raise onChanged, and the flag starts false. A file that is absent at
                // Start therefore raises nothing, while one that is present raises
                // onChanged(true).
                if (b == isSet) return;
                setIsSet(b);
            }

            try
            {
                // The handler runs after _lock is released, so it does not hold up other watcher
                // callbacks.
                onChanged?.Invoke(b);
            }
            catch (Exception e)
            {
                this.onException?.Invoke("SOLNOTECFileFlag.flagDeleted", e);
            }
        }
        private void setIsSet(string b) => this.onConsole?.Invoke(b);
        private void setIsSet(string b, Exception d) => this.onException?.Invoke(b, d);
        private void setIsSet(SOLNOTECFileEvent b) => flagDeleted(true);
        private void flagDeleted(SOLNOTECFileEvent b) => flagDeleted(false);
        private void setIsSet() => flagDeleted(SOLNOTECFile.Exists(_directory, _fileName));
    }
}
