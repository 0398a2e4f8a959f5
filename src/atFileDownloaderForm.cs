/*
 * Runs a batch download dialog driven by command-line options. The constructor parses the options
 * and builds a list of URI and destination pairs, taken from a single URI option and from list
 * files that are either local or first fetched from a URI. On load the list goes to
 * atFileDownloader, whose progress and completion events update the list box by index and count
 * finished downloads. Errors are written to a log file and set the exit code to -2, which callers
 * read through GetExitCode; interrupting outstanding downloads sets -1. The verbose level decides
 * whether messages pop up, whether the window is hidden and whether it closes itself when done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;

namespace Cyritra
{
    public partial class atFileDownloaderForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// -1 means no download was started. Load sets it to 0 when it starts the list, and
        /// FormClosing only asks for confirmation while it lies between 0 and the list count.
        /// </summary>
        private int m_completedCount = -1;
        private List<atDownloadUri> m_fileList;
        private Options m_options;
        /// <summary>
        /// Stays 0 unless something fails (-2) or the user interrupts outstanding downloads (-1).
        /// </summary>
        private int m_exitCode;
        /// <summary>
        /// Null between closing the temporary startup log and opening the real one, and again after
        /// FormClosing; Log skips the file while it is null.
        /// </summary>
        private StreamWriter m_logFile;

        public atFileDownloaderForm(string [] args)
        {
            InitializeComponent();
            // Runs after InitializeComponent, so a failed parse can already call Close from inside
            // the constructor.
            parseArgs(args);
        }

        public int GetExitCode()
        {
            return m_exitCode;
        }

        /// <summary>
        /// Each entry is written on a line of its own. Each write is flushed so the log survives an
        /// abrupt exit.
        /// </summary>
        public void Log(string s, bool onlyToLogFile)
        {
            if(m_logFile != null)
            {
                m_logFile.WriteLine(s);
                m_logFile.Flush();
            }

            // Message boxes appear only at verbose level 1 or higher, and only for calls that pass
            // false for onlyToLogFile.
            if (!onlyToLogFile && m_options.VerboseLevel >= 1)
            {
                MessageBox.Show(s);
            }
        }

        private void parseArgs(string [] args)
        {
            m_options = new Options();
            // A temporary log in the temp folder exists only so that the usage text can be logged
            // if parsing fails; it is deleted and replaced once the options are known.
            File.Delete(Path.GetTempPath() + "atFileDownloader.log");
            m_logFile = new StreamWriter(Path.GetTempPath() + "atFileDownloader.log");
            if(!m_options.ParseCommandLine(args))
            {
                Log(m_options.GetUsage(), false);
                m_exitCode = -2;
                m_logFile.Close();
                this.Close();
                return;
            }

            m_logFile.Close();
            m_logFile = null;

            File.Delete(Path.GetTempPath() + "atFileDownloader.log");
            if (m_options.LogFile == null || m_options.LogFile.Length == 0)
            {
                // With no LogFile option the real log reuses the same temp path, starting from an
                // empty file.
                m_options.LogFile = Path.GetTempPath() + "atFileDownloader.log";
            }
            File.Delete(m_options.LogFile);
            m_logFile = new StreamWriter(m_options.LogFile);

            if (m_options.DestFolder == null || m_options.DestFolder.Length == 0)
            {
                m_options.DestFolder = Path.GetTempPath();
            }
            else
            {
                // Only the parent of DestFolder is created: for "C:\out\dl" this creates "C:\out",
                // while "C:\out\dl\" creates "C:\out\dl".
                Directory.CreateDirectory(Path.GetDirectoryName(m_options.DestFolder));
            }

            m_fileList = new List<atDownloadUri>();
            // The single URI entry needs both URI and DestFile. It is added first, and list
            // entries follow in argument order, which fixes the indexes used by the event
            // handlers.
            if (m_options.URI != null && m_options.URI.Length > 0 && m_options.DestFile != null && m_options.DestFile.Length > 0)
            {
                m_fileList.Add(new atDownloadUri(new Uri(m_options.URI), m_options.DestFile));
            }
            if (m_options.ListFilesOrURIs != null)
            {
                foreach (string listFile in m_options.ListFilesOrURIs)
                {
                    retrieveListFrom(listFile);
                }
            }
        }

        private void retrieveListFrom(string listFileOrURI)
        {
            string listFile = listFileOrURI;
            string tempFileName = "";

            Uri listFileUriIfAvailable = null;
            // Text that is not an absolute URI throws here and is read below as a local path.
            // file: URIs are read directly too, from their local path.
            try
            {
                listFileUriIfAvailable = new Uri(listFileOrURI);
            }
            catch (Exception )
            {
            }
            // file: URIs are read from their local path just as a plain path is.
            if (listFileUriIfAvailable != null && listFileUriIfAvailable.IsFile)
                listFile = listFileUriIfAvailable.LocalPath;
            if (listFileUriIfAvailable != null && !listFileUriIfAvailable.IsFile)
            {
                try
                {
                    tempFileName = Path.GetTempFileName();
                    atFileDownloader downloader = new atFileDownloader();
                    // A remote list is first saved to a temp file and then parsed like a local
                    // one.
                    downloader.getFile(listFileUriIfAvailable, tempFileName, -1);
                    if (!File.Exists(tempFileName))
                    {
                        Log("Failed to retrieve list file from URI \"" + listFileOrURI + "\"", false);
                        m_exitCode = -2;
                    }
                    else
                    {
                        listFile = tempFileName;
                    }
                }
                catch (Exception e)
                {
                    Log(e.Message, false);
                    m_exitCode = -2;
                    // A failed remote fetch ends this list without parsing anything.
                    return;
                }
            }

            try
            {
                using (StreamReader sr = new StreamReader(listFile))
                {
                    atDownloadUri file = null;
                    char[] separators = { ',' };
                    String uriLine, destinationLine;

                    string[] destinationProperties = null;
                    // Entries are line pairs: a URI line followed by a destination line. Blank
                    // lines are skipped only where a URI line is expected.
                    while ((uriLine = sr.ReadLine()) != null)
                    {
                        if (uriLine.Length == 0)
                            continue;

                        destinationLine = sr.ReadLine();

                        if (destinationLine == null || destinationLine.Length == 0)
                        {
                            Log("Encountered unpaired URI - destination lines in \"" + listFileOrURI + "\"", false);
                            // An unpaired URI stops reading the rest of this list. Entries already
                            // added are kept, and the exit code is set to -2.
                            m_exitCode = -2;
                            break;
                        }
                        else
                        {
                            // A malformed URI throws to the outer catch, which logs it and stops
                            // reading this list; entries already added stay.
                            file = new atDownloadUri(new Uri(uriLine));

                            // A destination line such as "pkg\a.zip, ExtractZipArchive,
                            // DeleteArchive" yields destination "pkg\a.zip" with both flags set.
                            // Flags match case-insensitively after trimming, and unknown ones are
                            // ignored.
                            destinationProperties = destinationLine.Split(separators);

                            // First property is the relative path of the file to be downloaded
                            // and is mandatory.  The rest of the properties are optional flags
                            // that alter how the file is processed after it has completed
                            // downloading: 'ExtractZipArchive' and 'DeleteArchive'.

                            int index = 0;
                            foreach (string destinationProperty in destinationProperties)
                            {
                                if (index == 0)
                                {
                                    file.destination = destinationProperty.Trim();
                                }
                                else if (destinationProperty.ToLower().Trim() == "extractziparchive")
                                { 
                                    file.extractZipArchive = true;
                                }
                                else if (destinationProperty.ToLower().Trim() == "deletearchive")
                                {
                                    file.deleteArchive = true;
                                }
                                index++;
                            }

                            // An entry that escapes the destination folder is logged and skipped,
                            // but the rest of the list is still read.
                            if (!isInsideFolder(m_options.DestFolder, file.destination))
                            {
                                Log("Destination \"" + file.destination + "\" in \"" + listFileOrURI + "\" is outside the destination folder", false);
                                m_exitCode = -2;
                                continue;
                            }

                            m_fileList.Add(file);
                        }
                    }

                    sr.Close();
                }
            }
            catch (Exception e)
            {
                Log(e.Message, false);
                m_exitCode = -2;
            }
            // Temp list files are removed after parsing; local list files are left alone.
            if(tempFileName.Length > 0)
            {
                File.Delete(tempFileName);
            }
        }

        private bool isInsideFolder(string folder, string relativePath)
        {
            try
            {
                string baseFull = Path.GetFullPath(folder);
                // The trailing separator stops a sibling such as "C:\output\x" from passing as
                // inside "C:\out".
                if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseFull += Path.DirectorySeparatorChar;
                }
                // GetFullPath resolves "..", so with base "C:\dl\" the path "..\x.txt" becomes
                // "C:\x.txt" and is rejected. A rooted relativePath replaces the base in Combine
                // and is rejected unless it lies under the base.
                string full = Path.GetFullPath(Path.Combine(baseFull, relativePath));
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Paths that GetFullPath cannot handle, such as those with invalid characters,
                // count as outside.
                return false;
            }
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void atFileDownloaderForm_Load(object sender, EventArgs e)
        {
            this.CenterToParent();

            atFileDownloader fileDownloader = new atFileDownloader();

            // Handlers are attached before downloadFileList is called, so no early event is
            // missed.
            fileDownloader.FileDownloadCompleted += new atFileDownloader.FileDownloadCompletedEventHandler(downloader_FileDownloadCompleted);
            fileDownloader.FileDownloadProgressChanged += new atFileDownloader.FileDownloadProgressChangedEventHandler(downloader_FileDownloadProgressChanged);
            if (m_fileList != null && m_fileList.Count > 0)
            {
                foreach (atDownloadUri file in m_fileList)
                {
                    // List box items are added in m_fileList order, so an event index addresses
                    // both lists.
                    listFiles.Items.Add(file.uri.ToString());
                }

                m_completedCount = 0;
                fileDownloader.downloadFileList(m_fileList.ToArray(), m_options.DestFolder);
            }

            // verboseLevel 0 or 1
            if (m_options.VerboseLevel <= 1 && m_completedCount < 0)
            {
                this.Close();
            }
        }

        private void downloader_FileDownloadCompleted(object sender, int index, AsyncCompletedEventArgs e)
        {
            // Cancelled completions are ignored entirely and are not counted, so they never
            // trigger the automatic close.
            if (e == null || !e.Cancelled)
            {
                if (e != null && e.Error != null)
                {
                    // An index of -1 is not tied to a list entry: no row is updated, but the event
                    // is still logged and counted.
                    if (index != -1)
                    {
                        Log("FAILED to download \"" + m_fileList[index].uri.ToString() + "\"", true);
                    }
                    Log(e.Error.Message, true);
                    m_exitCode = -2;
                }

                if (index != -1)
                {
                    listFiles.Items[index] = m_fileList[index].uri.ToString() + " - " + (e != null && e.Error != null?"FAILED (see log file)":"complete");
                }

                m_completedCount++;
                // Once every entry has reported, levels 0 and 1 close the form; higher levels keep
                // it open to show the results.
                if (m_completedCount >= m_fileList.Count && m_options.VerboseLevel <= 1)
                {
                    this.Close();
                }
            }
        }

        private void downloader_FileDownloadProgressChanged(object sender, int index, ProgressChangedEventArgs e)
        {
            if (e != null)
            {
                // The row text is replaced with the latest percentage and later overwritten by the
                // completion status.
                listFiles.Items[index] = m_fileList[index].uri.ToString() + " - " + e.ProgressPercentage + "%";
            }
        }

        private void atFileDownloaderForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (m_completedCount >= 0 && m_completedCount < m_fileList.Count)
            {
                // The default button is No, so pressing Enter keeps the dialog and the downloads
                // running.
                if (DialogResult.Yes != MessageBox.Show(Properties.Resources.MSG_FILES_DOWNLOADING_BODY, Properties.Resources.MSG_FILES_DOWNLOADING_TITLE,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2))
                {
                    // Cancelling the close leaves the log open and the exit code unchanged.
                    e.Cancel = true;
                    return;
                }
                else
                {
                    Log("Warning: Interrupting download.", true);
                    // Overwrites any -2 already recorded.
                    m_exitCode = -1;
                }
            }

            // Runs on every close that goes ahead; after this, Log writes nothing to the file.
            m_logFile.Close();
            m_logFile = null;
        }

        private void atFileDownloaderForm_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyPreview is set on the form, so Escape works even while the list box has focus. It
            // goes through the same confirmation in FormClosing.
            if (e.KeyCode == System.Windows.Forms.Keys.Escape)
            {
                this.Close();
            }
        }

        private void atFileDownloaderForm_Activated(object sender, EventArgs e)
        {
            // At level 0 the window is hidden each time it is activated. Downloads go on in the
            // background and the completion handler closes the form.
            if (m_options.VerboseLevel == 0)
            {
                this.Visible = false;
            }
        }
    }
}
