using System.Windows.Controls;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.UserControls
{
    /// <summary>
    /// The application is up to date.
    /// </summary>
    public partial class UpToDateControl : UserControl
    {
        /// <summary>
        /// Builds this panel from its XAML, which declares M_CloseButton.
        /// </summary>
        public UpToDateControl()
        {
            InitializeComponent();
        }
    }
}
