/*
 * Collects a problem report, made of an email address and a reason, and sends it together with the
 * application log. The constructor prefills the email from the current mobile user, if there is
 * one, and leaves the confirm button disabled. The text-changed handler enables confirm only when
 * both fields are filled and the trimmed email matches a pattern. Sending disables the inputs and
 * posts a feedback record under a generated id. A background thread then copies, compresses and
 * uploads the log under the same id, and closes the window through the dispatcher. The loaded
 * handler wires the caption buttons from the window template.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Rectangle = System.Windows.Shapes.Rectangle;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using Ionic.Zlib;
using WellaFen.Tianshu.WebService;
using WellaFen.Tianshu.WebService.SyncAPIs;

namespace WellaFen.EvtaZo.Business.MainApplication.UI
{
    /// <summary>
    /// FeedbackWindow.xaml 的交互逻辑
    /// </summary>
    public partial class FeedbackWindow
    {
        private ControlTemplate myTemplate;

        private const int WM_NCHITTEST = 0x0084;
        private const int agWidth = 12;
        private const int bThickness = 4;//边框厚度

        private Point mousePoint;

        private String emailStr = @"^([a-zA-Z0-9_\.\-])+\@(([a-zA-Z0-9\-])+\.)+([a-zA-Z0-9]{2,})$";

        private readonly ResourceDictionary myWindowResouce = Application.Current.Resources;
        private Button maxButton;

        public FeedbackWindow()
        {
            Loaded += WindowBase_Loaded;
            MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
            MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;

            InitializeComponent();
            // Only the text-changed check can enable confirm, so a prefilled email alone leaves it
            // disabled.
            M_ConfirmButton.IsEnabled = false;
            if (GlobalCache.CurrentMobileUser != null)
                M_EmailTextBox.Text = GlobalCache.CurrentMobileUser.Email;
        }

        private bool _showMax = true;
        /// <summary>
        /// Read once on load; false hides the maximize button and, if the template has one, its
        /// splitter.
        /// </summary>
        public bool ShowMax
        {
            get { return _showMax; }
            set { _showMax = value; }
        }

        private void WindowBase_Loaded(object sender, RoutedEventArgs e)
        {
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
            closeButton.Click += (s4, e4) =>
            {
                Close();
            };
            var responseButton = myTemplate.FindName("ResponseButton", this) as Button;
            responseButton.Visibility = Visibility.Collapsed;
        }


        private void M_ReasonTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            //检测输入
            if (string.IsNullOrEmpty(M_EmailTextBox.Text) || string.IsNullOrEmpty(M_ReasonTextBox.Text))
            {
                M_ConfirmButton.IsEnabled = false;
                return;
            }
            Regex regex = new Regex(emailStr);
            // Spaces around the email are ignored for matching, but the untrimmed text is what
            // gets sent.
            M_ConfirmButton.IsEnabled = regex.IsMatch(M_EmailTextBox.Text.Trim());
        }
        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            // Inputs and confirm are locked up front so the report goes out once; the upload
            // thread ends by closing the window.
            M_ReasonTextBox.IsEnabled = false;
            M_EmailTextBox.IsEnabled = false;
            M_ConfirmButton.IsEnabled = false;
            // One id tags the log line, the feedback record and the uploaded log, which links the
            // three together.
            String guid = XGuid.GetOne();
            Logger.WriteInfo(null, "Send Bug Report : " + guid);
            if (File.Exists(Logger.LogFilePath))
            {
                // Each entry ends with a semicolon and a newline, for example "id : <guid>;"
                // followed by the version, current region name, email and reason.
                string description = "id : " + guid + ";\n"
                              + "Version : " + typeof(App).Assembly.GetName().Version.ToString() + ";\n"
                              + "Environment : " + System.Globalization.RegionInfo.CurrentRegion.Name + ";\n"
                              + "Email : " + M_EmailTextBox.Text + ";\n"
                              + "Reason : " + M_ReasonTextBox.Text + ";\n";
                // Sent on the UI thread before the log upload starts. The description uses App's
                // assembly version, and the record field uses this window's assembly version.
                new ApiFeedBack(guid, M_EmailTextBox.Text, string.Empty, description, "EvtaZo Connector for Scanners_FeedBack", "EvtaZo Connector for Scanners",
                    typeof(FeedbackWindow).Assembly.GetName().Version.ToString(), "PC").Send();

                // Copying, compressing and uploading run off the UI thread. Close is marshalled
                // back through App.DispatcherInvoke because window methods must run on the UI
                // thread.
                new Thread(new ThreadStart(() =>
                {
                    string bakpath = string.Empty;
                    try
                    {
                        // Built from LogFileFolder's parent directory plus its last segment with
                        // .bak appended, so a folder C:\App\Logs gives C:\App\Logs.bak beside it.
                        bakpath = Path.Combine(Path.GetDirectoryName(Logger.LogFileFolder), Path.GetFileNameWithoutExtension(Logger.LogFileFolder) + ".bak");
                        // A leftover copy from a failed run is removed first.
                        File.Delete(bakpath);
                        // The upload reads this copy, not the live log file.
                        Logger.CopyLogFile(bakpath);
                        byte[] content = File.ReadAllBytes(bakpath);
                        // Compressed as a zlib stream with Ionic.Zlib before upload.
                        content = ZlibStream.CompressBuffer(content);
                        new ApiUploadLog(guid, content).Send();
                        // Reached only when the upload succeeded.
                        File.Delete(bakpath);
                    }
                    catch (Exception ex)
                    {
                        // The failure is logged and swallowed, so the window still closes below.
                        Business.MainApplication.Common.Logger.WriteException("ReportBugHandler", "", ex);
                    }
                    App.DispatcherInvoke(new Action(this.Close));
                })).Start();
            }
        }

        private void ButtonCancel_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
