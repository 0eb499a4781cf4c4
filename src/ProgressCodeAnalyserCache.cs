using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Brironix.ERPAnalyser.ProgressFileInfo
{
    /// <summary>
    /// Process-wide cache of constants per file, shared by every ProgressFile analysis.
    /// </summary>
    public static class ProgressCodeAnalyserCache
    {
        /// <summary>
        /// Holds cached Instantiations of Files with their ProgressConstants loaded
        /// </summary>
        private static Dictionary<string, ProgressConstant[]> _fileCache = new System.Collections.Generic.Dictionary<string, ProgressConstant[]>();

        /// <summary>
        /// The key is the lower-cased file name, so paths that differ only in case share one entry.
        /// Once a file is cached, the code passed in is ignored and the first result is kept for
        /// the life of the process.
        /// </summary>
        public static ProgressConstant[] GetConstantsFromFile(string fileName, string code)
        {
            // Locking the dictionary itself makes the check and the add a single step, so parallel
            // callers cannot add the same key twice.
            lock (_fileCache)
            {
                //if the file cache already contains the file, then just return that
                if (_fileCache.ContainsKey(fileName.ToLower()))
                {
                    return _fileCache[fileName.ToLower()];
                }
                else
                {
                    //otherwise get the constants from the file and add it to the cache
                    ProgressConstant[] c = ProgressConstant.ReadCodeForConstants(code);
                    _fileCache.Add(fileName.ToLower(), c);
                    return c;
                }
            }
        }

        public static ProgressConstant[] GetConstantsFromFile(string fileName)
        {
            // The file is read even when its constants are already cached.
            return GetConstantsFromFile(fileName, File.ReadAllText(fileName));
        }
    }
}
