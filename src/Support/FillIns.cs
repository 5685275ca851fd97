using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Installer fill-in parameters shipped beside the driver: the file
    /// &lt;assembly name&gt;.fillins in the assembly's folder holds key=value lines. Lines after a
    /// [document] header belong to that document only; lines before any header belong to all.
    /// A missing file means no parameters.
    /// </summary>
    public class FillIns
    {
        private readonly Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.Ordinal);

        public FillIns(Assembly assembly, string document)
        {
            var path = Path.Combine(Path.GetDirectoryName(assembly.Location) ?? string.Empty, assembly.GetName().Name + ".fillins");
            if (!File.Exists(path)) return;
            var section = string.Empty;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var split = line.IndexOf('=');
                if (split <= 0 || (section.Length > 0 && section != (document ?? string.Empty))) continue;
                parameters[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
        }

        /// <summary>
        /// The parameter's value, or the fallback when the key is absent or empty.
        /// </summary>
        public string getParameter(string key, string fallback)
        {
            return key != null && parameters.TryGetValue(key, out var value) && value.Length > 0 ? value : fallback;
        }
    }
}
