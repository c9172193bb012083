using System.Windows.Controls;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.UserControls
{
    /// <summary>
    /// The licensed serial list could not be fetched.
    /// </summary>
    public partial class NoNetwork : UserControl
    {
        /// <summary>
        /// Builds this panel from its XAML, which declares M_CloseButton.
        /// </summary>
        public NoNetwork()
        {
            InitializeComponent();
        }
    }
}
