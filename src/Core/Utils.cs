using System;
using System.Linq;

namespace Brironix.ERPAnalyser.Core
{
    public static class Utils
    {
        /// <summary>
        /// Counts the lines in the text. An empty text has none, and a line break at the very end
        /// starts no extra line.
        /// </summary>
        public static int CountLines(string text)
        {
            if (String.IsNullOrEmpty(text))
                return 0;

            // The code has its line endings normalised to Environment.NewLine, which always ends
            // with '\n'.
            return text.Count(c => c == '\n') + (text.EndsWith("\n") ? 0 : 1);
        }
    }
}
