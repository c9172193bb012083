using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using WellaFen.C4U;
using WellaFen.EvtaZo.Business.MainApplication.UI.Assets.CultureRes;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.DAO;
using WellaFen.EvtaZo.Business.MainApplication.Manage.Authority;

namespace WellaFen.EvtaZo.Business.MainApplication.UI
{
    /// <summary>
    /// AboutWindow.xaml 的交互逻辑
    /// </summary>
    public partial class AboutWindow : CommonWindow
    {
        /// <summary>
        /// Application-level resources; the `SizeChanged` handler looks up the "WinNormalButton"
        /// and "WinMaxButton" styles here.
        /// </summary>
        private readonly ResourceDictionary _myWindowResouce = Application.Current.Resources;
        /// <summary>
        /// Set in `Loaded` from the window style; `FindName` on it needs this window as the
        /// templated parent.
        /// </summary>
        private ControlTemplate _myTemplate = null;
        private TimeSpan _tempTime = TimeSpan.Zero;
        private const int WM_NCHITTEST = 0x84;
        private const int AgWidth = 12;
        private const int BThickness = 4; /* 边框厚度 */
        private Point _mousePoint;
        private Button _maxButton;
        /// <summary>
        /// Last `DownloadedSize` seen by the progress handler; the next report's difference from it
        /// gives the bytes received in that interval.
        /// </summary>
        private double _tempSize = 0;
        /// <summary>
        /// True for 500 ms after a left double-click; only within that span does a right
        /// double-click toggle the sandbox panel.
        /// </summary>
        private bool _isLeftDoubleClicked;

        /// <summary>
        /// Read only in `Loaded`, so it must be set before the window is shown.
        /// </summary>
        public bool ShowMax { get; set; }

        /// <summary>
        /// When true, `Loaded` opens the release-note view and the Later button closes the window
        /// instead of returning to the About view.
        /// </summary>
        public bool ShowNoteView { private get; set; }

        /// <summary>
        /// When true, the note view hides the Later button, leaving only the update action and the
        /// close button.
        /// </summary>
        public bool IsMandatory { private get; set; }

        /// <summary>
        /// 窗口的显示视图
        /// </summary>
        private enum WindowView
        {
            About,
            Note
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public AboutWindow()
        {
            // `Loaded` is used because the template parts it looks up exist only once the template
            // has been applied.
            Loaded += WindowBase_Loaded;
            Unloaded += AboutWindow_Unloaded;
            // Limits a maximized window to the size the system gives a maximized window on the
            // primary screen.
            MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
            MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
            InitializeComponent();
        }

        /// <summary>
        /// `UpdateManager.Instance` is shared and outlives this window, so without removing these
        /// handlers a closed window would keep receiving events and stay referenced.
        /// </summary>
        void AboutWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            UpdateManager.Instance.CheckUpdateCompleted -= UpdateManager_CheckUpdateCompleted;
            UpdateManager.Instance.DownloadProgressChanged -= UpdateManager_DownloadProgressChanged;
            UpdateManager.Instance.DownloadCompleted -= UpdateManager_DownloadCompleted;
            UpdateManager.Instance.CheckUpdateError -= UpdateManager_CheckUpdateError;
            UpdateManager.Instance.DownloadError -= UpdateManager_DownloadError;
        }

        #region 窗体事件
        private void WindowBase_Loaded(object sender, RoutedEventArgs e)
        {

            // Relies on the fourth setter of the window style being the one that holds the
            // `ControlTemplate`; if the setter order changes, `setter.Value` is not the template
            // and the cast fails.
            var setter = Style.Setters[3] as Setter;
            _myTemplate = (ControlTemplate)setter.Value;

            _maxButton = (Button)_myTemplate.FindName("MaxButton", this);

            var titleText = (TextBlock)_myTemplate.FindName("TitleText", this);
            // The title is copied once here; later `Title` assignments do not update this text
            // block.
            titleText.Text = Title;

            //是否显示最大化按钮
            if (!ShowMax)
            {
                _maxButton.Visibility = Visibility.Collapsed;
                // `MaxSplitter` is looked up with `as` and null-checked, while the buttons are
                // cast directly and must exist in the template.
                var rectangle = _myTemplate.FindName("MaxSplitter", this) as Rectangle;
                if (null != rectangle)
                {
                    rectangle.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                _maxButton.Visibility = Visibility.Visible;
            }
            //触发事件
            SizeChanged += delegate(object s1, SizeChangedEventArgs e1)
            {
                if (WindowState == WindowState.Normal)
                {
                    _maxButton.Style = (Style)_myWindowResouce["WinNormalButton"];
                }
                else if (_maxButton.Style != _myWindowResouce["WinMaxButton"]
                    && WindowState == WindowState.Maximized)
                {
                    _maxButton.Style = (Style)_myWindowResouce["WinMaxButton"];
                }
            };

            var miniButton = (Button)_myTemplate.FindName("MiniButton", this);
            miniButton.Click += delegate(object s2, RoutedEventArgs e2)
            {
                WindowState = WindowState.Minimized;
            };

            _maxButton.Click += delegate(object s3, RoutedEventArgs e3)
            {
                if (WindowState == WindowState.Normal)
                {
                    WindowState = WindowState.Maximized;
                }
                else
                {
                    WindowState = WindowState.Normal;
                }
            };

            var closeButton = (Button)_myTemplate.FindName("CloseButton", this);
            closeButton.Click += delegate(object s4, RoutedEventArgs e4)
            {
                Close();
            };

            // The template's response button has no role in this window.
            var responseButton = (Button)_myTemplate.FindName("ResponseButton", this);
            responseButton.Visibility = Visibility.Collapsed;

            // The note view reads `UpdateManager.Instance.Product`, so a note view on load needs a
            // product already found by the manager.
            if (ShowNoteView)
            {
                ChangeWindowView(WindowView.Note);
            }

            // The culture name is lowercased, so for example "zh-CN" becomes "zh-cn" and selects
            // the Chinese icon; every other culture gets the English one.
            XIconImage.Source = CultureInfo.CurrentUICulture.Name.ToLower().Contains("zh-cn") ? new BitmapImage(
                new Uri("pack://application:,,,/EvtaZo Connector for Scanners;component/UI/Assets/Images/about_icon_cn.png")) : new BitmapImage(
                new Uri("pack://application:,,,/EvtaZo Connector for Scanners;component/UI/Assets/Images/about_icon_en.png"));
            XCopyRightTextBlock.Text = String.Format("{0}  {1} {2}", CultureResource.Copyright, CultureResource.About_Version, GlobalCache.AssemblyVersion);

            // State lives in the singleton, so a check or download begun before this window opened
            // is reflected here. `Idle` and `Checking` only touch the check button; the other
            // states switch to their button sets.
            switch (UpdateManager.Instance.UpdateState)
            {
                case UpdateState.Idle:
                    XCheckButton.Content = CultureResource.Update_Check;
                    break;
                case UpdateState.Checking:
                    XCheckButton.Content = CultureResource.Update_Checking;
                    XCheckButton.IsEnabled = false;
                    break;
                case UpdateState.NeedDownload:
                    AboutNeedDownloadState(); break;
                case UpdateState.Downloading:
                    AboutDownloadingState(); break;
                case UpdateState.CanInstall:
                    AboutCanInstallState(); break;
            }

            // Subscribed after the initial sync, so events from here on move the buttons forward
            // from that state.
            UpdateManager.Instance.CheckUpdateCompleted += UpdateManager_CheckUpdateCompleted;
            UpdateManager.Instance.DownloadProgressChanged += UpdateManager_DownloadProgressChanged;
            UpdateManager.Instance.DownloadCompleted += UpdateManager_DownloadCompleted;
            UpdateManager.Instance.CheckUpdateError += UpdateManager_CheckUpdateError;
            UpdateManager.Instance.DownloadError += UpdateManager_DownloadError;

            XSandBoxCheckBox.IsChecked = SystemConfigurationCache.GetValue("IsTestMode", "0") == "1";
            XIsMandatoryCheckBox.IsChecked = SystemConfigurationCache.GetValue("IsMandatory", "0") == "1";
        }
        #endregion

        #region 其他私有方法
        /// <summary>
        /// 获取CambCard升级说明
        /// </summary>
        /// <param name="product"></param>
        /// <returns></returns>
        private static string GetNoteString(Product product)
        {
            // Looks first for an exact match with the lowercased UI culture, for example "en-us",
            // then for the note marked `IsDefault`. If neither exists, it returns an empty string.
            // Leading whitespace is trimmed from the text.
            Note note = product.Notes.FirstOrDefault(n =>
                n.Lang == CultureInfo.CurrentUICulture.Name.ToLower()) ?? product.Notes.FirstOrDefault(n => n.IsDefault);
            return note == null ? string.Empty : note.Text.TrimStart();
        }
        #endregion

        #region 控件事件处理函数

        private void XFoundUpdateButton_OnClick(object sender, RoutedEventArgs e)
        {
            ChangeWindowView(WindowView.Note);
        }

        private void XCheckButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Disabled until the completed or error handler re-enables it, so only one check runs
            // from this button at a time.
            XCheckButton.Content = CultureResource.Update_Checking;
            XCheckButton.IsEnabled = false;

            //更新EvtaZo
            var isSandBoxMode = SystemConfigurationCache.GetValue("IsTestMode", "0") == "1";
            var isMandatory = SystemConfigurationCache.GetValue("IsMandatory", "0") == "1";

            // The log folder doubles as the download folder for the update package and is created
            // if missing.
            var tempPath = Logger.LogFileFolder;
            var productCode = GlobalCache.isNeedAuthority ? "EvtaZoConnector_Serial" : "EvtaZoConnector_NoSerial";
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            var version = new Version(GlobalCache.AssemblyVersion);

            // Only when both flags are set is the mandatory product code used, with sandbox forced
            // true. For example, "IsMandatory"=1 with "IsTestMode"=0 falls to the else branch with
            // the regular product code and sandbox false.
            if (isMandatory && isSandBoxMode) //强制更新并且为sandbox
            {
                UpdateManager.Instance.CheckUpdateAsync(version, "EvtaZoConnector_Serial_Mandatory", tempPath, true);
            }
            else
            {
                UpdateManager.Instance.CheckUpdateAsync(version, productCode, tempPath, isSandBoxMode);
            }
        }

        private void XDownloadButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The view switches to the progress panel at once rather than waiting for the first
            // progress event.
            UpdateManager.Instance.DownloadUpdateAsync();
            AboutDownloadingState();
        }

        private void XInstallButton_OnClick(object sender, RoutedEventArgs e)
        {
            // If launching the installer throws, the error is logged and a warning is shown. If
            // the user answers OK, the package is downloaded again with the progress view.
            try
            {
                UpdateManager.Instance.InstallUpdate();
            }
            catch (Exception ex)
            {
                Logger.WriteError("UpdateManager", string.Format("启动安装包失败:{0}", ex));
                new WarningWindow(SerialState.LauchSetupFailed).ShowDialog();
                if (WarningWindow.Result == MessageBoxResult.OK)
                {
                    AboutDownloadingState();
                    UpdateManager.Instance.DownloadUpdateAsync();
                }
            }
        }

        private void XWebsiteButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Starting a URL opens it with the system's default handler; any failure is
                // swallowed so the window stays open.
                Process.Start("https://www.vendor.example/");
            }
            catch
            {
            }
        }

        private void XSupportButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start("mailto:support@vendor.example");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Action of the note view's main button, chosen by the manager state. `NeedDownload`
        /// returns to the About view, where the progress panel shows; `CanInstall` launches the
        /// installer and closes the window. Any other state does nothing.
        /// </summary>
        private void XUpdateButton_OnClick(object sender, RoutedEventArgs e)
        {
            switch (UpdateManager.Instance.UpdateState)
            {
                case UpdateState.NeedDownload:
                    ChangeWindowView(WindowView.About);
                    AboutDownloadingState();
                    UpdateManager.Instance.DownloadUpdateAsync();
                    break;
                case UpdateState.CanInstall:
                    try
                    {
                        UpdateManager.Instance.InstallUpdate();
                        Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteError("UpdateManager", String.Format("启动安装包失败:{0}", ex));
                        new WarningWindow(SerialState.LauchSetupFailed).ShowDialog();
                        if (WarningWindow.Result == MessageBoxResult.OK)
                        {
                            ChangeWindowView(WindowView.About);
                            AboutDownloadingState();
                            UpdateManager.Instance.DownloadUpdateAsync();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// When the window was opened straight into the note view there is no About view to go back
        /// to, so Later closes it.
        /// </summary>
        private void XLaterButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (ShowNoteView == true)
            {
                Close();
            }
            else
            {
                ChangeWindowView(WindowView.About);
            }
        }

        private void AboutWindow_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Each left double-click starts its own timer, so the flag clears 500 ms after the
            // earliest pending timer fires.
            if (e.ChangedButton == MouseButton.Left)
            {
                _isLeftDoubleClicked = true;
                var timer = new DispatcherTimer {Interval = TimeSpan.FromMilliseconds(500)};
                timer.Tick += delegate(object o, EventArgs args)
                                  {
                                      _isLeftDoubleClicked = false;
                                      // Stopped in its first tick so it fires only once.
                                      timer.Stop();
                                      timer = null;
                                  };
                timer.Start();
            }
            else if (e.ChangedButton == MouseButton.Right)
            {
                // Toggles between `Visible` and `Collapsed`; a `Hidden` panel is left unchanged.
                if (_isLeftDoubleClicked)
                {
                    switch (XSandBoxPanel.Visibility)
                    {
                        case Visibility.Visible:
                            XSandBoxPanel.Visibility = Visibility.Collapsed;
                            break;
                        case Visibility.Collapsed:
                            XSandBoxPanel.Visibility = Visibility.Visible;
                            break;
                    }
                }
            }
        }

        #endregion

        #region UpdateManager event handlers

        private void UpdateManager_CheckUpdateCompleted(object sender, UpdateManager.CheckUpdateEventArgs e)
        {
            // The check button is restored in every result. `NeedInstall` means the package is
            // already downloaded and goes straight to the install state; `Uptodate` only shows a
            // dialog.
            App.DispatcherBeginInvoke(() =>
            {
                XCheckButton.IsEnabled = true;
                XCheckButton.Content = CultureResource.Update_Check;
                switch (e.Result)
                {
                    case CheckResult.NeedUpdate:
                        Logger.WriteInfo("AboutWindow", String.Format("用户手动检测到更新，版本号：{0}", e.Product.Version));
                        AboutNeedDownloadState();
                        break;
                    case CheckResult.NeedInstall:
                        Logger.WriteInfo("AboutWindow", String.Format("用户手动检测到更新，且安装包已下载完成，版本号：{0}", e.Product.Version));
                        AboutCanInstallState();
                        break;
                    case CheckResult.Uptodate:
                        new WarningWindow(SerialState.UpToDate).ShowDialog();
                        break;
                }
            });
        }

        private void UpdateManager_DownloadProgressChanged(object sender, UpdateManager.DownloadProgressEventArgs e)
        {
            // Skips reports with under 0.1 growth, so `currentSpeed` below is never zero and the
            // remaining-time division stays finite.
            if (Math.Abs(e.DownloadedSize - _tempSize) < 0.1)
            {
                return;
            }
            // `SpanTime` is in milliseconds. For example, 512000 more bytes over 1000 ms gives
            // 512000 bytes/s; with 5120000 bytes left, `leftTime` is 10 s.
            var spanSecond = e.SpanTime / 1000.0;
            var currentSpeed = (e.DownloadedSize - _tempSize) / spanSecond;
            int leftTime = (int)((e.TotalSize - e.DownloadedSize) / currentSpeed);
            // `TotalSize` is cast to double so the percentage is not cut to an integer.
            double percent = e.DownloadedSize / (double)e.TotalSize * 100;

            App.DispatcherBeginInvoke(() =>
            {
                XProgressBar.Value = percent;

                // Times above 60 s are shown in whole minutes by integer division, for example 150
                // s becomes 2 minutes. Singular or plural text is picked by `leftTime > 1`, so 61
                // to 119 s shows "1 minute".
                if (leftTime > 60)
                {
                    leftTime /= 60;
                    XProgressTextBlock.Text = String.Format(leftTime > 1 ? CultureResource.Update_DownloadProgressMinutes : CultureResource.Update_DownloadProgressMinute, percent, leftTime);
                }
                else
                {
                    XProgressTextBlock.Text = String.Format(leftTime > 1 ? CultureResource.Update_DownloadProgressSeconds : CultureResource.Update_DownloadProgressSecond, percent, leftTime);
                }
            });
            // Updated outside the posted lambda; that lambda uses only the locals already computed
            // above.
            _tempSize = e.DownloadedSize;
        }

        private void UpdateManager_DownloadCompleted(object sender, EventArgs e)
        {
            Logger.WriteInfo("AboutWindow", "安装包下载完成");
            // Once the package is on disk the window switches to the install button set.
            App.DispatcherBeginInvoke(AboutCanInstallState);
        }

        private void UpdateManager_CheckUpdateError(object sender, UpdateManager.CheckUpdateErrorEventArgs e)
        {
            Logger.WriteError("UpdateManager", String.Format("检测更新失败：{0}", e.Exception));
            // Resets the check button so the user can retry after the warning.
            App.DispatcherBeginInvoke(
                                    () =>
                                    {
                                        XCheckButton.Content = CultureResource.Update_Check;
                                        XCheckButton.IsEnabled = true;
                                        new WarningWindow(SerialState.CheckFailed).ShowDialog();
                                    });
        }

        private void UpdateManager_DownloadError(object sender, UpdateManager.DownloadErrorEventArgs e)
        {
            Logger.WriteError("UpdateManager", String.Format("下载更新失败：{0}", e.Exception));
            App.DispatcherBeginInvoke(
                                () =>
                                {
                                    // Returns to the download button set, so the user can start
                                    // the download again.
                                    AboutNeedDownloadState();
                                    new WarningWindow(SerialState.DownloadFailed).ShowDialog();
                                });
        }
        #endregion

        #region control view state
        private void AboutDownloadingState()
        {
            // Every download starts from 0, so the first speed is not taken against the size
            // reached by an earlier download.
            _tempSize = 0;
            XCheckButton.Visibility = Visibility.Collapsed;
            XDownloadButton.Visibility = Visibility.Collapsed;
            XInstallButton.Visibility = Visibility.Collapsed;
            XFoundUpdateButton.Visibility = Visibility.Collapsed;
            XProgressPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The found-update button remains so the release notes can still be opened before
        /// downloading.
        /// </summary>
        private void AboutNeedDownloadState()
        {
            XCheckButton.Visibility = Visibility.Collapsed;
            XInstallButton.Visibility = Visibility.Collapsed;
            XProgressPanel.Visibility = Visibility.Collapsed;
            XFoundUpdateButton.Visibility = Visibility.Visible;
            XDownloadButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The progress bar is reset so a later download starts from zero.
        /// </summary>
        private void AboutCanInstallState()
        {
            XCheckButton.Visibility = Visibility.Collapsed;
            XDownloadButton.Visibility = Visibility.Collapsed;
            XProgressPanel.Visibility = Visibility.Collapsed;
            XFoundUpdateButton.Visibility = Visibility.Visible;
            XInstallButton.Visibility = Visibility.Visible;
            XProgressBar.Value = 0;
        }

        /// <summary>
        /// Switches between the About and release-note grids and sets the matching title. The Note
        /// branch reads `UpdateManager.Instance.Product` and its `Version`, so it needs a product
        /// found by a check. Its button label depends on whether the package is already downloaded.
        /// Once `IsMandatory` has collapsed Later, nothing in this window makes it visible again.
        /// </summary>
        private void ChangeWindowView(WindowView view)
        {
            Logger.WriteDebug(this, String.Format("改变窗口显示：{0}", view));
            switch (view)
            {
                case WindowView.About:
                    Title = CultureResource.About;
                    XAboutGrid.Visibility = Visibility.Visible;
                    XReleaseNoteGrid.Visibility = Visibility.Collapsed;
                    break;
                case WindowView.Note:
                    Title = CultureResource.Update_Found;
                    XAboutGrid.Visibility = Visibility.Collapsed;
                    XReleaseNoteGrid.Visibility = Visibility.Visible;
                    NoteTextBlock.Text = GetNoteString(UpdateManager.Instance.Product);
                    XNoteTitleTextBlock.Text = String.Format(CultureResource.Update_FoundIndicator, UpdateManager.Instance.Product.Version);
                    XUpdateButton.Content = UpdateManager.Instance.UpdateState == UpdateState.CanInstall
                                                ? CultureResource.Update_InstallNow
                                                : CultureResource.Update_DownloadNow;
                    if (IsMandatory == true)
                    {
                        XLaterButton.Visibility = Visibility.Collapsed;
                    }
                    break;
            }
        }
        #endregion

        #region sbbox console

        private void XSandBoxCheckBox_OnChecked(object sender, RoutedEventArgs e)
        {
            // Written at once; `XCheckButton_OnClick` reads these flags from the cache at click
            // time, so the next check uses them.
            SystemConfigurationCache.SetValue("IsTestMode", "1");
        }

        private void XSandBoxCheckBox_OnUnchecked(object sender, RoutedEventArgs e)
        {
            SystemConfigurationCache.SetValue("IsTestMode", "0");
        }

        private void XIsMandatoryCheckBox_OnChecked(object sender, RoutedEventArgs e)
        {
            // Together with "IsTestMode", this selects the mandatory product code in the next
            // check.
            SystemConfigurationCache.SetValue("IsMandatory", "1");
        }

        private void XIsMandatoryCheckBox_OnUnchecked(object sender, RoutedEventArgs e)
        {
            SystemConfigurationCache.SetValue("IsMandatory", "0");
        }
        #endregion
    }
}
