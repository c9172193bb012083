/*
 * Closing page of the installer: on load it sizes the frame of InstallMainView.CurrentInstance to
 * its own Width and Height and takes its texts from CultureResFetcher, and both the check box and
 * the finish button pass the check box state to InstallEventHandler.
 */
using System.Windows;
using System.Windows.Controls;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.Manage;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.Resources.Strings;

namespace WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.CommonControl
{
    /// <summary>
    /// Interaction logic for EndControl.xaml
    /// </summary>
    public partial class EndControl : UserControl
    {
        public EndControl()
        {
            InitializeComponent();
            Loaded+=new RoutedEventHandler(EndControl_Loaded);
        }

        private void EndControl_Loaded(object sender, RoutedEventArgs e)
        {
            InstallMainView.CurrentInstance.xgdFrame.Width = Width;
            InstallMainView.CurrentInstance.xgdFrame.Height = Height;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing with true turns both unchecked and null
            // into false before the value goes to ExitFunction.
            InstallEventHandler.ExitFunction(ChBIsOpenMainApplication.IsChecked == true);
        }

        private void ChBIsOpenMainApplication_Click(object sender, RoutedEventArgs e)
        {
            // Hands the box's state on, so closing the window with X keeps the user's choice.
            InstallEventHandler.IsOpenMainApplicationFunction(ChBIsOpenMainApplication.IsChecked == true);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The check box and button captions are looked up by key, and an unknown key would
            // leave them blank rather than throw.
            ChBIsOpenMainApplication.Content = CultureResFetcher.GetUiString("KEY_INSTALL_AUTO_OPEN_OUTLOOK");
            mbtnFinish.Content = CultureResFetcher.GetUiString("KEY_INSTALL_SUCCESSFUL_FINISH");
        }
    }
}
