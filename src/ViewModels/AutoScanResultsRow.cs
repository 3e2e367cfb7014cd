/*
 * Holds one row of scan results as four strings for a bound view. Each setter goes through
 * SetProperty, which stores the value and raises PropertyChanged only when the value differs from
 * the current one. Because of this, assigning the same text again sends no notification.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace VDAValidationTool.ViewModels
{
    public class AutoScanResultsRow : INotifyPropertyChanged
    {
        #region Members
        private string _protocol;
        private string _channel;
        private string _speed;
        private string _status;
        #endregion Members

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Equals is the static object.Equals, so two nulls count as equal and the method returns
        /// false without notifying. The compiler fills propertyName with the calling property's
        /// name.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(storage, value))
            {
                return false;
            }

            storage = value;
            OnPropertyChanged(propertyName);

            return true;
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot leave a null to invoke.
            var propertyChanged = PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion Events

        #region Constructor
        public AutoScanResultsRow(string protocol, string channel, string speed, string status)
        {
            // No handler can be attached before construction ends, so these first assignments
            // store values without reaching anyone.
            Protocol = protocol;
            Channel = channel;
            Speed = speed;
            Status = status;
        }
        #endregion Constructor

        #region Properties
        public string Protocol
        {
            get { return _protocol; }
            set { SetProperty(ref _protocol, value); }
        }
        public string Channel
        {
            get { return _channel; }
            set { SetProperty(ref _channel, value); }
        }
        public string Speed
        {
            get { return _speed; }
            set { SetProperty(ref _speed, value); }
        }
        public string Status
        {
            get { return _status; }
            set { SetProperty(ref _status, value); }
        }
        #endregion Properties
    }
}
