/*
 * Shows a window while several tasks are running. Both of its close controls end the whole
 * application instead of closing only the window. After load, the caption buttons are wired from
 * the window style's template the same way as in the other dialogs, including the check on the
 * fourth style setter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub;

namespace WellaFen.EvtaZo.Business.MainApplication.UI
{
    /// <summary>
    /// MutiTaskRunningWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MutiTaskRunningWindow
    {
        private ControlTemplate myTemplate;

        private const int WM_NCHITTEST = 0x0084;
        private const int agWidth = 12;
        private const int bThickness = 4;//边框厚度

        private Point mousePoint;

        private readonly ResourceDictionary myWindowResouce = Application.Current.Resources;
        private Button maxButton;
        public MutiTaskRunningWindow()
        {
            Loaded += WindowBase_Loaded;
            MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
            MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;

            InitializeComponent();
        }

        private bool _showMax = true;
        /// <summary>
        /// Read only on load; false hides the maximize button and, if the template has one, its
        /// splitter.
        /// </summary>
        public bool ShowMax
        {
            get { return _showMax; }
            set { _showMax = value; }
        }
        private void WindowBase_Loaded(object sender, RoutedEventArgs e)
        {
            // Assumes the fourth setter of the window style holds the control template.
            var mywindowStyleSetter = Style.Setters[3] as Setter;
            myTemplate = (ControlTemplate)mywindowStyleSetter.Value;

            maxButton = myTemplate.FindName("MaxButton", this) as Button;

            var title = myTemplate.FindName("TitleText", this) as TextBlock;
            title.Text = Title;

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
            // A minimized window matches neither branch, so the button keeps its last style.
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
            maxButton.Click += (s3, e3) => WindowState = WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
            var closeButton = myTemplate.FindName("CloseButton", this) as Button;
            // Calls Shutdown rather than Close, so dismissing this window from the caption bar
            // exits the application.
            closeButton.Click += (s4, e4) =>
            {
                Logger.WriteInfo(null, "MutiTaskRunningWindow Close");
                Application.Current.Shutdown();
            };
            var responseButton = myTemplate.FindName("ResponseButton", this) as Button;
            responseButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Has the same effect as the caption close button: it logs and then shuts down the
        /// application.
        /// </summary>
        private void M_CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Logger.WriteInfo(null, "MutiTaskRunningWindow Close");
            Application.Current.Shutdown();
        }
    }
}
