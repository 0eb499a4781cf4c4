using System;
using System.Linq;
using System.IO;
using System.Xml.Serialization;

namespace Brironix.ERPAnalyser.ProgressFileInfo
{
    /// <summary>
    /// Holds all information about the current 10 Environment BPM, CSG and Custom Directories that can be retreived from the application
    /// </summary>
    public class EnvironmentProgressFileInfo
    {
        /// <summary>
        /// The Progress Directory for the BPM Directory
        /// </summary>
        public ProgressDirectory BPMDirectory { get; set; }
        
        /// <summary>
        /// The Progress Directory for the CSG Directory
        /// </summary>
        public ProgressDirectory CSGDirectory { get; set; }

        /// <summary>
        /// The Progress Directory for the Custom Directory
        /// </summary>
        public ProgressDirectory CustomDirectory { get; set; }

        /// <summary>
        /// Entries of the comma separated PROPATH in their original order, with empty entries
        /// dropped; XmlSerializer needs the public setter to restore it from the cache.
        /// </summary>
        public string[] ProPath { get; set; }

        /// <summary>
        /// Parameterless constructor kept for XmlSerializer, which builds the object before filling
        /// in the properties.
        /// </summary>
        public EnvironmentProgressFileInfo() { }

        /// <summary>
        /// Sets the values of the BPM, CSG and Custom Directory from a comma separated PROPATH
        /// </summary>
        /// <param name="proPath"></param>
        public EnvironmentProgressFileInfo(string proPath)
        {
            // A null proPath throws here. Two adjacent commas such as "a,,b" give two entries, not
            // three.
            this.ProPath = proPath.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            // Each entry fills at most one slot, checked in the order BPM, CSG, Custom. The first
            // matching entry wins, so later entries containing the same word are ignored.
            foreach (string directory in this.ProPath)
            {
                //if the value isn't already set and the directory contains bpmexec, then set this property to this value
                if (this.BPMDirectory == null && directory.IndexOf("bpmexec", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    // Files inside the bo, proxy and db directories are left out of the BPM scan.
                    this.BPMDirectory = new ProgressDirectory(directory, new string[] { "bo", "proxy", "db" });
                }

                //if the value isn't already set and the directory contains csg
                else if (this.CSGDirectory == null && directory.IndexOf("csg", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    // Only a directory that does not also contain "bpmexec" can reach this branch,
                    // because the BPM check comes first.
                    this.CSGDirectory = new ProgressDirectory(directory, null);
                }

                //if the value isn't already set and the directory contains custom
                else if (this.CustomDirectory == null && directory.IndexOf("custom", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    this.CustomDirectory = new ProgressDirectory(directory, null);
                }

            }
        }


        /// <summary>
        /// Saves the Environment Info to a path of type String
        /// </summary>
        /// <param name="fileName"></param>
        public void SaveCache(string fileName)
        {
            //serialize object to xml
            XmlSerializer s = new XmlSerializer(typeof(EnvironmentProgressFileInfo));
            // StreamWriter overwrites any existing cache file at this path.
            using (TextWriter t = new StreamWriter(fileName))
            {
                s.Serialize(t, this);
            }
        }

        /// <summary>
        /// Backs up all directories to the specified backup directory
        /// </summary>
        /// <param name="backupDirectory"></param>
        public void BackupAllDirectories(string backupDirectory)
        {
            // A directory not found in the PROPATH stays null and is skipped, so the backup holds
            // only the subfolders that were found.
            if (this.BPMDirectory != null)
                this.BPMDirectory.BackupFiles(Path.Combine(backupDirectory, @"BPM"));

            if (this.CSGDirectory != null)
                this.CSGDirectory.BackupFiles(Path.Combine(backupDirectory, @"CSG"));

            if (this.CustomDirectory != null)
                this.CustomDirectory.BackupFiles(Path.Combine(backupDirectory, @"Custom"));
        }

        /// <summary>
        /// Loads the Environment Info from a path of type String
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static EnvironmentProgressFileInfo LoadCache(string fileName)
        {
            //create new object
            EnvironmentProgressFileInfo instance = null;

            //deserialize object from xml
            XmlSerializer s = new XmlSerializer(typeof(EnvironmentProgressFileInfo));
            // Throws if the file is missing or its XML does not match this type. There is no
            // fallback to a fresh scan.
            using (StreamReader t = new StreamReader(fileName))
            {
                instance = (EnvironmentProgressFileInfo)s.Deserialize(t);
                t.Close();
            }

            //return this instance
            return instance;
        }
    }
}
