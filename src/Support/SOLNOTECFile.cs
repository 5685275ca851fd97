/*
 * Small file helpers: make sure a folder exists, and set, clear or test a flag file in it.
 */
using System.IO;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECFile
    {
        public static void EnsureDirectory(string directory)
        {
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        }

        public static bool Exists(string directory, string fileName) => File.Exists(Path.Combine(directory ?? string.Empty, fileName));

        public static void SetFlag(string directory, string fileName, bool on)
        {
            string path = Path.Combine(directory ?? string.Empty, fileName);
            if (!on) { File.Delete(path); return; }
            EnsureDirectory(directory);
            File.WriteAllText(path, string.Empty);
        }
    }
}
