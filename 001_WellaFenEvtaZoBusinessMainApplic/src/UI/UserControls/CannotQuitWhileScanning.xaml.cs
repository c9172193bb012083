/*
 * Code-behind for a XAML user control with no logic of its own; construction only loads the markup
 * through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.UserControls
{
    /// <summary>
    /// Interaction logic for CannotQuitWhileScanning.xaml
    /// </summary>
    public partial class CannotQuitWhileScanning : UserControl
    {
        public CannotQuitWhileScanning()
        {
            InitializeComponent();
        }
    }
}
