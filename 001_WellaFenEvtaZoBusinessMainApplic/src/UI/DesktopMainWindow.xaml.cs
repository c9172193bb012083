/*
 * Runs the desktop main window: it wires the custom window chrome from its template, signs a user
 * in by account on a background thread, and tracks scanning and upload progress. The constructor
 * subscribes to the message hub and, when isFirst is set, starts background threads that connect
 * the socket and ping the service. Every later state change arrives through
 * CurrentSuite_NotificationArrived, which moves its UI work onto the dispatcher. A successful
 * login raises a MobileUserOccupy notification whose handling switches the pages, sets
 * CurrentStatus to WaitScanning and restores unfinished uploads; a release notification resets
 * everything. The scanned and uploaded counters, the uploading list and CurrentStatus are the
 * state shared by the handlers, the progress timer and the close button.
 */
#region using

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Gma.QrCodeNet.Encoding;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.Connections;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.DAO;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;
using WellaFen.EvtaZo.Business.MainApplication.Manage;
using WellaFen.EvtaZo.Business.MainApplication.Manage.Authority;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol;
using WellaFen.EvtaZo.Business.MainApplication.Manage.QrCode;
using WellaFen.EvtaZo.Business.MainApplication.Manage.RemoteService;
using WellaFen.EvtaZo.Business.MainApplication.Manage.ScannerCommunicate;
using WellaFen.EvtaZo.Business.MainApplication.UI.Assets.CultureRes;
using WellaFen.EvtaZo.Business.MainApplication.UI.Entity;
using WellaFen.EvtaZo.Business.MainApplication.UI.Enum;
using WellaFen.EvtaZo.Business.MainApplication.UI.UserControls;
using WellaFen.Tianshu.Data;
using WellaFen.Tianshu.Data.Corp;
using WellaFen.Tianshu.VCard;
using WellaFen.Tianshu.WebService;
using WellaFen.Tianshu.WebService.CorpAPIs;
using WellaFen.Tianshu.WebService.SyncAPIs;
using WellaFen.Tianshu.WebService.UserAPIs;
using Microsoft.Expression.Shapes;
using UserInfo = WellaFen.Tianshu.Data.Corp.UserInfo;

#endregion

namespace WellaFen.EvtaZo.Business.MainApplication.UI
{
    /// <summary>
    ///     Interaction logic for DesktopMainWindow.xaml
    /// </summary>
    public partial class DesktopMainWindow : CommonWindow
    {
        #region MakeBeautiful

        #region Full Screen

        /// <summary>
        /// Standard Win32 message identifiers for the non-client hit test and the minimum/maximum
        /// size query.
        /// </summary>
        private const int WM_NCHITTEST = 0x0084;
        private const int WM_GETMINMAXINFO = 0x24;

        private readonly int agWidth = 12;
        private readonly int bThickness = 4;
        /// <summary>
        /// Application-wide resources; the SizeChanged handler in WindowBase_Loaded looks up the
        /// WinNormalButton and WinMaxButton styles here to swap the maximize button's look.
        /// </summary>
        private readonly ResourceDictionary myWindowResouce = Application.Current.Resources;

        // 是否显示最大化最小化按钮
        private bool _showMax = true;
        /// <summary>
        /// Looked up from the window template in WindowBase_Loaded, so it stays null until Loaded
        /// has run; the notification handlers, the release reset and the preview mouse-up handler
        /// all dereference it.
        /// </summary>
        private ToggleButton _moreActionToggleButton;
        private Button maxButton;
        private Point mousePoint;
        private ControlTemplate myTemplate;

        /// <summary>
        /// Read only once, in WindowBase_Loaded, so it must be set before the window loads to hide
        /// the maximize button and its splitter.
        /// </summary>
        public bool ShowMax
        {
            get { return _showMax; }
            set { _showMax = value; }
        }

        /// <summary>
        /// Runs once on Loaded, after the template is applied, and does the template lookups that
        /// the constructor cannot do. It wires the title, minimize, maximize, close, feedback and
        /// more-actions buttons, then decides which login page to show and loads scan mode, front
        /// language and the background upload tip, in that order.
        /// </summary>
        private void WindowBase_Loaded(object sender, RoutedEventArgs e)
        {
            // Takes the template from the fourth setter of the window style; that setter must hold
            // the ControlTemplate, otherwise the cast on the next line or a later lookup fails.
            var st = Style.Setters[3] as Setter;

            myTemplate = (ControlTemplate) st.Value;

            // FindName with this window as templated parent returns the named element inside the
            // applied template; each lookup below depends on the template keeping these element
            // names.
            maxButton = (Button) myTemplate.FindName("MaxButton", this);

            ((TextBlock) myTemplate.FindName("TitleText", this)).Text = Title;
            // With ShowMax off, both the maximize button and the splitter beside it are collapsed
            // so no gap is left in the title bar.
            if (!ShowMax)
            {
                maxButton.Visibility = Visibility.Collapsed;
                var maximizeSplitter = myTemplate.FindName("MaxSplitter", this) as Rectangle;
                maximizeSplitter.Visibility = Visibility.Collapsed;
            }
            else
            {
                maxButton.Visibility = Visibility.Visible;
            }

            // Keeps the maximize button's style in step with the window state: Normal shows the
            // normal style, Maximized the maximized style, and Minimized leaves whichever style
            // was last set.
            SizeChanged += (s1, e1) =>
            {
                if (WindowState == WindowState.Normal)
                {
                    maxButton.Style = (Style) myWindowResouce["WinNormalButton"];
                }
                else if (maxButton.Style != myWindowResouce["WinMaxButton"] && WindowState == WindowState.Maximized)
                {
                    maxButton.Style = (Style) myWindowResouce["WinMaxButton"];
                }
            };

            ((Button) myTemplate.FindName("MiniButton", this)).Click += (s2, e2) => { WindowState = WindowState.Minimized; };

            // Toggles between Normal and Maximized; any state other than Normal, including
            // Maximized, goes back to Normal.
            maxButton.Click += (s3, e3) => { WindowState = WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal; };

            ((Button) myTemplate.FindName("CloseButton", this)).Click += (s4, e4) =>
            {
                // Closing is refused outright while a scan is running; Handled stops the click
                // from going further and a warning dialog explains why.
                if (CurrentStatus == StatusEnum.Scanning)
                {
                    e4.Handled = true;
                    new WarningWindow(SerialState.CannotQuitWhileScanning).ShowDialog();
                    return;
                }

                // Waiting for the next scan with scanned and uploaded counts unequal means uploads
                // are still pending, so the user must confirm with OK; WarningWindow.Result is
                // read from the static field after the modal dialog closes.
                if (CurrentStatus == StatusEnum.WaitScanning && _scannedFilesNumber != _uploadedFilesNumber)
                {
                    e4.Handled = true;
                    var window = new WarningWindow(SerialState.QuitWarning);
                    window.ShowDialog();
                    if (WarningWindow.Result != MessageBoxResult.OK)
                    {
                        return;
                    }
                }
                Logger.WriteInfo(null, "DesktopMainWindow Close");

                // Teardown before shutdown: cancel the background upload notification, unsubscribe
                // from the hub so no handler touches this window, and stop the USB watcher.
                XBackgroundUploadTip.CancelNotification();
                MessageHubSuite.CurrentSuite.NotificationArrived -= CurrentSuite_NotificationArrived;
                UsbDeviceDetecter.StopWatch();
                Application.Current.Shutdown();
            };
            ((Button) myTemplate.FindName("ResponseButton", this)).Click += (s4, e4) =>
            {
                var feedback = new FeedbackWindow();
                feedback.ShowDialog();
            };

            // The more-actions toggle only shows or hides M_MoreActionGrid; other handlers uncheck
            // or disable it while scanning or after a click elsewhere.
            _moreActionToggleButton = (ToggleButton) myTemplate.FindName("XMoreActionButton", this);
            _moreActionToggleButton.Checked += (o, args) => M_MoreActionGrid.Visibility = Visibility.Visible;
            _moreActionToggleButton.Unchecked += (o, args) => M_MoreActionGrid.Visibility = Visibility.Collapsed;

            // Holds the last chosen login page: M_ChangeToPCLogin writes "1" and
            // M_ChangeToMobileLogin writes "0".
            var isAccountLogin = SystemConfigurationCache.GetValue("IsAccountLogin");

            // Japanese culture hides registration, the corporate/personal radios and
            // remember-password; the saved-login suggestion list is loaded only in the other
            // cultures.
            if (GlobalCache.IsJapaneseCulture)
            {
                M_RegisterTextBlock.Visibility = Visibility.Collapsed;
                M_RadioGrid.Visibility = Visibility.Collapsed;  
                M_RememberPasswordBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                SetAutoSuggestionItems();  
            }

            // The account login page opens at start when account login was chosen last, or when
            // nothing is stored yet and the culture is Japanese; otherwise the mobile page in the
            // XAML stays.
            if ((string.IsNullOrEmpty(isAccountLogin) && GlobalCache.IsJapaneseCulture) || isAccountLogin == "1")
            {
                M_ChangeToPCLogin_OnMouseLeftButtonDown(null, null);
            }
            // Scan mode and front language go into GlobalCache before any login, because
            // SetDistinguishUi and the upload code read them later.
            InitScanMode();
            InitFrontLanguage();
            ShowUploadTip();
        }

        /// <summary>
        /// Fixes the scan mode from a mode string: the string is parsed with Enum.TryParse, and on
        /// success it is stored both in GlobalCache and in the configuration cache under ScanMode.
        /// </summary>
        private void InitScanMode()
        {
            var mode = "3";
            if (string.IsNullOrEmpty(mode))
            {
                if (GlobalCache.IsJapaneseCulture || GlobalCache.IsKoreanCulture)
                { mode = "3"; }
                else { mode = "1"; }
            }
            ScanMode smode;
            // Enum.TryParse accepts a numeric string and succeeds even when that number is not a
            // named member; ScanMode.TwoSide is used only when parsing fails.
            if (System.Enum.TryParse(mode, out smode))
            {
                GlobalCache.ScanMode = smode;
                SystemConfigurationCache.SetValue("ScanMode", mode);
                return;
            }
            else
            {
                GlobalCache.ScanMode = ScanMode.TwoSide;
            }
        }

        /// <summary>
        /// When ImageDistribution still has unfinished uploads from an earlier session, the tip is
        /// shown with one row per image sender giving its user and its uploaded and total counts.
        /// </summary>
        private void ShowUploadTip()
        {
            if (!ImageDistribution.Instance.IsFinished)
            {
                XBackgroundUploadTip.Visibility = Visibility.Visible;
                // ApplyTemplate runs before BackgroundList is touched, as in the other places that
                // fill this list.
                XBackgroundUploadTip.ApplyTemplate();

                foreach (var sender in ImageDistribution.Instance.ImageSenders)
                {
                    XBackgroundUploadTip.BackgroundList.Add(
                        new BackgroundUploadEntity
                        {
                            UserName = sender.User.Name,
                            Account = sender.User.Email,
                            TotalCount = sender.TotalCount,
                            UploadedCount = sender.UploadedCount
                        });
                }
            }
        }

        /// <summary>
        /// Picks the front language: the stored value if any, else the current UI culture when it
        /// is one of the four handled ones, else en-us; a newly picked value is saved straight
        /// away. Example: UI culture fr-FR with nothing stored gives en-us and combo index 1.
        /// </summary>
        private void InitFrontLanguage()
        {
            var frontLanguage = SystemConfigurationCache.GetValue("FrontLanguage");
            if (string.IsNullOrEmpty(frontLanguage))
            {
                // The culture name is lowercased so that, for example, zh-CN matches the zh-cn
                // case.
                switch (Thread.CurrentThread.CurrentUICulture.Name.ToLower())
                {
                    case "zh-cn":
                    case "en-us":
                    case "ja-jp":
                    case "ko-kr":
                        frontLanguage = Thread.CurrentThread.CurrentUICulture.Name.ToLower();
                        break;
                    default:
                        frontLanguage = "en-us";
                        break;
                }
                SystemConfigurationCache.SetValue("FrontLanguage", frontLanguage);
            }
            GlobalCache.FrontLanguage = frontLanguage;

            // Index order 0 to 3 must match both the combo box items and the reverse mapping in
            // M_LanguageComboBox_OnSelectionChanged; a stored value outside the four leaves the
            // selection as it was.
            switch (frontLanguage)
            {
                case "zh-cn":
                    M_LanguageComboBox.SelectedIndex = 0;
                    break;
                case "en-us":
                    M_LanguageComboBox.SelectedIndex = 1;
                    break;
                case "ja-jp":
                    M_LanguageComboBox.SelectedIndex = 2;
                    break;
                case "ko-kr":
                    M_LanguageComboBox.SelectedIndex = 3;
                    break;
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Set by the constructor, so it refers to the most recently created main window.
        /// </summary>
        public static DesktopMainWindow Instance;

        /// <summary>
        /// Cap on usernames in the login suggestion list; SetAutoSuggestionItems and
        /// UpdateAutoSuggestionItems both keep the visible list at or under 10.
        /// </summary>
        private const int MaxListCount = 10;

        /// <summary>
        /// Images scanned but not yet confirmed uploaded: ScannedFileCreated adds,
        /// UploadFileSuccessful removes, and its first entry supplies the thumbnail shown as
        /// uploading.
        /// </summary>
        private readonly List<ImageTagVersion> _uploadingList = new List<ImageTagVersion>();

        /// <summary>
        /// Lock taken only in SetM_WaitScanningPageCollapsedAnimation.
        /// </summary>
        private readonly object ob = new object();

        /// <summary>
        /// Set when a login fails as a wrong name or password and cleared on any password edit;
        /// while set, switching to the account page clears and focuses the password box.
        /// </summary>
        private bool _hasPasswordError;

        private bool _hasSetSuggestionItems;

        /// <summary>
        /// Replaced by a fresh timer in InitUI, which is where the tick handler is attached and the
        /// timer started.
        /// </summary>
        private DispatcherTimer _processBarTimer = new DispatcherTimer();

        /// <summary>
        /// Files scanned in the current session; with _uploadedFilesNumber it drives the progress
        /// bar, page choice, close warning and disconnect dialog. Both are reset to zero on release
        /// and restored from the background tip on a later login.
        /// </summary>
        private long _scannedFilesNumber = 0;

        /// <summary>
        /// Local login records sorted newest first by LastLoginTime; null until
        /// SetAutoSuggestionItems has run.
        /// </summary>
        private List<UserLoginRecordFirstVersion> _sortedUserList;

        private long _uploadedFilesNumber = 0;

        /// <summary>
        /// Remaining count from the purchase query for corporate users; each successful upload
        /// lowers it by one while it is above zero.
        /// </summary>
        private int _corpCardNumber = 0;

        /// <summary>
        /// Outcome written by LoginToCorporation and LoginToPerson for the login thread to read
        /// after a null result; reset to None on release.
        /// </summary>
        private LoginError _loginError = LoginError.None;

        /// <summary>
        /// Thumbnail of the image that was uploading at the previous SetUploadPageVisibile call;
        /// shown as the uploaded image and animated away when the next upload finishes.
        /// </summary>
        private BitmapImage _uploadedImage;

        private ObservableCollection<string> _usernameCollection = new ObservableCollection<string>();

        /// <summary>
        /// Binding source for the tag multi-select; the chosen tag ids reach
        /// GlobalCache.SelectedTag through M_TagMultiComboBox_OnChangeSelection.
        /// </summary>
        private ObservableCollection<TagResult> _selectedTags = new ObservableCollection<TagResult>();

        private string _lastLoginAccount;

        /// <summary>
        /// Kept after a successful login so that an automatic logout can sign in again without
        /// asking for the password.
        /// </summary>
        private string _lastLoginPassword;

        /// <summary>
        /// Clicks on the product image since the last timer tick; clickCountTimer resets it every 2
        /// seconds.
        /// </summary>
        private long clickCount;
        private readonly DispatcherTimer clickCountTimer = new DispatcherTimer();

        /// <summary>
        /// Builds the window in its waiting-for-mobile state. isFirst starts the network threads,
        /// which are static and process-wide, so only the first window should pass true.
        /// </summary>
        public DesktopMainWindow(bool isFirst = false)
        {
            InitializeComponent();
            // Set before subscribing, so a notification arriving early skips the scanner-state
            // branch in CurrentSuite_NotificationArrived.
            CurrentStatus = StatusEnum.WaitMobileConnect;
            Loaded += WindowBase_Loaded;
            MessageHubSuite.CurrentSuite.NotificationArrived += CurrentSuite_NotificationArrived;
            // One QR bitmap is shared by the visible image and the print-only image; both are
            // regenerated when a scanner connects.
            var qrCodeImage = QrCodeGenerator.GetQrCodeBitmapImage(GlobalCache.CurrentQrcodeId);
            MQrCodeImage.Source = qrCodeImage;
            MQrCodeImageJustForPrint.Source = qrCodeImage;
            // Any UI culture whose name contains zh-cn gets the Chinese product image; all others
            // get the English one.
            MProductImage.Source = CultureInfo.CurrentUICulture.Name.ToLower().Contains("zh-cn") ? new BitmapImage(
                new Uri("pack://application:,,,/EvtaZo Connector for Scanners;component/UI/Assets/Images/about_icon_cn.png")) : new BitmapImage(
                new Uri("pack://application:,,,/EvtaZo Connector for Scanners;component/UI/Assets/Images/about_icon_en.png"));
            Instance = this;

            // The reset timer runs continuously from construction, so the five-click window in
            // MProductImage_OnMouseDown lasts anywhere from 0 to 2 seconds, depending on when the
            // first click falls between ticks.
            clickCountTimer.Interval = new TimeSpan(0, 0, 0, 2);
            clickCountTimer.Start();
            clickCountTimer.Tick += clickCountTimer_Tick;

            if (isFirst)
            {
                InitNetwork();
            }
            Logger.WriteInfo(null, "Desktop Init UI");
            InitUI();
        }

        /// <summary>
        /// Shows only the waiting page and starts the progress creep timer.
        /// </summary>
        private void InitUI()
        {
            M_WaitMobileScanningPage.Visibility = Visibility.Visible;
            M_UserRegionPage.Visibility = Visibility.Collapsed;
            M_ScanningRootPage.Visibility = Visibility.Collapsed;

            M_UserInfoPage.Visibility = Visibility.Collapsed;
            _processBarTimer = new DispatcherTimer();
            // A tick every 21 ms adding 0.01 moves the bar about 0.48 units per second, so one
            // full file unit takes roughly 2.1 seconds.
            _processBarTimer.Interval = new TimeSpan(0, 0, 0, 0, 21);
            _processBarTimer.Tick += _processBarTimer_Tick;

            _processBarTimer.Start();
        }

        /// <summary>
        /// Creeps the bar forward between real upload events, but never past uploaded + 0.7, the
        /// scanned count or the maximum. Example: uploaded 2, scanned 4, bar at 2 after the last
        /// upload; it climbs to 2.7 and holds there until the next UploadFileSuccessful sets it to
        /// 3.
        /// </summary>
        private void _processBarTimer_Tick(object sender, EventArgs e)
        {
            if (M_ProcessBar != null && M_ProcessBar.Value < _uploadedFilesNumber + 0.7 && M_ProcessBar.Value < _scannedFilesNumber &&
                M_ProcessBar.Value < M_ProcessBar.Maximum)
            {
                M_ProcessBar.Value += 0.01;
            }
        }

        /// <summary>
        /// Starts the connection work in the background: a socket thread that retries until it
        /// connects, a ping thread that watches network reachability for the life of the process,
        /// and the scanner adapter. The threads are background threads so they do not keep the
        /// process alive after Shutdown.
        /// </summary>
        private static void InitNetwork()
        {
            var socketThread = new Thread(() =>
                {
                    // Counts logged failures only; retries themselves go on without limit.
                    var count = 0;
                    while (true)
                    {
                        try
                        {
                            // Each mode resolves its own host name, uses the first address
                            // returned on port 443, and switches ApiBase to the matching
                            // environment; the normal mode leaves ApiBase as it is.
                            if (GlobalCache.IsTestMode)
                            {
                                var hostip = Dns.GetHostEntry("msg-sandbox.scanner.example");
                                SocketCommunicationWrapper.ServiceIp = hostip.AddressList[0].ToString();
                                SocketCommunicationWrapper.ServicePort = 443;
                                ApiBase.SwitchApiToSandbox();
                            }
                            else if (GlobalCache.IsPreMode)
                            {
                                var hostip = Dns.GetHostEntry("msg.scanner.example");
                                SocketCommunicationWrapper.ServiceIp = hostip.AddressList[0].ToString();
                                SocketCommunicationWrapper.ServicePort = 443;
                                ApiBase.SwitchApiToPre();
                            }
                            else
                            {
                                var hostip = Dns.GetHostEntry("msg.scanner.example");
                                SocketCommunicationWrapper.ServiceIp = hostip.AddressList[0].ToString();
                                SocketCommunicationWrapper.ServicePort = 443;
                            }

                            // Sending PcInitInfo right after StartSocket announces this scanner
                            // id; the loop exits only when both calls return without throwing.
                            MessageHubSuite.CurrentSuite.StartSocket();
                            MessageHubSuite.CurrentSuite.SendSocketAsync(new SocketMessagePackage(new PcInitInfo
                                {
                                    ScannerId = GlobalCache.CurrentScannerId
                                })); //pc initial info
                            break;
                        }
                        catch (Exception e)
                        {
                            // Only the first three failures are logged, but a TcpDisconnected
                            // notification is raised on every failed attempt, one about every 1.5
                            // seconds.
                            if (count < 3)
                            {
                                count++;
                                Logger.WriteException("Start Up", "Can not resolve dns", e);
                            }
                            MessageHubSuite.CurrentSuite.RaiseNotification(new NotificationMessage
                                {
                                    CreateTime = DateTime.Now,
                                    NotificationType = NotificationTypes.TcpDisconnected
                                });
                            Thread.Sleep(1500);
                        }
                    }
                    // Reached only after a successful connect; the handler hides XTcpErrorPage in
                    // response.
                    MessageHubSuite.CurrentSuite.RaiseNotification(new NotificationMessage
                        {
                            CreateTime = DateTime.Now,
                            NotificationType = NotificationTypes.TcpResumeConnected
                        });                    
                    // In test mode the format string has no placeholders, so string.Format ignores
                    // the IP and port arguments.
                    Logger.WriteInfo(null,
                                     string.Format(
                                         GlobalCache.IsTestMode
                                             ? "Set SandBox Environment"
                                             : "Set Api Environment, Ip:{0},Port:{1}", SocketCommunicationWrapper.ServiceIp,
                                         SocketCommunicationWrapper.ServicePort));
                }) {IsBackground = true};
            socketThread.Start();

            // Every 3 seconds pings the service host. An exception marks the network down and
            // raises NetworkDisconnected each time; a successful reply after that clears the flag
            // and raises NetworkResumeConnected once. A reply with any other status changes
            // nothing.
            var pingThread = new Thread(() =>
            {
                while(true)
                { 
                    try
                    {
                        PingReply pReply;
                        using (var p = new Ping())
                        {
                            pReply = p.Send("scanner.example");
                        }
                        if (pReply != null && pReply.Status == IPStatus.Success)
                        {
                            if (GlobalCache.HasNetworkError)
                            {
                                GlobalCache.HasNetworkError = false;
                                MessageHubSuite.CurrentSuite.RaiseNotification(new NotificationMessage
                                {
                                    CreateTime = DateTime.Now,
                                    NotificationType = NotificationTypes.NetworkResumeConnected
                                });
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        GlobalCache.HasNetworkError = true;
                        MessageHubSuite.CurrentSuite.RaiseNotification(new NotificationMessage
                        {
                            CreateTime = DateTime.Now,
                            NotificationType = NotificationTypes.NetworkDisconnected
                        });
                        // The finally block still runs after continue, so the 3-second wait
                        // applies on failure as well.
                        continue;
                    }
                    finally
                    {
                        Thread.Sleep(3000);
                    }
                }
            }) {IsBackground = true};
            pingThread.Start();

            // Started last, after both threads have been launched and without waiting for either
            // to connect.
            ScanSnapHomeAdapter.Inst.Start();
        }

        #region Private properties

        /// <summary>
        /// Session state: WaitMobileConnect until a user occupies, then WaitScanning, switched to
        /// Scanning and back by scanner notifications, and reset to WaitMobileConnect on release.
        /// The close button and the notification handler branch on it.
        /// </summary>
        public StatusEnum CurrentStatus { get; private set; }

        #endregion

        /// <summary>
        /// Sets the scan description and the expand grid for the current scan mode; only OneSide
        /// shows the expand grid.
        /// </summary>
        public void SetDistinguishUi()
        {
            switch (GlobalCache.ScanMode)
            {
                case ScanMode.OneSide:
                    XExpandGrid.Visibility = Visibility.Visible;
                    XScanDescription.Text = CultureResource.Upload_OneSideDistinguish;
                    break;
                case ScanMode.TwoSide:
                    XExpandGrid.Visibility = Visibility.Collapsed;
                    XScanDescription.Text = CultureResource.Upload_BothSidesCanBeScanned;
                    break;
                case ScanMode.ForceSide:
                    XExpandGrid.Visibility = Visibility.Collapsed;
                    XScanDescription.Text = CultureResource.Upload_BothSidesCanBeScanned;
                    break;
            }
            // Outside Japanese culture the language selector is shown only in TwoSide mode; in
            // Japanese culture it is left as it is.
            if (!GlobalCache.IsJapaneseCulture)
            {
                M_LanguageGrid.Visibility = GlobalCache.ScanMode == ScanMode.TwoSide ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        #region Page 1 Mobile Page

        /// <summary>
        /// Switches to account login and stores "1" so the next start opens here. A leftover
        /// wrong-password state clears the password box and focuses it for retyping.
        /// </summary>
        private void M_ChangeToPCLogin_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            M_PCPage.Visibility = Visibility.Visible;
            M_MobilePage.Visibility = Visibility.Collapsed;
            GlobalCache.IsMobileConnected = false;
            SystemConfigurationCache.SetValue("IsAccountLogin", "1");
            if (_hasPasswordError)
            {
                M_PasswordTextBox.Clear();
                M_PasswordTextBox.Focus();
            }
        }

        /// <summary>
        /// Switches to mobile login, stores "0", and sends PcInitInfo again with the scanner id,
        /// the same message the socket thread sends after connecting.
        /// </summary>
        private void M_ChangeToMobileLogin_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            M_PCPage.Visibility = Visibility.Collapsed;
            M_MobilePage.Visibility = Visibility.Visible;
            GlobalCache.IsMobileConnected = true;
            SystemConfigurationCache.SetValue("IsAccountLogin", "0");
            MessageHubSuite.CurrentSuite.SendSocketAsync(new SocketMessagePackage(new PcInitInfo
                {
                    ScannerId = GlobalCache.CurrentScannerId
                }));
        }
        #endregion

        #region Page 2 PC Login Page

        /// <summary>
        /// Enter submits only when the login button is enabled, which requires both fields and a
        /// password of at least 6 characters.
        /// </summary>
        private void M_UsernameTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (M_LoginButton.IsEnabled && e.Key == Key.Return)
            {
                M_LoginButton_OnClick(null, null);
            }
        }

        private void M_PasswordTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (M_LoginButton.IsEnabled && e.Key == Key.Return)
            {
                M_LoginButton_OnClick(null, null);
            }
        }

        /// <summary>
        /// Hides the placeholder text and selects an existing password so typing replaces it.
        /// </summary>
        private void M_PasswordTextBox_OnGotFocus(object sender, RoutedEventArgs e)
        {
            M_NoPasswordTextBlock.Visibility = Visibility.Collapsed;
            if (!string.IsNullOrEmpty(M_PasswordTextBox.Password))
            {
                M_PasswordTextBox.SelectAll();
            }
        }

        private void M_PasswordTextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (M_PasswordTextBox.Password == string.Empty)
            {
                M_NoPasswordTextBlock.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Disables the inputs on the UI thread, then runs the whole login on a background thread
        /// so the blocking web calls do not freeze the window. Local checks, the user id lookup,
        /// corporate or personal login and the success notification run in that order; every
        /// failure path re-enables the inputs through the dispatcher.
        /// </summary>
        private void M_LoginButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetLoginStatus(true);
            var t = new Thread(() =>
                {
                    try
                    {
                        var username = string.Empty;
                        var password = string.Empty;

                        // Control values can be read only on the UI thread, so they are copied out
                        // through the dispatcher before the checks.
                        App.DispatcherInvoke(new Action(() =>
                        {
                            username = M_UsernameTextBox.Text.Trim();
                            password = M_PasswordTextBox.Password.Trim();
                        }));

                        Logger.WriteInfo(null, "u:" + username);
                        // Empty name or password gets the same generic wrong-name-or-password
                        // message as every other credential failure.
                        if (string.IsNullOrEmpty(username))
                        {
                            App.DispatcherInvoke(new Action(() =>
                                {
                                    M_WarningLoginGrid.Visibility = Visibility.Visible;
                                    M_WarningLoginTextBlock.Text = CultureResource.Main_IncorrectAccountNameOrPassword;
                                    SetLoginStatus(false);
                                }));
                            return;
                        }

                        if (string.IsNullOrEmpty(password))
                        {
                            App.DispatcherInvoke(new Action(() =>
                                {
                                    M_WarningLoginGrid.Visibility = Visibility.Visible;
                                    M_WarningLoginTextBlock.Text = CultureResource.Main_IncorrectAccountNameOrPassword;
                                    SetLoginStatus(false);
                                }));
                            return;
                        }
                        
                        // The validators signal failure by throwing; the name is accepted if it
                        // passes as either a phone number or an email address.
                        var validEmail = true;
                        var validPhone = true;
                        try
                        {
                            ParamValidater.Validate(ParamType.PhoneNumber, username.Trim());
                        }
                        catch (Exception)
                        {
                            validPhone = false;
                        }
                        try
                        {
                            ParamValidater.ValidateEmail(username.Trim());
                        }
                        catch (Exception)
                        {
                            validEmail = false;   
                        }
                        if (!(validEmail || validPhone))
                        {
                            App.DispatcherInvoke(new Action(() =>
                                {
                                    M_WarningLoginGrid.Visibility = Visibility.Visible;
                                    M_WarningLoginTextBlock.Text = CultureResource.Main_IncorrectAccountNameOrPassword;
                                    SetLoginStatus(false);
                                }));
                            return;
                        }
                        try
                        {
                            ParamValidater.ValidatePassword(password);
                        }
                        catch
                        {
                            App.DispatcherInvoke(new Action(() =>
                                {
                                    M_WarningLoginGrid.Visibility = Visibility.Visible;
                                    M_WarningLoginTextBlock.Text = CultureResource.Main_IncorrectAccountNameOrPassword;
                                    SetLoginStatus(false);
                                }));
                            return;
                        }

                        // Any @ in the name selects email lookup, otherwise phone lookup; the id
                        // returned is what both login calls and the local login record are keyed
                        // on.
                        var type = username.Trim().Contains("@") ? LoginType.EMail : LoginType.PhoneNumber;
                        string uid;

                        if (type == LoginType.EMail)
                        {
                            var uidAct = new ApiQueryUserIdByEmail(username);
                            uidAct.Send();
                            uid = uidAct.UserId;
                        }
                        else
                        {
                            var uidAct = new ApiQueryUserIdByMobile(username);
                            uidAct.Send();
                            uid = uidAct.UserId;
                        }

                        // An empty id means the account was not found and is shown as the generic
                        // credential error.
                        if (uid == string.Empty)
                        {
                            App.DispatcherInvoke(new Action(() =>
                                {
                                    M_WarningLoginGrid.Visibility = Visibility.Visible;
                                    M_WarningLoginTextBlock.Text = CultureResource.Main_IncorrectAccountNameOrPassword;
                                    SetLoginStatus(false);
                                }));
                            return;
                        }

                        var isCorpLogin = false;
                        var isPersonLogin = false;

                        // Radio states are read on the UI thread, like the text fields.
                        App.DispatcherInvoke(new Action(() =>
                        {
                            isCorpLogin = M_CorpRadioButton.IsChecked.HasValue && M_CorpRadioButton.IsChecked.Value;
                            isPersonLogin = M_PersonRadioButton.IsChecked.HasValue && M_PersonRadioButton.IsChecked.Value;
                        }));


                        MobileUserOccupyMessage m;

                        // In Japanese culture the radios are hidden, so corporate login is tried
                        // first and personal login is used if it returns null.
                        if (GlobalCache.IsJapaneseCulture)
                        {
                            m = LoginToCorporation(username, uid, type, password);
                            if (m == null)
                            {
                                m = LoginToPerson(username, uid, type, password);
                            }
                            if (m == null)
                            {
                                ShowLoginError(_loginError);
                            }
                        }
                        else if (isCorpLogin)
                        {
                            m = LoginToCorporation(username, uid, type, password);
                            if(_loginError == LoginError.CcbExpire)
                            {
                                m = LoginToPerson(username, uid, type, password); //登录一般用户
                            }
                        }
                        else if (isPersonLogin)
                        {
                            m = LoginToPerson(username, uid, type, password);
                        }
                        else
                        {
                            return;
                        }

                        if (m == null)
                        {
                            ShowLoginError(_loginError);
                            return;
                        }
                        Logger.WriteInfo("MobileUserOccupy", m.MobileUserId.ToString(CultureInfo.InvariantCulture));
                        // The local MobileUserOccupy notification makes
                        // CurrentSuite_NotificationArrived switch the window to the signed-in
                        // pages; CurrentMobileUser has already been set by the login helper that
                        // succeeded.
                        MessageHubSuite.CurrentSuite.RaiseNotification(new NotificationMessage
                            {
                                NotificationType = NotificationTypes.MobileUserOccupy,
                                Data = m
                            });
                        // Runs after the notification has been raised, so the UI switch and the
                        // record writing do not wait on each other.
                        WriteRecordFunction.WriteRecord();
                        FileFunction.ClearCache();
                        _lastLoginAccount = username;
                        _lastLoginPassword = password;

                        #region 非日文环境下才记录登录历史

                        if (!GlobalCache.IsJapaneseCulture)
                        {
                            UpdateAutoSuggestionItems(uid, username, password);
                        }
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteException("Login", ex.ToString(), ex);

                        // A WebErrorException without a service error code is treated as a network
                        // failure; any other exception counts as wrong credentials and also sets
                        // _hasPasswordError and selects the password.
                        var exception = ex as WebErrorException;
                        if (exception != null)
                        {
                            if (!exception.TsErrorCode.HasValue)
                            {
                                App.DispatcherInvoke(new Action(() =>
                                    {
                                        M_WarningLoginGrid.Visibility = Visibility.Visible;
                                        M_WarningLoginTextBlock.Text = CultureResource.Waring_NetworkNotAvaliable;
                                        SetLoginStatus(false);
                                    }));
                                return;
                            }
                        }

                        App.DispatcherInvoke(new Action(() =>
                            {
                                M_WarningLoginGrid.Visibility = Visibility.Visible;
                                M_WarningLoginTextBlock.Text = CultureResource.Main_IncorrectAccountNameOrPassword;
                                SetLoginStatus(false);
                                _hasPasswordError = true;
                                M_PasswordTextBox.SelectAll();
                                M_PasswordTextBox.Focus();
                            }));
                    }
                }) {IsBackground = true};
            t.Start();
        }

        /// <summary>
        /// Signs in to the personal service and returns the occupy message, or null with
        /// _loginError set. The display name is the profile card's FN value, else its email, else
        /// the login name; failing to fetch or parse the card only logs. On success
        /// GlobalCache.CurrentMobileUser is replaced with this user.
        /// </summary>
        private MobileUserOccupyMessage LoginToPerson(string userName, string uid, LoginType type, string password)
        {
            try
            {
                var v = new WellaFen.Tianshu.WebService.ApiLogin(userName.Trim(), uid, type, password.Trim(), "PC", Guid.NewGuid().ToString(),
                                     "CCScanner");
                v.Send();
                var displayName = userName;
                // Uses the ApiInfo overload, which points each named API category at its single
                // URL.
                UpdateApiUrls(v.UserInfo.Api);
                try
                {
                    var d = new ApiDownloadChunkedFile(v.Token, "EvtaZo_Profile", "mycard.vcf");
                    d.Send();
                    var vcardStr = Encoding.UTF8.GetString(d.Data, 0, d.DownloadSize);
                    var vcard = VCard.ParseString(vcardStr);
                    var name = string.Empty;
                    var email = string.Empty;
                    // The first non-blank FN ends the loop; each non-blank EMAIL seen before that
                    // overwrites the previous one. Example: EMAIL a, EMAIL b, then no FN gives
                    // email b and display name b.
                    foreach (var property in vcard.Properties)
                    {
                        if (property.Name == "FN" && !string.IsNullOrWhiteSpace(property.Value.ToString()))
                        {
                            name = property.Value.ToString();
                            break;
                        }
                        if (property.Name == "EMAIL" && !string.IsNullOrWhiteSpace(property.Value.ToString()))
                        {
                            email = property.Value.ToString();
                        }
                    }
                    if (!string.IsNullOrEmpty(name))
                    {
                        displayName = name;
                    }
                    else if (!string.IsNullOrEmpty(email))
                    {
                        displayName = email;
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteException(null, "Can not get Name", e);
                }
                GlobalCache.CurrentMobileUser = new MobileUser
                    {
                        Id = uid,
                        Name = displayName,
                        Email = userName,
                        Token = v.Token
                    };
                // Removes one trailing slash from the sync API address; the same trimmed value is
                // sent as both the sync and the tag API.
                var sApi = ApiBase.SApi;
                if(ApiBase.SApi.EndsWith("/"))
                {
                    sApi = ApiBase.SApi.Substring(0, ApiBase.SApi.Length-1);
                }
                return new MobileUserOccupyMessage
                    {
                        Account = userName,
                        Product = "EvtaZo",
                        MobileUserId = int.Parse(uid),
                        MobileUserName = displayName,
                        SyncApi = sApi,
                        Token = v.Token,
                        TagApi = sApi
                    };
            }
            catch (Exception e)
            {
                Logger.WriteException("Login", e.ToString(), e);

                // Same split as the login thread: no service error code means network error,
                // everything else means wrong credentials.
                var webError = e as WebErrorException;
                if (webError != null && !webError.TsErrorCode.HasValue)
                {
                    App.DispatcherInvoke(new Action(() => _loginError = LoginError.NetworkError));
                    return null;
                }
                _loginError = LoginError.UserNameOrPasswordWrong;
                return null;
            }
        }

        /// <summary>
        /// Signs in to the corporate service and returns the occupy message, or null with
        /// _loginError set. After login the account must have the scanner-management privilege and
        /// a purchased package whose level is not "2"; failing either shows the purchase warning
        /// and ends as CcbExpire, which lets the caller fall back to personal login.
        /// </summary>
        private MobileUserOccupyMessage LoginToCorporation(string userName, string uid, LoginType type, string password)
        {
            try
            {
                var v = new WellaFen.Tianshu.WebService.CorpAPIs.ApiLogin(userName.Trim(), uid, type, password.Trim(), "PC", Guid.NewGuid().ToString(), "CCScanner");
                v.Send();
                var pv = new ApiQueryPrivilegeTable(v.UserInfo.Token);
                pv.Send();
                // The privilege flag must equal "y" ignoring case; null or empty fails the check
                // as well.
                if (string.IsNullOrEmpty(pv.InvokeResult.ShowManageScanner) || pv.InvokeResult.ShowManageScanner.ToLower() != "y")
                {
                    App.DispatcherInvoke(new Action(() => new WarningWindow(SerialState.NeedPurchase).Show()));
                    _loginError = LoginError.CcbExpire;
                    // The bare exception jumps to the catch; it is not a WebErrorException and
                    // _loginError is already CcbExpire, so that value survives and null is
                    // returned.
                    throw new Exception();
                }

                var p = new ApiQueryPruchaseProduct(v.UserInfo.Token);
                p.Send();
                if (p.InvokeResult == null || p.InvokeResult.PackageLevel == "2")
                {
                    App.DispatcherInvoke(new Action(() => new WarningWindow(SerialState.NeedPurchase).Show()));
                    _loginError = LoginError.CcbExpire;
                    throw new Exception();
                }

                // Points corpapi and corptagapi at the first URLs of the returned lists before the
                // token check below uses the corporate API.
                UpdateApiUrls(v.UserInfo.ApiList);
                GlobalCache.CurrentMobileUser = new MobileUser
                    {
                        Id = uid,
                        Email = userName,
                        Token = v.UserInfo.Token
                    };
                // The token check supplies the user name shown in the window; the client string is
                // built from the assembly version.
                var userInfo = new ApiTokenCheck(GlobalCache.CurrentMobileUser.Token, string.Format("CCScanner@{0}", GlobalCache.AssemblyVersion), "2", "1");
                userInfo.Send();
                var username = userInfo.InvokeResult.UserName;
                GlobalCache.CurrentMobileUser.Name = username;
                // Uses the first sync API from the login reply when the list has one, else
                // ApiBase.SApi, and removes one trailing slash; the tag API is passed untrimmed.
                var api = ApiBase.SApi;
                if (v.UserInfo.ApiList.SyncApi.Count > 0)
                {
                    api = v.UserInfo.ApiList.SyncApi[0];
                }
                if (api.EndsWith("/"))
                {
                    api = api.Substring(0, api.Length - 1);
                }
                return new MobileUserOccupyMessage
                    {
                        Account = userName,
                        Product = "EvtaZo_Business",
                        MobileUserId = int.Parse(uid),
                        MobileUserName = username,
                        SyncApi = api,
                        Token = v.UserInfo.Token,
                        TagApi = v.UserInfo.ApiList.TagApi[0]
                    };
            }
            catch (Exception e)
            {
                Logger.WriteException("Corp login", "登录CCB失败", e);

                // Expired accounts and the PC scanner limit both become CcbExpire, so the caller
                // tries personal login; their warnings are shown from a separate background thread
                // through the dispatcher. Any other service code means wrong credentials, and no
                // code means network error.
                if (e is WebErrorException)
                {
                    var webError = e as WebErrorException;
                    var code = webError.TsErrorCode;
                    if (code.HasValue)
                    {
                        if (code == ErrorCode.AccountExpired)
                        {
                            _loginError = LoginError.CcbExpire;                             //去个人登录
                            new Thread(() => App.DispatcherInvoke(new Action(() => new WarningWindow(SerialState.EvtaZoExpire).Show()))) {IsBackground = true}.Start();
                        }
                        else if (code == ErrorCode.ExceedPCScannerLimit)
                        {
                            _loginError = LoginError.CcbExpire;                             //去个人登录
                            new Thread(() => App.DispatcherInvoke(new Action(() => new WarningWindow(SerialState.NeedPurchase).Show()))) {IsBackground = true}.Start();
                        }
                        else
                        {
                            App.DispatcherInvoke(new Action(() => _loginError = LoginError.UserNameOrPasswordWrong));
                        }
                    }
                    else
                    {
                        App.DispatcherInvoke(new Action(() => _loginError = LoginError.NetworkError));
                    }

                }
                else if (_loginError != LoginError.CcbExpire)
                {
                    // Any other failure, e.g. a reply without an API list, is shown as a failed
                    // sign-in, as LoginToPerson does.
                    _loginError = LoginError.UserNameOrPasswordWrong;
                }
                return null;
            }
        }

        /// <summary>
        /// Shows the message for a failed login; NetworkError and UserNameOrPasswordWrong re-enable
        /// the inputs, and other values, None and CcbExpire, display nothing here.
        /// </summary>
        private void ShowLoginError(LoginError loginError)
        {
            switch (loginError)
            {

                case LoginError.NetworkError:
                    App.DispatcherInvoke(new Action(() =>
                        {
                            M_WarningLoginGrid.Visibility = Visibility.Visible;
                            M_WarningLoginTextBlock.Text = CultureResource.Waring_NetworkNotAvaliable;
                            SetLoginStatus(false);
                        }));
                    break;
                case LoginError.UserNameOrPasswordWrong:
                    App.DispatcherInvoke(new Action(() =>
                        {
                            M_WarningLoginGrid.Visibility = Visibility.Visible;
                            M_WarningLoginTextBlock.Text = CultureResource.Main_IncorrectAccountNameOrPassword;
                            SetLoginStatus(false);
                            _hasPasswordError = true;
                            M_PasswordTextBox.SelectAll();
                            M_PasswordTextBox.Focus();
                        }));
                    break;
            }
        }

        /// <summary>
        /// Corporate overload: points corpapi and corptagapi at the first entry of each list; a
        /// null list leaves both URLs unchanged.
        /// </summary>
        private static void UpdateApiUrls(ApiList apiList)
        {
            if(apiList == null)
            {
                return;
            }
            ApiBase.SetUrl("corpapi", apiList.CorpApi[0]);
            Logger.WriteInfo("UpdateCorpApi", string.Format("Set corpapi to {0}", apiList.CorpApi[0]));

            ApiBase.SetUrl("corptagapi", apiList.TagApi[0]);
            Logger.WriteInfo("UpdateCorpTagApi", string.Format("Set corptagapi to {0}", apiList.TagApi[0]));
        }

        /// <summary>
        /// Locks the inputs while a login runs. When unlocking, the button is re-enabled only under
        /// the same rule as the text-change handlers: a non-empty name and a password of at least 6
        /// characters. Example: a 5-character password leaves it disabled.
        /// </summary>
        public void SetLoginStatus(bool islogin)
        {
            if (islogin)
            {
                M_UsernameTextBox.IsEnabled = false;
                M_PasswordTextBox.IsEnabled = false;
                M_LoginButton.Content = CultureResource.Main_Logining;
                M_LoginButton.IsEnabled = false;
            }
            else
            {
                M_UsernameTextBox.IsEnabled = true;
                M_PasswordTextBox.IsEnabled = true;
                M_LoginButton.Content = CultureResource.Main_SignIn;
                if (M_UsernameTextBox.Text != string.Empty && M_PasswordTextBox.Password != string.Empty &&
                    M_PasswordTextBox.Password.Count() >= 6)
                {
                    M_LoginButton.IsEnabled = true;
                }
                else
                {
                    M_LoginButton.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Opens the registration page with the shell's default handler; a failure to start it is
        /// ignored.
        /// </summary>
        private void M_RegisterTextBlock_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start("https://www.cardservice.example");
            }
            catch (Exception)
            {
            }
        }

        private void M_ForgetPasswordTextBlock_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start("https://www.cardservice.example/user/findpwd");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Editing the name hides any login warning and re-applies the name plus 6-character
        /// password rule to the button.
        /// </summary>
        private void M_UsernameTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            M_WarningLoginGrid.Visibility = Visibility.Collapsed;

            if (M_UsernameTextBox.Text != string.Empty && M_PasswordTextBox.Password != string.Empty &&
                M_PasswordTextBox.Password.Count() >= 6)
            {
                M_LoginButton.IsEnabled = true;
            }
            else
            {
                M_LoginButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Also clears _hasPasswordError, so switching back to the account page no longer wipes the
        /// new password.
        /// </summary>
        private void M_PasswordTextBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            M_WarningLoginGrid.Visibility = Visibility.Collapsed;
            _hasPasswordError = false;

            if (M_UsernameTextBox.Text != string.Empty && M_PasswordTextBox.Password != string.Empty &&
                M_PasswordTextBox.Password.Count() >= 6)
            {
                M_LoginButton.IsEnabled = true;
            }
            else
            {
                M_LoginButton.IsEnabled = false;
            }
        }

        private void XProxySettingButton_OnClick(object sender, RoutedEventArgs e)
        {
            var proxySettingWindow = new SetProxyWindow();
            proxySettingWindow.ShowDialog();
        }

        private void XAboutButton_OnClick(object sender, RoutedEventArgs e)
        {
            var aboutWindow = new AboutWindow();
            aboutWindow.ShowDialog();
        }

        #region 自动补全用户名，日文用户不显示    

        /// <summary>
        /// Builds the saved-login suggestions once per window. Records are read from the local
        /// database, sorted newest first, and at most 10 with NeedShow set become the list.
        /// Handlers are attached for hiding an entry, moving focus to the password after a pick,
        /// and filling password, remember flag and login type when the name box loses focus.
        /// </summary>
        private void SetAutoSuggestionItems()
        {
            if (_hasSetSuggestionItems)
            {
                return;
            }
            _sortedUserList = new UserDbHelper().Get<UserLoginRecordFirstVersion>("select * from UserLoginRecordFirstVersion");
            // Descending by LastLoginTime, so index 0 is the most recent login;
            // UpdateAutoSuggestionItems keeps that order by inserting at 0.
            _sortedUserList.Sort((UserLoginRecordFirstVersion a, UserLoginRecordFirstVersion b) => b.LastLoginTime.CompareTo(a.LastLoginTime));

            _usernameCollection = new ObservableCollection<string>();

            var index = 0;
            foreach (var user in _sortedUserList)
            {
                if (user.NeedShow == true)
                {
                    // Stops once 10 visible names are collected; hidden records are skipped and do
                    // not count.
                    if (index > MaxListCount - 1)
                    {
                        break;
                    }
                    _usernameCollection.Add(user.UserName);
                    index++;
                }
            }

            M_UsernameTextBox.SetItemsCollection(_usernameCollection);

            M_UsernameTextBox.ItemButtonClicked += (o, args)  =>
                {
                    // The name is read at args.ItemIndex before RemoveAt, so the lookup must come
                    // first; the record is hidden in the database rather than deleted.
                    var deleteUser = _sortedUserList.FirstOrDefault(u => u.UserName == _usernameCollection[args.ItemIndex]);
                    if (deleteUser != null)
                    {
                        deleteUser.NeedShow = false;
                        new UserDbHelper().Update(deleteUser);
                    }
                    _usernameCollection.RemoveAt(args.ItemIndex);
                };
            M_UsernameTextBox.SelectionChanged += (sender, args) =>
                {
                    M_PasswordTextBox.Focus();
                };
            // Fills the form from the first record matching the typed name exactly; a name with no
            // record leaves the password and radios untouched.
            M_UsernameTextBox.LostFocus += (sender, args) =>
                {
                    var userName = M_UsernameTextBox.Text;
                    var user = _sortedUserList.FirstOrDefault(u => u.UserName == userName);
                    if (user != null)
                    {
                        M_RememberPasswordBox.IsChecked = user.RememberPassword;
                        if (user.RememberPassword)
                        {
                            M_PasswordTextBox.Password = DataEncryptUtility.DecryptStringToString(user.Password, user.UserName);
                        }
                        else
                        {
                            M_PasswordTextBox.Password = string.Empty;
                        }
                        // LoginType 0 is written for corporate logins in
                        // UpdateAutoSuggestionItems, so 0 selects the corporate radio and any
                        // other value the personal one.
                        if (user.LoginType == 0)
                        {
                            M_CorpRadioButton.IsChecked = true;
                        }
                        else
                        {
                            M_PersonRadioButton.IsChecked = true;
                        }
                    }
                };
            _hasSetSuggestionItems = true;
        }

        /// <summary>
        /// Moves the account that just signed in to the top of the suggestions and saves its
        /// record; called from the login thread, so collection changes go through
        /// Dispatcher.Invoke. A new account on a full list evicts the last visible entry; a visible
        /// account is taken out to be reinserted at the top; a hidden account returning to a full
        /// list also evicts the last visible one.
        /// </summary>
        private void UpdateAutoSuggestionItems(string uid, string username, string password)
        {
            // Records are matched by user id here, while the visible collection holds user names.
            var loginUser = _sortedUserList.FirstOrDefault(u => u.Id == uid);

            bool isListFull = _usernameCollection.Count >= MaxListCount;
            if (loginUser == null)
            {
                // Example: 10 names shown and a new account signs in; the bottom name is removed
                // and its record hidden, then the new name is inserted at 0, leaving 10.
                if (isListFull)
                {
                    Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                        () =>
                            {
                                _usernameCollection.RemoveAt(_usernameCollection.Count - 1);
                            }));

                    var user = _sortedUserList.LastOrDefault(u => u.NeedShow);
                    if (user != null)
                    {
                        user.NeedShow = false;
                        new UserDbHelper().AddOrUpdate(user);
                    }
                }
                loginUser = new UserLoginRecordFirstVersion();
            }
            else if (loginUser.NeedShow == true)
            {
                _sortedUserList.Remove(loginUser);
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                    () =>
                        {
                            _usernameCollection.Remove(username);
                        }));
            }
            else if (_usernameCollection.Count >= MaxListCount)
            {
                var user = _sortedUserList.LastOrDefault(u => u.NeedShow);
                if (user != null)
                {
                    user.NeedShow = false;
                    new UserDbHelper().AddOrUpdate(user);
                    _sortedUserList.Remove(user);
                    Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                        () =>
                            {
                                _usernameCollection.RemoveAt(_usernameCollection.Count - 1);
                            }));
                }
            }

            loginUser.Id = uid;
            loginUser.UserName = username;
            // The password is stored encrypted with the user name as key only when RememberPassword
            // is set; LostFocus then fills it back in.
            loginUser.LastLoginTime = DateTime.Now;
            loginUser.NeedShow = true;

            // The remember and radio controls must be read on the UI thread, so the fields that
            // depend on them are set inside the dispatcher call.
            App.DispatcherInvoke(new Action(() =>
                {
                    loginUser.RememberPassword = M_RememberPasswordBox.IsChecked.HasValue &&
                                                 M_RememberPasswordBox.IsChecked.Value;
                    loginUser.Password = loginUser.RememberPassword
                        ? DataEncryptUtility.EncryptStringToString(password, username) : string.Empty;
                    loginUser.LoginType =
                        M_CorpRadioButton.IsChecked.HasValue && M_CorpRadioButton.IsChecked.Value ? 0 : 1;
                }));
            // Inserted at 0 to keep the list newest first, then saved with AddOrUpdate, which
            // covers both new and existing records.
            _sortedUserList.Insert(0, loginUser);
            new UserDbHelper().AddOrUpdate(loginUser);

            // The contains check keeps the name from appearing twice when it is already visible.
            if (!_usernameCollection.Contains(username))
            {
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        _usernameCollection.Insert(0, username);
                    }));
            }
        }

        /// <summary>
        /// Personal overload: each category with at least one URL is pointed at that URL. Single
        /// throws if a category holds more than one, and LoginToPerson's catch then reports the
        /// login as failed.
        /// </summary>
        private static void UpdateApiUrls(ApiInfo apiInfo)
        {
            if(apiInfo==null)
            {
                return;
            }
            foreach (var kv in apiInfo.Categories.Where(kv => kv.Value != null && kv.Value.Any()))
            {
                ApiBase.SetUrl(kv.Key, kv.Value.Single());
                Logger.WriteInfo("UpdateApiUrls", string.Format("Set {0} to {1}", kv.Key, kv.Value.Single()));
            }
        }

        #endregion

        #endregion

        #region Page 3 Scanning Root Page

        private void M_UserButton_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the tags grid to the right of the user button: its width plus the 12-pixel
            // margin of the first border.
            M_TagsGrid.Margin = new Thickness(M_UserButton.ActualWidth +12, 12, 0, 0); //First Border margin 12.
        }
        
        /// <summary>
        /// Maps the selected index back to a culture name, with en-us as fallback, and stores it in
        /// both the global cache and the configuration; InitFrontLanguage uses the same index
        /// order.
        /// </summary>
        private void M_LanguageComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string culture;
            switch (M_LanguageComboBox.SelectedIndex)
            {
                case 0:
                    culture = "zh-cn";
                    break;
                case 1:
                    culture = "en-us";
                    break;
                case 2:
                    culture = "ja-jp";
                    break;
                case 3:
                    culture = "ko-kr";
                    break;
                default:
                    culture = "en-us";
                    break;
            }
            GlobalCache.FrontLanguage = culture;
            SystemConfigurationCache.SetValue("FrontLanguage", culture);
        }

        /// <summary>
        /// Joins the selected tag ids with commas and removes the trailing comma. Example: ids 5
        /// and 9 give "5,9"; no selection gives an empty string.
        /// </summary>
        private void M_TagMultiComboBox_OnChangeSelection(object sender, SelectionChangedEventArgs e)
        {
            var tagIds = new StringBuilder();
            foreach (TagResult tag in M_TagMultiComboBox.SelectedItems)
            {
                tagIds.Append(tag.TagId);
                tagIds.Append(",");
            }
            if (tagIds.Length > 0)
            {
                tagIds.Remove(tagIds.Length - 1, 1);
            }
            GlobalCache.SelectedTag = tagIds.ToString();
        }

        #region MessageHub Handle

        /// <summary>
        /// Central reaction to hub notifications, which can arrive on any thread, so every UI
        /// change goes through App.DispatcherInvoke. Login and QR events are handled in every
        /// state; scanner and upload events only after a user has occupied; the error banners at
        /// the end are toggled in every state.
        /// </summary>
        private void CurrentSuite_NotificationArrived(NotificationMessage obj)
        {
            // A newly connected or newly default scanner can change the QR id, so both QR images
            // are regenerated.
            if (obj.NotificationType == NotificationTypes.ScannerConnected || obj.NotificationType == NotificationTypes.DefaultScannerSetted)
            {
                App.DispatcherInvoke(new Action(() =>
                    {
                        MQrCodeImageJustForPrint.Source = QrCodeGenerator.GetQrCodeBitmapImage(GlobalCache.CurrentQrcodeId);
                        MQrCodeImage.Source = QrCodeGenerator.GetQrCodeBitmapImage(GlobalCache.CurrentQrcodeId);
                    }));
            }

            if (obj.NotificationType == NotificationTypes.MobileUserOccupy)
            {
                App.DispatcherInvoke(new Action(() =>
                    {
                        // Nothing to show without a signed-in user; the rest of this block
                        // dereferences CurrentMobileUser.
                        if(GlobalCache.CurrentMobileUser == null)
                        {
                            return;
                        }
                        if (GlobalCache.CurrentMobileUser.Product == "EvtaZo_Business")
                        {
                            // For corporate users the remaining count is fetched on the UI thread;
                            // the raw text is displayed, and only a value that parses as an
                            // integer updates the counter decremented per upload.
                            var cp = new ApiQueryPruchaseProduct(GlobalCache.CurrentMobileUser.Token);
                            cp.Send();
                            M_CardNumberTextBlock.Text = cp.InvokeResult.CrFastLeft;
                            int cardNumber;
                            if (int.TryParse(cp.InvokeResult.CrFastLeft, out cardNumber))
                            {
                                _corpCardNumber = cardNumber;
                            }
                        }
                        SetUIToMobileUserOccupyCondition();

                        M_WarningLoginGrid.Visibility = Visibility.Collapsed;
                        M_WarningLoginTextBlock.Text = "";

                        // The password box is cleared after login unless remember-password is
                        // checked, and always in Japanese culture where that box is hidden.
                        if (M_RememberPasswordBox.IsChecked.HasValue)
                        {
                            if (GlobalCache.IsJapaneseCulture || !M_RememberPasswordBox.IsChecked.Value)
                            {
                                M_PasswordTextBox.Password = "";
                            }
                        }

                        SetLoginStatus(false);

                        
                    }));
            }

            if (obj.NotificationType == NotificationTypes.MobileUserReleaseOccupy)
            {
                App.DispatcherInvoke(new Action(() =>
                    {
                        SetUIToMobileUserReleaseOccupyCondition();
                        // An automatic logout on the account page clears the user and session and
                        // offers a new sign-in; OK reuses the last password, while the name box
                        // still holds the account.
                        if (!GlobalCache.IsMobileConnected && obj.Data != null && obj.Data.ToString() == "AutoLogout")
                        {            
                            GlobalCache.CurrentMobileUser = null;
                            GlobalCache.CurrentMobileUserSession = null;
                            new WarningWindow(SerialState.ReLogin).ShowDialog();
                            if (WarningWindow.Result != MessageBoxResult.OK)
                                return;
                            M_PasswordTextBox.Password = _lastLoginPassword;
                            M_LoginButton_OnClick(null, null);
                        }
                    }));
            }

            // Scanner and upload events are ignored until a user occupies the scanner.
            if (CurrentStatus != StatusEnum.WaitMobileConnect)
            {
                // Scanning locks out disconnect, tag and language changes and the more-actions
                // menu; the close button refuses to quit in this state.
                if (obj.NotificationType == NotificationTypes.ScannerScanning)
                {
                    CurrentStatus = StatusEnum.Scanning;
                    App.DispatcherInvoke(new Action(() =>
                        {
                            _moreActionToggleButton.IsEnabled = false;
                            _moreActionToggleButton.IsChecked = false;
                            M_MoreActionGrid.Visibility = Visibility.Collapsed;
                            M_WaitScanningPage.Visibility = Visibility.Collapsed;
                            M_PressScanGifControl.Visibility = Visibility.Collapsed;
                            M_FinishingPage.Visibility = Visibility.Collapsed;
                            SetScanningPageVisiblity(Visibility.Visible);
                            if (_uploadingList.Count == 0)
                            {
                                M_UploadingPage.Visibility = Visibility.Collapsed;
                            }
                            else
                            {
                                M_UploadingPage.Visibility = Visibility.Visible;
                            }
							
                            M_ScanningComments.Visibility = Visibility.Visible;
                            M_UploadingComments.Visibility = Visibility.Collapsed;

                            M_DisconnectButton.IsEnabled = false;
                            M_TagMultiComboBox.IsEnabled = false;
                            M_LanguageComboBox.IsEnabled = false;
                        }));
                }

                // Waiting again after a scan: the press-scan prompt returns only if nothing has
                // been scanned this session, and the finish animation plays if every scanned file
                // is already uploaded and at least one was.
                if (obj.NotificationType == NotificationTypes.ScannerWaitScanning)
                {
                    CurrentStatus = StatusEnum.WaitScanning;
                    App.DispatcherInvoke(new Action(() =>
                        {
                            SetScanningPageVisiblity(Visibility.Collapsed);
                            M_WaitScanningPage.Visibility = _scannedFilesNumber <= 0 ? Visibility.Visible : Visibility.Collapsed;
                            M_PressScanGifControl.Visibility = M_WaitScanningPage.Visibility;

                            if (M_FinishingPage.Visibility == Visibility.Collapsed)
                            {
                                if (_scannedFilesNumber == _uploadedFilesNumber && _uploadedFilesNumber > 0)
                                {
                                    SetFinishPageAnimation();
                                }
                            }

                            M_ScanningComments.Visibility = Visibility.Collapsed; 
                            M_UploadingComments.Visibility = Visibility.Visible;

                            M_DisconnectButton.IsEnabled = true;
                            if (M_TagMultiComboBox.Items.Count != 0)
                            {
                                M_TagMultiComboBox.IsEnabled = true;
                            }
                            M_LanguageComboBox.IsEnabled = true;
                        }));
                }

                if (obj.NotificationType == NotificationTypes.ScannerOccurError)
                {
                    App.DispatcherInvoke(new Action(() =>
                        {
                            M_WaitScanningPage.Visibility = Visibility.Collapsed;
                            M_PressScanGifControl.Visibility = M_WaitScanningPage.Visibility;
                            SetScanningPageVisiblity(Visibility.Collapsed);
                            M_ScanningComments.Visibility = Visibility.Visible; 
                            M_UploadingComments.Visibility = Visibility.Collapsed;

                            M_DisconnectButton.IsEnabled = false;
                            M_TagMultiComboBox.IsEnabled = false;
                            M_LanguageComboBox.IsEnabled = false;
                        }));
                }

                // Counts one finished upload: updates the texts, sets the bar to the exact
                // uploaded count, removes the image from the uploading list and lowers the
                // corporate counter.
                if (obj.NotificationType == NotificationTypes.UploadFileSuccessful)
                {
                    App.DispatcherInvoke(new Action(() =>
                        {
                            _uploadedFilesNumber++;
                            M_WaitScanningPage.Visibility = Visibility.Collapsed;
                            M_PressScanGifControl.Visibility = M_WaitScanningPage.Visibility;

                            M_UploadedFilesCount.Text = _uploadedFilesNumber.ToString();
                            M_UploadedImagesTextBlock.Text = _uploadedFilesNumber.ToString();
                            M_ProcessBar.Value = _uploadedFilesNumber;
                            _uploadingList.Remove((ImageTagVersion) obj.Data);

                            if (_corpCardNumber > 0)
                            {
                                _corpCardNumber--;
                                M_CardNumberTextBlock.Text = _corpCardNumber.ToString();
                            }

                            // The scanned count never stays below the uploaded count. Example:
                            // scanned 3 when a fourth upload completes, such as one restored from
                            // an earlier session, raises scanned to 4.
                            if (_uploadedFilesNumber > _scannedFilesNumber)
                            {
                                _scannedFilesNumber = _uploadedFilesNumber;
                            }

                            if (CurrentStatus == StatusEnum.Scanning)
                            {
                                if (_uploadingList.Count > 0)
                                {
                                    M_UploadingPage.Visibility = Visibility.Visible;
                                    SetScanningPageVisiblity(Visibility.Collapsed);
                                }
                                else
                                {
                                    M_UploadingPage.Visibility = Visibility.Collapsed;
                                    SetScanningPageVisiblity(Visibility.Visible);
                                }
                            }
                            else if (CurrentStatus == StatusEnum.WaitScanning)
                            {
                                // All uploads finished while waiting: the more-actions menu comes
                                // back and the finish animation starts, only if the finishing page
                                // is not already showing.
                                if (_scannedFilesNumber <= _uploadedFilesNumber)
                                {
                                    _moreActionToggleButton.IsEnabled = true;
                                    if (M_FinishingPage.Visibility == Visibility.Collapsed)
                                    {
                                        SetFinishPageAnimation();
                                    }

                                    M_UploadingPage.Visibility = Visibility.Collapsed;
                                    SetScanningPageVisiblity(Visibility.Collapsed);
                                }
                                else
                                {
                                    M_UploadingPage.Visibility = Visibility.Visible;
                                    M_FinishingPage.Visibility = Visibility.Collapsed;
                                }
                            }
                            else
                            {
                                M_UploadingComments.Visibility = Visibility.Visible;
                            }
                            // false lets SetUploadPageVisibile run the swap animations, since an
                            // upload just finished.
                            SetUploadPageVisibile(false);
                            M_FooterPage.Visibility = Visibility.Visible;
                        }));
                }

                // Counts one new scanned file and widens the bar. Example: scanned 2, uploaded 1
                // becomes scanned 3 with a maximum of 3, and the bar can creep toward 1.7.
                if (obj.NotificationType == NotificationTypes.ScannedFileCreated)
                {
                    App.DispatcherInvoke(new Action(() =>
                        {
                            _scannedFilesNumber++;
                            M_ScanningImagesTextBlock.Text = _scannedFilesNumber.ToString();
                            _uploadingList.Add((ImageTagVersion) obj.Data);
                            M_ProcessBar.Maximum = _scannedFilesNumber;
                            M_UploadingPage.Visibility = Visibility.Collapsed;

                            if (_uploadedFilesNumber > _scannedFilesNumber)
                            {
                                _scannedFilesNumber = _uploadedFilesNumber;
                            }

                            if (CurrentStatus == StatusEnum.Scanning)
                            {
                                if (_uploadingList.Count > 0)
                                {
                                    M_UploadingPage.Visibility = Visibility.Visible;
                                    SetScanningPageVisiblity(Visibility.Collapsed);
                                }
                                else
                                {
                                    M_UploadingPage.Visibility = Visibility.Collapsed;
                                    SetScanningPageVisiblity(Visibility.Visible);
                                }
                            }
                            else if (CurrentStatus == StatusEnum.WaitScanning)
                            {
                                M_UploadingPage.Visibility = Visibility.Visible;
                                M_FinishingPage.Visibility = Visibility.Collapsed;
                            }
                            // true refreshes the thumbnail without the swap animations, since
                            // nothing finished uploading.
                            SetUploadPageVisibile(true);
                        }));
                }
            }

            // Each banner has a show and a hide notification; these pairs apply whatever
            // CurrentStatus is.
            App.DispatcherInvoke(new Action(() =>
                {
                    if (obj.NotificationType == NotificationTypes.ScannerScanning)
                    {
                        M_ErrorScannerInternalError.Visibility = Visibility.Collapsed;
                    }

                    if (obj.NotificationType == NotificationTypes.ScannerOccurError)
                    {
                        M_ErrorScannerInternalError.Visibility = Visibility.Visible;
                    }

                    if (obj.NotificationType == NotificationTypes.ScannerWaitScanning)
                    {
                        M_ErrorScannerInternalError.Visibility = Visibility.Collapsed;
                    }

                    if (obj.NotificationType == NotificationTypes.NetworkDisconnected)
                    {
                        M_ErrorNetWork.Visibility = Visibility.Visible;
                    }

                    if (obj.NotificationType == NotificationTypes.NetworkResumeConnected)
                    {
                        M_ErrorNetWork.Visibility = Visibility.Collapsed;
                    }

                    if (obj.NotificationType == NotificationTypes.ScanManagerStoped)
                    {
                        M_ErrorScanManagerRunning.Visibility = Visibility.Visible;
                    }

                    if (obj.NotificationType == NotificationTypes.ScanManagerResume)
                    {
                        M_ErrorScanManagerRunning.Visibility = Visibility.Collapsed;
                    }

                    if (obj.NotificationType == NotificationTypes.ScannerDisconnected)
                    {
                        M_ErrorScannerDisconnected.Visibility = Visibility.Visible;
                    }

                    if (obj.NotificationType == NotificationTypes.ScannerConnected)
                    {
                        M_ErrorScannerDisconnected.Visibility = Visibility.Collapsed;
                    }

                    if (obj.NotificationType == NotificationTypes.TcpDisconnected)
                    {
                        XTcpErrorPage.Visibility = Visibility.Visible;
                    }

                    if (obj.NotificationType == NotificationTypes.TcpResumeConnected)
                    {
                        XTcpErrorPage.Visibility = Visibility.Collapsed;
                    }
                }));
        }

        #endregion

        private void SetScanningPageVisiblity(Visibility visibility)
        {
            M_ScanningPage.Visibility = visibility;
        }

        /// <summary>
        /// Returns the window to its waiting state after the user leaves. If that user's uploads
        /// are still running, a background-tip row records the current counts so
        /// RecoverUploadingList can restore them at the next login. Counters, the uploading list,
        /// the progress bar and the pages are reset, and an open disconnect dialog is closed.
        /// </summary>
        private void SetUIToMobileUserReleaseOccupyCondition()
        {
            if (GlobalCache.CurrentMobileUser != null)
            {
                var sender = ImageDistribution.Instance.GetImageSender(GlobalCache.CurrentMobileUser.Id);
                if (sender != null && !sender.IsFinished)
                {
                    XBackgroundUploadTip.Visibility = Visibility.Visible;
                    XBackgroundUploadTip.ApplyTemplate();
                    XBackgroundUploadTip.BackgroundList.Add(
                        new BackgroundUploadEntity
                        {
                            Account = GlobalCache.CurrentMobileUser.Email,
                            UserName = GlobalCache.CurrentMobileUser.Name,
                            UploadedCount = _uploadedFilesNumber,
                            TotalCount = _scannedFilesNumber
                        });
                }
            }

            // Clears the chosen tags so the next user does not inherit them.
            GlobalCache.SelectedTag = string.Empty;
            _moreActionToggleButton.IsEnabled = true;
            XExpandGrid.Visibility = Visibility.Collapsed;
            M_WaitMobileScanningPage.Visibility = Visibility.Visible;
            M_UploadingComments.Visibility = Visibility.Visible;
            M_UserRegionPage.Visibility = Visibility.Collapsed;
            M_ScanningRootPage.Visibility = Visibility.Collapsed;

            M_UserInfoPage.Visibility = Visibility.Collapsed;

            M_WaitScanningPage.Visibility = Visibility.Collapsed;
            M_PressScanGifControl.Visibility = M_WaitScanningPage.Visibility;
            M_ScanningPage.Visibility = Visibility.Collapsed;
            M_ScanningComments.Visibility = Visibility.Collapsed;
            M_UploadingPage.Visibility = Visibility.Collapsed;
            M_FinishingPage.Visibility = Visibility.Collapsed;
            M_TagsGrid.Visibility = Visibility.Collapsed;
            M_LanguageGrid.Visibility = Visibility.Collapsed;
            M_RemainCardNumberPanel.Visibility = Visibility.Collapsed;

            M_UserNameTextBlock.Text = "user";
            M_UserEmail.Text = "user@user.com";

            CurrentStatus = StatusEnum.WaitMobileConnect;

            _loginError = LoginError.None;
            _corpCardNumber = 0;
            _uploadedFilesNumber = 0;
            M_UploadedFilesCount.Text = "0";
            M_ScanningImagesTextBlock.Text = "0";
            M_UploadedImagesTextBlock.Text = "0";
            _scannedFilesNumber = 0;
            _uploadingList.Clear();
            SetUploadPageVisibile(false);

            M_UserButton.IsEnabled = true;
            M_DisconnectButton.IsEnabled = true;
            M_TagMultiComboBox.IsEnabled = false;
            // A maximum of 1 with value 0 shows an empty bar.
            M_ProcessBar.Maximum = 1; 
            M_ProcessBar.Value = 0;

            try
            {
                if(DisConnectWindow.Instance != null)
                {
                    DisConnectWindow.Instance.Close();
                }
            }
            catch(Exception e)
            {
                Logger.WriteException(null, "DisConnectWindow.Instance.Close", e);
            }
        }

        /// <summary>
        /// Switches to the signed-in pages for GlobalCache.CurrentMobileUser, which the caller has
        /// checked is set. Tags are bound when the user has any, the remaining-count panel appears
        /// for the corporate product, and CurrentStatus becomes WaitScanning before the user's
        /// unfinished uploads are restored.
        /// </summary>
        private void SetUIToMobileUserOccupyCondition()
        {
            SetDistinguishUi();
            M_WaitMobileScanningPage.Visibility = Visibility.Collapsed;
            M_ScanningPage.Visibility = Visibility.Collapsed;
            M_ScanningComments.Visibility = Visibility.Collapsed;
            M_UploadingPage.Visibility = Visibility.Collapsed; 

            M_UserRegionPage.Visibility = Visibility.Visible;
            M_ScanningRootPage.Visibility = Visibility.Visible;

            M_WaitScanningPage.Visibility = Visibility.Visible;
            M_PressScanGifControl.Visibility = M_WaitScanningPage.Visibility;
            M_FinishingPage.Visibility = Visibility.Collapsed;                     

            M_UserNameTextBlock.Text = GlobalCache.CurrentMobileUser.Name;
            M_UserEmail.Text = GlobalCache.CurrentMobileUser.Email;

            M_TagsGrid.Visibility = Visibility.Visible;
            if (GlobalCache.CurrentMobileUser.Tags.Count != 0)
            {
                M_TagMultiComboBox.IsEnabled = true;
                M_TagMultiComboBox.ItemsSource = GlobalCache.CurrentMobileUser.Tags;
                // The selected items are bound to _selectedTags and update as soon as the
                // selection changes.
                var binding = new Binding
                {
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                    Source = _selectedTags
                };
                M_TagMultiComboBox.SetBinding(BindableListBox.SelectedItemsProperty, binding);
                M_TagMultiComboBox.PlaceholderText = CultureResource.Upload_SelectTag;
            }
            else
            {
                M_TagMultiComboBox.IsEnabled = false;
                M_TagMultiComboBox.ItemsSource = null;
                M_TagMultiComboBox.PlaceholderText = CultureResource.Upload_NoTag;
            }

            if (GlobalCache.CurrentMobileUser.Product == "EvtaZo_Business")
            {
                M_RemainCardNumberPanel.Visibility = Visibility.Visible;
            }

            CurrentStatus = StatusEnum.WaitScanning;

            M_UserButton.IsEnabled = true;
            M_DisconnectButton.IsEnabled = true;
            M_ProcessBar.Maximum = 1;
            M_ProcessBar.Value = 0;

            RecoverUploadingList();
        }

        /// <summary>
        /// Restores the session of a returning user whose background uploads are still running.
        /// Their unfinished images rejoin the uploading list, and the counts saved in the tip row
        /// for their email are put back on the bar. Example: a row with total 8 and uploaded 5
        /// gives a maximum of 8 and a value of 5; the row is removed and the tip hides when none
        /// remain.
        /// </summary>
        private void RecoverUploadingList()
        {
            var sender = ImageDistribution.Instance.GetImageSender(GlobalCache.CurrentMobileUser.Id);
            if (sender != null)
            {
                _uploadingList.AddRange(sender.GetUnfinishedList());

                XBackgroundUploadTip.ApplyTemplate();
                var entity =
                    XBackgroundUploadTip.BackgroundList.FirstOrDefault(
                        e => e.Account == GlobalCache.CurrentMobileUser.Email);
                if (entity != null)
                {
                    _scannedFilesNumber = entity.TotalCount;
                    M_ScanningImagesTextBlock.Text = _scannedFilesNumber.ToString(CultureInfo.InvariantCulture);
                    M_ProcessBar.Maximum = _scannedFilesNumber;
                    _uploadedFilesNumber = entity.UploadedCount;
                    M_ProcessBar.Value = _uploadedFilesNumber;
                    XBackgroundUploadTip.BackgroundList.Remove(entity);

                    if (XBackgroundUploadTip.BackgroundList.Count == 0)
                    {
                        XBackgroundUploadTip.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the first image still uploading as a thumbnail read from the local database, with
        /// the previous thumbnail as the uploaded image. The thumbnail row is looked up by the
        /// image id with single quotes doubled, and the first row returned is used. About 500 ms
        /// later the current image becomes _uploadedImage, so the next call animates it away.
        /// </summary>
        private void SetUploadPageVisibile(bool isScannedFileCreated)
        {
            if (_uploadingList != null && _uploadingList.Any())
            {
                var msUploading =
                    new MemoryStream(
                        new UserDbHelper().Get<ImageTagVersion>(
                            string.Format("select * from imagetagversion where Id = '{0}'",
                                          (_uploadingList[0].Id + string.Empty).Replace("'", "''")))[0].
                            FrontThumbnail);
                // The stream is rewound so BitmapImage reads from the start.
                msUploading.Seek(0, SeekOrigin.Begin);
                var im = new BitmapImage();
                im.BeginInit();
                im.StreamSource = msUploading;
                im.EndInit();

                M_UploadingImage.Source = im;
                M_UploadedImage.Source = _uploadedImage;

                if (!isScannedFileCreated)
                {
                    SetUploadingAnimation();
                    SetUploadedAnimation();
                }

                new Thread(() =>
                    {
                        Thread.Sleep(TimeSpan.FromMilliseconds(500));
                        App.DispatcherInvoke(new Action(() => _uploadedImage = im));
                    }).Start();
            }
            else
            {
                M_UploadingImage.Source = null;
            }
        }

        private void SetUploadingAnimation()
        {
            // The uploading thumbnail grows from half size to full over 600 ms, on both axes.
            var myDoubleAnimation = new DoubleAnimation(0.5, 1.0,
                                                        new Duration(
                                                            new TimeSpan(0, 0, 0, 0, 600)));
            var myDoubleAnimation2 = new DoubleAnimation(0.5, 1.0,
                                                         new Duration(
                                                             new TimeSpan(0, 0, 0, 0, 600)));
            M_UploadingImage_ScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, myDoubleAnimation);
            M_UploadingImage_ScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, myDoubleAnimation2);
        }

        /// <summary>
        /// Animates the previous thumbnail away: a 500 ms fade to transparent while sliding down 92
        /// units. The translation is reset first so each run starts from the same spot; with no
        /// previous image nothing happens.
        /// </summary>
        private void SetUploadedAnimation()
        {
            if(M_UploadedImage.Source != null)
            {
                M_UploadedImage_TranslateTransform.X = 0;
                M_UploadedImage_TranslateTransform.Y = 0;

                var myDoubleAnimationOpacity = new DoubleAnimation(1.0, 0,
                                                                   new Duration(new TimeSpan(0, 0, 0, 0, 500)));
                var sb = new Storyboard
                {
                    Children = {myDoubleAnimationOpacity}
                };
                Storyboard.SetTarget(myDoubleAnimationOpacity, M_UploadedImage);
                Storyboard.SetTargetProperty(myDoubleAnimationOpacity, new PropertyPath(OpacityProperty));

                var myDoubleAnimationY = new DoubleAnimation(0, 92, new Duration(new TimeSpan(0, 0, 0, 0, 500)));

                sb.Begin();
                M_UploadedImage_TranslateTransform.BeginAnimation(TranslateTransform.YProperty,
                                                                   myDoubleAnimationY);
            }
        }

        private void M_PrintButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The QR image and its info are written to a fixed file in the local application data
            // folder, then that file is printed; any failure is only logged.
            var filepath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        "EvtaZoConnectorforScanners", "EvtaZoScannerQrCode.png");
            try
            {
                QrCodeGenerator.SaveQrCodeAndInfoToFile(filepath);
                QrCodeGenerator.PrintQrCode(filepath);
            }
            catch (Exception exception)
            {
                Logger.WriteException(null, "Print Exception :", exception);
            }
        }

        /// <summary>
        /// Fades the wait-scanning page out over 400 ms while the mobile waiting page is visible,
        /// then collapses it and restores full opacity so it can be shown again later. The foot
        /// line and scanning comments are reset first, ready for SetFooterPageVisibleAnimation.
        /// </summary>
        private void SetM_WaitScanningPageCollapsedAnimation()
        {
            lock (ob)
            {
                if (M_WaitMobileScanningPage.Visibility == Visibility.Visible)
                {
                    App.DispatcherBeginInvoke(new Action(() =>
                        {
                            M_FootLine.Width = 0;
                            M_ScanningComments.Opacity = 0;

                            var myDoubleAnimation = new DoubleAnimation
                            {
                                From = 1,
                                To = 0,
                                BeginTime = new TimeSpan(0, 0, 0, 0, 0),
                                Duration = new Duration(new TimeSpan(0, 0, 0, 0, 400))
                            };
                            Storyboard.SetTarget(myDoubleAnimation, M_WaitScanningPage);
                            Storyboard.SetTargetProperty(myDoubleAnimation, new PropertyPath(OpacityProperty));
                            var sb = new Storyboard
                            {
                                Children = {myDoubleAnimation}
                            };
                            sb.Begin();
                            // Completed is attached after Begin; the storyboard finishes later on
                            // the same dispatcher, so the handler still runs.
                            sb.Completed += (a, e) =>
                                {
                                    M_WaitScanningPage.Opacity = 1;
                                    M_WaitScanningPage.Visibility = Visibility.Collapsed;
                                    M_PressScanGifControl.Visibility = M_WaitScanningPage.Visibility;
                                };
                        }));
                }
            }
        }

        /// <summary>
        /// Fades the scanning comments in over 400 ms while the foot line grows from 0 to 656 wide
        /// in 200 ms.
        /// </summary>
        private void SetFooterPageVisibleAnimation()
        {
            M_ScanningComments.Visibility = Visibility.Visible;
            M_FootLine.Visibility = Visibility.Visible;

            var myDoubleAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                BeginTime = new TimeSpan(0, 0, 0, 0, 0),
                Duration = new Duration(new TimeSpan(0, 0, 0, 0, 400))
            };
            Storyboard.SetTarget(myDoubleAnimation, M_ScanningComments);
            Storyboard.SetTargetProperty(myDoubleAnimation, new PropertyPath(OpacityProperty));
            var sb = new Storyboard
            {
                Children = {myDoubleAnimation}
            };
            sb.Begin();

            var myDoubleAnimation2 = new DoubleAnimation
            {
                From = 0,
                To = 656,
                BeginTime = new TimeSpan(0, 0, 0, 0, 0),
                Duration = new Duration(new TimeSpan(0, 0, 0, 0, 200))
            };
            Storyboard.SetTarget(myDoubleAnimation2, M_FootLine);
            Storyboard.SetTargetProperty(myDoubleAnimation2, new PropertyPath(FrameworkElement.WidthProperty));
            var sb2 = new Storyboard
            {
                Children = {myDoubleAnimation2}
            };
            sb2.Begin();
        }

        private Storyboard _arcStoryboard;

        /// <summary>
        /// Plays the finish animation from its start values. The storyboard is looked up once from
        /// resources, and on later calls the running one is stopped first. The arc, rectangle and
        /// texts are reset to their first frame before the page becomes visible, and the storyboard
        /// starts about 100 ms later through the dispatcher.
        /// </summary>
        private void SetFinishPageAnimation()
        {
            if (_arcStoryboard == null)
            {
                _arcStoryboard = (Storyboard) FindResource("SbArc");
            }
            else
            {
                _arcStoryboard.Stop();
            }

            arc.EndAngle = 0d;
            M_ArcRotateTransform.Angle = -90;

            rectangle.Opacity = 0;
            rectangleTransform.X = -80;
            rectangleTransform.Y = 23;

            M_UploadedFilesCount.Opacity = 0;
            M_UploadedFilesCountTranslateTransform.Y = -6;

            XTbUploaded.Opacity = 0;
            XTbUploadedTranslateTransform.Y = 24;

            M_FinishingPage.Visibility = Visibility.Visible;

            var t = new Thread(() =>
                {
                    Thread.Sleep(100);
                    App.DispatcherInvoke(new Action(() => _arcStoryboard.Begin()));
                });
            t.Start();
        }

        #endregion

        /// <summary>
        /// Saves the QR code and its info as a PNG at a place the user chooses; cancelling does
        /// nothing and errors are only logged.
        /// </summary>
        private void M_SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var saveFileDialog = new System.Windows.Forms.SaveFileDialog
                    {
                        Filter = "*.png|*.png"
                    };
                if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Logger.WriteInfo(null, "SaveQrCode");
                    QrCodeGenerator.SaveQrCodeAndInfoToFile(saveFileDialog.FileName);
                }
            }
            catch (Exception exception)
            {
                Logger.WriteException(null, "SaveQrCode Error", exception);
            }
        }

        private void M_UserButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (M_UserInfoPage.Visibility == Visibility.Collapsed)
            {
                M_UserInfoPage.Visibility = Visibility.Visible;
            }
            else
            {
                M_UserInfoPage.Visibility = Visibility.Collapsed;
            }
        }

        private void M_DisconnectButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The dialog is told whether anything was scanned this session and whether some
            // scanned files are not yet uploaded.
            var disConnect = new DisConnectWindow((_scannedFilesNumber > 0), (_uploadedFilesNumber < _scannedFilesNumber));
            disConnect.ShowDialog();
        }
    
        /// <summary>
        /// A click anywhere closes the user info popup unless it landed on an element tagged
        /// "User"; clicks on a Thumb, such as a scroll bar drag, are left alone. The more-actions
        /// menu is unchecked on every click.
        /// </summary>
        private void UIElement_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is FrameworkElement)
            {
                if (e.OriginalSource is Thumb)
                {
                    return;
                }
                var frameworkElement = e.OriginalSource as FrameworkElement;
                if (frameworkElement.Tag == null || frameworkElement.Tag.ToString() != "User")
                {
                    M_UserInfoPage.Visibility = Visibility.Collapsed;
                }
            }
            _moreActionToggleButton.IsChecked = false;
        }

        /// <summary>
        /// Five clicks before the next 2-second reset send a bug report; the check is for exactly
        /// 5, so further clicks in the same window do not send it again.
        /// </summary>
        private void MProductImage_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            clickCount++;
            if (clickCount == 5)
            {
                Manage.AccountOperation.ReportBugHandler.SendReportBug();
            }
        }

        private void clickCountTimer_Tick(object sender, EventArgs e)
        {
            clickCount = 0;
        }

        /// <summary>
        /// Why the last login attempt failed. CcbExpire means corporate login cannot be used and
        /// triggers the personal fallback; ShowLoginError displays nothing for it or for None.
        /// </summary>
        private enum LoginError
        {
            None = 0,
            NetworkError = 1,
            UserNameOrPasswordWrong = 2,
            CcbExpire = 3
        }
    }
}
