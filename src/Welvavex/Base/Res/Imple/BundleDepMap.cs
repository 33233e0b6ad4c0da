using System;
using System.Collections.Generic;
using System.IO;

namespace Welvavex.Base.Res.Imple
{
    /// <summary>
    /// Reads a text file with a line per bundle: its name, then every bundle it depends on, separated
    /// by spaces. Without the file no bundle has dependencies.
    /// </summary>
    public class BundleDepMap
    {
        private Dictionary<string, string[]> depMap = new Dictionary<string, string[]>();

        public BundleDepMap(string path)
        {
            if (!File.Exists(path))
                return;

            foreach (string line in File.ReadAllLines(path))
            {
                string[] names = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (names.Length > 0)
                    depMap[names[0]] = names[1..];
            }
        }

        /// <summary>
        /// Returns null for a bundle that has no line.
        /// </summary>
        public string[] GetDepBundles(string name)
        {
            string[] deps = null;
            depMap.TryGetValue(name, out deps);
            return deps;
        }
    }
}
