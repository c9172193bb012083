using System.Windows.Controls;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.UserControls
{
    /// <summary>
    /// Quitting while cards are still uploading: Cancel or Quit.
    /// </summary>
    public partial class QuitWarning : UserControl
    {
        /// <summary>
        /// Builds this panel from its XAML, which declares M_CancelButton and M_QuitButton.
        /// </summary>
        public QuitWarning()
        {
            InitializeComponent();
        }
    }
}
