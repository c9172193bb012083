using System.Windows.Controls;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.UserControls
{
    /// <summary>
    /// The proxy settings need a restart.
    /// </summary>
    public partial class ChangeProxy : UserControl
    {
        /// <summary>
        /// Builds this panel from its XAML, which declares M_CloseButton.
        /// </summary>
        public ChangeProxy()
        {
            InitializeComponent();
        }
    }
}
