/*
 * Watches one folder, optionally with its subfolders, and reports matching entries as created,
 * changed, deleted or renamed events with paths relative to the folder. The FileSystemWatcher sees
 * every name, and each raw event goes through matchesFilter, which drops .tmp names and applies
 * the glob. eventForFile then builds the event, and fire hands it to the consumer under a lock.
 * New or moved-in folders are crawled by scanExistingFiles, and a watcher error is passed on
 * through onLost.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support
{
    public class SOLNOTECFileWatcher : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<SOLNOTECFileEvent> onEvent;
        public Action<SOLNOTECFileEvent> onCreated;
        public Action<SOLNOTECFileEvent> onChanged;
        public Action<SOLNOTECFileEvent> onDeleted;
        public Action<SOLNOTECFileEvent> onRenamed;
        public Action onLost;
        private bool _isRunning;
        private readonly string _directory;
        private readonly string _filter;
        private readonly bool _includeSubdirectories;
        
        private FileSystemWatcher _watcher;
        /// <summary>
        /// This is set only by Dispose and never cleared, so a disposed watcher cannot start again.
        /// It is volatile because fire reads it on FileSystemWatcher callback threads.
        /// </summary>
        private volatile bool _stopping;
        private readonly object _fireLock = new object();
        /// <summary>
        /// Caps how deep scanExistingFiles recurses. The new folder itself is depth 0, so with 16
        /// the crawl lists folders down to 15 levels below it. A value of 0 or less makes the crawl
        /// report nothing.
        /// </summary>
        private int _maxDepth = 16;
        
        public SOLNOTECFileWatcher(string directory, string filter = "*", bool includeSubdirectories = true)
        {
            // Trailing separators are removed so relativePath can strip the root as a plain
            // prefix; for example C:\data\ becomes C:\data. A null or empty directory, or one made
            // only of separators such as /, falls back to /.
            var trimmed = (directory ?? string.Empty).TrimEnd('/', '\\');
            _directory = trimmed.Length == 0 ? "/" : trimmed;
            // A null or empty filter means every name. The pattern is applied by globMatch, not by
            // FileSystemWatcher.
            _filter = string.IsNullOrEmpty(filter) ? "*" : filter;
            _includeSubdirectories = includeSubdirectories;
        }

        public string directory => _directory;

        public string filter => _filter;

        public bool includeSubdirectories => _includeSubdirectories;

        public bool isRunning => _isRunning;
        private void setIsRunning(bool b) => _isRunning = b;

        public int maxDepth
        {
            get { return _maxDepth; }
            set { _maxDepth = value; }
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECFileWatcher.Dispose " + _directory);
            
            _stopping = true;
            Stop();
        }

        public bool Start()
        {
            onConsole?.Invoke($"SOLNOTECFileWatcher.Start {_directory}{_filter}{_includeSubdirectories}");
            
            try
            {
                // A disposed watcher refuses to start, and a second Start on a running one returns
                // true without creating another FileSystemWatcher.
                if (_stopping) return false;
                if (isRunning) return true;
	      
                // Make sure the directory exists (blocking is okay during startup)
                if (!Directory.Exists(_directory))
                    Directory.CreateDirectory(_directory);
                
                // Create watcher
                _watcher = new FileSystemWatcher(_directory, "*");
                // The OS watcher is given * and sees every name, with filtering done per event in
                // matchesFilter. This lets a rename between a matching and a non-matching name
                // still become a created or deleted event.
                _watcher.IncludeSubdirectories = _includeSubdirectories;
                _watcher.InternalBufferSize = 65536; // 64 KB
                _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite;
                
                // Watch what happens
                _watcher.Created += onFileSystemEventCreated;
                _watcher.Changed += onFileSystemEventChanged;
                _watcher.Deleted += onFileSystemEventDeleted;
                _watcher.Renamed += onFileSystemEventRenamed;
                _watcher.Error += onFileSystemEventError;
                
                // Go for delivery
                _watcher.EnableRaisingEvents = true;
	      
                // Good (FileSystemWatcher does not preemptively check for existing files)
                setIsRunning(true);
                return true;
            }
            catch (Exception e)
            {
                this.onException?.Invoke("SOLNOTECFileWatcher.Start", e);
                // Stop releases any half-built watcher and clears isRunning, so a later Start can
                // retry.
                Stop();
                return false;
            }
        }

        public void Stop()
        {
            onConsole?.Invoke("SOLNOTECFileWatcher.Stop" + _directory);
            
            try
            {
                setIsRunning(false);
                // The field is cleared before disposing, so a repeated Stop finds null and
                // returns.
                var w = _watcher;
                _watcher = null;
                if (w == null) return;
                
                w.EnableRaisingEvents = false;
                w.Dispose();
            }
            catch (Exception e)
            {
                this.onException?.Invoke("SOLNOTECFileWatcher.Stop", e);
            }
        }
        private void onFileSystemEventCreated(FileSystemEventArgs e)
        {
            onConsole?.Invoke("SOLNOTECFileWatcher.onFileSystemEventCreated" + e.FullPath);
            
        	// Filter
            bool isDir = Directory.Exists(e.FullPath);
            // isDir is read before the filter check because a new folder is crawled even when its
            // own name does not match.
            if (matchesFilter(e.Name))
                fire(eventForFile(SOLNOTECFileChange.Created, e.FullPath, isDir));
            
            // Defend against possible missed events, do a full crawl if new folder created
            if (isDir && _includeSubdirectories)
                scanExistingFiles(e.FullPath, 0);
        }
        private void scanExistingFiles(string path, int depth)
        {
            onConsole?.Invoke("SOLNOTECFileWatcher.scanExistingFiles" + path);
            
            if (depth >= maxDepth) return;
            
        	try
            {
                // Files
                foreach(var f in Directory.GetFiles(path))
                {
                    // Filter
                    if (matchesFilter(Path.GetFileName(f)))
                        fire(eventForFile(SOLNOTECFileChange.Created, f, false));
                }
	      
                // Directories
                foreach(var d in Directory.GetDirectories(path))
                {
                    // Don't react to crazy mac-type aliases that could have cycles
                    var info = new DirectoryInfo(d);
                    // Reparse points such as links and junctions are neither reported nor entered,
                    // which keeps the crawl from looping through a link back to an ancestor.
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    
                    // Filter and recurse
                    if (matchesFilter(info.Name))
                        fire(eventForFile(SOLNOTECFileChange.Created, d, true));
                    // Every other subfolder is entered whether or not its own name matches, since
                    // files inside it may. Each call has its own catch, so an error ends only the
                    // listing of the folder that threw it, not its parent's.
                    scanExistingFiles(d, depth + 1);
                }
            }
            catch (DirectoryNotFoundException) { /* gone */ }
            catch (IOException) { /* mid-scan error, ignore */ }
            catch (UnauthorizedAccessException) { /* permissions, ignore */ }
        }
        /// <summary>
        /// Directory changes are dropped, so consumers see Changed only for files.
        /// </summary>
        private void onFileSystemEventChanged(FileSystemEventArgs e)
        {
            onConsole?.Invoke("SOLNOTECFileWatcher.onFileSystemEventChanged" + e.FullPath);
            
        	// Filter
            if (!matchesFilter(e.Name)) return;
            
            // Ignore changes to directories
            if (Directory.Exists(e.FullPath)) return;
            
            // Signal trigger
            fire(eventForFile(SOLNOTECFileChange.Changed, e.FullPath, false));
        }
        /// <summary>
        /// The path is gone by the time this runs, so it cannot be tested for being a folder, and
        /// the event carries isDirectory false.
        /// </summary>
        private void onFileSystemEventDeleted(FileSystemEventArgs e)
        {
            onConsole?.Invoke("SOLNOTECFileWatcher.onFileSystemEventDeleted" + e.FullPath);
            
        	// Filter
            if (!matchesFilter(e.Name)) return;
            
            // Signal trigger
            fire(eventForFile(SOLNOTECFileChange.Deleted, e.FullPath, false));
        }
        private void onFileSystemEventRenamed(RenamedEventArgs e)
        {
            // Drawback of relying on built-in folder watcher instead of native api:
            // combination of events can be confusing, e.g. removal renamed to different name
            onConsole?.Invoke($"SOLNOTECFileWatcher.onFileSystemEventRenamed {e.OldFullPath} {e.FullPath}");
            
            // A rename is split by whether the old and new names pass the filter. Both passing
            // gives one Renamed event with the old path fields filled in, only the old gives
            // Deleted, only the new gives Created, and neither gives no event. For example, with
            // filter *.txt, renaming a.tmp to a.txt reports Created for a.txt.
            bool hadOld = matchesFilter(e.OldName);
            bool hasNew = matchesFilter(e.Name);
            // Only the new path can be tested for being a folder, so a Deleted raised here carries
            // isDirectory false. A folder arriving under a name that did not match before is
            // crawled like a new folder.
            bool isDir = Directory.Exists(e.FullPath);
            
            // Same file watched, renamed itself
            if (hadOld && hasNew)
            {
                var ev = eventForFile(SOLNOTECFileChange.Renamed, e.FullPath, isDir);
                ev.oldFullPath = e.OldFullPath;
                ev.oldRelativePath = relativePath(e.OldFullPath);
                ev.oldName = Path.GetFileName(e.OldFullPath);
                fire(ev);
                // Returning here also skips the crawl, so a folder renamed between two matching
                // names is not re-crawled.
                return;
            }
            
            // Something tracked disappeared
            if (hadOld) fire(eventForFile(SOLNOTECFileChange.Deleted, e.OldFullPath, false));
            
            // Someone sneaky used rename to appear where they shouldn't to avoid getting caught
            if (hasNew) fire(eventForFile(SOLNOTECFileChange.Created, e.FullPath, isDir));
            
            // Defend against possible missed events, do a full crawl if folder moved in
            if (isDir && _includeSubdirectories && !hadOld)
                scanExistingFiles(e.FullPath, 0);
        }
        private void onFileSystemEventError(ErrorEventArgs e)
        {
            onConsole?.Invoke("SOLNOTECFileWatcher.onFileSystemEventError" + _directory);
            
            // Out-of-band failure may have missed some events, but we have no way to know what we missed.
            this.onException?.Invoke("SOLNOTECFileWatcher.onFileSystemEventError", e.GetException());
            // onLost tells consumers that events may have been missed, for example after the
            // internal buffer overflowed. Its own exceptions are reported rather than thrown back
            // into FileSystemWatcher.
            try { this.onLost?.Invoke(); }
            catch (Exception ex) { this.onException?.Invoke("SOLNOTECFileWatcher.onFileSystemEventError.lost", ex); }
        }

        private void fire(SOLNOTECFileEvent e)
        {
            onConsole?.Invoke($"SOLNOTECFileWatcher.fire {e}");
            
            // Events arriving after Dispose are dropped; Stop alone does not set this flag.
            if (_stopping) return;
            lock (_fireLock) // serialize consumer-facing events
            {
                try
                {
                    // onEvent sees every event before the change-specific callback. Both run
                    // inside one try, so a throw from onEvent skips the specific callback for that
                    // event.
                    this.onEvent?.Invoke(e);
                    switch (e.change)
                    {
                        case SOLNOTECFileChange.Created: this.onCreated?.Invoke(e); break;
                        case SOLNOTECFileChange.Changed: this.onChanged?.Invoke(e); break;
                        case SOLNOTECFileChange.Deleted: this.onDeleted?.Invoke(e); break;
                        case SOLNOTECFileChange.Renamed: this.onRenamed?.Invoke(e); break;
                    }
                }
                catch (Exception ex)
                {
                    // a throwing consumer callback shouldn't kill the watcher, log and move on
                    this.onException?.Invoke($"SOLNOTECFileWatcher.fire ({e})", ex);
                }
            }
        }
        
        private SOLNOTECFileEvent eventForFile(SOLNOTECFileChange change, string fullPath, bool isDirectory)
        {
            onConsole?.Invoke($"SOLNOTECFileWatcher.eventForFile {change} {fullPath}");
            
            // Splits the relative path at its last /. With directory /data and full path
            // /data/a/b.txt, rel is a/b.txt, folder is a and name is b.txt. For /data/b.txt,
            // folder is empty and name is b.txt.
            string rel = relativePath(fullPath);
            int slash = rel.LastIndexOf('/');
            return new SOLNOTECFileEvent
            {
                change = change,
                fullPath = fullPath,
                relativePath = rel,
                folder = slash < 0 ? string.Empty : rel.Substring(0, slash),
                name = slash < 0 ? rel : rel.Substring(slash + 1),
                isDirectory = isDirectory,
            };
        }
        
        private string relativePath(string fullPath)
        {
            onConsole?.Invoke($"SOLNOTECFileWatcher.relativePath" + fullPath);
            
            string p = (fullPath ?? string.Empty).Replace('\\', '/');
            string root = _directory.Replace('\\', '/');
            // Both sides use / so Windows and Unix separators compare alike, and the ordinal
            // comparison is case-sensitive. A path outside the root is returned whole, minus its
            // leading slashes.
            if (p.StartsWith(root, StringComparison.Ordinal))
                p = p.Substring(root.Length);
            return p.TrimStart('/');
        }
        
        private bool matchesFilter(string name)
        {
            onConsole?.Invoke($"SOLNOTECFileWatcher.matchesFilter" + name+_filter);

            if (string.IsNullOrEmpty(name)) return false;
            // e.Name can hold a subfolder path when subfolders are watched, so only the last
            // segment is matched. Names ending in .tmp, in any letter case, never match.
            string leaf = name.Replace('\\', '/');
            int i = leaf.LastIndexOf('/');
            if (i >= 0) leaf = leaf.Substring(i + 1);
            if (leaf.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return false;
            return globMatch(leaf, _filter);
        }
        
        private bool globMatch(string name, string filter)
        {
            onConsole?.Invoke("SOLNOTECFileWatcher.globMatch" + name + filter);
            
        	// Basic glob: '*' matches any run (zero or more), '?' matches exactly 1 character
            int ni = 0, fi = 0, star = -1, mark = 0;
            // Walks name and pattern together. On a * it records the pattern position in star and
            // the name position in mark; on a mismatch it restarts just after the star, letting
            // the star absorb one more name character. Characters compare exactly, so *.txt
            // matches ab.txt but not AB.TXT. For ab.txt, a and b each fail against . and are
            // absorbed by the star, then .txt matches until fi reaches the pattern length.
            while (ni < name.Length)
            {
                if (fi < filter.Length && (filter[fi] == '?' || filter[fi] == name[ni]))
                {
                    ni++; fi++;
                    continue;
                }
                if (fi < filter.Length && filter[fi] == '*')
                {
                    star = fi++; mark = ni;
                    continue;
                }
                if (star >= 0)
                {
                    fi = star + 1;
                    ni = mark = mark + 1;
                    continue;
                }
                return false;
            }
            while (fi < filter.Length && filter[fi] == '*') fi++;
            // Trailing stars may match nothing, so a* matches a.
            return fi == filter.Length;
        }
        
        /// <summary>
        /// These adapt the (sender, args) event signature to the single-argument handlers above.
        /// </summary>
        private void onFileSystemEventCreated(object s, FileSystemEventArgs e) => this.onFileSystemEventCreated(e);
        private void onFileSystemEventChanged(object s, FileSystemEventArgs e) => this.onFileSystemEventChanged(e);
        private void onFileSystemEventDeleted(object s, FileSystemEventArgs e) => this.onFileSystemEventDeleted(e);
        private void onFileSystemEventRenamed(object s, RenamedEventArgs e) => this.onFileSystemEventRenamed(e);
        private void onFileSystemEventError(object s, ErrorEventArgs e) => this.onFileSystemEventError(e);
    }
}
