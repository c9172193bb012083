/*
 * Code-behind for a XAML user control; the constructor just runs InitializeComponent, so all
 * content and layout come from markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.UserControls
{
    /// <summary>
    /// Interaction logic for EvtaZoExpire.xaml
    /// </summary>
    public partial class EvtaZoExpire : UserControl
    {
        public EvtaZoExpire()
        {
            InitializeComponent();
        }
    }
}
