using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using Brironix.ERPAnalyser.Core;

namespace Brironix.ERPAnalyser.ProgressFileInfo
{
    /// <summary>
    /// ParameterFile is never produced by GetTypeFromExtension.
    /// </summary>
    public enum ProgressFileType
    {
        ProcedureSourceCode = 0,            //.p
        WindowsProcedureSourceCode = 1,     //.w
        IncludeFile = 2,                    //.i
        ParameterFile = 3,                  //.ini
        CompiledProcedureCode = 4           //.r
    }

    public class ProgressFile
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Code { get; set; }

        /// <summary>
        /// Gets or sets the type of the file
        /// </summary>
        public ProgressFileType FileType { get; set; }
        public string RelativePath { get; set; }

        /// <summary>
        /// Gets or sets the file size in bytes.
        /// </summary>
        /// <value>The file size.</value>
        public long FileSize { get; set; }
        public int LinesOfCode { get; set; }
        public int HandlesCount { get; set; }
        public int VariablesCount { get; set; }
        public int BuffersCount { get; set; }

        /// <summary>
        /// Gets or sets the procedure files called.
        /// </summary>
        /// <value>The procedure files called.</value>
        public string[] ProcedureFilesCalled { get; set; }
        public string[] ProcedureFilesReferenced { get; set; }
        public UDField[] UDFields { get; set; }

        /// <summary>
        /// True when the first character is control code 19. Such files are neither analysed nor
        /// backed up.
        /// </summary>
        public bool XCoded { get; set; }
        public bool CodeAnalysed { get; set; }

        public ProgressFile() { }

        public void Save(string fileName)
        {
            File.WriteAllText(fileName, this.Code);        
        }


        /// <summary>
        /// Creates an Instance of Type ProgressFile and analyses any Valid Progress procedure code and dependencies on other files.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="proPathDirectory"></param>
        public ProgressFile(string fileName, string proPathDirectory)
        {
            //check the file exists
            if (!File.Exists(fileName))
            {
                // Checked early, because CheckXCoded and the FileInfo length would otherwise fail
                // later with a less clear error.
                throw new FileNotFoundException(String.Format("{0} not found.", fileName));
            }
            
            FileInfo file = new FileInfo(fileName);

            //initialise file properties
            this.Name = file.Name;
            this.FullName = file.FullName;
            this.RelativePath = GetRelativePath(file.FullName, proPathDirectory);

            //get the extension
            string extension = Path.GetExtension(this.FullName);
            this.FileType = GetTypeFromExtension(extension);
            // Opens the file to read its first character, even for .r files.
            this.XCoded = CheckXCoded(this.FullName);
        
            this.FileSize = file.Length;

            //attempt to have a look at the code for any procedures it calls
            if 
            (
                !this.XCoded && 
                (
                    this.FileType == ProgressFileType.ProcedureSourceCode ||
                    this.FileType == ProgressFileType.IncludeFile ||
                    this.FileType == ProgressFileType.WindowsProcedureSourceCode
                )
            )
            {
                // Here proPathDirectory is the single scan root, which later acts as a one-entry
                // PROPATH when resolving includes.
                this.PerformCodeAnalysis(proPathDirectory);
            }
            else
            {
                // Non-analysed files get empty arrays rather than null, while UDFields and Code
                // stay null.
                this.ProcedureFilesCalled = new string[] { };
                this.ProcedureFilesReferenced = new string[] { };
            }
        }

        /// <summary>
        /// Finds the full path of the first matching Progress File in the PROPATH
        /// </summary>
        /// <param name="proPath"></param>
        /// <param name="relativePathFileName"></param>
        /// <param name="fullPathFileName"></param>
        /// <returns></returns>
        public static bool GetFirstProgressFileFromProPath(string proPath, string relativePathFileName, out string fullPathFileName)
        {
            //Some times the files are referenced with forward slashes, so compensate for that here.
            relativePathFileName = relativePathFileName.Trim().Replace('/', Path.DirectorySeparatorChar);
            // Stays empty when the method returns false.
            fullPathFileName = "";
            //Get all the directories in the PROPATH.
            string[] directories = proPath.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            //Get the extension of the relative string so we can test for .R files.
            string extension = null;
            try
            {
                extension = Path.GetExtension(relativePathFileName);
            }
            catch (Exception ex)
            {
                // Path.GetExtension throws on illegal path characters, which can come from text
                // pulled out of code by regex.
                throw new Exception(string.Format("Unable to Get Extension type for File \"{0}\"", relativePathFileName), ex);
            }

            ProgressFileType fileTypeFromExtension = GetTypeFromExtension(extension);

            //The Progress Code to reference files can reference both .p files and .r files, so here we need to do a double check if they specify a .p file
            //and we find a corresponding .R file, we want to use that intead. So here I will change the filename extension to .r and add it to the list of relative files.
            bool referencesProgressCodeFile = false;
            string compiledRelativePathFile = String.Empty;
            if (fileTypeFromExtension == ProgressFileType.ProcedureSourceCode)
            {
                // For example, "util\calc.p" also becomes a candidate "util\calc.r".
                compiledRelativePathFile = GetPathWithoutExtension(relativePathFileName) + ".r";
                referencesProgressCodeFile = true;
            }

            //go through each of the paths to find the file
            foreach (string path in directories)
            {
                // For each directory the exact name is tried before its .r counterpart. A .p in a
                // later directory therefore loses to a .r in an earlier one.
                string fileFullPath = Path.Combine(path, relativePathFileName);

                //check it exists against the current path, if not then skip to the next path and look
                if (File.Exists(fileFullPath))
                {
                    //if so, then return true and set the out argument to the full pathed file that we found.
                    fullPathFileName = fileFullPath;
                    return true;
                }
                else if(referencesProgressCodeFile)
                {
                    fileFullPath = Path.Combine(path, compiledRelativePathFile);
                    if(File.Exists(fileFullPath))
                    {
                        fullPathFileName = fileFullPath;
                        return true;
                    }
                }
            }

            //we didnt find anything, return false.
            return false;
        }


        /// <summary>
        /// Removes any extension from the file and returns it.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string GetPathWithoutExtension(string filePath)
        {
            int indexOfExtensionDot = filePath.LastIndexOf(".");

            //If the extension was found in the file name itself, then remove it.
            if (indexOfExtensionDot > filePath.LastIndexOfAny(new char[] { '/', '\\' }))
                filePath = filePath.Substring(0, indexOfExtensionDot);

            return filePath;
        }

        #region ProgressFile Code Analyser
        /// <summary>
        /// Does a Basic Analyses on the Files Progress source code and finds any procedures that the file calls, then adds a string array of these
        /// procedures to the ProcedureFilesCalled property.
        /// </summary>
        /// <param name="proPath"></param>
        private void PerformCodeAnalysis(string proPath)
        {
            //read the file
            this.Code = File.ReadAllText(this.FullName);
            // Normalises every line ending to Environment.NewLine, so the include split below can
            // break on it.
            this.Code = this.Code.Replace("\r", "").Replace("\n", Environment.NewLine);

            // finds the includes which would be surrounded by curly brackets { }
            var procedureFilesReferenced = (from Match r in Regex.Matches(this.Code, @"\{(?!\&)[^}]*\}") select r.Value.Substring(1).Trim()).ToList();

            for (int i = 0; i < procedureFilesReferenced.Count; i++)
			{
                // Keeps only the first word inside the braces, such as the include file name
                // before its arguments, and strips a trailing brace.
                procedureFilesReferenced[i] = procedureFilesReferenced[i].Split(new String[] { " ", Environment.NewLine, "\t" }, StringSplitOptions.RemoveEmptyEntries)[0].Replace("}", "");
			}
            
            // Duplicates are removed ignoring case, and the first spelling seen is kept.
            this.ProcedureFilesReferenced = procedureFilesReferenced.Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray();


            //finds run commands ignoring any remote commands using in
            List<string> procedureFilesCalled = (from Match r in Regex.Matches(this.Code, @"(?im)run\s+?(?!.*?\s+in\s+).*?(\.p|\.r)(\s|'\)|(?=\.(\s|$)))") select r.Value.Substring(r.Value.IndexOf("run", StringComparison.InvariantCultureIgnoreCase) + 4).Trim()).ToList();
            // This lambda only reassigns its own parameter, so the list is not changed. The loop
            // below does the trimming.
            procedureFilesCalled.ForEach(r => 
            {
                r = (r.IndexOf("'", StringComparison.Ordinal) > -1) ? r.Substring(r.IndexOf("'", StringComparison.Ordinal) + 1) : r;
            });

            for (int i = 0; i < procedureFilesCalled.Count; i++)
            {
                // Keeps the text between the quotes, so "VALUE('util/calc.p')" becomes
                // "util/calc.p".
                procedureFilesCalled[i] = (procedureFilesCalled[i].IndexOf("'", StringComparison.Ordinal) > -1) ? procedureFilesCalled[i].Split('\'')[1] : procedureFilesCalled[i];
            }
            
            this.ProcedureFilesCalled = procedureFilesCalled.Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray();
            
            //now count the Number of Lines in the File
            this.LinesOfCode = Utils.CountLines(this.Code);

            //count the number of Handles and Local variables
            List<string> variables = (from Match r in Regex.Matches(this.Code, @"(?im)define variable.*?(.)+", RegexOptions.IgnoreCase) select r.Value).ToList();
            // Variables declared AS HANDLE are counted separately and are subtracted from the
            // variable total.
            this.HandlesCount = variables.Count(r => r.IndexOf("AS HANDLE", StringComparison.InvariantCultureIgnoreCase) > -1);
            this.VariablesCount = variables.Count - this.HandlesCount;

            //count the number of Buffers
            this.BuffersCount = Regex.Matches(this.Code, @"(?im)define buffer", RegexOptions.IgnoreCase).Count;

            // Only .p files are searched for user-defined fields, so UDFields stays null for .w
            // and .i files.
            if (this.FileType == ProgressFileType.ProcedureSourceCode)
                GetUDFieldsUsed(this.Code, proPath);

            this.CodeAnalysed = true;
        }

        /// <summary>
        /// Attempts to find any User Defined Fields from within the code of the Progress file
        /// </summary>
        /// <param name="code"></param>
        /// <param name="proPath"></param>
        private void GetUDFieldsUsed(string code, string proPath)
        {
            var constants = new List<ProgressConstant>();

            //read all procedure code in this file and find any constants
            constants.AddRange(ProgressConstant.ReadCodeForConstants(code));

            //read all referenced procedures and get any constants from them to

            foreach (string relativeFileName in this.ProcedureFilesReferenced.Reverse())
            {
                string fullpath;
                // Includes are walked in reverse order. Names of constants already collected,
                // including those from this file, are not replaced by later ones.
                if (GetFirstProgressFileFromProPath(proPath, relativeFileName, out fullpath))
                {
                    // Constructing the file runs its own full analysis, including recursion into
                    // its .p references.
                    ProgressFile file = new ProgressFile(fullpath, proPath);
                    if (file == null)
                        continue;

                    constants.AddRange(ProgressCodeAnalyserCache.GetConstantsFromFile(file.FullName).Where(c => !constants.Any(c2 => c.ConstantName == c2.ConstantName)));
                }
            }

            //start to create regex search string.
            var regexSearch = "(" + String.Join("|", constants.Select(c => c.ConstantCode));
            
            //add the UD column names
            regexSearch += (constants.Any() ? "|" : "") + String.Join("|", Settings.UDColumnNames);

            //close off bracket
            regexSearch += ")";

            //find all buffers
            ProgressBuffer[] buffers = ProgressBuffer.ReadCodeForBuffers(code);

            //this query finds any matches on the code that look like TABLENAME.UD field or TABLENAME.{&UD_Field}
            //then returns a Combination of Strings representing the TABLENAME and the column
            //this wont ever return repetitions
            var tableNameWithConstant = Regex.Matches(code, @"\w+[.]" + regexSearch).Select(f => f.Value.Split('.')).Where(f => f.Length == 2).Select(split => new
            {
                TableName = split[0].StartsWith("tt", StringComparison.InvariantCultureIgnoreCase) ? split[0].Substring(2) : split[0],
                ColumnName = split[1]
            }).Distinct();

            //this does a similiar query except it sees if any repetitions have a buffer instead, this means we tie up buffers with tables specified in code
            //progress type TT buffers will treat the TT and tablename as the same.
            //example fulllinefunctrl, ttfulllinefunctrl and fulllinefunctrl are all the same.
            var tablesWithBuffersOrConstants = from f in tableNameWithConstant
                                               join constant in constants on f.ColumnName equals constant.ConstantCode into b
                                               from b2 in b.DefaultIfEmpty()
                                               select new
                                               {
                                                   // Left join, so a column with no matching constant
                                                   // keeps a null ConstantWithField.
                                                   f,
                                                   ConstantWithField = b2
                                               } into b
                                               join buffer in buffers on b.f.TableName equals buffer.BufferName into c
                                               from c2 in c.DefaultIfEmpty()
                                               select new
                                               {
                                                   // Left join on buffer name, so a table that is not a
                                                   // buffer keeps a null BufferFoundInCode.
                                                   b,
                                                   BufferFoundInCode = c2
                                               };

            
            //take the remaining values from the Results above and add any ones with buffers or constants set on the UDFields array.
            this.UDFields = (from c in tablesWithBuffersOrConstants
                            select new UDField
                            {
                                // A buffer resolves to its real table. A constant resolves to the
                                // field it defines, and otherwise the column text is used as
                                // written.
                                TableName = c.BufferFoundInCode != null ? c.BufferFoundInCode.DBTableName : c.b.f.TableName,
                                FieldName = c.b.ConstantWithField != null ? c.b.ConstantWithField.FieldName : c.b.f.ColumnName,
                                ConstantName = (c.b.ConstantWithField != null ? c.b.ConstantWithField.ConstantName : String.Empty)
                            }).Distinct().ToArray();
        }
        #endregion

        /// <summary>
        /// Checks to see if this file is Xcoded
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static bool CheckXCoded(string fileName)
        {
            //XCoded files start with the control character 19
            using (StreamReader sr = new StreamReader(fileName))
            {
                // Read returns the first decoded character, or -1 for an empty file, which counts
                // as not XCoded.
                if (sr.Read() == 19)
                    return true;
            }

            return false;
        }

        #region Evaluation Methods
        

        /// <summary>
        /// Gets a file type enum from a given string
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        private static ProgressFileType GetTypeFromExtension(string extension)
        {
            ProgressFileType progressFileType;

            switch (extension.ToLower())
            {
                case ".p":
                    progressFileType = ProgressFileType.ProcedureSourceCode;
                    break;
                case ".r":
                    progressFileType = ProgressFileType.CompiledProcedureCode;
                    break;
                case ".w":
                    progressFileType = ProgressFileType.WindowsProcedureSourceCode;
                    break;
                case ".i":
                    progressFileType = ProgressFileType.IncludeFile;
                    break;
                default:
                    // Any unknown extension is treated as compiled code, so it is never analysed
                    // or backed up.
                    progressFileType = ProgressFileType.CompiledProcedureCode;
                    break;
            }

            return progressFileType;
        }
        #endregion

        /// <summary>
        /// Converts an Absolute Path to a Relative Path, Eg: C:\dev\engsvc.w -> engsvc.w
        /// The Folder String is the one that will not be added to the path.
        /// eg: For the example above the folder is c:\dev\
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="folder"></param>
        /// <returns></returns>
        public static string GetRelativePath(string fullPath, string folder)
        {
            // Uri needs absolute paths for both arguments, so relative input throws.
            Uri fullPathUri = new Uri(fullPath);

            // Without the trailing separator, MakeRelativeUri would treat the last folder as a
            // file and include its name in the result.
            if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                folder = folder + Path.DirectorySeparatorChar;

            // Uri escapes spaces and similar characters, so they are unescaped and the slashes are
            // turned back into the platform separator.
            return Uri.UnescapeDataString(new Uri(folder).MakeRelativeUri(fullPathUri).ToString().Replace('/', Path.DirectorySeparatorChar));

        }
    }
}
