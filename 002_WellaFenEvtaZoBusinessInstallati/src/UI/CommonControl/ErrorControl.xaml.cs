/*
 * Failure page of the installer. On load it sizes the main view's frame to its own Width and
 * Height and fills its labels from CultureResFetcher. The finish button always exits through
 * InstallEventHandler.ExitFunction(false). The log button searches the temp folder for
 * bootstrapper logs and opens one of them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.Manage;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.Resources.Strings;

namespace WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.CommonControl
{
    /// <summary>
    /// Interaction logic for ErrorControl.xaml
    /// </summary>
    public partial class ErrorControl : UserControl
    {
        public ErrorControl()
        {
            InitializeComponent();
            Loaded+=new RoutedEventHandler(ErrorControl_Loaded);
        }

        private void ErrorControl_Loaded(object sender, RoutedEventArgs e)
        {
            InstallMainView.CurrentInstance.xgdFrame.Width = Width;
            InstallMainView.CurrentInstance.xgdFrame.Height = Height;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            InstallEventHandler.ExitFunction(false);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            MtxtFailed.Text = CultureResFetcher.GetUiString("KEY_INSTALL_FAIL_INTRODUCTION");
            xtbErrorCodeTitle.Text = CultureResFetcher.GetUiString("KEY_INSTALL_FAIL_ERROR_CODE");
            xtbErrorMessageTitle.Text = CultureResFetcher.GetUiString("KEY_INSTALL_FAIL_ERROR_MESSAGE");
            xbtnViewLog.Content = CultureResFetcher.GetUiString("KEY_INSTALL_OPEN_LOG_FILE");
            mbtnFinish.Content = CultureResFetcher.GetUiString("KEY_INSTALL_FAIL_FINISH");
        }

        private void xbtnViewLog_Click(object sender, RoutedEventArgs e)
        {
            // Only the top level of the temp folder is searched, and the wildcard also takes names
            // that the regex below rejects, such as ones without an underscore.
            var files = new List<string>(Directory.GetFiles(Path.GetTempPath(), "EvtaZoConnectorforScannersBootstrapper*.log", SearchOption.TopDirectoryOnly));

            // With no log file the click does nothing and shows no message.
            if (files.Count == 0)
            {
                return;
            }

            // Sorts the names as text, not as numbers, so the walk below chooses by text order.
            files.Sort();

            // Only names of the form prefix_digits.log qualify, e.g.
            // "EvtaZoConnectorforScannersBootstrapper_123.log".
            var rx = new Regex(@"^EvtaZoConnectorforScannersBootstrapper_\d+.log$");

            // Walks from the end of the sorted list, so the first name that matches is the last
            // one in that order, and the break opens just one file.
            for (int i = files.Count - 1; i >= 0; i--)
            {
                if (rx.IsMatch(Path.GetFileName(files[i])))
                {
                    // On the .NET Framework, Process.Start with a file path opens it with the
                    // program the shell associates with that file type.
                    Process.Start(files[i]);
                    break;
                }
            }
        }
    }
}
