using System.Windows.Controls;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.UserControls
{
    /// <summary>
    /// The scanner's serial is not licensed.
    /// </summary>
    public partial class NoSerial : UserControl
    {
        /// <summary>
        /// Builds this panel from its XAML, which declares M_CloseButton.
        /// </summary>
        public NoSerial()
        {
            InitializeComponent();
        }
    }
}
