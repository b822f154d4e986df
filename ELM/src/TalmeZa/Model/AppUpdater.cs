/*
 * Checks a remote versions file for a newer build, then downloads and launches the matching
 * installer. The check runs either synchronously through checkForUpdate or on a background thread
 * that reports through CheckForUpdateResult. downloadUpdate starts an asynchronous WebClient
 * download into an Updates folder under the data directory and wires up progress and cancel
 * handlers. Completion, failure and cancellation all lead into onDownloadCompleted, which runs
 * msiexec on success, sets NeedToCloseApp, detaches the handlers and ends the progress. Whether
 * the app is 64-bit picks both the version attribute that is read and the installer file name.
 */
using TalmeZa.Model.EventHandling;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;

namespace TalmeZa.Model
{
    public class AppUpdater
    {
        /// <summary>
        /// On failure the handler receives false together with the exception; on success the error
        /// is null.
        /// </summary>
        public delegate void CheckForUpdateResultHandler(bool isUpdateAvailable, Exception error);
        public event CheckForUpdateResultHandler CheckForUpdateResult;

        public AppUpdater(SystemInfo info, ApplicationEventHandler eventHandler)
        {
            m_info = info;
            m_eventHandler = eventHandler;
        }

        public void checkForUpdateAsync()
        {
            if (m_checkForUpdateThread != null)
                return; // Only one thread at a time

            m_checkForUpdateThread = new Thread(() => checkForUpdateThread());
            m_checkForUpdateThread.IsBackground = true;
            m_checkForUpdateThread.Start();
        }

        private void checkForUpdateThread()
        {
            bool isUpdate = false;
            Exception error = null;
            try
            {
                isUpdate = checkForUpdate();
            }
            catch (Exception e)
            {
                error = e;
            }
            // Cleared before the event is raised, so a subscriber that calls checkForUpdateAsync
            // from inside the handler starts a new thread instead of being ignored.
            m_checkForUpdateThread = null;

            // Raised on the background thread, so subscribers that touch the UI must marshal the
            // call themselves.
            if (CheckForUpdateResult != null)
                CheckForUpdateResult(isUpdate, error);
        }

        public bool checkForUpdate()
        {
            try
            {
                WebClient myWebClient = new WebClient();
                String response = myWebClient.DownloadString(UPDATEURL + "versions.xml");
                XmlDocument doc = new XmlDocument();
                // A null resolver stops LoadXml from fetching external DTDs or entities named in
                // the downloaded text.
                doc.XmlResolver = null;
                doc.LoadXml(response);
                XmlNode versionsNode = XmlHelpers.getMandatoryChild(XmlHelpers.getMandatoryChild(doc, "TalmeZa"), "versions");
                String appToDownload = "v32bits";
                if (SystemInfo.Is64BitsApp)
                    appToDownload = "v64bits";
                // The Version constructor throws on a malformed attribute value, and
                // checkForUpdate rethrows that to its caller.
                Version newAppVersion = new Version(XmlHelpers.getMandatoryAttributeAsString(versionsNode, appToDownload));

                // Version compares each component as a number, so a remote 1.4.10 beats a local
                // 1.4.9, while equal versions report no update.
                if (newAppVersion <= m_info.AppVersion)
                    return false;

                return true;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public void downloadUpdate(WorkProgress progress)
        {
            try
            {
                // Reset first so that a failed or cancelled download leaves NeedToCloseApp false.
                m_needToCloseApp = false;
                m_progress = progress;

                m_client = null;
                String url = UPDATEURL + SetupFileName;
                // For example, a 64-bit build saves to the data directory plus Updates/ELM64.msi;
                // the folder is created first so the download has somewhere to write.
                String file = Path.Combine(SystemInfo.getDataDirectory(), "Updates/" + SetupFileName);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                m_installFile = file;

                // Removes an installer left over from an earlier run before the new one is
                // written.
                if (File.Exists(m_installFile)) File.Delete(m_installFile);

                // onDownloadCompleted unsubscribes these handlers, so repeated downloads do not
                // stack them.
                progress.Cancelled += progress_Cancelled;
                m_client = new WebClient();
                m_client.DownloadProgressChanged += client_DownloadProgressChanged;
                m_client.DownloadFileCompleted += client_DownloadFileCompleted;
                m_client.DownloadFileAsync(new Uri(url), file);
                m_progress.Title = "Downloading update...";
            }
            catch (Exception e)
            {
                m_eventHandler.onError("Error downloading updates", e);
                // Setup errors still pass through the completion path with false, which skips
                // installation but ends the progress.
                onDownloadCompleted(false);
            }
        }

        #region External interface


        public bool NeedToCloseApp
        {
            get { return m_needToCloseApp; }
        }
        bool m_needToCloseApp = false;
        #endregion



        #region Internals

        private void onDownloadCompleted(bool success)
        {
            try
            {
                // Cancellation is checked again because the user may cancel after the file has
                // finished downloading.
                if (success && !m_progress.IsCancelled)
                {
                    m_progress.Title = "Extracting files...";
                    m_progress.Percent = 100;

                    installUpdate();
                }
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                // m_client is null when setup failed before the client was created.
                if (m_client != null)
                {
                    m_client.DownloadProgressChanged -= client_DownloadProgressChanged;
                    m_client.DownloadFileCompleted -= client_DownloadFileCompleted;
                }

                m_progress.Cancelled -= progress_Cancelled;
                m_progress.end();
            }
        }

        void progress_Cancelled()
        {
            // CancelAsync makes WebClient raise DownloadFileCompleted with Cancelled set, so
            // cancellation ends through the normal completion path.
            m_client.CancelAsync();
        }


        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // An error that comes with a cancellation is not reported.
            if (e.Error != null && e.Cancelled == false)
            {
                m_eventHandler.onError("Error downloading update", e.Error);
            }

            onDownloadCompleted(!e.Cancelled && e.Error == null);
        }

        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            m_progress.Percent = e.ProgressPercentage;
        }

        private String SetupFileName
        {
            get
            {
                if (!SystemInfo.Is64BitsApp)
                    return "ELM32.msi";
                return "ELM64.msi";
            }
        }
        private void installUpdate()
        {
            try
            {
                // Built from the download folder and the same SetupFileName, so this matches
                // m_installFile.
                String installationExeFile = Path.Combine(Path.GetDirectoryName(m_installFile), SetupFileName);
                if (!File.Exists(installationExeFile))
                    throw new Exception("The " + SetupFileName + " file is missing. Full path is: " + installationExeFile);

                executeFileNoWait(installationExeFile);
                // The caller reads NeedToCloseApp after the flow ends to decide whether to exit
                // while the installer runs.
                m_needToCloseApp = true;
            }
            catch (Exception e)
            {
                m_needToCloseApp = false;
                // The error is reported here and not rethrown, so onDownloadCompleted carries on
                // with its cleanup.
                m_eventHandler.onError("Error installating update", e);
            }
        }

        private void executeFileNoWait(String path)
        {
            if (!File.Exists(path))
                throw new Exception("Unable to execute the file " + path + " since it doesn't exist.");
            Process p = new Process();
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = false;
            p.StartInfo.FileName = "msiexec.exe";
            // The full path is quoted so that spaces in the data directory survive as a single
            // msiexec argument.
            p.StartInfo.Arguments = "/i \"" + Path.GetFullPath(path) + "\"";
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.UseShellExecute = false;

            if (!p.Start())
                throw new Exception("Unable to execute the file: " + path);
        }





        #endregion

        // updates are here
        public const String UPDATEURL = "https://updates.example/app/elm/";

        private Thread m_checkForUpdateThread;
        private ApplicationEventHandler m_eventHandler;
        private WebClient m_client;
        private SystemInfo m_info;
        private String m_installFile;
        /// <summary>
        /// Set on each downloadUpdate call and read by the progress and completion handlers.
        /// </summary>
        private WorkProgress m_progress;

    }
}
