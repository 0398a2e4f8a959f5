/*
 * Tests that run the built program end to end, one child process per test, and check its exit
 * code, the files it wrote and the lines it logged. Each test instance gets its own server and
 * temp folder. The constructor serves a.txt and b.txt. Tests add further files or write list
 * files, which alternate a URI line and a destination line. They then call RunProgram, and the
 * process must exit before any assertion runs. Dispose stops the server and removes the folder
 * with everything downloaded into it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace Cyritra.Tests
{
    /// <summary>
    /// Each test runs the program as a user does, mono atFileDownloader.exe with a command line,
    /// against files served from 127.0.0.1. Every run rewrites atFileDownloader.log in the temp
    /// folder first, so the tests of this one class run one after another.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly FileServer m_server = new FileServer();
        /// <summary>
        /// The "N" format gives a GUID without hyphens, so each instance has its own folder. The
        /// trailing slash lets tests build file paths and the -f value by plain concatenation.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";

        public ProgramTests()
        {
            Directory.CreateDirectory(m_folder);
            // The keys carry a leading slash so they match the request's AbsolutePath.
            m_server.Files["/a.txt"] = Encoding.ASCII.GetBytes("file a");
            m_server.Files["/b.txt"] = Encoding.ASCII.GetBytes("file b");
        }

        public void Dispose()
        {
            m_server.Dispose();
            Directory.Delete(m_folder, true);
        }

        /// <summary>
        /// Returns the exit code as the program returned it: on Linux -1 and -2 read as 255 and 254.
        /// </summary>
        private static int RunProgram(params string[] args)
        {
            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "atFileDownloader.exe");
            // Arguments are joined with single spaces and no quotes, so each one reaches the
            // program intact only while it contains no spaces.
            using (Process process = Process.Start(new ProcessStartInfo("mono", program + " " + string.Join(" ", args)) { UseShellExecute = false }))
            {
                // The wait is one minute; a hung process is killed before the test fails.
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    Assert.Fail("the program did not exit");
                }
                // The sbyte cast reads the low byte as signed: 254 becomes -2 and 255 becomes -1,
                // while codes 0 to 127 are unchanged.
                return (sbyte)process.ExitCode;
            }
        }

        private string Uri(string path)
        {
            return m_server.Root + path;
        }

        private string WriteList(string name, params string[] lines)
        {
            // Lines are joined with "\n" and end with a newline, so the list holds exactly the
            // given URI and destination lines.
            File.WriteAllText(m_folder + name, string.Join("\n", lines) + "\n");
            return m_folder + name;
        }

        [Fact]
        public void SingleDownloadGoesToTheFolder()
        {
            // Each value follows its switch letter with no space. The -d destination is relative
            // to the -f folder, so "sub/a.txt" lands in a new subfolder.
            Assert.Equal(0, RunProgram("-v0", "-u" + Uri("a.txt"), "-dsub/a.txt", "-f" + m_folder));
            Assert.Equal("file a", File.ReadAllText(m_folder + "sub/a.txt"));
        }

        [Fact]
        public void ListsFromPathFileUriAndHttpCombineWithSingleDownload()
        {
            // The blank lines are ignored, and the remaining lines still pair up as URI then
            // destination.
            string pathList = WriteList("path.txt", "", Uri("a.txt"), "p/a.txt", "", "", Uri("b.txt"), "p/b.txt");
            string fileUriList = new Uri(WriteList("file.txt", Uri("b.txt"), "f/b.txt")).AbsoluteUri;
            m_server.Files["/list.txt"] = Encoding.ASCII.GetBytes(Uri("a.txt") + "\nh/a.txt\n");

            // Path, file: URI and HTTP lists are all given as plain arguments, and each is read
            // alongside the -u/-d download.
            Assert.Equal(0, RunProgram("-v0", "-f" + m_folder, pathList, fileUriList, Uri("list.txt"), "-u" + Uri("b.txt"), "-ds/b.txt"));
            Assert.Equal("file a", File.ReadAllText(m_folder + "p/a.txt"));
            Assert.Equal("file b", File.ReadAllText(m_folder + "p/b.txt"));
            Assert.Equal("file b", File.ReadAllText(m_folder + "f/b.txt"));
            Assert.Equal("file a", File.ReadAllText(m_folder + "h/a.txt"));
            Assert.Equal("file b", File.ReadAllText(m_folder + "s/b.txt"));
        }

        [Fact]
        public void ZipArchiveIsExtractedOverItsFilesThenDeletedOnlyWhenAsked()
        {
            using (MemoryStream zip = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable after the archive is disposed.
                // Disposing the archive first completes the zip before ToArray copies it.
                using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (StreamWriter entry = new StreamWriter(archive.CreateEntry("in/x.txt").Open()))
                    entry.Write("new");
                m_server.Files["/z.zip"] = zip.ToArray();
            }
            // An existing file with the same entry path shows that extraction overwrites it.
            Directory.CreateDirectory(m_folder + "z/in");
            File.WriteAllText(m_folder + "z/in/x.txt", "old");
            // Options follow the destination after commas, in any letter case. The first entry
            // extracts and then deletes the archive; the second only extracts.
            string list = WriteList("list.txt", Uri("z.zip"), "z/z.zip, extractziparchive, DELETEARCHIVE", Uri("z.zip"), "k/k.zip, ExtractZipArchive");

            Assert.Equal(0, RunProgram("-v0", "-f" + m_folder, list));
            Assert.Equal("new", File.ReadAllText(m_folder + "z/in/x.txt"));
            Assert.False(File.Exists(m_folder + "z/z.zip"));
            Assert.Equal("new", File.ReadAllText(m_folder + "k/in/x.txt"));
            Assert.True(File.Exists(m_folder + "k/k.zip"));
        }

        [Fact]
        public void ErrorsAreLoggedOnLinesOfTheirOwnWhileOtherEntriesDownload()
        {
            // These entries are a missing file, a missing zip with extract options, a destination
            // that climbs out of the folder with "..", and one valid entry.
            string list = WriteList("list.txt", Uri("missing.txt"), "m.txt", Uri("missing.zip"), "n/n.zip, ExtractZipArchive, DeleteArchive",
                Uri("a.txt"), "../outside.txt", Uri("a.txt"), "ok/a.txt");
            string malformedList = WriteList("malformed.txt", "not a URI", "x.txt");
            string missingList = m_folder + "nolist.txt";
            string log = m_folder + "errors.log";

            // Errors in some entries and lists still let the valid entry download, but they turn
            // the exit code into -2.
            Assert.Equal(-2, RunProgram("-v0", "-f" + m_folder, "-l" + log, list, malformedList, missingList));
            Assert.Equal("file a", File.ReadAllText(m_folder + "ok/a.txt"));
            string[] lines = File.ReadAllLines(log);
            Assert.Contains("FAILED to download \"" + Uri("missing.txt") + "\"", lines);
            Assert.Contains("FAILED to download \"" + Uri("missing.zip") + "\"", lines);
            // Each missing URI produces exactly one line containing "(404)", the zip with extract
            // options included.
            Assert.Equal(2, lines.Count(line => line.Contains("(404)")));
            Assert.Contains("Destination \"../outside.txt\" in \"" + list + "\" is outside the destination folder", lines);
            Assert.Contains(lines, line => line.StartsWith("Invalid URI"));
            Assert.Contains(lines, line => line.Contains(missingList));
        }

        [Fact]
        public void UnpairedLastLineKeepsEarlierEntriesAndExitsWithError()
        {
            // With an odd number of lines, the last URI has no destination.
            string list = WriteList("list.txt", Uri("a.txt"), "u/a.txt", Uri("b.txt"));
            string log = m_folder + "unpaired.log";

            Assert.Equal(-2, RunProgram("-v0", "-f" + m_folder, "-l" + log, list));
            Assert.Equal("file a", File.ReadAllText(m_folder + "u/a.txt"));
            Assert.Contains("Encountered unpaired URI - destination lines in \"" + list + "\"", File.ReadAllLines(log));
        }

        [Fact]
        public void LogFileOptionIsFreshEachRunWithOrWithoutFolder()
        {
            string log = m_folder + "my.log";
            string missingList = m_folder + "nolist.txt";
            // Earlier content in the log checks that each run starts the log afresh.
            File.WriteAllText(log, "an earlier run");

            Assert.Equal(-2, RunProgram("-v0", "-l" + log, missingList));
            string firstRun = File.ReadAllText(log);
            Assert.Contains(missingList, firstRun);
            Assert.DoesNotContain("an earlier run", firstRun);

            // The second run adds -f and logs a different error, so the first run's error must no
            // longer be in the log.
            Assert.Equal(-2, RunProgram("-v0", "-l" + log, "-f" + m_folder, "-u" + Uri("missing.txt"), "-dm.txt"));
            string secondRun = File.ReadAllText(log);
            Assert.Contains("FAILED to download \"" + Uri("missing.txt") + "\"", secondRun);
            Assert.DoesNotContain(missingList, secondRun);
        }

        [Fact]
        public void MalformedSwitchLogsUsageAndExitsWithError()
        {
            // "a" is not a usable URI. Without -l, the usage text goes to atFileDownloader.log in
            // the temp folder.
            Assert.Equal(-2, RunProgram("-v0", "-ua", "-f" + m_folder));
            Assert.StartsWith("No spaces between switches and values", File.ReadAllText(Path.GetTempPath() + "atFileDownloader.log"));
        }

        [Fact]
        public void VerboseLevelOneShowsTheWindowAndExitsWhenDone()
        {
            // With -v1 the program shows its window but still has to exit on its own within the
            // minute RunProgram waits.
            Assert.Equal(0, RunProgram("-v1", "-u" + Uri("a.txt"), "-da.txt", "-f" + m_folder));
            Assert.Equal("file a", File.ReadAllText(m_folder + "a.txt"));
        }
    }
}
