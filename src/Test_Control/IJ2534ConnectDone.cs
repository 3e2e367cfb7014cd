namespace VDAValidationTool.Test_Control
{
    /// <summary>
    /// What J2534ConnectWorker tells its owner when the connect completes.
    /// </summary>
    public interface IJ2534ConnectDone
    {
        void J2534ConnectDone(uint connectionID);
        void J2534ConnectFailed(string error);
    }
}
