using System.Windows.Controls;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.UserControls
{
    /// <summary>
    /// The scanner has changed.
    /// </summary>
    public partial class ChangeScanner : UserControl
    {
        /// <summary>
        /// Builds this panel from its XAML, which declares M_CloseButton.
        /// </summary>
        public ChangeScanner()
        {
            InitializeComponent();
        }
    }
}
