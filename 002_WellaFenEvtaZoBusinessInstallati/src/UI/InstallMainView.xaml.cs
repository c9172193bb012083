/*
 * Drives the interactive install and uninstall window. Detection results choose the install,
 * update or uninstall page. A start event goes through a running-app check to Plan; OnPlanComplete
 * applies, Progress feeds the progress page, and ApplyComplete shows the error or end page. Engine
 * callbacks and UI handlers share fields such as _isInstallState, _errorRecord and
 * _isProcessFinish, and they change controls only through Dispatcher.Invoke. Asking to exit before
 * the work ends holds the next Progress callback on autoEvent until the confirmation dialog is
 * answered, and confirming cancels the engine. Leaving shuts down the bootstrapper dispatcher,
 * after which the app may be started and uninstall leftovers removed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.CommonControl;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.InstallStateControl;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.Manage;
using Microsoft.Win32;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.Resources.Strings;
using System.Linq;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.UnInstallStateControl;
namespace WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI
{
    /// <summary>
    /// InstallMainView.xaml 的交互逻辑
    /// </summary>
    public partial class InstallMainView : Window
    {
        /// <summary>
        /// The last window constructed; the constructor assigns it.
        /// </summary>
        static InstallMainView currentInstance;

        public static InstallMainView CurrentInstance
        {
            get { return currentInstance; }
        }

        /// <summary>
        /// Starts unsignaled; a suspended Progress callback waits on it until ConfirmBeforeExit
        /// calls Set.
        /// </summary>
        readonly AutoResetEvent autoEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set by ConfirmBeforeExit and cleared by the next Progress callback that sees it.
        /// </summary>
        private bool _isSuspend;
        /// <summary>
        /// Read only by a Progress callback that was suspended, which then answers Cancel.
        /// </summary>
        private bool _isRollback;
        private bool _isNeedOpenMainApplication;
        /// <summary>
        /// Set in ApplyComplete. After that, exit requests close without asking, and post-exit
        /// cleanup is allowed.
        /// </summary>
        private bool _isProcessFinish;
        private System.Diagnostics.Process[] _Process;
        private InstallControl InstallView;
        private ProcessControl ProcessView;
        private EndControl EndView;
        private ErrorControl ErrorView;
        private UnInstallControl UnInstallView;
        private UpdatePageControl UpdateView;
        /// <summary>
        /// Filled by the Error event or by a negative apply status, then rendered on the error
        /// page.
        /// </summary>
        private readonly ErrorRecord _errorRecord = new ErrorRecord();
        /// <summary>
        /// True until detection finds the product package present. It selects pages, progress
        /// texts, dialog messages and post-exit behavior.
        /// </summary>
        private bool _isInstallState = true;
        /// <summary>
        /// The open dialog is kept here so ApplyComplete can close one that is still showing when
        /// the work ends.
        /// </summary>
        private EvtaZoConfirmMessageBox box;

        public InstallMainView()
        {
            InitializeComponent();

            this.Title = CultureResFetcher.GetUiString("KEY_COMMON_PRODUCT_NAME");

            currentInstance = this;

            GlobalCache.Bootstrapper.ApplyComplete += Bootstrapper_ApplyComplete;
            GlobalCache.Bootstrapper.DetectPackageComplete += OnDetectPackageComplete;
            GlobalCache.Bootstrapper.DetectComplete += Bootstrapper_DetectComplete;
            GlobalCache.Bootstrapper.PlanComplete += OnPlanComplete;
            GlobalCache.Bootstrapper.Progress += Bootstrapper_Progress;
            GlobalCache.Bootstrapper.Error += Bootstrapper_Error;

            // A value raised here overrides the default that ApplyComplete sets after a successful
            // install.
            InstallEventHandler.IsOpenMainApplicationEvent += obj => _isNeedOpenMainApplication = obj;

            //安装开始时
            InstallEventHandler.InstallStartEvent += obj =>
            {
                //先确认是否要关闭主程序，再执行安装
                ConfirmCloseMainApplicationBeforeAction(true);
            };

            InstallEventHandler.ExitEvent += EventHandler_CompleteEvent;

            //卸载开始时
            InstallEventHandler.UnInstallStartEvent += obj =>
            {
                ConfirmCloseMainApplicationBeforeAction(false);
            };
        }

        private bool IsUpdate
        {
            get
            {
                // Registry.GetValue returns null only when the key is missing. An existing key
                // without InstallPath yields the "" default, so the key's presence alone makes
                // this true.
                Object value = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\WellaFen\\EvtaZoConnectorforScanners", "InstallPath", "");
                return value != null;
            }
        }

        void Bootstrapper_ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // Set before the UI work, so an exit request arriving now closes without a question.
            _isProcessFinish = true;
            // A failed apply that raised no Error event, such as a cancelled elevation, is
            // recorded with its status, so it is not taken for success.
            if (!_errorRecord.IsError && e.Status < 0)
            {
                _errorRecord.IsError = true;
                _errorRecord.ErrorCode = e.Status;
            }
            Dispatcher.Invoke(
              () =>
               {
                   if (box != null)
                   {
                       // A question still open, such as the exit confirmation, is closed with a
                       // cancel result so the finished page is not left behind it.
                       box.CloseAndSetResultToCancel();
                   }

                   // Any error recorded by Bootstrapper_Error or a failed apply status wins over the
                   // success page.
                   if (_errorRecord.IsError)
                   {
                       if (ErrorView == null)
                       {
                           ErrorView = new ErrorControl();
                       }

                       ErrorView.xlblErrorCode.Content = _errorRecord.ErrorCode.ToString(CultureInfo.InvariantCulture);
                       ErrorView.xlblErrorMessage.Text = _errorRecord.ErrorReason;

                       xgdFrame.Children.Clear();
                       xgdFrame.Children.Add(ErrorView);
                   }
                   else
                   {
                       if (EndView == null)
                       {
                           EndView = new EndControl();
                       }

                       xgdFrame.Children.Clear();
                       xgdFrame.Children.Add(EndView);
                       if (_isInstallState)
                       {
                           // Launching the app on exit is the default after an install.
                           // IsOpenMainApplicationEvent or ExitEvent can still change it.
                           _isNeedOpenMainApplication = true;
                           EndView.MtxtSuccess.Text = CultureResFetcher.GetUiString("KEY_INSTALL_SUCCESSFUL_INTRODUCTION");
                       }
                       else
                       {
                           EndView.ChBIsOpenMainApplication.IsChecked = false;
                           EndView.ChBIsOpenMainApplication.Visibility = System.Windows.Visibility.Collapsed;
                           EndView.MtxtSuccess.Text = CultureResFetcher.GetUiString("KEY_UNINSTALL_SUCCESS");
                           // Per-user data is removed only once the uninstall has succeeded.
                           DeleteFiles();
                       }
                   }
               }
            );
        }

        void Bootstrapper_Progress(object sender, ProgressEventArgs e)
        {
            if (_isSuspend)
            {
                _isSuspend = false;
                // Blocks the engine's callback thread, and with it the engine's progress, while
                // the exit dialog is open.
                autoEvent.WaitOne();
                if (_isRollback)
                {
                    // Returning Cancel from Progress makes the engine stop and roll back.
                    e.Result = Result.Cancel;
                }
            }

            // Forwards the engine's overall percentage to the progress page.
            InstallEventHandler.ProcessFunction(e.OverallPercentage);
        }

        private void OnDetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            // Once one matching package has been found installed, later packages cannot switch
            // back to install.
            if (!_isInstallState) return;
            // Only package ids starting with this prefix count. Any state other than Absent
            // (Present, Cached and so on) selects the uninstall pages.
            if (e.PackageId.StartsWith("EvtaZoConnectorforScannersMsi").Equals(false)) return;
            _isInstallState = e.State == PackageState.Absent;
        }

        private void Bootstrapper_DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            // Both branches marshal onto the window's thread, because the engine raises
            // DetectComplete on its own thread.
            if (_isInstallState)
            {
                Dispatcher.Invoke(() =>
                {
                    //Update Entrance UI
                    if (IsUpdate)
                    {
                        if (UpdateView == null)
                        {
                            UpdateView = new UpdatePageControl();
                        }

                        xgdFrame.Children.Clear();
                        xgdFrame.Children.Add(UpdateView);
                        // An update skips the install page, so no default path is loaded;
                        // InstallFunction takes the folder from the registry instead.
                        return;
                    }

                    if (InstallView == null)
                    {
                        InstallView = new InstallControl();
                    }

                    xgdFrame.Children.Clear();
                    xgdFrame.Children.Add(InstallView);

                    //加载FilePath地址(默认地址)
                    InstallView.DefaultFilePath = GlobalCache.Bootstrapper.Engine.FormatString(GlobalCache.Bootstrapper.Engine.StringVariables["InstallFolder"]);
                });
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    if (UnInstallView == null)
                    {
                        UnInstallView = new UnInstallControl();
                    }

                    xgdFrame.Children.Clear();
                    xgdFrame.Children.Add(UnInstallView);
                });
            }
        }

        private void OnPlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // A negative plan status skips Apply, so nothing is applied for that plan.
            if (e.Status >= 0)
            {
                GlobalCache.Bootstrapper.Engine.Apply(IntPtr.Zero);
            }
        }

        void BootstrapperDispatcher_ShutdownFinished(object sender, EventArgs e)
        {
            // True by default after a successful install, unless an exit or open-app event changed
            // it.
            if (_isNeedOpenMainApplication)
            {
                //如果应用程序未被打开，则打开
                if (Process.GetProcessesByName("EvtaZo Connector for Scanners").Count().Equals(0))
                {
                    try
                    {
                        // Builds InstallFolder\EvtaZo Connector for Scanners\EvtaZo Connector for
                        // Scanners.exe from the unformatted variable.
                        Process.Start(Path.Combine(Path.Combine(GlobalCache.Bootstrapper.Engine.StringVariables["InstallFolder"], "EvtaZo Connector for Scanners"), "EvtaZo Connector for Scanners.exe"));
                    }
                    catch (Exception)
                    {
                        //如果通过路径启动失败，则继续执行
                    }
                }
            }

            // Cleanup runs only after a finished, error-free uninstall when the product key is
            // gone and the log directory exists. If any of these fails, the two .cfg files are
            // left as well.
            if (_isProcessFinish && (IsUpdate.Equals(false) && _isInstallState.Equals(false) && _errorRecord.IsError.Equals(false)) && Directory.Exists(GlobalCache.LogDirectory))
            {
                //删除卸载日志文件
                var di = new DirectoryInfo(GlobalCache.LogDirectory);
                di.Delete(true);

                //删除扫描仪配置文件
                var snapScanerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"PFU\ScanSnap\SsCommon.cfg");
                if (File.Exists(snapScanerPath))
                {
                    File.Delete(snapScanerPath);
                }

                snapScanerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"PFU\ScanSnap\PfuSsMon32.cfg");
                if (File.Exists(snapScanerPath))
                {
                    File.Delete(snapScanerPath);
                }

            }

        }

        private void Bootstrapper_Error(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs e)
        {
            // Each Error event overwrites the previous one, so the page shows the last error
            // raised.
            _errorRecord.IsError = true;
            _errorRecord.ErrorCode = e.ErrorCode;
            _errorRecord.ErrorReason = e.ErrorMessage;
        }

        //收到完成事件时
        void EventHandler_CompleteEvent(bool obj)
        {
            _isNeedOpenMainApplication = obj;
            ConfirmBeforeExit();
        }

        //点击右上角X时
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // True lets the window close; false cancels the close, so the window stays open.
                if (ConfirmBeforeExit()) return;
                e.Cancel = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The folder is set before Plan so the engine plans with it. OnPlanComplete then applies.
        /// </summary>
        private void InstallFunction()
        {
            //开始安装
            if (IsUpdate)
            {
                Object value = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\WellaFen\\EvtaZoConnectorforScanners", "InstallPath", "");
                GlobalCache.Bootstrapper.Engine.StringVariables["InstallFolder"] = value.ToString();
            }
            else
            {
                GlobalCache.Bootstrapper.Engine.StringVariables["InstallFolder"] = InstallView.InstallPath;
            }

            if (ProcessView == null)
            {
                ProcessView = new ProcessControl();
            }

            ProcessView.mInstallProcess.Text = CultureResFetcher.GetUiString("KEY_INSTALL_INSTALLING_PROGRESS");
            xgdFrame.Children.Clear();
            xgdFrame.Children.Add(ProcessView);

            GlobalCache.Bootstrapper.Engine.Plan(LaunchAction.Install);
        }

        private void UnInstallFunction()
        {
            // Uninstall plans before switching to the progress page, while install switches pages
            // first.
            GlobalCache.Bootstrapper.Engine.Plan(LaunchAction.Uninstall);

            if (ProcessView == null)
            {
                ProcessView = new ProcessControl();
            }

            ProcessView.mInstallProcess.Text = CultureResFetcher.GetUiString("KEY_UNINSTALL_UNINSTALLING_PROGRESS");
            xgdFrame.Children.Clear();
            xgdFrame.Children.Add(ProcessView);
        }

        /// <summary>
        /// When the app is running, OK kills it and continues. Any other answer quits the engine
        /// with 0 without planning anything.
        /// </summary>
        private void ConfirmCloseMainApplicationBeforeAction(bool _IsInstall)
        {
            // Kept so CloseMainApplication can kill exactly these processes.
            _Process = System.Diagnostics.Process.GetProcessesByName("EvtaZo Connector for Scanners");
            // Checks the snapshot just taken into _Process; the same snapshot is what
            // CloseMainApplication ends.
            if (!_Process.Count().Equals(0))
            {
                    box = new EvtaZoConfirmMessageBox { Message = CultureResFetcher.GetUiString("KEY_COMMON_CLOSE_OUTLOOK") };
                    box.ShowDialog();
                    if (box.Result == MessageBoxResult.OK)
                    {
                        CloseMainApplication();
                        if (_IsInstall)
                        {
                            InstallFunction();
                        }
                        else
                        {
                            UnInstallFunction();
                        }
                    }
                    else
                    {
                        GlobalCache.Bootstrapper.Engine.Quit(0);
                    }
            }
            else
            {
                if (_IsInstall)
                {
                    InstallFunction();
                }
                else
                {
                    UnInstallFunction();
                }
            }
        }

        private void CloseMainApplication()
        {
            if (_Process == null)
            {
                return;
            }
            foreach (System.Diagnostics.Process p in _Process)
            {
                try
                {
                    p.Kill();
                }
                catch (Exception)
                {
                    // A process that has already exited or cannot be ended is skipped.
                }
            }
            // Kill does not wait for the process to exit; the one-second pause gives the processes
            // time to end before planning starts.
            Thread.Sleep(1000);
        }

        bool ConfirmBeforeExit()
        {
            //此时已经完成当前操作需直接关闭
            if (_isProcessFinish)
            {
                ExitFunction();
                return true;
            }
            bool is_ConfirmBeforeExit = true;
            // A release left from an earlier answer that no callback took is dropped, so the
            // next Progress callback waits for this answer.
            autoEvent.Reset();
            _isSuspend = true;
            // The message depends on whether an install or an uninstall is running.
            box = !_isInstallState ? new EvtaZoConfirmMessageBox() { Message = CultureResFetcher.GetUiString("KEY_CANCEL_UNINSTALL") } : new EvtaZoConfirmMessageBox() { Message = CultureResFetcher.GetUiString("KEY_INSTALL_EXIT_INSTALL") };
            
            box.ShowDialog();
            if (box.Result == MessageBoxResult.OK)
            {
                // This makes the held Progress callback answer Cancel when it is released.
                _isRollback = true;
                ExitFunction();
            }
            else
            {
                // Cleared so a Progress callback that has not yet reached its check runs normally.
                _isSuspend = false;
                is_ConfirmBeforeExit = false;
            }
            // Released on either answer. An AutoResetEvent stays signaled when no callback is
            // waiting, so the next WaitOne returns at once; the next confirmation resets it.
            autoEvent.Set();
            return is_ConfirmBeforeExit;
        }

        /// <summary>
        /// Shutting down the dispatcher ends Dispatcher.Run in Entry.Run, which then calls Quit(0).
        /// The ShutdownFinished handler does the post-exit work.
        /// </summary>
        private void ExitFunction()
        {
            Entry.BootstrapperDispatcher.InvokeShutdown();
            Entry.BootstrapperDispatcher.ShutdownFinished += BootstrapperDispatcher_ShutdownFinished;
        }

        /// <summary>
        /// Recursively removes four per-user folders under LocalApplicationData, skipping any that
        /// are absent. The try wraps the whole loop, so one failure silently stops the remaining
        /// deletions.
        /// </summary>
        private void DeleteFiles()
        {
            try
            {
                List<string> dirs = new[]{
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorforScanners"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorforScannersImageCreated"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorforScannersImageTemp"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorsCache")
                }.ToList();

                foreach (var s in dirs)
                {
                    if (Directory.Exists(s))
                    {
                        Directory.Delete(s, true);
                    }
                }
            }
            catch (Exception)
            {
                //非必须异常
            }
        }
    }
}
