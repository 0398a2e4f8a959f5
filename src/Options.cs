/*
 * Turns command-line arguments into public fields. -v sets a one-digit verbose level, and -u, -d,
 * -l and -f set the URI, destination file, log file and destination folder, with surrounding
 * quotes stripped. Any other argument is collected as a list file or URI. ParseCommandLine stops
 * with false at the first malformed argument, keeping whatever earlier arguments already set, and
 * GetUsage supplies the help text describing the accepted form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyritra
{
    class Options
    {
        public string URI;
        public string DestFile;
        public string LogFile;
        public string DestFolder;
        /// <summary>
        /// Keeps its default of 2 unless a -v switch overrides it.
        /// </summary>
        public int VerboseLevel = 2;
        /// <summary>
        /// Stays null until a non-switch argument arrives, so readers must allow for null.
        /// </summary>
        public IList<string> ListFilesOrURIs;

        public Options() { }

        public bool ParseCommandLine(string[] args)
        {
            // Trim strips these characters only at the ends, so "\"C:\\a b\"" becomes C:\a b.
            char[] trimChars = new char[] { '"', '\'' }; //(double) quotes
            foreach (string s in args)
            {
                if (s.StartsWith("-v"))
                {
                    int verboseLevel;
                    // Length 3 allows exactly one character after -v: "-v1" gives 1, while "-v12"
                    // or "-vx" makes parsing fail.
                    if (s.Length != 3 || !int.TryParse(s.Substring(2), out verboseLevel))
                        return false;
                    VerboseLevel = verboseLevel;
                    continue;
                }

                if (s.StartsWith("-u"))
                {
                    // At least two characters must follow the switch, so "-ux" is rejected before
                    // trimming.
                    if (s.Length < 4)
                        return false;
                    URI = s.Substring(2);
                    URI = URI.Trim(trimChars);
                    continue;
                }

                if (s.StartsWith("-d"))
                {
                    if (s.Length < 4)
                        return false;
                    DestFile = s.Substring(2);
                    DestFile = DestFile.Trim(trimChars);
                    continue;
                }

                if (s.StartsWith("-l"))
                {
                    if (s.Length < 4)
                        return false;
                    LogFile = s.Substring(2);
                    LogFile = LogFile.Trim(trimChars);
                    continue;
                }

                if (s.StartsWith("-f"))
                {
                    if (s.Length < 4)
                        return false;
                    DestFolder = s.Substring(2);
                    DestFolder = DestFolder.Trim(trimChars);
                    continue;
                }

                // A bare argument like "x" is rejected, while "ab" is kept as a list entry.
                if (s.Length < 2)
                    return false;

                // The list is created lazily on the first list entry.
                if (ListFilesOrURIs == null)
                    ListFilesOrURIs = new List<string>();

                ListFilesOrURIs.Add(s.Trim(trimChars));

            }

            return true;
        }

        public string GetUsage()
        {
            return "No spaces between switches and values, and surround values that include spaces with double quotes.\r\n" +
                " -v<Verbose level> Range: from 0 (no UI and no user interaction), 1 (UI but not user interaction) and 2 (UI with user interaction)\r\n" +
                " -u<URI> for file to download\r\n" +
                " -d<File path name> to download to relative to destination folder (-f or -folder option)\r\n" +
                " -l<Log file> Default is atFileDownloader.log in user's %temp% folder\r\n" +
                " -f<Folder> that will be created if not present to be used as root for download destination. Default is user's %temp%\r\n" +
                " [ListFileOrURI1] [ListFileOrURI2] ... [ListFileOrURIn]\r\n File names or URIs of text files each containing a list of files to download with paris of lines for every URI and destination name.\r\n" +
                "Returns 0 on successful download of all files.\r\nReturns -1 on partial download of files.\r\nReturns -2 for other errors.";
        }
    }
}
