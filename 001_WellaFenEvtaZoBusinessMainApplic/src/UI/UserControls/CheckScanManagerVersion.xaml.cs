using System.Windows.Controls;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.UserControls
{
    /// <summary>
    /// ScanSnap Home is missing or too old: a download link and Retry.
    /// </summary>
    public partial class CheckScanManagerVersion : UserControl
    {
        /// <summary>
        /// Builds this panel from its XAML, which declares M_GetScannManagerTextBlock and M_RetryButton.
        /// </summary>
        public CheckScanManagerVersion()
        {
            InitializeComponent();
        }
    }
}
