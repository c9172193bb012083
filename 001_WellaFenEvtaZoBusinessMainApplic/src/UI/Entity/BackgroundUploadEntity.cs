using System.ComponentModel;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.Entity
{
    /// <summary>
    /// One user's uploads still running in the background, as a row of the background upload tip.
    /// The counters raise PropertyChanged, so the row follows each upload.
    /// </summary>
    public class BackgroundUploadEntity : INotifyPropertyChanged
    {
        private string _userName;
        private string _account;
        private long _totalCount;
        private long _uploadedCount;

        public event PropertyChangedEventHandler PropertyChanged;

        public string UserName
        {
            get { return _userName; }
            set { _userName = value; OnPropertyChanged("UserName"); }
        }

        /// <summary>The user's email; the tip and the main window match entries by it.</summary>
        public string Account
        {
            get { return _account; }
            set { _account = value; OnPropertyChanged("Account"); }
        }

        public long TotalCount
        {
            get { return _totalCount; }
            set { _totalCount = value; OnPropertyChanged("TotalCount"); }
        }

        public long UploadedCount
        {
            get { return _uploadedCount; }
            set { _uploadedCount = value; OnPropertyChanged("UploadedCount"); }
        }

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
