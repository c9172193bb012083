/*
 * Code-behind whose constructor does nothing but load the control's XAML.
 */
using System.Windows.Controls;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.UserControls
{
    public partial class CheckFailed : UserControl
    {
        public CheckFailed()
        {
            InitializeComponent();
        }
    }
}
