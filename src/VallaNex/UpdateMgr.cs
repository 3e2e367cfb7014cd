/*
 * Runs an update in two asynchronous stages that share this object's state. CheckForUpdate fetches
 * the listing and sets UpdateVersion, UpdateVersionUrl and StatusMessage before it calls the
 * observer. DownloadAndExecute saves an installer to one fixed file and starts it. Each stage
 * makes a new WebClient and keeps it in a field so its Cancel method can reach it; cancelling
 * before a stage has started does nothing. Every path through a stage sets StatusMessage on
 * failure before calling the observer, so an observer can read the message inside its callback.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace VallaNex
{
    /// <summary>
    /// Checks checkUrl for a newer version of the product, and downloads and starts its installer.
    /// checkUrl serves plain text, one product a line: its name, its newest version and its
    /// installer's address, separated by white space, for example
    /// "VVT 1.2.0 https://host/VVT-1.2.0.exe". The work runs in the background and the observer
    /// hears back on the thread that started it.
    /// </summary>
    public class UpdateMgr
    {
        private readonly string _product;
        private readonly string _checkUrl;
        private readonly IUpdateMgrObserver _observer;
        private WebClient _checkClient;
        private WebClient _downloadClient;
        /// <summary>
        /// One fixed path for every download, so each download overwrites the previous installer
        /// file.
        /// </summary>
        private readonly string tempInstaller = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TempInstaller.exe");

        public UpdateMgr(string product, string checkUrl, IUpdateMgrObserver observer)
        {
            _product = product;
            _checkUrl = checkUrl;
            _observer = observer;
            CurrentVersion = typeof(UpdateMgr).Assembly.GetName().Version;
        }

        /// <summary>
        /// The running program's version.
        /// </summary>
        public Version CurrentVersion { get; private set; }
        public Version UpdateVersion { get; private set; }
        public string UpdateVersionUrl { get; private set; }
        public string StatusMessage { get; private set; }

        public void CheckForUpdate()
        {
            // Each call replaces the field, so CancelCheckForUpdate reaches only the most recent
            // check.
            _checkClient = new WebClient();
            _checkClient.DownloadStringCompleted += CheckClient_DownloadStringCompleted;
            try
            {
                // A null, malformed or relative address makes the Uri constructor throw; the catch
                // reports that at once, because no completed event will follow.
                _checkClient.DownloadStringAsync(new Uri(_checkUrl));
            }
            catch (Exception ex)
            {
                StatusMessage = "Cannot check for updates at " + _checkUrl + ": " + ex.Message;
                _observer.UpdateCheckComplete(false);
            }
        }

        public void CancelCheckForUpdate()
        {
            _checkClient?.CancelAsync();
        }

        private void CheckClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            // Cancelled is tested first so that a cancelled check is reported as "cancelled".
            if (e.Cancelled || e.Error != null)
            {
                StatusMessage = "Cannot check for updates at " + _checkUrl + ": " + (e.Cancelled ? "cancelled" : e.Error.Message);
                _observer.UpdateCheckComplete(false);
                return;
            }

            // Splitting only on '\n' leaves the '\r' of CRLF endings at the end of each line,
            // where it is then treated as a field separator, so both kinds of line ending parse
            // alike.
            foreach (string line in e.Result.Split('\n'))
            {
                string[] fields = line.Split(new char[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                Version listed;
                if (fields.Length == 3 && fields[0] == _product && Version.TryParse(fields[1], out listed))
                {
                    UpdateVersion = listed;
                    UpdateVersionUrl = fields[2];
                    bool newer = listed > CurrentVersion;
                    StatusMessage = newer ? _product + " " + listed + " is available."
                        : _product + " " + CurrentVersion + " is up to date.";
                    _observer.UpdateCheckComplete(newer);
                    return;
                }
            }
            // An empty listing also ends here; UpdateVersion and UpdateVersionUrl keep whatever an
            // earlier check set.
            StatusMessage = "No version of " + _product + " is listed at " + _checkUrl + ".";
            _observer.UpdateCheckComplete(false);
        }

        public void DownloadAndExecute(string url)
        {
            _downloadClient = new WebClient();
            _downloadClient.DownloadProgressChanged += (sender, e) => _observer.DownloadProgress((short)e.ProgressPercentage);
            _downloadClient.DownloadFileCompleted += DownloadClient_DownloadFileCompleted;
            try
            {
                // The url argument, not UpdateVersionUrl, decides what is fetched; a synchronous
                // failure is reported in the catch, because no completed event follows it.
                _downloadClient.DownloadFileAsync(new Uri(url), tempInstaller);
            }
            catch (Exception ex)
            {
                StatusMessage = "Download failed: " + ex.Message;
                _observer.DownloadComplete(false);
            }
        }

        public void CancelDownload()
        {
            _downloadClient?.CancelAsync();
        }

        /// <summary>
        /// Starts the installer once it is downloaded; a failed, cancelled or refused start
        /// reports false.
        /// </summary>
        private void DownloadClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            bool launched = false;
            if (e.Cancelled || e.Error != null)
            {
                StatusMessage = "Download failed: " + (e.Cancelled ? "cancelled" : e.Error.Message);
            }
            else
            {
                try
                {
                    Process.Start(tempInstaller);
                    launched = true;
                }
                catch (Exception ex)
                {
                    StatusMessage = "Cannot start the installer: " + ex.Message;
                }
            }
            // Reached once for each completed download, on every path, with false whenever
            // StatusMessage was set above.
            _observer.DownloadComplete(launched);
        }
    }
}
