/*
 * Exposes an observable collection of AutoScanResultsRow for a results view, shared through an
 * instance stored in application resources. Adding or removing rows notifies through the
 * collection itself. Replacing Rows raises PropertyChanged only when the new collection is a
 * different object, because alwaysUpdate defaults to false here.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace VDAValidationTool.ViewModels
{
    public class RP1210AutoScanResultsViewModel : INotifyPropertyChanged
    {
        public RP1210AutoScanResultsViewModel() { }

        ~RP1210AutoScanResultsViewModel() { }

        /// <summary>
        /// Starts as an empty collection, so bindings and Add calls work before Rows is ever
        /// assigned.
        /// </summary>
        private ObservableCollection<AutoScanResultsRow> _rows = new ObservableCollection<AutoScanResultsRow>();
        
        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        public static RP1210AutoScanResultsViewModel GetViewModel()
        {
            // Returns null if the resource under this key is not an instance of this class.
            return Application.Current.Resources["RP1210AutoScanResultsViewModel"] as RP1210AutoScanResultsViewModel;
        }
        protected bool SetProperty<T>(ref T storage, T value, bool alwaysUpdate = false,[CallerMemberName]string propertyName = null)
        {
            if (Equals(storage, value) && !alwaysUpdate)
            {
                return false;
            }

            storage = value;
            OnPropertyChanged(propertyName);

            return true;
        }
        private void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            var propertyChanged = PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion Events

        #region Properties
        public ObservableCollection<AutoScanResultsRow> Rows
        {
            get { return _rows; }
            set { SetProperty(ref _rows, value); }
        }
        #endregion Properties
    }
}
