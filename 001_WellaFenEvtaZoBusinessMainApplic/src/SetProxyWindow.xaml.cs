/*
 * Code-behind for a dialog that edits the proxy settings held in GlobalCache.ProxyConfiguration
 * and, when GlobalCache.isNeedAuthority is set, the scan mode. The constructor checks the radio
 * button for the saved proxy type, and the radio handlers then either fill the address, port and
 * credential fields from the saved HTTP or SOCKS values or clear them, and set which fields can be
 * edited. On Loaded it finds the title text and the minimize, maximize and close buttons in the
 * window's control template, wires them, and sizes the window to its content. Confirm refuses to
 * run while the main window is scanning. Otherwise it compares the form with the cached
 * configuration field by field, and only if something differs does it encrypt and save the
 * configuration and show a notice.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;
using WellaFen.EvtaZo.Business.MainApplication.UI.Enum;
using WellaFen.EvtaZo.Business.MainApplication.UI;
using WellaFen.EvtaZo.Business.MainApplication.Manage.Authority;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.Connections;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.DAO;
namespace WellaFen.EvtaZo.Business.MainApplication
{
    public partial class SetProxyWindow : CommonWindow
    {
        /// <summary>
        /// Control template taken from the window style in WindowBase_Loaded; the named chrome
        /// parts are looked up inside it.
        /// </summary>
        ControlTemplate myTemplate;
        const int WM_NCHITTEST = 132;
        const int agWidth = 12;
        const int bThickness = 4;
        /// <summary>
        /// Maximize button from the template. It is hidden, but the SizeChanged handler still swaps
        /// its style.
        /// </summary>
        Button maxButton;
       
        System.Windows.Point mousePoint = new System.Windows.Point();
        /// <summary>
        /// Style lookups for the maximize button go through the application-wide resources, so
        /// "WinNormalButton" and "WinMaxButton" must be defined there.
        /// </summary>
        readonly ResourceDictionary myWindowResouce = Application.Current.Resources;
        bool _showMax = true;
        public SetProxyWindow()
        {
            // The Loaded handler is attached before InitializeComponent, so it runs once the
            // template is applied and the layout has measured M_MainGrid.
            this.Loaded += new RoutedEventHandler(WindowBase_Loaded);
            // Caps the window at the primary screen's maximized work area, so maximizing does not
            // run past it.
            this.MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
            this.MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
            InitializeComponent();
           

            // Setting IsChecked raises the Checked event, which is how the radio handlers below
            // fill or clear the fields for the saved type. If the saved type matches none of the
            // three values, no radio is checked and the fields keep their XAML defaults.
            if (GlobalCache.ProxyConfiguration.ProxyType == (int)ProxyType.IE)
            {
                M_IEProxyRadioButton.IsChecked = true;
            }
            if (GlobalCache.ProxyConfiguration.ProxyType == (int)ProxyType.HttpOrHttps)
            {
                M_HTTPProxyRadioButton.IsChecked = true;
            }
            if (GlobalCache.ProxyConfiguration.ProxyType == (int)ProxyType.Socks)
            {
                M_SOCKSProxyRadioButton.IsChecked = true;
            }
          

            // The scan-mode panel is always hidden here, yet SetScanMode still reads its radio
            // buttons on confirm.
            M_ScanModePanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The IE option takes no address or credentials, so every field is blanked and disabled.
        /// An empty address then also keeps the HTTP and SOCKS checks in confirm from matching.
        /// </summary>
        private void M_IEProxyRadioButton_OnChecked(object sender, RoutedEventArgs e)
        {
            M_AddressTextBox.Text = string.Empty;
            M_PortTextBox.Text = string.Empty;
            M_UserNameTextBox.Text = string.Empty;
            M_PasswordTextBox.Password = string.Empty;
            M_NeedVerifyCheckBox.IsChecked = false;

            M_AddressTextBox.IsEnabled = false;
            M_PortTextBox.IsEnabled = false;
            M_UserNameTextBox.IsEnabled = false;
            M_PasswordTextBox.IsEnabled = false;
            M_NeedVerifyCheckBox.IsEnabled = false;
        }

        private void M_HTTPProxyRadioButton_OnChecked(object sender, RoutedEventArgs e)
        {
            // Saved values are shown only when the saved type is HTTP. Switching from another type
            // starts from empty fields, so values entered under SOCKS never carry over.
            if (GlobalCache.ProxyConfiguration.ProxyType != (int)ProxyType.HttpOrHttps)
            {
                M_AddressTextBox.Text = string.Empty;
                M_PortTextBox.Text = string.Empty;
                M_UserNameTextBox.Text = string.Empty;
                M_PasswordTextBox.Password = string.Empty;
                M_NeedVerifyCheckBox.IsChecked = false;

                M_AddressTextBox.IsEnabled = true;
                M_PortTextBox.IsEnabled = true;
                // Credentials stay disabled until the verify box is checked.
                // M_NeedVerifyCheckBox_OnChecked turns them on.
                M_UserNameTextBox.IsEnabled = false;
                M_PasswordTextBox.IsEnabled = false;
                M_NeedVerifyCheckBox.IsEnabled = true;
            }
            else
            {
                M_AddressTextBox.Text = GlobalCache.ProxyConfiguration.HttpAddress;
                M_PortTextBox.Text = GlobalCache.ProxyConfiguration.HttpPort.ToString();
                M_UserNameTextBox.Text = GlobalCache.ProxyConfiguration.HttpUserName;
                M_PasswordTextBox.Password = GlobalCache.ProxyConfiguration.HttpPassword;
                // Authentication is taken as wanted when a user name was saved, and the credential
                // fields are enabled to match.
                M_NeedVerifyCheckBox.IsChecked = GlobalCache.ProxyConfiguration.HttpUserName != string.Empty;

                M_AddressTextBox.IsEnabled = true;
                M_PortTextBox.IsEnabled = true;
                M_UserNameTextBox.IsEnabled = (M_NeedVerifyCheckBox.IsChecked == true);
                M_PasswordTextBox.IsEnabled = (M_NeedVerifyCheckBox.IsChecked == true);
                M_NeedVerifyCheckBox.IsEnabled = true;


            }
        }

        private void M_SOCKSProxyRadioButton_OnChecked(object sender, RoutedEventArgs e)
        {
            // Mirrors the HTTP handler but uses the separate Socks* fields. The two protocols keep
            // their own address, port and credentials.
            if (GlobalCache.ProxyConfiguration.ProxyType != (int)ProxyType.Socks)
            {
                M_AddressTextBox.Text = string.Empty;
                M_PortTextBox.Text = string.Empty;
                M_UserNameTextBox.Text = string.Empty;
                M_PasswordTextBox.Password = string.Empty;
                M_NeedVerifyCheckBox.IsChecked = false;

                M_AddressTextBox.IsEnabled = true;
                M_PortTextBox.IsEnabled = true;
                M_UserNameTextBox.IsEnabled = false;
                M_PasswordTextBox.IsEnabled = false;
                M_NeedVerifyCheckBox.IsEnabled = true;

            }
            else
            {

                M_AddressTextBox.Text = GlobalCache.ProxyConfiguration.SocksAddress;
                M_PortTextBox.Text = GlobalCache.ProxyConfiguration.SocksPort.ToString();
                M_UserNameTextBox.Text = GlobalCache.ProxyConfiguration.SocksUserName;
                M_PasswordTextBox.Password = GlobalCache.ProxyConfiguration.SocksPassword;
                M_NeedVerifyCheckBox.IsChecked = GlobalCache.ProxyConfiguration.SocksUserName != string.Empty;

                M_AddressTextBox.IsEnabled = true;
                M_PortTextBox.IsEnabled = true;

                M_UserNameTextBox.IsEnabled = (M_NeedVerifyCheckBox.IsChecked == true);
                M_PasswordTextBox.IsEnabled = (M_NeedVerifyCheckBox.IsChecked == true);

                M_NeedVerifyCheckBox.IsEnabled = true;

            }
        }

        /// <summary>
        /// Checked and Unchecked share the same logic. Both read the current state rather than
        /// assuming it, so the fields follow the box either way, including when the radio handlers
        /// set IsChecked in code.
        /// </summary>
        private void M_NeedVerifyCheckBox_OnChecked(object sender, RoutedEventArgs e)
        {
            M_UserNameTextBox.IsEnabled = (M_NeedVerifyCheckBox.IsChecked == true);
            M_PasswordTextBox.IsEnabled = (M_NeedVerifyCheckBox.IsChecked == true);
        }

        private void M_NeedVerifyCheckBox_OnUnchecked(object sender, RoutedEventArgs e)
        {
            M_UserNameTextBox.IsEnabled = (M_NeedVerifyCheckBox.IsChecked == true);
            M_PasswordTextBox.IsEnabled = (M_NeedVerifyCheckBox.IsChecked == true);
        }
        private void WindowBase_Loaded(object sender, RoutedEventArgs e)
        {
            // Assumes the fourth setter of the window style holds the ControlTemplate. If the
            // style's setters are reordered, the cast yields null and the FindName calls below
            // throw.
            Setter baseStter = (this.Style.Setters[3]) as Setter;
            myTemplate = baseStter.Value as ControlTemplate;

            // FindName with this as the templated parent resolves parts of the applied template.
            // That only works after Loaded, when the template has been instantiated.
            maxButton = myTemplate.FindName("MaxButton", this) as Button;
            TextBlock title = (TextBlock)myTemplate.FindName("TitleText", this);
            title.Text = this.Title;
            maxButton.Visibility = Visibility.Collapsed;

            System.Windows.Shapes.Rectangle maxSplitter = myTemplate.FindName("MaxSplitter", this) as System.Windows.Shapes.Rectangle;
            // The splitter is optional and is null-checked. The other named parts are used without
            // a check and must exist in the template.
            if (maxSplitter != null)
            {
                maxSplitter.Visibility = Visibility.Collapsed;
            }

            //为Window注册SizeChanged事件

                this.SizeChanged += delegate(object s1, SizeChangedEventArgs e1)
                {
                    // Keeps the maximize button's look in step with the window state. The
                    // reference comparison skips reassigning the maximized style when it is
                    // already set.
                    if (this.WindowState == WindowState.Normal)
                    {
                        maxButton.Style = (Style)myWindowResouce["WinNormalButton"];
                    }
                    else
                    {
                        if (maxButton.Style != myWindowResouce["WinMaxButton"] && this.WindowState == WindowState.Maximized)
                        {
                            maxButton.Style = (Style)myWindowResouce["WinMaxButton"];
                        }

                    }
                };
            
            
           
            Button miniButton = myTemplate.FindName("MiniButton", this) as Button;
            miniButton.Click += delegate(object s2, RoutedEventArgs e2)
            {
                this.WindowState = WindowState.Minimized;
            };
            maxButton.Click += delegate(object s3, RoutedEventArgs e3)
            {
                // Toggles between normal and maximized. A minimized window goes back to normal,
                // because only Normal maps to Maximized.
                this.WindowState = (this.WindowState == WindowState.Normal) ? WindowState.Maximized : WindowState.Normal;
            };

            Button closeButton = myTemplate.FindName("CloseButton", this) as Button;
            closeButton.Click += delegate(object s4, RoutedEventArgs e4)
            {
                this.Close();
            };

            FrameworkElement responseButtonEle = myTemplate.FindName("ResponseButton", this) as FrameworkElement;
            // The template's response button is not used by this dialog.
            responseButtonEle.Visibility = Visibility.Collapsed;
            // Fits the window to its content: the grid's measured height plus a fixed 60. For
            // example, a grid 300 high gives a window 360 high.
            this.Height = 60 + M_MainGrid.ActualHeight;


        }

        /// <summary>
        /// Maps the two radio buttons to a scan mode, with ForceSide when neither is checked. It
        /// logs the mode, stores it as an int under "ScanMode", and asks the main window, if one
        /// exists, to refresh its UI for the mode.
        /// </summary>
        private void SetScanMode()
        {
            // IsChecked is bool? so HasValue is tested first. A null (indeterminate) state counts
            // as not checked.
            bool isOneSide = XOneSideScanRadioButton.IsChecked.HasValue
                    && XOneSideScanRadioButton.IsChecked.Value;
            bool isTwoSide = XTwoSideScanRadioButton.IsChecked.HasValue
                && XTwoSideScanRadioButton.IsChecked.Value;

            if (isOneSide)
            {
                GlobalCache.ScanMode = UI.Enum.ScanMode.OneSide;
            }
            else if (isTwoSide)
            {
                GlobalCache.ScanMode = UI.Enum.ScanMode.TwoSide;
            }
            else
            {
                GlobalCache.ScanMode = UI.Enum.ScanMode.ForceSide;
            }

            Logger.WriteInfo("InitScanMode", string.Format("Change scan mode: {0}", GlobalCache.ScanMode));
            SystemConfigurationCache.SetValue("ScanMode", ((int)GlobalCache.ScanMode).ToString());

            if (DesktopMainWindow.Instance != null)
                DesktopMainWindow.Instance.SetDistinguishUi();
        }

        private void M_ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // Settings cannot change during a scan. A warning is shown and nothing is saved or
            // closed.
            if (DesktopMainWindow.Instance != null && DesktopMainWindow.Instance.CurrentStatus == StatusEnum.Scanning)
            {
                WarningWindow warning = new WarningWindow(SerialState.CannotSetWhileScanning);
                warning.ShowDialog();
                return;
            }

            // Scan mode is written here, before the proxy comparison, so it is saved even when the
            // proxy is unchanged and the dialog just closes.
            if (GlobalCache.isNeedAuthority)
                SetScanMode();

            bool isChanged = false;

            // Defaults to IE. HTTP or SOCKS is chosen only if its radio is checked and both
            // address and port are non-empty. For example, HTTP with an address but no port saves
            // as IE.
            int proxyType = (int)ProxyType.IE;

            if (M_IEProxyRadioButton.IsChecked == true)
            {
                proxyType = (int)ProxyType.IE;
            }

            // Emptiness is tested on the untrimmed text, so an address of only spaces passes here
            // and is then trimmed to empty below.
            if (M_HTTPProxyRadioButton.IsChecked == true && M_AddressTextBox.Text != string.Empty && M_PortTextBox.Text != string.Empty)
            {
                proxyType = (int)ProxyType.HttpOrHttps;
            }

            if (M_SOCKSProxyRadioButton.IsChecked == true && M_AddressTextBox.Text != string.Empty && M_PortTextBox.Text != string.Empty)
            {
                proxyType = (int)ProxyType.Socks;
            }

            string proxyAddress = M_AddressTextBox.Text.Trim();
            string proxyPort = M_PortTextBox.Text.Trim();
            string proxyUserName = M_UserNameTextBox.Text.Trim();
            string proxyPassword = M_PasswordTextBox.Password.Trim();

            // Without the verify box, any credentials typed are discarded and empty strings are
            // stored, which clears previously saved ones.
            if(M_NeedVerifyCheckBox.IsChecked != true)
            {
                proxyUserName = string.Empty;
                proxyPassword = string.Empty;
            }

            // isChanged becomes true when any stored value differs. Only the section for the
            // selected type is compared, so the other protocol's saved values are kept as they
            // are.
            if (GlobalCache.ProxyConfiguration.ProxyType != proxyType)
            {
                GlobalCache.ProxyConfiguration.ProxyType = proxyType;
                isChanged = true;
            }
            if (proxyType == (int)ProxyType.HttpOrHttps)
            {
                if (GlobalCache.ProxyConfiguration.HttpAddress != proxyAddress)
                {
                    GlobalCache.ProxyConfiguration.HttpAddress = proxyAddress;
                    isChanged = true;
                }

                try
                {
                    // A port that Convert.ToInt32 cannot parse, such as "80a" or a value beyond
                    // int range, throws and is caught. The stored port then stays as it was, while
                    // the other fields are still compared.
                    if (GlobalCache.ProxyConfiguration.HttpPort != Convert.ToInt32(proxyPort))
                    {
                        GlobalCache.ProxyConfiguration.HttpPort = Convert.ToInt32(proxyPort);
                        isChanged = true;
                    }

                }
                catch (Exception)
                {
                }


                if (GlobalCache.ProxyConfiguration.HttpUserName != proxyUserName)
                {
                    GlobalCache.ProxyConfiguration.HttpUserName = proxyUserName;
                    isChanged = true;
                }

                if (GlobalCache.ProxyConfiguration.HttpPassword != proxyPassword)
                {
                    GlobalCache.ProxyConfiguration.HttpPassword = proxyPassword;
                    isChanged = true;
                }

            }

            if (proxyType == (int)ProxyType.Socks)
            {
                if (GlobalCache.ProxyConfiguration.SocksAddress != proxyAddress)
                {
                    GlobalCache.ProxyConfiguration.SocksAddress = proxyAddress;
                    isChanged = true;
                }

                try
                {
                    if (GlobalCache.ProxyConfiguration.SocksPort != Convert.ToInt32(proxyPort))
                    {
                        GlobalCache.ProxyConfiguration.SocksPort = Convert.ToInt32(proxyPort);
                        isChanged = true;
                    }
                }
                catch (Exception)
                {
                }

                if (GlobalCache.ProxyConfiguration.SocksUserName != proxyUserName)
                {
                    GlobalCache.ProxyConfiguration.SocksUserName = proxyUserName;
                    isChanged = true;
                }

                if (GlobalCache.ProxyConfiguration.SocksPassword != proxyPassword)
                {
                    GlobalCache.ProxyConfiguration.SocksPassword = proxyPassword;
                    isChanged = true;
                }


            }

            // Nothing differs from the cache, so the dialog just closes without writing to storage
            // or showing a notice.
            if (isChanged == false)
            {
                this.Close();
                return;
            }

            // The cached configuration object itself is passed to encryption and then persisted
            // through SystemDbHelper.AddOrUpdate. Saving happens only after all fields have been
            // updated in the cache.
            DataEncryptUtility.EncryptConfiguration(GlobalCache.ProxyConfiguration);
            new SystemDbHelper().AddOrUpdate(GlobalCache.ProxyConfiguration);

            // After saving, a proxy-changed notice is shown modally. This path does not call Close
            // itself.
            WarningWindow warningWindow = new WarningWindow(SerialState.ProxyChanged);
            warningWindow.ShowDialog();


        }
    }
}
