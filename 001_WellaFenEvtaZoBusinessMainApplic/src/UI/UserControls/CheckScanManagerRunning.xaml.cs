using System.Windows.Controls;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.UserControls
{
    /// <summary>
    /// ScanSnap Manager is not running: a download link and Retry.
    /// </summary>
    public partial class CheckScanManagerRunning : UserControl
    {
        /// <summary>
        /// Builds this panel from its XAML, which declares M_GetScannManagerTextBlock and M_RetryButton.
        /// </summary>
        public CheckScanManagerRunning()
        {
            InitializeComponent();
        }
    }
}
