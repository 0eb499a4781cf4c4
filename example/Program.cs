/*
 * Runs the whole analysis once from the command line. The first argument is scanned as a PROPATH
 * into an EnvironmentProgressFileInfo, and PrintDirectory prints its BPM, CSG and Custom
 * directories. The result is then written to the cache file named by the second argument and read
 * back through the static LoadCache. Finally the sources are copied below the folder given in the
 * third argument.
 */
using System;
using System.Linq;
using Brironix.ERPAnalyser.ProgressFileInfo;

namespace Example
{
    /// <summary>
    /// Scans a PROPATH, prints the analysis, saves and reloads the cache and backs the sources up.
    /// Usage: example "&lt;comma separated PROPATH&gt;" &lt;cache file&gt; &lt;backup folder&gt;
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            EnvironmentProgressFileInfo environment = new EnvironmentProgressFileInfo(args[0]);

            PrintDirectory("BPM", environment.BPMDirectory);
            PrintDirectory("CSG", environment.CSGDirectory);
            PrintDirectory("Custom", environment.CustomDirectory);

            environment.SaveCache(args[1]);
            EnvironmentProgressFileInfo loaded = EnvironmentProgressFileInfo.LoadCache(args[1]);
            // Any of the three directories can be null, so nulls are dropped before summing; with
            // only a Custom directory holding 2 files, this prints 2.
            int fileCount = new[] { loaded.BPMDirectory, loaded.CSGDirectory, loaded.CustomDirectory }.Where(d => d != null).Sum(d => d.ProgressFiles.Count);
            Console.WriteLine("Cache loaded: PROPATH {0}, {1} files", String.Join(",", loaded.ProPath), fileCount);

            environment.BackupAllDirectories(args[2]);
            Console.WriteLine("Backed up to {0}", args[2]);
        }

        private static void PrintDirectory(string title, ProgressDirectory directory)
        {
            if (directory == null)
            {
                Console.WriteLine("{0}: none found", title);
                return;
            }

            Console.WriteLine("{0}: {1}", title, directory.FullPath);
            foreach (ProgressFile file in directory.ProgressFiles)
            {
                Console.WriteLine("  {0} ({1}) XCoded={2} Lines={3} Variables={4} Handles={5} Buffers={6}", file.RelativePath, file.FileType, file.XCoded, file.LinesOfCode, file.VariablesCount, file.HandlesCount, file.BuffersCount);
                Console.WriteLine("    Includes: {0}", String.Join(", ", file.ProcedureFilesReferenced));
                Console.WriteLine("    Calls: {0}", String.Join(", ", file.ProcedureFilesCalled));
                // A null UDFields is treated as empty, so the loop runs zero times.
                foreach (UDField field in file.UDFields ?? new UDField[] { })
                {
                    Console.WriteLine("    UD field: {0}.{1} {2}", field.TableName, field.FieldName, field.ConstantName);
                }
            }
        }
    }
}
