/*
 * Shows a confirmation dialog before the current mobile user is disconnected, picking its title
 * and message from whether cards are present and whether an upload is running. The constructor
 * fills in the texts and publishes the window through the static Instance field. Once the window
 * has loaded, WindowBase_Loaded takes the caption buttons out of the window style's control
 * template and wires minimize, maximize/restore and close. Confirming raises a release
 * notification on the message hub and then closes the window, while cancelling only closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub;

namespace WellaFen.EvtaZo.Business.MainApplication.UI
{
    /// <summary>
    /// DisConnectWindow.xaml 的交互逻辑
    /// </summary>
    public partial class DisConnectWindow
    {
        /// <summary>
        /// Assigned as the constructor's last step, so it refers to the most recently built dialog;
        /// nothing in this class clears it when the window closes.
        /// </summary>
        public static DisConnectWindow Instance;

        /// <summary>
        /// Null until WindowBase_Loaded copies the template out of the window style; every FindName
        /// lookup goes through it with this window as templated parent.
        /// </summary>
        private ControlTemplate myTemplate;

        private const int WM_NCHITTEST = 0x0084;
        private const int agWidth = 12;
        private const int bThickness = 4;//边框厚度

        private Point mousePoint;

        /// <summary>
        /// Captured at construction; the SizeChanged handler reads the WinNormalButton and
        /// WinMaxButton styles from it.
        /// </summary>
        private readonly ResourceDictionary myWindowResouce = Application.Current.Resources;
        private Button maxButton;
        public DisConnectWindow(bool hasCards, bool isUploading)
        {
            Loaded += WindowBase_Loaded;
            // Caps the window at the size of a maximized window on the primary screen.
            MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
            MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;

            InitializeComponent();
            // There are three cases. With no cards, it shows the scanner title and the
            // finish-and-disconnect warning. With cards and an upload running, it shows the
            // disconnect title, the same warning and the uploading notice. With cards and no
            // upload, it shows the plain disconnect prompt.
            if (!hasCards)
            {
                Title = UI.Assets.CultureRes.CultureResource.Main_EvtaZoBusinessScanner;
                // CurrentMobileUser is dereferenced in every branch without a null check, so a
                // current mobile user must exist before this dialog is built.
                M_Message.Text = string.Format(UI.Assets.CultureRes.CultureResource.Waring_BeSureFinishingAndDisconnecting, GlobalCache.CurrentMobileUser.Name);
            }
            else if (isUploading == true)
            {
                Title = UI.Assets.CultureRes.CultureResource.Main_DisconnectConnection;
                M_Message.Text = string.Format(UI.Assets.CultureRes.CultureResource.Waring_BeSureFinishingAndDisconnecting, GlobalCache.CurrentMobileUser.Name);
                M_UploadingMessage.Visibility = Visibility.Visible;
            }
            else
            {
                Title = UI.Assets.CultureRes.CultureResource.Main_EvtaZoBusinessScanner;
                M_Message.Text = string.Format(UI.Assets.CultureRes.CultureResource.Waring_BeSureToDisconnect, GlobalCache.CurrentMobileUser.Name);
            }
            Instance = this;
        }

        private bool _showMax = true;
        /// <summary>
        /// Must be set before the window loads, because WindowBase_Loaded reads it only once.
        /// </summary>
        public bool ShowMax
        {
            get { return _showMax; }
            set { _showMax = value; }
        }
        private void WindowBase_Loaded(object sender, RoutedEventArgs e)
        {
            // Expects the fourth setter of the window style to hold the ControlTemplate;
            // reordering that style's setters breaks this cast.
            var mywindowStyleSetter = Style.Setters[3] as Setter;
            myTemplate = (ControlTemplate)mywindowStyleSetter.Value;

            maxButton = myTemplate.FindName("MaxButton", this) as Button;

            var title = myTemplate.FindName("TitleText", this) as TextBlock;
            // The constructor runs before Loaded, so the title chosen there is the one copied into
            // the template's caption.
            title.Text = Title;

            if (!ShowMax)
            {
                maxButton.Visibility = Visibility.Collapsed;
                var maxSplitter = myTemplate.FindName("MaxSplitter", this) as Rectangle;
                // The splitter is optional in the template, so it is hidden only when it is found.
                if (maxSplitter != null)
                {
                    maxSplitter.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                maxButton.Visibility = Visibility.Visible;
            }
            // Subscribed only after load. A minimized window matches neither branch, so the button
            // keeps its last style.
            SizeChanged += (s1, e1) =>
            {
                //如果窗口是正常显示状态则最大化按钮设为正常模式,反之设为最大化模式
                if (WindowState == WindowState.Normal)
                {
                    maxButton.Style = (Style)myWindowResouce["WinNormalButton"];
                }
                else
                {
                    if (maxButton.Style != myWindowResouce["WinMaxButton"] && WindowState == WindowState.Maximized)
                    {
                        maxButton.Style = (Style)myWindowResouce["WinMaxButton"];
                    }
                }
            };
            var miniButton = myTemplate.FindName("MiniButton", this) as Button;
            miniButton.Click += (s2, e2) => WindowState = WindowState.Minimized;
            // Normal goes to Maximized; any other state goes back to Normal.
            maxButton.Click += (s3, e3) => WindowState = WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
            var closeButton = myTemplate.FindName("CloseButton", this) as Button;
            closeButton.Click += (s4, e4) =>
            {
                Logger.WriteInfo(null, "MutiTaskRunningWindow Close");
                Close();
            };
            var responseButton = myTemplate.FindName("ResponseButton", this) as Button;
            // The template's ResponseButton has no role in this dialog.
            responseButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// This is the only path of this dialog that raises MobileUserReleaseOccupy; the auto-release
        /// timer raises it too. Cancel and the caption close button just close, so they leave the
        /// pairing intact.
        /// </summary>
        private void M_CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The message sets only NotificationType and carries no user data.
            var releaseMessage = new NotificationMessage
            {
                NotificationType = NotificationTypes.MobileUserReleaseOccupy,
            };
            // Raised before Close, so subscribers get the release while this window is still open.
            MessageHubSuite.CurrentSuite.RaiseNotification(releaseMessage);
            Logger.WriteInfo(null, "Disconnect");
            Close();
        }

        private void M_CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
