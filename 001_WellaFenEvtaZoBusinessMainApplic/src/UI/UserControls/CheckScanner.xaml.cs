using System.Windows.Controls;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.UserControls
{
    /// <summary>
    /// No ScanSnap scanner is connected: Retry.
    /// </summary>
    public partial class CheckScanner : UserControl
    {
        /// <summary>
        /// Builds this panel from its XAML, which declares M_RetryButton.
        /// </summary>
        public CheckScanner()
        {
            InitializeComponent();
        }
    }
}
