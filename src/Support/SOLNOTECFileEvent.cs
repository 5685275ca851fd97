/*
 * What SOLNOTECFileWatcher reports for one file or folder: the change, the full and relative
 * path split into folder and name, and for a rename the old path as well.
 */
namespace SOLNOTEC.Support
{
    public enum SOLNOTECFileChange { Created, Changed, Deleted, Renamed }

    public class SOLNOTECFileEvent
    {
        public SOLNOTECFileChange change;
        public string fullPath;
        public string relativePath;
        public string folder;
        public string name;
        public bool isDirectory;
        public string oldFullPath;
        public string oldRelativePath;
        public string oldName;

        public override string ToString() => change + " " + fullPath;
    }
}
