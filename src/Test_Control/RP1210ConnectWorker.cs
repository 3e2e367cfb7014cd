using System;
using System.ComponentModel;
using System.Text;
using VDAValidationTool.RP1210;

namespace VDAValidationTool.Test_Control
{
    /// <summary>
    /// Starts running as soon as it is constructed and reports the outcome to the owner when it
    /// completes.
    /// </summary>
    class RP1210ConnectWorker : BackgroundWorker
    {
        /// <summary>
        /// Marks that no connection was made; client ids start at 0.
        /// </summary>
        private const short InvalidConnectionId = -1;

        private IRP1210ConnectDone m_Owner;

        // private members we pass in
        private string m_Vendor;            // used to pick which dll to load (module name)
        private short m_DeviceID;           // the vendor ini's device id to connect on
        private string m_ConnectionString;  // protocol, and baud and channel where chosen

        // private members we set
        private short m_connectID = InvalidConnectionId; // the client id RP1210_ClientConnect returns
        private string m_error = String.Empty;   // parsed RP1210 error if we fail

        public RP1210ConnectWorker(IRP1210ConnectDone owner, string vendor, short deviceID, string connectionString)
        {
            m_Owner = owner;

            m_Vendor = vendor;
            m_DeviceID = deviceID;
            m_ConnectionString = connectionString;

            WorkerSupportsCancellation = true;
            DoWork += new DoWorkEventHandler(RP1210Connect_DoWork);
            RunWorkerCompleted += new RunWorkerCompletedEventHandler(RP1210Connect_RunWorkerCompleted);
            RunWorkerAsync();
        }

        /// <summary>
        /// Raised on the thread that started the worker, so the owner callbacks run there.
        /// </summary>
        private void RP1210Connect_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (m_connectID != InvalidConnectionId)
            {
                m_Owner.RP1210ConnectDone(m_connectID);
            }
            else
            {
                m_Owner.Rp1210ConnectFailed(m_error);
            }
        }

        /// <summary>
        /// All exceptions are caught so that completion always reports through m_error.
        /// </summary>
        private void RP1210Connect_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                RP1210Api rp1210Api = new RP1210Api(m_Vendor + ".dll");
                m_connectID = rp1210Api.RP1210_ClientConnect(m_DeviceID, new StringBuilder(m_ConnectionString), 0, 0, 0);
            }
            catch (RP1210Exception rp1210ex)
            {
                m_error = "RP1210 Connection Error: " + rp1210ex.rp1210ErrorCode + " : " + rp1210ex.lastErrorString;
            }
            catch (Exception ex)
            {
                m_error = "RP1210 Connection Error: " + ex.ToString();
            }
        }
    }
}
