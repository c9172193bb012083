/*
 * Shows the installer's update prompt page. When the page loads, it fills its text from localized
 * UI strings and sizes the main view's frame to match itself. It then shows the main view, centers
 * it on the desktop work area and closes the engine's splash screen. The Update button starts
 * installation with true, and the Cancel button exits with false.
 */
using System.Windows;
using System.Windows.Controls;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.Manage;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.Resources.Strings;

namespace WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.CommonControl
{
    /// <summary>
    /// Interaction logic for UpdatePageControl.xaml
    /// </summary>
    public partial class UpdatePageControl : UserControl
    {
        public UpdatePageControl()
        {
            InitializeComponent();
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            InstallEventHandler.InstallStartFunction(true);
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            InstallEventHandler.ExitFunction(false);
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            MtbUpdate.Content = CultureResFetcher.GetUiString("KEY_UPGRADE_INTRODUCTION");
            mBtnUpdate.Content = CultureResFetcher.GetUiString("KEY_UPGRADE_CONFIRM_UPGRADE");
            mBtnCancel.Content = CultureResFetcher.GetUiString("KEY_COMMON_CANCEL");

            // The frame takes this control's own Width and Height, so the page's XAML size decides
            // the frame size.
            InstallMainView.CurrentInstance.xgdFrame.Width = this.Width;
            InstallMainView.CurrentInstance.xgdFrame.Height = this.Height;

            InstallMainView.CurrentInstance.Visibility = System.Windows.Visibility.Visible;


            double workAreaHeight = SystemParameters.WorkArea.Height;
            double workAreaWidth = SystemParameters.WorkArea.Width;

            // Centering uses a fixed 520 by 165 size, not the control's size. For example, a 1920
            // by 1040 work area gives Left (1920-520)/2 = 700 and Top (1040-165)/2 = 437.5.
            InstallMainView.CurrentInstance.Top = (workAreaHeight - 165) / 2;
            InstallMainView.CurrentInstance.Left = (workAreaWidth - 520) / 2;
            // This comes last, after the main view is made visible and positioned.
            GlobalCache.Bootstrapper.Engine.CloseSplashScreen();
        }
    }
}
