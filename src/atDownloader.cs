using System;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.IO.Compression;


namespace Cyritra
{
    //****************************************************************
    /**
     * \class atDownloadUri
     * \brief Defines a URI and the optional destination file and actions on file to be downloaded
     */
    //===============================================================
    public class atDownloadUri{
        public Uri uri;
        public string destination;
        public bool extractZipArchive;
        public bool deleteArchive;
        public atDownloadUri(Uri uri) {
            this.uri = uri;
            this.destination = "";
        }
        public atDownloadUri(Uri uri, string destination) {
            this.uri = uri;
            this.destination = destination;
        }
        public atDownloadUri(Uri uri, string destination, bool extractZipArchive, bool deleteArchive)
        {
            this.uri = uri;
            this.destination = destination;
            this.extractZipArchive = extractZipArchive;
            this.deleteArchive = deleteArchive;
        }
    }

    //****************************************************************
    /**
    * \class atWebClient 
    * \brief class derived from the WebClient class from the system.
    */
    //===============================================================
    class atWebClient : WebClient
    {

        private atFileDownloader m_fileDownloader;
        private int m_index;

        //****************************************************************
        /**
        * \fn atWebClient
        * \brief constructor to store the fileloader pointer and the index
        */
        //===============================================================
        public atWebClient(atFileDownloader fileDownloader, Uri uri, int index) : base()
        {
            m_fileDownloader = fileDownloader;
            m_index = index;
        }

        //****************************************************************
        /**
        * \fn OnDownloadFileCompleted
        * \brief overriden method to launch the FileDownloadCompleted event from the file downloader
        */
        //===============================================================
        protected override void OnDownloadFileCompleted(System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // The base method is not called, so the WebClient's own DownloadFileCompleted event is
            // never raised. Completion reaches listeners only through the downloader, tagged with
            // the index given at construction.
            m_fileDownloader.fire_FileDownloadCompleted(this, m_index, e);
        }

        protected override void OnDownloadProgressChanged(DownloadProgressChangedEventArgs e)
        {
            // The base method is not called, so progress reaches listeners only through the
            // downloader with this client's index.
            m_fileDownloader.fire_FileDownloadProgressChanged(this, m_index, e);
        }

    }

    public class atFileDownloader

    {

        public delegate void FileDownloadCompletedEventHandler(object sender, int index, System.ComponentModel.AsyncCompletedEventArgs e);
        public delegate void FileDownloadProgressChangedEventHandler(object sender, int index, System.ComponentModel.ProgressChangedEventArgs e);
        private FileDownloadCompletedEventHandler FileDownloadCompletedEvent;
        private FileDownloadProgressChangedEventHandler FileDownloadProgressChangedEvent;

        public event FileDownloadCompletedEventHandler FileDownloadCompleted
        {
            add { FileDownloadCompletedEvent += value; }
            remove { FileDownloadCompletedEvent -= value; }
        }

        public event FileDownloadProgressChangedEventHandler FileDownloadProgressChanged
        {
            add { FileDownloadProgressChangedEvent += value; }
            remove { FileDownloadProgressChangedEvent -= value; }
        }

        //****************************************************************
        /**
         * \fn getFile
         * \brief Get the file from the given uri in to the destinationFile, create the destination folder if it does not exist
         */
        //===============================================================
        public void getFile(Uri uri, string destinationFile, int index)
        {
            try
            {
                //create the subfolder representing the archive name if it does not exists
                Directory.CreateDirectory(Path.GetDirectoryName(destinationFile));
                //then delete the target file if it exists
                if (File.Exists(destinationFile))
                    File.Delete(destinationFile);

                using (atWebClient webClient = new atWebClient(this, uri, index))
                {
                     // This is a process-wide setting that applies to every connection opened
                     // afterwards, not just this client.
                     ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                     webClient.DownloadFile(uri, destinationFile);
                     // The synchronous download raises no completion callback, so one is fired
                     // here with null args. A null e skips extraction in
                     // fire_FileDownloadCompleted, and handlers must accept it.
                     fire_FileDownloadCompleted(this, index, null);
                }               
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        //****************************************************************
        /**
         * \fn getFileAsync
         * \brief Get the file from the given uri in to the destinationFile, create the destination folder if it does not exist
         */
        //===============================================================
        public void getFileAsync(Uri uri, string destinationFile, int index, atDownloadUri downloadUri = null)
        {
            try
            {
                //create the subfolder representing the archive name if it does not exists
                Directory.CreateDirectory(Path.GetDirectoryName(destinationFile));
                //then delete the target file if it exists
                if (File.Exists(destinationFile))
                    File.Delete(destinationFile);

                using (atWebClient webClient = new atWebClient(this, uri, index))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    // downloadUri travels as the user token and comes back as e.UserState, which
                    // decides extraction and archive deletion on completion. Download errors are
                    // not thrown here; they arrive in e.Error.
                    webClient.DownloadFileAsync(uri, destinationFile, downloadUri);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        //****************************************************************
        /**
         * \fn extractZipArchive
         * \brief Extract the file from the given destinationFile, extract in the destintion folder and delete existing contents
         * 
         */
        //===============================================================
        public void extractZipArchive(string destinationFile)
        {

            try
            {
                //verify that the destination file exists
                if (!File.Exists(destinationFile))
                    throw new FileNotFoundException("Zip archive '" + destinationFile + "' not found.");

                string destinationPath = Path.GetDirectoryName(destinationFile);

                // For "C:\dl\a.zip" the base is "C:\dl\". The trailing separator keeps a sibling
                // such as "C:\dl2\x" from passing the prefix test.
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(destinationPath) ? "." : destinationPath);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    basePath += Path.DirectorySeparatorChar;

                //remove any existing files in the archive that would be consider overwritting 
                using (ZipArchive zip = ZipFile.OpenRead(destinationFile))
                {
                    // ExtractToDirectory throws if a target file already exists, so files the
                    // archive would write are deleted first. Entries resolving outside the base
                    // folder are skipped rather than deleted, and directory entries fail
                    // File.Exists and are left alone.
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        string existingFile = Path.GetFullPath(Path.Combine(basePath, entry.FullName));
                        if (!existingFile.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (File.Exists(existingFile))
                            File.Delete(existingFile);
                    }
                }
                //then extract
                ZipFile.ExtractToDirectory(destinationFile, destinationPath); 
            }
            catch (FileNotFoundException)
            {
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        //****************************************************************
        /**
         * \fn downloadFileList
         * \brief download files from a list of URIs and extract thme if so requested
         */
        //===============================================================
        public void downloadFileList(atDownloadUri[] fileList, string destinationFolder)
        {
            // destinationFolder must not be null. An empty folder leaves each destination as
            // given.
            if (destinationFolder.Length > 0)
            {
                // The trailing separator makes Path.GetDirectoryName return the folder itself:
                // "C:\dl" becomes "C:\dl\", whose directory name is "C:\dl".
                if (!destinationFolder.EndsWith(@"\") && !destinationFolder.EndsWith("/"))
                    destinationFolder += @"\";
                Directory.CreateDirectory(Path.GetDirectoryName(destinationFolder));
            }


                int index = 0;
            // All downloads start at once, and this returns before any finishes. index is the
            // position in fileList and is reported with every event for that file.
            foreach(atDownloadUri downloadFile in fileList)
            {
                // This rewrites the entry in place, so passing the same array twice prefixes the
                // folder twice.
                downloadFile.destination = destinationFolder + downloadFile.destination;
                getFileAsync(downloadFile.uri, downloadFile.destination, index, downloadFile);
                index++;
            }
        }

        //****************************************************************
        /**
        * \fn fire_FileDownloadCompleted
        * \brief method to launch the FileDownloadCompleted event
        */
        //===============================================================
        public void fire_FileDownloadCompleted(object sender, int index, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Extraction runs only for a successful, uncancelled async download that carries an
            // atDownloadUri. It runs before subscribers are notified, so they see the extracted
            // files, and an exception here stops the notification.
            if(e != null && !e.Cancelled && e.Error == null && e.UserState != null)
            {
                atDownloadUri dl = e.UserState as atDownloadUri;
                if (dl != null)
                {
                    if (dl.extractZipArchive)
                        extractZipArchive(dl.destination);
                    // This is independent of extractZipArchive, so an archive can be deleted
                    // without being extracted.
                    if (dl.deleteArchive)
                        File.Delete(dl.destination);
                }
            }
            // The incoming sender is dropped, and subscribers always receive the downloader as
            // sender.
            if (FileDownloadCompletedEvent != null)
                FileDownloadCompletedEvent(this, index, e);
        }

        //****************************************************************
        /**
        * \fn fire_FileDownloadProgressChanged
        * \brief method to launch the FileDownloadProgressChanged event
        */
        //===============================================================
        public void fire_FileDownloadProgressChanged(object sender, int index, System.Net.DownloadProgressChangedEventArgs e)
        {
            if (FileDownloadProgressChangedEvent != null)
                FileDownloadProgressChangedEvent(this, index, e);
        }

    }
}
