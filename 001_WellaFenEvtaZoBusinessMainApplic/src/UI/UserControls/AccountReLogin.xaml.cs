/*
 * Code-behind for a XAML user control; its constructor only calls InitializeComponent to build the
 * markup-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.UserControls
{
    /// <summary>
    /// Interaction logic for AccountReLogin.xaml
    /// </summary>
    public partial class AccountReLogin : UserControl
    {
        public AccountReLogin()
        {
            InitializeComponent();
        }
    }
}
