using System.Windows.Controls;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.UserControls
{
    /// <summary>
    /// The scanner service has to be purchased.
    /// </summary>
    public partial class NeedPurchase : UserControl
    {
        /// <summary>
        /// Builds this panel from its XAML, which declares M_CloseButton.
        /// </summary>
        public NeedPurchase()
        {
            InitializeComponent();
        }
    }
}
