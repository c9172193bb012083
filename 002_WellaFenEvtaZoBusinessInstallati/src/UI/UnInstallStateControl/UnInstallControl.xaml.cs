/*
 * Displays the uninstall screen. On load it fills its texts from localized resources, sizes and
 * centers the main installer window, shows that window and closes the bootstrapper splash screen.
 * Its two buttons hand off to shared install handlers to start uninstalling or to exit.
 */
#region

using System.Windows;
using System.Windows.Controls;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.Manage;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.Resources.Strings;

#endregion

namespace WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.UnInstallStateControl {
    /// <summary>
    /// Interaction logic for UnInstallControl.xaml
    /// </summary>
    public partial class UnInstallControl : UserControl {
        public UnInstallControl() {
            InitializeComponent();
        }

        #region EventProc
        private void UnInstallButton_Click(object sender, RoutedEventArgs e) {
            InstallEventHandler.UnInstallStartFunction(true);
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e) {
            InstallEventHandler.ExitFunction(false);
        }
        #endregion

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            MtbUnInstall.Text = CultureResFetcher.GetUiString("KEY_UNINSTALL_INTRODUCTION");
            mBtnUnInstall.Content = CultureResFetcher.GetUiString("KEY_UNINSTALL_CONFIRM_UNINSTALL");
            mBtnCancel.Content = CultureResFetcher.GetUiString("KEY_COMMON_CANCEL");
            // The main window's frame takes this control's size so the window fits it.
            InstallMainView.CurrentInstance.xgdFrame.Width = Width;
            InstallMainView.CurrentInstance.xgdFrame.Height = Height;
            InstallMainView.CurrentInstance.Visibility = Visibility.Visible;
            double screenHeight = SystemParameters.WorkArea.Height;
            double screenWidth = SystemParameters.WorkArea.Width;
            // Centering uses fixed 520 by 165 sizes rather than Width and Height; a 1080-high work
            // area gives Top = (1080 - 165) / 2 = 457.5.
            InstallMainView.CurrentInstance.Top = (screenHeight - 165d)/2;
            InstallMainView.CurrentInstance.Left = (screenWidth - 520d)/2;
            // The splash screen closes only after the main window is visible and placed.
            GlobalCache.Bootstrapper.Engine.CloseSplashScreen();
        }
    }
}
