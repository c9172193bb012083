/*
 * Shows a warning dialog whose visible panel is chosen by the SerialState given to the
 * constructor. What happens when the dialog is dismissed depends on two flags: per-instance isOk
 * and static isRestart. With isOk set, only the window closes. Otherwise the whole application
 * restarts or shuts down. Confirming buttons set the static Result to OK before closing, so
 * callers can read it afterwards. On Loaded, the title-bar chrome is wired by looking up named
 * parts in the template held by the window style. Panel close buttons and the chrome close button
 * all go through the same close logic.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WellaFen.EvtaZo.Business.MainApplication.Manage.Authority;
using WellaFen.EvtaZo.Business.MainApplication.Common;

namespace WellaFen.EvtaZo.Business.MainApplication.UI
{
    /// <summary>
    /// WarningWindow.xaml 的交互逻辑
    /// </summary>
    public partial class WarningWindow : CommonWindow
    {
        /// <summary>
        /// Set to the newest window in the constructor and cleared in Window_Closing. It is
        /// non-null only while such a window has not finished closing.
        /// </summary>
        public static WarningWindow Instance;
        
        /// <summary>
        /// True means dismissing closes just this window. It stays false for SerialIdChanged,
        /// ProxyChanged and any state the switch does not list, so dismissing those exits the
        /// application.
        /// </summary>
        private bool isOk = false;

        /// <summary>
        /// Static, so once a ProxyChanged window sets it, it stays true for every later window in
        /// the process; no shown code resets it.
        /// </summary>
        private static bool isRestart = false;

        /// <summary>
        /// Reset to None by each constructor and set to OK only by the quit button or the two OK
        /// buttons. Any other way of closing leaves it None.
        /// </summary>
        public static MessageBoxResult Result { get; private set; }

        /// <summary>
        /// Application-wide resources, used for the WinNormalButton and WinMaxButton styles that
        /// are swapped in on SizeChanged.
        /// </summary>
        private readonly ResourceDictionary myWindowResouce=Application.Current.Resources;
        private ControlTemplate myTemplate;

        private bool _showMax=true;
        private const int WM_NCHITTEST = 132;
        private const int agWidth = 12;
        private const int bThickness = 4;
        private Point mousePoint;
        private Button maxButton;

        public WarningWindow(SerialState serialState)
        {
            this.Loaded += WindowBase_Loaded;
            // Caps the window at the primary screen's maximized dimensions, so maximizing cannot
            // make it larger than that area.
            this.MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
            this.MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
            InitializeComponent();
            WarningWindow.Instance = this;
            WarningWindow.Result = MessageBoxResult.None;

            //绑定事件
            M_ChangeScanner.M_CloseButton.Click += M_CloseButton_Click;
            M_ChangeProxy.M_CloseButton.Click += M_CloseButton_Click;
            M_NoSuperAdmin.M_CloseButton.Click += M_CloseButton_Click;
            M_NeedPurchase.M_CloseButton.Click += M_CloseButton_Click;
            M_NoEnoughCard.M_CloseButton.Click += M_CloseButton_Click;
            M_UpToDate.M_CloseButton.Click += M_CloseButton_Click;
            M_CheckFailed.M_CloseButton.Click += M_CloseButton_Click;
            M_DownloadFailed.M_CloseButton.Click += M_CloseButton_Click;
            // Cancel buttons share the plain close path, so Result stays None.
            M_LauchSetupFailed.M_CancelButton.Click += M_CloseButton_Click;
            M_EvtaZoExpire.M_CloseButton.Click += M_CloseButton_Click;
            M_CannotSetWhileScanning.M_CloseButton.Click += M_CloseButton_Click;
            M_CannotQuitWhileScanning.M_CloseButton.Click += M_CloseButton_Click;
            M_QuitWarning.M_CancelButton.Click += M_CloseButton_Click;
            M_ReLogin.M_CancelButton.Click += M_CloseButton_Click;
            // Sets Result to OK before closing. The quit panel sets isOk, so this only closes the
            // window, and the caller reads Result to decide whether to quit.
            M_QuitWarning.M_QuitButton.Click += delegate(object sender, RoutedEventArgs args)
            {
                WarningWindow.Result = MessageBoxResult.OK;
                M_CloseButton_Click(sender, args);
            };
            M_LauchSetupFailed.M_OkButton.Click += delegate(object o, RoutedEventArgs e)
            {
                WarningWindow.Result = MessageBoxResult.OK;
                M_CloseButton_Click(o, e);
            };
            M_ReLogin.M_OkButton.Click += delegate(object o, RoutedEventArgs e)
            {
                WarningWindow.Result = MessageBoxResult.OK;
                M_CloseButton_Click(o, e);
            };
            //默认不可见
            switch (serialState)
            {
                case SerialState.SerialIdChanged:
                    M_ChangeScanner.Visibility = System.Windows.Visibility.Visible;
                    break;
                case SerialState.ProxyChanged:
                    // A proxy change makes a later dismissal restart the app rather than shut it
                    // down.
                    WarningWindow.isRestart = true;
                    M_ChangeProxy.Visibility = System.Windows.Visibility.Visible;
                    break;
                case SerialState.NoSuperAdmin:
                    this.isOk = true;
                    M_NoSuperAdmin.Visibility = System.Windows.Visibility.Visible;
                    break;
                case SerialState.NeedPurchase:
                    this.isOk = true;
                    M_NeedPurchase.Visibility = System.Windows.Visibility.Visible;
                    break;
                case SerialState.NoEnoughCard:
                    this.isOk = true;
                    M_NoEnoughCard.Visibility = System.Windows.Visibility.Visible;
                    break;
                case SerialState.UpToDate:
                    M_UpToDate.Visibility = System.Windows.Visibility.Visible;
                    this.isOk = true;
                    break;
                case SerialState.CheckFailed:
                    M_CheckFailed.Visibility = System.Windows.Visibility.Visible;
                    this.isOk = true;
                    break;
                case SerialState.DownloadFailed:
                    M_DownloadFailed.Visibility = System.Windows.Visibility.Visible;
                    this.isOk = true;
                    break;
                case SerialState.LauchSetupFailed:
                    M_LauchSetupFailed.Visibility = System.Windows.Visibility.Visible;
                    this.isOk = true;
                    break;
                case SerialState.EvtaZoExpire:
                    M_EvtaZoExpire.Visibility = System.Windows.Visibility.Visible;
                    this.isOk = true;
                    break;
                case SerialState.CannotSetWhileScanning:
                    M_CannotSetWhileScanning.Visibility = System.Windows.Visibility.Visible;
                    this.isOk = true;
                    break;
                case SerialState.CannotQuitWhileScanning:
                    M_CannotQuitWhileScanning.Visibility = System.Windows.Visibility.Visible;
                    this.isOk = true;
                    break;
                case SerialState.QuitWarning:
                    M_QuitWarning.Visibility = System.Windows.Visibility.Visible;
                    this.isOk = true;
                    break;
                case SerialState.ReLogin:
                    M_ReLogin.Visibility = System.Windows.Visibility.Visible;
                    this.isOk = true;
                    break;
            }
        }

        /// <summary>
        /// Example: NeedPurchase sets isOk, so this just calls Close. SerialIdChanged leaves isOk
        /// false and isRestart unset, so the whole application shuts down.
        /// </summary>
        private void M_CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.isOk)
            {
                this.Close();
            }
            else
            {
                if (WarningWindow.isRestart)
                {
                    App.Restart();
                }
                else
                {
                    System.Windows.Application.Current.Shutdown();
                }
            }
        }

        public bool ShowMax
        {
            get { return _showMax; }
            set { _showMax = value; }
        }

        private void WindowBase_Loaded(object sender, RoutedEventArgs e)
        {
            //获取当前应用的窗口模板
            myTemplate = (ControlTemplate)(this.Style.Setters[3] as Setter).Value;
            // FindName with this window as templated parent finds parts of the applied template.
            // Doing it in Loaded ensures the template has been applied.
            maxButton =(Button)myTemplate.FindName("MaxButton", this);
            var title = (System.Windows.Controls.TextBlock)myTemplate.FindName("TitleText", this);
            title.Text = this.Title;

            if (!ShowMax)
            {
                maxButton.Visibility = System.Windows.Visibility.Collapsed;
                // Unlike the max button, a missing splitter is tolerated.
                var splitter = myTemplate.FindName("MaxSplitter", this) as System.Windows.Shapes.Rectangle;
                if (splitter != null)
                {
                    splitter.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            else
            {
                maxButton.Visibility = System.Windows.Visibility.Visible;
            }

            // Keeps the max button's style in step with the window state, so it also stays correct
            // when the state changes by means other than the button.
            this.SizeChanged += (s1, e1) =>
            {
                //调整按钮样式,如果是最大化还原成最大化按钮
                if (this.WindowState == System.Windows.WindowState.Normal)
                {
                    maxButton.Style = (Style)myWindowResouce["WinNormalButton"];
                }
                else
                {
                    // Compares style objects by reference. A Minimized state matches neither
                    // branch, so the style is left unchanged.
                    if (maxButton.Style != myWindowResouce["WinMaxButton"] &&
                        this.WindowState == System.Windows.WindowState.Maximized)
                    {
                        maxButton.Style = (Style)myWindowResouce["WinMaxButton"];
                    }
                }
            };

            //不同按钮的功能
            var minButton = (Button)myTemplate.FindName("MiniButton", this);
            minButton.Click += (s2, e2) =>
            {
                this.WindowState = System.Windows.WindowState.Minimized;
            };

            //在这里实现最大还原
            maxButton.Click += (s3, e3) =>
            {
                // Toggles Normal and Maximized. From Minimized it goes to Normal.
                this.WindowState = (this.WindowState == System.Windows.WindowState.Normal) ? System.Windows.WindowState.Maximized : System.Windows.WindowState.Normal;
            };

            //这里实现关闭
            var closeButton = (System.Windows.Controls.Button)myTemplate.FindName("CloseButton", this);
            // The chrome close button follows the same isOk/isRestart rules as the panel close
            // buttons, so it cannot bypass an application exit.
            closeButton.Click += (s4, e4) =>
            {
                Logger.WriteInfo(null, "WarningWindow Close");
                M_CloseButton_Click(null, null);
            };

            var response = (System.Windows.Controls.Button)myTemplate.FindName("ResponseButton", this);
            // The response button in the shared template is always hidden in this dialog.
            response.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Applies the same exit rules when the window closes by another route, such as the system
        /// menu. When isOk is true it only clears Instance.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!this.isOk)
            {
                if (WarningWindow.isRestart)
                {
                    App.Restart();
                }
                else
                {
                    System.Windows.Application.Current.Shutdown();
                }
            }
            WarningWindow.Instance = null;
        }
    }
}
