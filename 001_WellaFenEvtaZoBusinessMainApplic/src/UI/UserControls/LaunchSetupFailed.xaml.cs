/*
 * Code-behind for a user control whose constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.UserControls
{
    public partial class LaunchSetupFailed : UserControl
    {
        public LaunchSetupFailed()
        {
            InitializeComponent();
        }
    }
}
