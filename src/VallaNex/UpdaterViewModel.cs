/*
 * Drives an update dialog by delegating the work to an UpdateMgr and turning its callbacks into
 * bindable properties. The constructor creates the manager with this object as its observer.
 * CheckForUpdate leads to UpdateCheckComplete, which fills in the version fields and shows either
 * the update-available panel or the up-to-date panel. DoDownload switches to the download-status
 * panel, DownloadProgress feeds Progress, and DownloadComplete either shuts the application down
 * or calls CloseAction.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Forms;

namespace VallaNex
{
    public class UpdaterViewModel : INotifyPropertyChanged, IUpdateMgrObserver
    {
        /// <summary>
        /// Left at the enum default, which is Visible, so the checking panel is the only one shown
        /// at first while the others start Collapsed.
        /// </summary>
        private System.Windows.Visibility _checkingForSoftwareUptoDateVisibility;
        private System.Windows.Visibility _softwareUptoDateVisibility = System.Windows.Visibility.Collapsed;
        private System.Windows.Visibility _softwareUpdateAvailableVisibility = System.Windows.Visibility.Collapsed;
        private System.Windows.Visibility _downloadStatusVisibility = System.Windows.Visibility.Collapsed;
        private string _currentVersion;
        private string _updateVersion;
        private string _downloadURL;
        private string _updateCheckStatus;
        private int _progress;
        private string _product;
        private UpdateMgr _updateMgr;
        public Action CloseAction { get; set; }
        private string tempInstaller = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TempInstaller.exe");

        public UpdaterViewModel(string product, string downloadURL)
        {
            Product = product;
            DownloadURL = downloadURL;
            // Product and DownloadURL are assigned first because the manager is built from them,
            // and passing this registers the observer that receives every check and download
            // callback.
            _updateMgr = new UpdateMgr(Product, DownloadURL, this);
        }
        ~UpdaterViewModel()
        {
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns false only when the value is unchanged and alwaysUpdate is false. Every property
        /// in this class passes true, so each assignment raises PropertyChanged even when the value
        /// is the same.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, bool alwaysUpdate = false, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (Equals(storage, value) && !alwaysUpdate)
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public System.Windows.Visibility CheckingForSoftwareUptoDateVisibility
        {
            get { return _checkingForSoftwareUptoDateVisibility; }
            set { SetProperty(ref _checkingForSoftwareUptoDateVisibility, value, true); }
        }

        public System.Windows.Visibility SoftwareUptoDateVisibility
        {
            get { return _softwareUptoDateVisibility; }
            set { SetProperty(ref _softwareUptoDateVisibility, value, true); }
        }
        public System.Windows.Visibility SoftwareUpdateAvailableVisibility
        {
            get { return _softwareUpdateAvailableVisibility; }
            set { SetProperty(ref _softwareUpdateAvailableVisibility, value, true); }
        }
        public System.Windows.Visibility DownloadStatusVisibility
        {
            get { return _downloadStatusVisibility; }
            set { SetProperty(ref _downloadStatusVisibility, value, true); }
        }
        public string CurrentVersion
        {
            get { return _currentVersion; }
            set { SetProperty(ref _currentVersion, value, true); }
        }
        public string UpdateVersion
        {
            get { return _updateVersion; }
            set { SetProperty(ref _updateVersion, value, true); }
        }
        public string DownloadURL
        {
            get { return _downloadURL; }
            set { SetProperty(ref _downloadURL, value, true); }
        }
        public string UpdateCheckStatus
        {
            get { return _updateCheckStatus; }
            set { SetProperty(ref _updateCheckStatus, value, true); }
        }
        public void CheckForUpdate()
        {
            _updateMgr.CheckForUpdate();
        }
        public void CancelCheckForUpdate()
        {
            _updateMgr.CancelCheckForUpdate();
        }
        /// <summary>
        /// Both branches set the two result panels to opposite states, so exactly one of them ends
        /// up Visible.
        /// </summary>
        void IUpdateMgrObserver.UpdateCheckComplete(bool updateAvailable)
        {
            if (updateAvailable)
            {
                CurrentVersion = _updateMgr.CurrentVersion.ToString();
                UpdateVersion = _updateMgr.UpdateVersion.ToString();
                // Replaces the URL given to the constructor with the manager's UpdateVersionUrl,
                // and DoDownload later downloads from this replaced value.
                DownloadURL = _updateMgr.UpdateVersionUrl;
                SoftwareUpdateAvailableVisibility = System.Windows.Visibility.Visible;
                SoftwareUptoDateVisibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                SoftwareUpdateAvailableVisibility = System.Windows.Visibility.Collapsed;
                SoftwareUptoDateVisibility = System.Windows.Visibility.Visible;
            }
            // Runs in both branches, so the status text is refreshed whether or not an update was
            // found.
            UpdateCheckStatus = _updateMgr.StatusMessage;
            CheckingForSoftwareUptoDateVisibility = System.Windows.Visibility.Collapsed;
        }
        public int Progress
        {
            get { return _progress; }
            set { SetProperty(ref _progress, value, true); }
        }
        public string Product
        {
            get { return _product; }
            set { SetProperty(ref _product, value, true); }
        }
        /// <summary>
        /// Collapses all three result panels before showing the download status, so only the
        /// progress view stays on screen.
        /// </summary>
        public void DoDownload()
        {
            // first close software uptodate etc.
            CheckingForSoftwareUptoDateVisibility = System.Windows.Visibility.Collapsed;
            SoftwareUpdateAvailableVisibility = System.Windows.Visibility.Collapsed;
            SoftwareUptoDateVisibility = System.Windows.Visibility.Collapsed;
            DownloadStatusVisibility = System.Windows.Visibility.Visible;
            // Passes the current DownloadURL, which after a successful check is the manager's
            // UpdateVersionUrl.
            _updateMgr?.DownloadAndExecute(DownloadURL);
        }
        public void CancelDownload()
        {
            _updateMgr?.CancelDownload();
        }
        void IUpdateMgrObserver.DownloadProgress(short percent)
        {
            // The short percentage is widened to int, and every report raises PropertyChanged,
            // even a repeated value.
            Progress = percent;
        }

        void IUpdateMgrObserver.DownloadComplete(bool launched)
        {
            if (launched)
            {
                // When the download was launched, the whole WPF application is shut down instead
                // of only this dialog closing.
                System.Windows.Application.Current.Shutdown();
            }
            else
            {
                // CloseAction is invoked without a null check, so it must be assigned before a
                // download completes without launching.
                CloseAction();
            }

        }
    }
}
