/*
 * First installer page, where the user picks a folder and agrees to the terms before starting. The
 * Install button is enabled only while the agree box is checked, and clicking it calls
 * InstallEventHandler.InstallStartFunction(true). On load it fills its texts, sizes the main
 * view's frame, shows the main view centred in the work area and closes the engine's splash
 * screen. DefaultFilePath and the folder dialog both set InstallPath and the shown path. Clicking
 * the privacy text opens the Privacy window modally.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.InstallStateControl
{
    /// <summary>
    /// Interaction logic for InstallControl.xaml
    /// </summary>
    public partial class InstallControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Holds the chosen parent folder, while the text box shows it with the product folder
        /// appended, e.g. "D:\Apps" shows as "D:\Apps\EvtaZo Connector for Scanners".
        /// </summary>
        public string InstallPath = String.Empty;
        public InstallControl()
        {
            InitializeComponent();
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing with true keeps the button disabled for
            // both unchecked and null.
            mStartInstall.IsEnabled = CBoxIsAgreed.IsChecked == true;
        }

 
        private string _DefaultFilePath;
        public string DefaultFilePath
        {
            get { return _DefaultFilePath; }
            set
            {
                _DefaultFilePath = value;
                // Also overwrites InstallPath, so setting DefaultFilePath after the user has
                // picked a folder drops that choice.
                InstallPath = value;
                TxtFilePath.Text = System.IO.Path.Combine(value, "EvtaZo Connector for Scanners");
            }
        }

        private void xbtnModify_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog xFileDialog = new System.Windows.Forms.FolderBrowserDialog();
            xFileDialog.ShowNewFolderButton = true;

            // Cancel leaves InstallPath and the text box unchanged; any other result takes the
            // selected folder.
            if (xFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
            {
                return;
            }

            InstallPath = xFileDialog.SelectedPath;
            TxtFilePath.Text = System.IO.Path.Combine(xFileDialog.SelectedPath, "EvtaZo Connector for Scanners");
        }

        private void mStartInstall_Click(object sender, RoutedEventArgs e)
        {
            Manage.InstallEventHandler.InstallStartFunction(true);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            xlblTopBar.Content = UI.Resources.Strings.CultureResFetcher.GetUiString("KEY_COMMON_INTRODUCTION");
            xbtnModify.Content = UI.Resources.Strings.CultureResFetcher.GetUiString("KEY_INSTALL_CHANGE_INSTALL_LOCATION");
            CBoxIsAgreedTextBlock.Text = UI.Resources.Strings.CultureResFetcher.GetUiString("KEY_INSTALL_AGREE_PRIVACY");
            CBoxPrivacyTextBlock.Text = UI.Resources.Strings.CultureResFetcher.GetUiString("KEY_PRIVACY");
            mStartInstall.Content = UI.Resources.Strings.CultureResFetcher.GetUiString("KEY_INSTALL_START_INSTALL");
            
            InstallMainView.CurrentInstance.xgdFrame.Width = Width;
            InstallMainView.CurrentInstance.xgdFrame.Height = Height;
            // The main view is made visible only here, after this page has sized the frame.
            InstallMainView.CurrentInstance.Visibility = Visibility.Visible;

            double workAreaHeight = SystemParameters.WorkArea.Height;
            double workAreaWidth = SystemParameters.WorkArea.Width;
            // Centres a 550 by 430 window in the work area, e.g. a work area 1040 high gives Top
            // (1040 - 430) / 2 = 305.
            InstallMainView.CurrentInstance.Top = (workAreaHeight - 430) / 2;
            InstallMainView.CurrentInstance.Left = (workAreaWidth - 550) / 2;

            // The splash screen is closed only after the page has been filled, sized and shown.
            Manage.GlobalCache.Bootstrapper.Engine.CloseSplashScreen();
        }

        private void CBoxPrivacyTextBlock_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var xPrivacy = new Privacy();

            xPrivacy.ShowDialog();
            // Marks the mouse event handled after the dialog closes, so it stops bubbling up to
            // parent elements.
            e.Handled = true;
        }
    }
}
