/*
 * Drives the PROPATH scan, directory listing, per-file analysis, PROPATH lookup, XML cache, backup
 * and save against real files. xUnit makes a new instance per test, so each test gets its own root
 * under the temp path. Write builds the test's files there, and Dispose removes the whole tree
 * afterwards. Rel turns the forward-slash paths used in expectations into the platform's separator
 * so relative paths compare equal.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brironix.ERPAnalyser.ProgressFileInfo;
using Xunit;

namespace Brironix.ERPAnalyser.ProgressFileInfo.Tests
{
    public class ProgressFileInfoTests : IDisposable
    {
        /// <summary>
        /// The GUID in format N keeps the roots of concurrent tests apart. The folder itself only
        /// appears with the first Write, and every test here writes before Dispose deletes it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "pfi-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Writes a file below the test's temporary folder and returns its full path.
        /// </summary>
        private string Write(string relativePath, string content)
        {
            string fullPath = Path.Combine(root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            File.WriteAllText(fullPath, content);
            return fullPath;
        }

        private static string Rel(string path)
        {
            return path.Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// The missing none entry still counts in ProPath. erp/bpmexec becomes BPM, where files
        /// under bo, proxy and db are left out while bom.p and books/b.p stay, so whole folder
        /// names are matched rather than prefixes. The relative custom entry is expected back as a
        /// full path, and custom2 is skipped because Custom is already filled.
        /// </summary>
        [Fact]
        public void ProPathScanFillsDirectoriesFirstMatchWinsAndBpmLeavesOutIgnoredDirectories()
        {
            Write("erp/bpmexec/bo/x.p", "");
            Write("erp/bpmexec/proxy/y.p", "");
            Write("erp/bpmexec/db/z.p", "");
            Write("erp/bpmexec/bom.p", "");
            Write("erp/bpmexec/books/b.p", "");
            Write("csg/c.p", "");
            Write("custom/order.p", "define variable x as integer.\n");
            Write("custom2/other.p", "");
            string relativeCustom = Path.GetRelativePath(Environment.CurrentDirectory, Path.Combine(root, "custom"));

            var environment = new EnvironmentProgressFileInfo(String.Join(",", Path.Combine(root, "none"), Path.Combine(root, "erp/bpmexec"), Path.Combine(root, "csg"), relativeCustom, Path.Combine(root, "custom2")));

            Assert.Equal(5, environment.ProPath.Length);
            Assert.Equal(new[] { "bom.p", Rel("books/b.p") }, environment.BPMDirectory.ProgressFiles.Select(f => f.RelativePath).OrderBy(p => p));
            Assert.Equal(Path.Combine(root, "csg"), environment.CSGDirectory.FullPath);
            Assert.Equal(Path.Combine(root, "custom"), environment.CustomDirectory.FullPath);
            ProgressFile order = Assert.Single(environment.CustomDirectory.ProgressFiles);
            Assert.Equal("order.p", order.RelativePath);
            // A count of 1 shows that scanned files are also analysed.
            Assert.Equal(1, order.VariablesCount);
        }

        /// <summary>
        /// Only .p, .w, .i and .R files are kept, the upper-case extension included, while e.txt is
        /// dropped; x.p, whose text starts with U+0013, is the only file expected as XCoded.
        /// </summary>
        [Fact]
        public void DirectoryScanListsOnlyProgressFilesWithTypesAndXCodedFlag()
        {
            Write("a.p", "");
            Write("b.w", "");
            Write("sub/c.i", "");
            Write("d.R", "");
            Write("e.txt", "");
            Write("x.p", "\u0013encoded");

            var directory = new ProgressDirectory(root, null);

            var files = directory.ProgressFiles.OrderBy(f => f.RelativePath).Select(f => Tuple.Create(f.RelativePath, f.FileType, f.XCoded));
            Assert.Equal(new[]
            {
                Tuple.Create("a.p", ProgressFileType.ProcedureSourceCode, false),
                Tuple.Create("b.w", ProgressFileType.WindowsProcedureSourceCode, false),
                Tuple.Create("d.R", ProgressFileType.CompiledProcedureCode, false),
                Tuple.Create(Rel("sub/c.i"), ProgressFileType.IncludeFile, false),
                Tuple.Create("x.p", ProgressFileType.ProcedureSourceCode, true),
            }, files);
        }

        /// <summary>
        /// Includes are expected with surrounding spaces and &amp;x arguments removed and with CRLF
        /// endings accepted. RUN targets come from plain names, parameter lists and VALUE('...')
        /// strings, while the ON SERVER run is not expected. The handle definition counts as a
        /// handle, not a variable, and ten lines give LinesOfCode 10.
        /// </summary>
        [Fact]
        public void FileAnalysisFindsIncludesRunsAndCounts()
        {
            string file = Write("order.p",
                "{util/consts.i}\r\n" +
                "{ util/args.i &x=1 }\n" +
                "define variable i as integer.\n" +
                "define variable h as handle.\n" +
                "define buffer b for Customer.\n" +
                "RUN util/calc.p (INPUT 1).\n" +
                "RUN VALUE('util/other.p').\n" +
                "run remote.p on server in hServer.\n" +
                "RUN util/last.p.\n" +
                "display \"{ an unclosed brace in a string literal\".\n");

            // An unclosed brace must not make the include search backtrack without end.
            var analysis = Task.Run(() => new ProgressFile(file, root));
            // Wait returns false after ten seconds, so a runaway include search fails the test
            // instead of hanging it.
            Assert.True(analysis.Wait(TimeSpan.FromSeconds(10)));
            var progressFile = analysis.Result;

            Assert.Equal(new[] { "util/consts.i", "util/args.i" }, progressFile.ProcedureFilesReferenced);
            Assert.Equal(new[] { "util/calc.p", "util/other.p", "util/last.p" }, progressFile.ProcedureFilesCalled);
            Assert.Equal(10, progressFile.LinesOfCode);
            Assert.Equal(1, progressFile.VariablesCount);
            Assert.Equal(1, progressFile.HandlesCount);
            Assert.Equal(1, progressFile.BuffersCount);
            Assert.True(progressFile.CodeAnalysed);

            // A path with no file is expected to make the constructor throw FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => new ProgressFile(Path.Combine(root, "missing.p"), root));
        }

        /// <summary>
        /// OrderHed.{&amp;UDF1} takes Character01 from the constant defined in the included file
        /// below root and keeps UDF1 as its constant name. bCust resolves through its buffer to
        /// Customer, and Part.Character01 has an empty constant name. Results follow source order.
        /// </summary>
        [Fact]
        public void UDFieldsComeFromIncludedConstantsBuffersAndPlainColumns()
        {
            Write("util/consts.i", "&GLOBAL-DEFINE UDF1 Character01\n");
            string file = Write("order.p",
                "{util/consts.i}\n" +
                "define buffer bCust for ttCustomer.\n" +
                "display OrderHed.{&UDF1} bCust.Number02 Part.Character01.\n");

            var progressFile = new ProgressFile(file, root);

            Assert.Equal(new[] { "OrderHed.Character01.UDF1", "Customer.Number02.", "Part.Character01." }, progressFile.UDFields.Select(f => f.TableName + "." + f.FieldName + "." + f.ConstantName));
        }

        /// <summary>
        /// Directories are searched in PROPATH order a, b, c: inc.i is taken from b even though c
        /// also has it, and util/calc.p is answered by a's calc.r before b's source. A miss returns
        /// false. GetPathWithoutExtension strips only a dot in the last path part, for either
        /// separator.
        /// </summary>
        [Fact]
        public void ProPathResolutionTakesFirstDirectoryFallsBackToRCodeOrFails()
        {
            string compiled = Write("a/util/calc.r", "");
            Write("b/util/calc.p", "");
            string include = Write("b/util/inc.i", "");
            Write("c/util/inc.i", "");
            string proPath = String.Join(",", Path.Combine(root, "a"), Path.Combine(root, "b"), Path.Combine(root, "c"));
            string found;

            Assert.True(ProgressFile.GetFirstProgressFileFromProPath(proPath, "util/inc.i", out found));
            Assert.Equal(include, found);
            Assert.True(ProgressFile.GetFirstProgressFileFromProPath(proPath, "util/calc.p", out found));
            Assert.Equal(compiled, found);
            Assert.False(ProgressFile.GetFirstProgressFileFromProPath(proPath, "util/missing.p", out found));
            Assert.Equal("", found);

            Assert.Equal("util/calc", ProgressFile.GetPathWithoutExtension("util/calc.p"));
            Assert.Equal("my.dir/file", ProgressFile.GetPathWithoutExtension("my.dir/file"));
            Assert.Equal(@"my.dir\file", ProgressFile.GetPathWithoutExtension(@"my.dir\file"));
        }

        /// <summary>
        /// With only a custom entry, BPM stays null after loading. Both scanned files, consts.i and
        /// order.p, come back with their type, counts, includes and calls, and with the UD field
        /// resolved through the include. ThrowsAny accepts any IOException subtype for a missing
        /// cache file.
        /// </summary>
        [Fact]
        public void CacheSavesAndLoadsDirectoriesAndFileAnalysis()
        {
            Write("custom/util/consts.i", "&GLOBAL-DEFINE UDF1 Character01\n");
            Write("custom/order.p", "{util/consts.i}\nRUN util/calc.p (INPUT 1).\ndefine variable h as handle.\ndisplay OrderHed.{&UDF1}.\n");
            var environment = new EnvironmentProgressFileInfo(Path.Combine(root, "custom"));
            string cache = Path.Combine(root, "cache.xml");

            environment.SaveCache(cache);
            var loaded = EnvironmentProgressFileInfo.LoadCache(cache);

            Assert.Equal(environment.ProPath, loaded.ProPath);
            Assert.Null(loaded.BPMDirectory);
            Assert.Equal(Path.Combine(root, "custom"), loaded.CustomDirectory.FullPath);
            Assert.Equal(2, loaded.CustomDirectory.ProgressFiles.Count);
            ProgressFile order = loaded.CustomDirectory.ProgressFiles.Single(f => f.Name == "order.p");
            Assert.Equal(ProgressFileType.ProcedureSourceCode, order.FileType);
            Assert.Equal(4, order.LinesOfCode);
            Assert.Equal(1, order.HandlesCount);
            Assert.Equal(new[] { "util/consts.i" }, order.ProcedureFilesReferenced);
            Assert.Equal(new[] { "util/calc.p" }, order.ProcedureFilesCalled);
            UDField field = Assert.Single(order.UDFields);
            Assert.Equal(new[] { "OrderHed", "Character01", "UDF1" }, new[] { field.TableName, field.FieldName, field.ConstantName });

            Assert.ThrowsAny<IOException>(() => EnvironmentProgressFileInfo.LoadCache(Path.Combine(root, "missing.xml")));
        }

        /// <summary>
        /// Each directory is copied under a folder named BPM, CSG or Custom with its subfolders
        /// kept, while the compiled d.r and the XCoded x.p are expected to be left out.
        /// </summary>
        [Fact]
        public void BackupCopiesEditableSourcesKeepingLayout()
        {
            Write("erp/bpmexec/a.p", "a");
            Write("csg/sub/b.w", "b");
            Write("custom/util/c.i", "c");
            Write("custom/d.r", "d");
            Write("custom/x.p", "\u0013encoded");
            var environment = new EnvironmentProgressFileInfo(String.Join(",", Path.Combine(root, "erp/bpmexec"), Path.Combine(root, "csg"), Path.Combine(root, "custom")));
            string backup = Path.Combine(root, "backup");

            environment.BackupAllDirectories(backup);

            // Ordinal ordering fixes the order of the upper-case folder names regardless of
            // culture.
            Assert.Equal(new[] { Rel("BPM/a.p"), Rel("CSG/sub/b.w"), Rel("Custom/util/c.i") }, Directory.GetFiles(backup, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(backup, f)).OrderBy(p => p, StringComparer.Ordinal));
            Assert.Equal("c", File.ReadAllText(Path.Combine(backup, "Custom/util/c.i")));
        }

        /// <summary>
        /// The \n in the source comes back as Environment.NewLine, so Save writes the normalised
        /// code.
        /// </summary>
        [Fact]
        public void SaveWritesTheCode()
        {
            var progressFile = new ProgressFile(Write("a.p", "display 1.\n"), root);
            string copy = Path.Combine(root, "copy.p");

            progressFile.Save(copy);

            Assert.Equal("display 1." + Environment.NewLine, File.ReadAllText(copy));
        }
    }
}
