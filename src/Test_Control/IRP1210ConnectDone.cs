using System;

namespace VDAValidationTool.Test_Control
{
    /// <summary>
    /// What RP1210ConnectWorker tells its owner when the connect completes.
    /// </summary>
    public interface IRP1210ConnectDone
    {
        void RP1210ConnectDone(Int16 connectionID);
        void Rp1210ConnectFailed(string error);
    }
}
