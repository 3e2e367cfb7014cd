using System;
using System.ComponentModel;

namespace VDAValidationTool.Test_Control
{
    /// <summary>
    /// Starts running as soon as it is constructed and reports the outcome to the owner when it
    /// completes.
    /// </summary>
    class J2534ConnectWorker : BackgroundWorker
    {
        /// <summary>
        /// Marks that no connection was made. Completion reports success only when the id differs
        /// from this.
        /// </summary>
        private const uint InvalidConnectionId = 65535;

        private IJ2534ConnectDone m_Owner;

        // private members we pass in
        private string m_Vendor;        // used to pick which dll to load (module name)
        private uint m_DeviceID;        // used to determine the name of the device and the proper connect/disconnect function
        private J2534.ProtocolId m_ProtocolId; // the protocol the user has selected for this connection

        private uint m_flags = 0;       // flags we'll set on the connect
        private uint m_baud = 0;        // the baud rate used on the connect

        // private members we set
        private uint m_connectID = InvalidConnectionId; // here is where we store the connection ID we get when we open the device
        private string m_error = String.Empty;   // parsed J2534 Error code if we fail

        public J2534ConnectWorker(IJ2534ConnectDone owner, string vendor, uint deviceID, J2534.ProtocolId protocol, uint baud)
        {
            //Save the owner so we can notify them when we're finished
            m_Owner = owner;

            m_Vendor = vendor;
            m_DeviceID = deviceID;
            m_ProtocolId = protocol;
            m_baud = baud;

            // Handlers are attached before RunWorkerAsync so that completion cannot be missed.
            WorkerSupportsCancellation = true;
            DoWork += new DoWorkEventHandler(J2534Connect_DoWork);
            RunWorkerCompleted += new RunWorkerCompletedEventHandler(J2534Connect_RunWorkerCompleted);
            RunWorkerAsync();
        }

        /// <summary>
        /// When started from the UI thread, BackgroundWorker raises this on that thread, so the
        /// owner callbacks run there.
        /// </summary>
        private void J2534Connect_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (m_connectID != InvalidConnectionId)
            {
                //Let the owner know we're done
                m_Owner.J2534ConnectDone(m_connectID);
            }
            else
            {
                m_Owner.J2534ConnectFailed(m_error);
            }
        }

        /// <summary>
        /// All exceptions are caught so that completion always reports through m_error. Flags stay
        /// 0 because nothing sets them.
        /// </summary>
        private void J2534Connect_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // The vendor name plus ".dll" selects the library, so vendor "abc" loads
                // "abc.dll".
                J2534.J2534Api J2534Api = new J2534.J2534Api(m_Vendor + ".dll");
                J2534Api.PassThruConnect(m_DeviceID, m_ProtocolId, m_flags, m_baud, out m_connectID);
            }
            catch (J2534.J2534Exception j2534ex)
            {
                m_error = "J2534 Connection Error: " + j2534ex.j2534ErrorCode + " : " + j2534ex.lastErrorString;
            }
            catch (Exception ex)
            {
                m_error = "J2534 Connection Error: " + ex.ToString();
            }
        }
    }
}
