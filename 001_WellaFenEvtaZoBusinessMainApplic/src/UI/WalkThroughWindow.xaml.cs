/*
 * Runs a first-use check of the attached document scanner and keeps this window on screen while
 * any step fails. ConfigScanSnap checks, in order, the installed scanner software version, a
 * connected USB scanner, the scanner serial and, when authorization is required, that serial
 * against a server-provided list. Each failure shows its own panel and returns false, and success
 * writes the scanner id, QR string and default scanner type to GlobalCache and configuration.
 * Checks rerun from the constructor, the Retry buttons and the ScannerConnected or
 * ScanManagerResume hub messages. The isFinishedConfig flag decides whether closing the window
 * shuts the application down.
 */
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.DAO;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;
using WellaFen.EvtaZo.Business.MainApplication.Common.Hardware;
using WellaFen.EvtaZo.Business.MainApplication.Manage;
using WellaFen.EvtaZo.Business.MainApplication.Manage.Authority;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub;
using WellaFen.EvtaZo.Business.MainApplication.Manage.ScannerCommunicate;
using X.USB.Utils;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Linq;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace WellaFen.EvtaZo.Business.MainApplication.UI
{
    /// <summary>
    /// WalkThroughWindow.xaml 的交互逻辑
    /// </summary>
    public partial class WalkThroughWindow : CommonWindow
    {
        /// <summary>
        /// Points to the most recently constructed window, because the constructor overwrites it.
        /// </summary>
        public static WalkThroughWindow Instance;

        public WalkThroughWindow()
        {
            // Subscribed before InitializeComponent so the template setup in WindowBase_Loaded is
            // in place before the window first loads.
            Loaded += WindowBase_Loaded;
            MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
            MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
            InitializeComponent();
            Instance = this;
            // All three Retry buttons share one handler, because each of them reruns the full
            // check sequence from the start.
            M_CheckScanner.M_RetryButton.Click += M_RetryButton_Click;
            M_CheckScanManagerVersion.M_RetryButton.Click += M_RetryButton_Click;
            M_CheckScanManagerRunning.M_RetryButton.Click += M_RetryButton_Click;
            M_CheckScanManagerVersion.M_GetScannManagerTextBlock.MouseDown += M_GetScannManagerTextBlock_MouseDown;
            M_CheckScanManagerRunning.M_GetScannManagerTextBlock.MouseDown += M_GetScannManagerTextBlock_MouseDown;
            M_SerialIdNotAvaliable.M_CloseButton.Click += M_CloseButton_Click;
            M_NetWorkNotReady.M_CloseButton.Click += M_CloseButton_Click;

            // Both this subscription and the ConfigScanSnap call below must follow
            // InitializeComponent, because both touch the named panels. The window calls Show only
            // when a check fails, so a fully configured scanner never brings it up from here.
            MessageHubSuite.CurrentSuite.NotificationArrived += CurrentSuite_NotificationArrived;
            ConfigScanSnap();
        }

        private static void M_CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The network and unauthorized-serial panels offer only this exit, which ends the
            // whole application rather than just this window.
            Application.Current.Shutdown();
        }


        private void M_GetScannManagerTextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(@"https://downloads.example/software/WinSSHOfflineInstaller_1_2_1.exe");
            }
            catch (Exception ex)
            {
                WellaFen.EvtaZo.Business.MainApplication.Common.Logger.WriteException(null, "Open Link: http://short.example/16Px0j", ex);
            }
        }

        private void M_RetryButton_Click(object sender, RoutedEventArgs e)
        {
            // ScannerReady is raised only after a successful recheck, on top of the
            // DefaultScannerSetted notice that ConfigScanSnap raises itself.
            if (ConfigScanSnap())
            {
                MessageHubSuite.CurrentSuite.RaiseNotification(new NotificationMessage { NotificationType = NotificationTypes.ScannerReady });
            }
        }

        public bool ConfigScanSnap()
        {
            // Each passed check collapses its own panel. A panel from a later step keeps whatever
            // visibility an earlier run gave it until the check gets that far again.
            M_CheckScanner.Visibility = Visibility.Collapsed;
            if (!CheckPFUVersion())
            {
                M_CheckScanManagerVersion.Visibility = Visibility.Visible;
                Show();
                return false;
            }

            M_CheckScanManagerVersion.Visibility = Visibility.Collapsed;

            var deviceIds = ScannerFetcher.GetScanSnapUsbIds();
            if (deviceIds.Count == 0)
            {
                M_CheckScanner.Visibility = Visibility.Visible;
                Show();
                return false;
            }


            M_CheckScanner.Visibility = Visibility.Collapsed;
            // Only the second item of the serial lookup is used as the scanner id.
            GlobalCache.CurrentScannerId = SerialFunction.GetScannerSerial().Item2;
            var isHaveSerial = true;
            if (string.IsNullOrEmpty(GlobalCache.CurrentScannerId))
            {
                Logger.WriteInfo(null, "No Serial");
                // Without a serial the machine id stands in as the scanner id, and isHaveSerial
                // false skips the server authorization below.
                GlobalCache.CurrentScannerId = MachineUniqueIdUtility.MachineUniqueId;
                isHaveSerial = false;
            }
            Logger.WriteInfo(null, "Get Scanner Id : " + GlobalCache.CurrentScannerId);
            Logger.WriteInfo(null, "isNeedAuthority : " + GlobalCache.isNeedAuthority);

            if (isHaveSerial && GlobalCache.isNeedAuthority)
            {
                var serverSerialIds = SerialFunction.GetServerSerials();

                // A null or empty server list is treated as a network failure, not as "no serials
                // allowed". For example, serial "ABC" against ["ABC","DEF"] passes, while [] shows
                // the network panel.
                if (serverSerialIds == null || !serverSerialIds.Any())
                {
                    Logger.WriteInfo(null, "GetServerSerials  failed");
                    M_NetWorkNotReady.Visibility = Visibility.Visible;
                    Show();
                    return false;
                }
                M_NetWorkNotReady.Visibility = Visibility.Collapsed;
                Logger.WriteInfo(null, "GetServerSerials  successfully");
                if (!serverSerialIds.Contains(GlobalCache.CurrentScannerId))
                {
                    M_SerialIdNotAvaliable.Visibility = Visibility.Visible;
                    Logger.WriteInfo(null, "SerialIdNotAvaliable : " + GlobalCache.CurrentScannerId);
                    Show();
                    return false;
                }
                M_SerialIdNotAvaliable.Visibility = Visibility.Collapsed;
            }

            // Set before the notification below so a later close of the window no longer shuts the
            // application down.
            isFinishedConfig = true;
            GlobalCache.CurrentScanner = ScannerType.ScanSnap;
            GlobalCache.CurrentQrcodeId = string.Format("http://cards.example/sc2/{0}", GlobalCache.CurrentScannerId);
            Logger.WriteInfo(null, "QrCodeString : " + GlobalCache.CurrentQrcodeId);

            // Stores the enum's integer value as an invariant-culture string so that it reads back
            // the same under any locale.
            SystemConfigurationCache.SetValue("DefaultScannerType", ((Int32)ScannerType.ScanSnap).ToString(CultureInfo.InvariantCulture));

            MessageHubSuite.CurrentSuite.RaiseNotification(new NotificationMessage { NotificationType = NotificationTypes.DefaultScannerSetted });
            return true;
        }

        static private readonly string VersionConfigPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "PfuVersionConfig.xml");

        private const string PfuConfigUrl = @"http://downloads.example/r/appdata/PfuVersionConfig.xml";

        /// <summary>
        /// Downloads the XML, keeps the first Config element whose id matches the current UI
        /// culture name, and sets the three version fields from its attributes. With no match the
        /// fields stay as they were and it still returns true. A download, parse or
        /// missing-attribute error is logged and returns false.
        /// </summary>
        private static bool ReadVersionConfig()
        {
            try
            {
                WebClient wc = new WebClient { Encoding = Encoding.UTF8 };
                var configs = XElement.Parse(wc.DownloadString(PfuConfigUrl)).Elements("Config");
                foreach (var element in configs.Where(element => System.Globalization.CultureInfo.CurrentUICulture.Name == element.Attribute("id").Value))
                {
                    _specialVersion = new Version(element.Attribute("SpecialVersion").Value);
                    _lowVersion = new Version(element.Attribute("LowVersion").Value);
                    _highVersion = new Version(element.Attribute("HighVersion").Value);
                    break;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException("WalkThrough", "Read PFU version config error", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Assigned only by ReadVersionConfig.
        /// </summary>
        private static Version _specialVersion;
        private static Version _lowVersion;
        private static Version _highVersion;

        private static bool CheckPFUVersion()
        {
            try
            {
                // An empty or null version string counts as not installed and fails the check.
                var versionStr = new ScannerDriverHelper().GetScanSnapHomeVersion();
                if (!string.IsNullOrEmpty(versionStr))
                {
                    WellaFen.EvtaZo.Business.MainApplication.Common.Logger.WriteInfo(null, string.Format("Version of ScanSnap Home: {0}", versionStr));
                    if (new Version(versionStr) > new Version("1.2.0.0")) return true; 
                    return false;
                }
                return false;
            }
            catch(Exception e)
            {
                Logger.WriteException("CheckPFU", "Check PFU version error", e);
                return false;
            }
        }

        private bool isFinishedConfig = false;

        private void CurrentSuite_NotificationArrived(NotificationMessage obj)
        {
            switch (obj.NotificationType)
            {
                case NotificationTypes.ScannerConnected:
                case NotificationTypes.ScanManagerResume:
                    // ConfigScanSnap changes control visibility and may call Show, which WPF
                    // permits only on the window's own thread, so the work goes through
                    // App.DispatcherInvoke.
                    App.DispatcherInvoke(() =>
                        {
                            if (ConfigScanSnap())
                            {
                                MessageHubSuite.CurrentSuite.RaiseNotification(new NotificationMessage { NotificationType = NotificationTypes.ScannerReady });
                            }
                        });
                    break;
            }
        }

        #region 自定义窗体状态

        #region 属性

        /// <summary>
        /// Read once in WindowBase_Loaded, so a change after the window has loaded has no effect on
        /// the maximize button.
        /// </summary>
        public bool ShowMax
        {
            get { return _showMax; }
            set { _showMax = value; }
        }

        #endregion

        private readonly ResourceDictionary myWindowResouce = Application.Current.Resources;
        private ControlTemplate myTemplate;
        private const int WM_NCHITTEST = 0x0084;
        private const int agWidth = 12;
        private const int bThickness = 4;
        private Point mousePoint;
        private bool _showMax = true;
        private Button maxButton;

        /// <summary>
        /// 窗体加载完成后初始化窗口样式
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WindowBase_Loaded(object sender, RoutedEventArgs e)
        {
            // Assumes the fourth setter of the window style holds the ControlTemplate. The named
            // parts looked up below throw if that setter or those parts are missing.
            var setter = this.Style.Setters[3] as Setter;
            myTemplate = setter.Value as ControlTemplate;
            //获取最大化按钮
            maxButton = myTemplate.FindName("MaxButton", this) as Button;
            //重置标题文本标签
            var titleText = myTemplate.FindName("TitleText", this) as TextBlock;
            titleText.Text = this.Title;

            if (!ShowMax)
            {
                maxButton.Visibility = Visibility.Collapsed;
                var maxSplitter = myTemplate.FindName("MaxSplitter", this) as Rectangle;
                if (maxSplitter != null)
                {
                    maxSplitter.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                maxButton.Visibility = Visibility.Visible;
            }

            // Keeps the maximize button's style in step with the window state. The extra check in
            // the else branch only reassigns the style when it is not already the maximized one.
            this.SizeChanged += (s1, e1) =>
            {
                if (WindowState == System.Windows.WindowState.Normal)
                {
                    maxButton.Style = myWindowResouce["WinNormalButton"] as Style;
                }
                else
                {
                    if (maxButton.Style != myWindowResouce["WinMaxButton"])
                    {
                        if (this.WindowState == System.Windows.WindowState.Maximized)
                        {
                            maxButton.Style = myWindowResouce["WinMaxButton"] as Style;
                        }
                    }
                }
            };

            #region 设置按钮相关事件
            (myTemplate.FindName("MiniButton", this) as Button).Visibility = Visibility.Collapsed;
            //最大化还原按钮icon
            maxButton.Click += (s3, e3) =>
            {
                // Toggles between Normal and Maximized. A minimized window goes back to Normal,
                // but the minimize button is hidden here anyway.
                if (WindowState == System.Windows.WindowState.Normal)
                {
                    WindowState = System.Windows.WindowState.Maximized;
                }
                else
                {
                    WindowState = System.Windows.WindowState.Normal;
                }
            };
            //退出
            (myTemplate.FindName("CloseButton", this) as Button).Click += (s4, e4) =>
            {
                WellaFen.EvtaZo.Business.MainApplication.Common.Logger.WriteInfo(null, "WalkthroughWindow Close");
                // Unsubscribes and stops USB watching before deciding whether to shut down.
                // Without unsubscribing, hub messages would keep rerunning ConfigScanSnap against
                // a closed window.
                MessageHubSuite.CurrentSuite.NotificationArrived -= CurrentSuite_NotificationArrived;
                UsbDeviceDetecter.StopWatch();
                // After a successful configuration closing this window leaves the application
                // running, but before that it ends the whole application.
                if (!isFinishedConfig)
                {
                    Application.Current.Shutdown();
                }
            };
            //在线支持
            (myTemplate.FindName("ResponseButton", this) as Button).Visibility = Visibility.Collapsed;

            // setting Button
            _moreActionToggleButton = myTemplate.FindName("XMoreActionButton", this) as ToggleButton;
            // The toggle state alone drives the menu panel's visibility, so anything that resets
            // IsChecked also hides the menu.
            _moreActionToggleButton.Checked += (o, args) =>
            {
                M_MoreActionGrid.Visibility = Visibility.Visible;
            };

            _moreActionToggleButton.Unchecked += (o, args) =>
            {
                M_MoreActionGrid.Visibility = Visibility.Collapsed;
            };
            #endregion
        }
        #endregion
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Removing a handler that is no longer subscribed is a no-op for events, so this is
            // harmless after the close button has already removed it.
            MessageHubSuite.CurrentSuite.NotificationArrived -= CurrentSuite_NotificationArrived;
        }

        private void XProxySettingButton_OnClick(object sender, RoutedEventArgs e)
        {
            new SetProxyWindow().ShowDialog();
        }

        private void XAboutButton_OnClick(object sender, RoutedEventArgs e)
        {
            var aboutWindow = new AboutWindow();
            aboutWindow.ShowDialog();
        }

        private void XFeedbackButton_OnClick(object sender, RoutedEventArgs e)
        {
            var feedbackWindow = new FeedbackWindow();
            feedbackWindow.ShowDialog();
        }

        private ToggleButton _moreActionToggleButton;

        private void UIElement_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Unchecking raises the Unchecked handler set in WindowBase_Loaded, which collapses
            // the more-actions panel. This throws if it runs before WindowBase_Loaded has set the
            // field.
            _moreActionToggleButton.IsChecked = false;
        }
    }
}
