using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;


namespace Brironix.ERPAnalyser.ProgressFileInfo
{
    /// <summary>
    /// Holds information the a Progress Directory such as the .p . w .r and .i files inside it
    /// </summary>
    public class ProgressDirectory
    {
        /// <summary>
        /// Holds the full path of to this Directory
        /// </summary>
        public string FullPath { get; set; }
        /// <summary>
        /// Relative directories whose files were skipped. They are compared against lower-cased
        /// paths, so they need to be lower case to match.
        /// </summary>
        public string[] IgnoredDirectories { get; set; }
        
        /// <summary>
        /// A List of Progress Files in this Directory
        /// </summary>
        public List<ProgressFile> ProgressFiles { get; set; }


        
        /// <summary>
        /// Only editable sources are copied, keeping their relative layout under the backup
        /// directory. Existing backups are overwritten.
        /// </summary>
        public void BackupFiles(string backupDirectory)
        {
            //go through all ProgressFiles and copy them to the backup directory
            //dont copy compiled procedure code (RCODE) or XCoded files
            foreach (ProgressFile file in this.ProgressFiles.Where(f => f.FileType != ProgressFileType.CompiledProcedureCode && !f.XCoded))
            {
                //get the backup file
                string backupFile = Path.Combine(backupDirectory, file.RelativePath);
                
                //check to see if this directory exists, if not, then create the directory
                string directoryName = Path.GetDirectoryName(backupFile);
                if(!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                //copy the file over
                File.Copy(Path.Combine(this.FullPath, file.RelativePath), backupFile, true);
            }
        }


        /// <summary>
        /// Parameterless constructor kept for XmlSerializer.
        /// </summary>
        public ProgressDirectory() { }

        /// <summary>
        /// Returns an Instanced Object of ProgressDirectory
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <param name="ignoredDirectories">Relative directories whose files are skipped</param>
        public ProgressDirectory(string directoryPath, string[] ignoredDirectories)
        {
            //create a new directory object
            DirectoryInfo directory = new DirectoryInfo(directoryPath);
            this.FullPath = directory.FullName;

            //see if want to add any ignored directories
            if (ignoredDirectories == null)
            {
                // An empty array makes DirectoryValid accept every path, because All on an empty
                // set is true.
                ignoredDirectories = new string[] { };
            }
            this.IgnoredDirectories = ignoredDirectories;

            //create new ProgressFile Instance
            this.ProgressFiles = new List<ProgressFile>();

            //add extension files that only apply to progress, i.e, .p .w .i and .r
            //we dont want to repackage the .r files into the .p and .w as they should be treated seperately
            string[] filesExtensionsAllowed = new string[] { ".p", ".w", ".r", ".i" };

            //recurse through all files in the directory and any sub directories
            foreach (FileInfo fileInfo in directory.GetFiles("*.*", SearchOption.AllDirectories))
            {
                //if this is not a valid file and directory, then carry on
                if (!filesExtensionsAllowed.Contains(fileInfo.Extension.ToLower()))
                {
                    // The extension check is case-insensitive, so ".P" and ".R" files are
                    // included.
                    continue;
                }

                //get the relative path
                string relativePath = ProgressFile.GetRelativePath(fileInfo.FullName, this.FullPath);

                // Only files inside an ignored directory are skipped, so "bo" does not exclude a
                // folder named "books".
                if (!DirectoryValid(ignoredDirectories, relativePath))
                {
                    continue;
                }

                //add this file to the list
                this.ProgressFiles.Add(new ProgressFile(fileInfo.FullName, this.FullPath));
            }
        }

        /// <summary>
        /// Validates that the directory is not in the list of invalid directories
        /// </summary>
        /// <param name="ignoredDirectories"></param>
        /// <param name="relativePath"></param>
        /// <returns></returns>
        private static bool DirectoryValid(string[] ignoredDirectories, string relativePath)
        {
            // Lower-cased so that the test against the ignored list ignores case.
            relativePath = relativePath.ToLower();
            
            //check to see if this directory is in the list of ignored directories
            return ignoredDirectories.All(ignoredDirectory => !relativePath.StartsWith(ignoredDirectory + Path.DirectorySeparatorChar));
        }
    }
}
