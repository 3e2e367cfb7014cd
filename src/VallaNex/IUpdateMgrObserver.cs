namespace VallaNex
{
    /// <summary>
    /// What UpdateMgr reports back, on the thread that started the operation.
    /// </summary>
    public interface IUpdateMgrObserver
    {
        void UpdateCheckComplete(bool updateAvailable);
        void DownloadProgress(short percent);
        void DownloadComplete(bool launched);
    }
}
