/*
 * Starts and shuts down the scanner connector desktop application and reacts to events raised
 * while it runs. Startup refuses a second running instance, logs system details, shows a splash
 * chosen by UI culture, and prepares the system and user databases. It then validates the stored
 * proxy settings and applies them to GlobalCache and Tianshu.ProxySettings. Next it starts the
 * message hub, the USB watcher and an asynchronous update check, purges accounts with nothing left
 * to upload, resumes pending uploads and installs the walkthrough window. The static
 * _isMandatoryUpdate flag links the update handler to the notification handler, and unhandled
 * dispatcher exceptions upload a zipped log as a crash report.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows;
using WellaFen.C4U;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.Connections;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.DAO;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;
using WellaFen.EvtaZo.Business.MainApplication.Manage;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub;
using WellaFen.EvtaZo.Business.MainApplication.Manage.RemoteService;
using WellaFen.EvtaZo.Business.MainApplication.Manage.ScannerCommunicate;
using WellaFen.EvtaZo.Business.MainApplication.Manage.Statistics;
using WellaFen.EvtaZo.Business.MainApplication.UI;
using WellaFen.EvtaZo.Business.MainApplication.UI.BriefMode;
using System.Windows.Threading;
using WellaFen.Tianshu;
using WellaFen.Tianshu.WebService.SyncAPIs;
using Ionic.Zip;
using WellaFen.EvtaZo.Business.MainApplication.Manage.AccountOperation;
using System.Diagnostics;

namespace WellaFen.EvtaZo.Business.MainApplication
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The _check error count
        /// </summary>
        private static int _checkErrorCount = 0;

        /// <summary>
        /// Set only by Instance_CheckCompleted when the online product is mandatory;
        /// CurrentSuite_NotificationArrived reads it to avoid opening the desktop main window.
        /// Nothing shown here resets it, so it stays true for the rest of the process.
        /// </summary>
        private static bool _isMandatoryUpdate = false;

        /// <summary>
        /// Fills MEMORYSTATUS in place; startup reads only dwAvailPhys from it, to log available
        /// physical memory.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatus")]
        private static extern void GlobalMemoryStatus(ref MEMORYSTATUS lpBuffer);

        /// <summary>
        /// Field order and types must mirror the native structure that GlobalMemoryStatus fills
        /// through ref; reordering them changes the values read back. The sizes are SIZE_T, as wide
        /// as a pointer.
        /// </summary>
        public struct MEMORYSTATUS
        {
            /// <summary>
            /// 实例大小 
            /// </summary>
            internal uint dwLength;
            /// <summary>
            ///当前内存负载, 包含百分数
            /// </summary>
            internal uint dwMemoryLoad;
            /// <summary>
            /// 总物理内存
            /// </summary>
            internal UIntPtr dwTotalPhys;
            /// <summary>
            /// 可用物理内存
            /// </summary>
            internal UIntPtr dwAvailPhys;
            /// <summary>
            /// 可共享内存总大小
            /// </summary>
            internal UIntPtr dwTotalPageFile;
            /// <summary>
            /// 可共享内存可用大小
            /// </summary>
            internal UIntPtr dwAvailPageFile;
            /// <summary>
            /// 总虚拟内存
            /// </summary>
            internal UIntPtr dwTotalVirtual;
            /// <summary>
            /// 可用虚拟内存
            /// </summary>
            internal UIntPtr dwAvailVirtual;
        }

        /// <summary>
        /// Runs the whole start sequence on the UI thread, in an order where each step relies on
        /// the ones before it. The databases come before the proxy read, the proxy before network
        /// work, and the message hub subscription before the window that waits for its
        /// notification.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Captured first, before anything else, so that other code can post back to this UI
            // thread through ThreadSynchronizationContext.Main.
            ThreadSynchronizationContext.Main = SynchronizationContext.Current;
            GlobalCache.AppParameters = e.Args;

            // GetProcessesByName also counts the current process, so a count above 1 means another
            // copy is running. With two copies the count is 2: this one logs, shows
            // MutiTaskRunningWindow and returns, skipping database, proxy, update and window
            // setup.
            if (Process.GetProcessesByName("EvtaZo Connector for Scanners").Count() > 1)
            {
                Logger.WriteInfo("System", "Muti EvtaZo Connector for Scanners Running:MutiTaskRunningWindow Run");
                MutiTaskRunningWindow m = new MutiTaskRunningWindow();
                m.Show();
                return;
            }

            Logger.WriteInfo("System", "*********************Application Start*******************");
            Logger.WriteInfo("System", "Version : " + typeof(App).Assembly.GetName().Version);
            Logger.WriteInfo("System", "OSVersion : " + Environment.OSVersion);

            // The WMI loop keeps the value of the last instance it sees and converts bytes to MB,
            // e.g. 8589934592 / 1024 / 1024 = 8192. If no instance is returned, mb stays 0.
            ManagementClass cimobject = new ManagementClass(new ManagementPath("Win32_ComputerSystem"));
            ManagementObjectCollection moc = cimobject.GetInstances();
            long mb = 0;
            foreach (ManagementBaseObject mo in moc)
                mb = (long.Parse(mo["TotalPhysicalMemory"].ToString()) / 1024 / 1024);

            // The struct starts zeroed; the native call fills it in through the ref parameter.
            MEMORYSTATUS memoryStatus = new MEMORYSTATUS();
            GlobalMemoryStatus(ref memoryStatus);
            // The pointer-sized value is widened to ulong before dividing, so the MB figure is
            // correct on both 32- and 64-bit processes.
            var availableMemory = ((memoryStatus.dwAvailPhys.ToUInt64() / 1024) / 1024);
            Logger.WriteInfo("System", "Available Memory: " + availableMemory + " MB");
            Logger.WriteInfo("System", "total Memory: " + mb + " MB");
            
            StatisticDataSender.SendStatisticDataToTs();

            // The English splash is the default. Only the exact culture names below change it, so
            // e.g. "zh-TW" or "ja" keeps English. The Japanese and Korean cases also set culture
            // flags in GlobalCache for later use.
            string splashImage = "CC_SS_Launch_en.png";

            string cultureName = System.Globalization.CultureInfo.CurrentUICulture.Name;

            switch (cultureName)
            {
                case "zh-CN":
                    splashImage = "CC_Setup_SS_cn.png";
                    break;
                case "ja-JP":
                    splashImage = "CC_SS_Launch_ja.png";
                    GlobalCache.IsJapaneseCulture = true;
                    break;
                case "ko-KR":
                    splashImage = "CC_SS_Launch_ko.png";
                    GlobalCache.IsKoreanCulture = true;
                    break;
                default:
                    break;
            }
            // Logs the current region, which can differ from the UI culture used for the splash
            // choice.
            Logger.WriteInfo("System", "Globalization Environment:" + System.Globalization.RegionInfo.CurrentRegion.Name);

            SplashScreen splashScreen = new SplashScreen(splashImage);
            // Passing true lets the splash close automatically once the application has loaded.
            splashScreen.Show(true);

            Logger.WriteInfo("System", "InitDb");
            // The system database must be initialised before ProxyConfiguration is queried below.
            new SystemDbHelper().InitDb();

            // The static user ID is assigned before InitDb, so it is already in place for this
            // InitDb call and for every later UserDbHelper created in this class.
            UserDbHelper.CurrentUserID = "CCBSIMAGE";
            new UserDbHelper().InitDb();

            // Ensures at least one ProxyConfiguration row exists, inserting an IE-type row with Id
            // 0 on first run. Without it, the [0] index on the next line would throw.
            if (new SystemDbHelper().Get<ProxyConfiguration>("select * from ProxyConfiguration").Count == 0)
            {
                new SystemDbHelper().AddOrUpdate(new ProxyConfiguration() { Id = 0, ProxyType = (int)ProxyType.IE });
            }

            ProxyConfiguration proxyConfiguration = new SystemDbHelper().Get<ProxyConfiguration>("select * from ProxyConfiguration")[0];
            try
            {
                // The cached copy always gets Id 0. The write-backs below save the row as read, still
                // encrypted, with only its type changed.
                GlobalCache.ProxyConfiguration = new ProxyConfiguration()
                {
                    Id = 0,
                    ProxyType = proxyConfiguration.ProxyType,
                    HttpAddress = proxyConfiguration.HttpAddress,
                    HttpPassword = proxyConfiguration.HttpPassword,
                    HttpPort = proxyConfiguration.HttpPort,
                    HttpUserName = proxyConfiguration.HttpUserName,
                    SocksAddress = proxyConfiguration.SocksAddress,
                    SocksPassword = proxyConfiguration.SocksPassword,
                    SocksPort = proxyConfiguration.SocksPort,
                    SocksUserName = proxyConfiguration.SocksUserName,
                };
                // Only the cached copy is decrypted; proxyConfiguration keeps the stored form, so
                // saving it never writes plaintext.
                DataEncryptUtility.DecryptConfiguration(GlobalCache.ProxyConfiguration);
                // An HTTP proxy without an address or with port 0 cannot be used. For example,
                // HttpAddress "" or HttpPort 0 switches both the cache and the stored row to IE
                // and saves the row.
                if (GlobalCache.ProxyConfiguration.ProxyType == (int)ProxyType.HttpOrHttps)
                {
                    if (string.IsNullOrEmpty(GlobalCache.ProxyConfiguration.HttpAddress) || GlobalCache.ProxyConfiguration.HttpPort == 0)
                    {
                        GlobalCache.ProxyConfiguration.ProxyType = proxyConfiguration.ProxyType = (int)ProxyType.IE;
                        new SystemDbHelper().AddOrUpdate(proxyConfiguration);
                    }
                }
                // Same fallback as above for a SOCKS proxy missing its address or port.
                if (GlobalCache.ProxyConfiguration.ProxyType == (int)ProxyType.Socks)
                {
                    if (string.IsNullOrEmpty(GlobalCache.ProxyConfiguration.SocksAddress) || GlobalCache.ProxyConfiguration.SocksPort == 0)
                    {
                        GlobalCache.ProxyConfiguration.ProxyType = proxyConfiguration.ProxyType = (int)ProxyType.IE;
                        new SystemDbHelper().AddOrUpdate(proxyConfiguration);
                    }
                }
                // Each case casts the ProxyType value straight into ProxySettings.ProxyMode,
                // relying on the two enums sharing numbers. The HTTP and SOCKS cases also copy the
                // decrypted address, port and credentials. A type matching no case leaves
                // ProxySettings untouched.
                switch (GlobalCache.ProxyConfiguration.ProxyType)
                {
                    case (int)ProxyType.IE:
                        Logger.WriteInfo(null, "IE Proxy");
                        WellaFen.Tianshu.ProxySettings.Mode = (ProxySettings.ProxyMode)(int)ProxyType.IE;
                        break;
                    case (int)ProxyType.HttpOrHttps:
                        Logger.WriteInfo(null, "Http Proxy");
                        WellaFen.Tianshu.ProxySettings.Mode = (ProxySettings.ProxyMode)(int)ProxyType.HttpOrHttps;
                        WellaFen.Tianshu.ProxySettings.Address = GlobalCache.ProxyConfiguration.HttpAddress;
                        WellaFen.Tianshu.ProxySettings.Port = GlobalCache.ProxyConfiguration.HttpPort;
                        WellaFen.Tianshu.ProxySettings.UserName = GlobalCache.ProxyConfiguration.HttpUserName;
                        WellaFen.Tianshu.ProxySettings.Password = GlobalCache.ProxyConfiguration.HttpPassword;
                        break;
                    case (int)ProxyType.Socks:
                        Logger.WriteInfo(null, "Socks Proxy");
                        WellaFen.Tianshu.ProxySettings.Mode = (ProxySettings.ProxyMode)(int)ProxyType.Socks;
                        WellaFen.Tianshu.ProxySettings.Address = GlobalCache.ProxyConfiguration.SocksAddress;
                        WellaFen.Tianshu.ProxySettings.Port = GlobalCache.ProxyConfiguration.SocksPort;
                        WellaFen.Tianshu.ProxySettings.UserName = GlobalCache.ProxyConfiguration.SocksUserName;
                        WellaFen.Tianshu.ProxySettings.Password = GlobalCache.ProxyConfiguration.SocksPassword;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure while decrypting, saving or applying the settings falls back to IE
                // mode, both live and in the stored row.
                Logger.WriteException(null, "ProxyIssue", ex);
                WellaFen.Tianshu.ProxySettings.Mode = (ProxySettings.ProxyMode)(int)ProxyType.IE;
                GlobalCache.ProxyConfiguration.ProxyType = proxyConfiguration.ProxyType = (int)ProxyType.IE;
                new SystemDbHelper().AddOrUpdate(proxyConfiguration);
            }

            // The suite must exist before subscribing. Its DefaultScannerSetted notification is
            // what later replaces the walkthrough window with the desktop window.
            MessageHubSuite.CreateNewSuite();
            MessageHubSuite.CurrentSuite.NotificationArrived += new Action<NotificationMessage>(CurrentSuite_NotificationArrived);
            Logger.WriteInfo("System", "UsbStartWatch");

            UsbDeviceDetecter.StartWatch();
            // Returns right after starting the asynchronous check; results arrive later in
            // Instance_CheckCompleted or Instance_CheckUpdateError.
            CheckUpdate();

            // Runs synchronously here, before uploads resume. Application_Exit runs the same purge
            // again on a separate thread.
            ClearUploadedAccounts();

            ContinueUpload();

            Logger.WriteInfo("System", "Check Scanner/Manager");
            // The walkthrough window becomes MainWindow; CurrentSuite_NotificationArrived later
            // closes it and sets its Instance to null.
            Application.Current.MainWindow = new WalkThroughWindow();
            NotifyIconManager.CreateNotifyIcon();
            MobileAutoReleaseHandler.StartWatch();
            WriteRecordFunction.WriteRecord();
        }

        /// <summary>
        /// Clears the old data.
        /// </summary>
        private static void ClearOldData()
        {
            // Deletes every uploaded imagetagversion row. Only when no unuploaded row remains does
            // it wipe all mobile users and sessions, along with the files directly in the Images
            // folder; subfolders are left. Any exception is logged, and the steps completed before
            // it stay done.
            try
            {
                UserDbHelper userDbHelper = new UserDbHelper();
                userDbHelper.ExecuteSql("delete from imagetagversion where upload =1");
                if (userDbHelper.GetCount("select count(id) from imagetagversion where upload = 0") == 0)
                {
                    userDbHelper.ExecuteSql("delete from mobileuser");
                    userDbHelper.ExecuteSql("delete from mobileusersession");
                    if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorforScanners/Images")))
                    {
                        DirectoryInfo directoryInfo = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorforScanners/Images"));
                        foreach (FileInfo fileInfo in directoryInfo.GetFiles())
                        {
                            fileInfo.Delete();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException(null, "Clear Old Data fail", ex);
            }
        }

        /// <summary>
        /// Clears the data of every account that has no card waiting for upload.已经删除的账号所持有的数据被清除
        /// </summary>
        private static void ClearUploadedAccounts()
        {
            // One try covers the whole loop, so an exception logs once and leaves the remaining
            // users unprocessed. Traced: a user whose rows are all upload = 1 counts 0 and is
            // purged, while a user with one upload = 0 row counts 1 and is kept intact.
            try
            {
                UserDbHelper userDbHelper = new UserDbHelper();
                List<MobileUser> mobileUsers = userDbHelper.Get<MobileUser>("select * from mobileuser");
                foreach (var mobileUser in mobileUsers)
                {
                    if (userDbHelper.GetCount(string.Format("select count(id) from imagetagversion where upload = 0 and mobileuserid={0}", mobileUser.Id)) == 0)
                    {
                        // Image files are removed only if the Images folder exists. Database rows
                        // are deleted either way.
                        if(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorforScanners/Images")))
                        {
                            // Only the two path columns are selected, which is all the deletion
                            // needs. A null path makes the FileInfo constructor throw and ends the
                            // pass.
                            List<ImageTagVersion> imageTagVersions = userDbHelper.Get<ImageTagVersion>(string.Format("select frontimagepath, backimagepath from imagetagversion where mobileuserid={0}", mobileUser.Id));
                            foreach (var imageTagVersion in imageTagVersions)
                            {
                                FileInfo frontImageFile = new FileInfo(imageTagVersion.FrontImagePath);
                                FileInfo backImageFile = new FileInfo(imageTagVersion.BackImagePath);
                                frontImageFile.Delete();
                                backImageFile.Delete();
                            }
                        }
                        // The user's image rows are deleted first, then the user row, then its
                        // sessions. The IDs are formatted straight into the SQL text.
                        userDbHelper.ExecuteSql(string.Format("delete from imagetagversion where mobileuserid={0}", mobileUser.Id));
                        userDbHelper.ExecuteSql(string.Format("delete from mobileuser where id={0}",mobileUser.Id));
                        userDbHelper.ExecuteSql(string.Format("delete from mobileusersession where mobileuserid={0}",mobileUser.Id));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException(null, "Clear Old Data fail", ex);
            }
        }

        /// <summary>
        /// 继续上传
        /// </summary>
        private static void ContinueUpload()
        {
            // Resumes pending uploads through the ImageDistribution singleton; the work itself is
            // done there.
            ImageDistribution.Instance.UploadOldImage();
        }

        /// <summary>
        /// Starts the account purge on a new thread, which is a foreground thread by default, so
        /// the process waits for it to finish. Meanwhile it stops USB watching and the ScanSnap
        /// adapter. The cache is cleared only when a temporary picture directory was set.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            Thread clearThread = new Thread(ClearUploadedAccounts);
            clearThread.Start();
            UsbDeviceDetecter.StopWatch();
            ScanSnapHomeAdapter.Inst.Stop();
            if (ScanTaskHandler.TempPicDir != null)
            {
                FileFunction.ClearCache();
            }
        }

        /// <summary>
        /// Only DefaultScannerSetted is handled. Invoke runs the swap synchronously on the UI
        /// thread.
        /// </summary>
        private static void CurrentSuite_NotificationArrived(NotificationMessage obj)
        {
            if (obj.NotificationType == NotificationTypes.DefaultScannerSetted)
            {
                App.DispatcherInvoke(delegate()
                {
                    // The swap happens once, while no desktop window exists and no mandatory
                    // update was found. It shows the desktop window, recreates the notify icon,
                    // and closes the walkthrough window and clears its Instance.
                    // WalkThroughWindow.Instance must be non-null at that point.
                    if (DesktopMainWindow.Instance == null && _isMandatoryUpdate == false)
                    {
                        Application.Current.MainWindow = new DesktopMainWindow(true);
                        Application.Current.MainWindow.Show();
                        NotifyIconManager.CreateNotifyIcon();
                        WalkThroughWindow.Instance.Close();
                        WalkThroughWindow.Instance = null;
                    }
                }
                );
            }
        }

        /// <summary>
        /// Both check handlers are removed first, so only one check result is ever handled and no
        /// further retries follow. DownloadCompleted stays subscribed.
        /// </summary>
        private static void Instance_CheckCompleted(object sender, UpdateManager.CheckUpdateEventArgs e)
        {
            UpdateManager.Instance.CheckUpdateError -= Instance_CheckUpdateError;

            UpdateManager.Instance.CheckUpdateCompleted -= Instance_CheckCompleted;
            var result = e.Result;
            switch (result)
            {
                // New and old online products are treated alike. After a one-second sleep on the
                // callback's thread, an AboutWindow with notes is queued on the dispatcher.
                case CheckResult.OnlineProductIsNew:
                case CheckResult.OnlineProductIsOld:
                    Thread.Sleep(1000);
                    DispatcherBeginInvoke(delegate()
                    {
                        AboutWindow window = new AboutWindow();
                        window.ShowNoteView = true;
                        // A mandatory update raises the shared flag, shows the window modelessly
                        // and closes any walkthrough or desktop window. Otherwise the window is
                        // shown as a modal dialog.
                        if (e.Product.IsMandatory == true)
                        {
                            _isMandatoryUpdate = true;
                            window.IsMandatory = true;
                            window.Show();
                            if (WalkThroughWindow.Instance != null)
                            {
                                WalkThroughWindow.Instance.Close();
                            }
                            if (DesktopMainWindow.Instance != null)
                            {
                                DesktopMainWindow.Instance.Close();
                            }
                        }
                        else
                        {
                            window.ShowDialog();
                        }
                    });
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Logs the failure, waits two seconds and repeats the check with the same channel rules as
        /// CheckUpdate. Retries run while the count is below 3 before it is incremented. Traced:
        /// failures 1 to 3 see 0, 1 and 2 and retry; the fourth sees 3 and stops, for four attempts
        /// in all.
        /// </summary>
        private static void Instance_CheckUpdateError(object sender, UpdateManager.CheckUpdateErrorEventArgs e)
        {
            Logger.WriteError("UpdateManager", string.Format("检测更新失败，错误信息：{0}", e.Exception));
            Thread.Sleep(2000);
            string updatePostfix = GlobalCache.isNeedAuthority ? "EvtaZoConnector_Serial" : "EvtaZoConnector_NoSerial";

            string LogFileFolder = Logger.LogFileFolder;
            bool IsTestMode = (SystemConfigurationCache.GetValue("IsTestMode", "0") == "1");
            bool IsMandatory = (SystemConfigurationCache.GetValue("IsMandatory", "0") == "1");
            // GlobalCache.AssemblyVersion must parse as a Version, or this throws.
            Version fileVersion = new Version(GlobalCache.AssemblyVersion);
            if (_checkErrorCount < 3)
            {
                if (IsMandatory && IsTestMode)
                {
                    UpdateManager.Instance.CheckUpdateAsync(fileVersion, "EvtaZoConnector_Serial_Mandatory", LogFileFolder, IsTestMode);
                }
                else
                {
                    UpdateManager.Instance.CheckUpdateAsync(fileVersion, updatePostfix, LogFileFolder, IsTestMode);
                }
            }

            Interlocked.Increment(ref _checkErrorCount);
        }

        /// <summary>
        /// Logs completion of the background installer download once, then unsubscribes.
        /// </summary>
        private static void Instance_DownloadCompleted(object sender, EventArgs e)
        {
            UpdateManager.Instance.DownloadCompleted -= Instance_DownloadCompleted;
            Logger.WriteInfo("UpdateManager", "后台下载安装包完成");
        }

        /// <summary>
        /// Creates the log folder if needed, because its path is passed to UpdateManager.
        /// Subscribes all three handlers before starting the check, so no result can be missed.
        /// </summary>
        private void CheckUpdate()
        {
            string LogFileFolder = Logger.LogFileFolder;
            string updatePostfix = GlobalCache.isNeedAuthority ? "EvtaZoConnector_Serial" : "EvtaZoConnector_NoSerial";
            if (!Directory.Exists(LogFileFolder))
            {
                Directory.CreateDirectory(LogFileFolder);
            }

            Version fileVersion = new Version(GlobalCache.AssemblyVersion);
            bool IsTestMode = (SystemConfigurationCache.GetValue("IsTestMode", "0") == "1");
            bool IsMandatory = (SystemConfigurationCache.GetValue("IsMandatory", "0") == "1");

            UpdateManager.Instance.CheckUpdateCompleted += Instance_CheckCompleted;
            UpdateManager.Instance.CheckUpdateError += Instance_CheckUpdateError;
            UpdateManager.Instance.DownloadCompleted += Instance_DownloadCompleted;

            // The mandatory channel is used only when both IsMandatory and IsTestMode are "1".
            // Otherwise the channel depends on GlobalCache.isNeedAuthority.
            if (IsMandatory && IsTestMode)
            {
                UpdateManager.Instance.CheckUpdateAsync(fileVersion, "EvtaZoConnector_Serial_Mandatory", LogFileFolder, IsTestMode);
            }
            else
            {
                UpdateManager.Instance.CheckUpdateAsync(fileVersion, updatePostfix, LogFileFolder, IsTestMode);
            }
        }

        /// <summary>
        /// Queues the action asynchronously on the UI dispatcher and returns at once. An exception
        /// is logged and then rethrown, so it still surfaces as unhandled on the dispatcher.
        /// </summary>
        public static void DispatcherBeginInvoke(Action action)
        {
            App.Current.Dispatcher.BeginInvoke(
                new Action(delegate()
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteException("Application", "Unhandled Dispatcher Exception", ex);
                        throw;
                    }
                }),
                new Object[] { });
        }

        /// <summary>
        /// Runs the action on the UI dispatcher and blocks the caller until it finishes. Exceptions
        /// are logged and rethrown as in DispatcherBeginInvoke.
        /// </summary>
        public static void DispatcherInvoke(Action action)
        {
            App.Current.Dispatcher.Invoke(
                new Action(delegate()
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteException("Application", "Unhandled Dispatcher Exception", ex);
                        throw;
                    }
                }),
                new Object[] { });
        }

        /// <summary>
        /// e.Handled is never set, so default unhandled-exception handling continues after the
        /// report attempt. LogFileFolder is treated as a path here: for "C:\x\Logs" the archive is
        /// "C:\x\Logs.bak", zipped to "C:\x\Logs.zip".
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.WriteException("Application", "Unhandled Exception", e.Exception);

            try
            {
                string archivedLogFilePath = Path.Combine(Path.GetDirectoryName(Logger.LogFileFolder), Path.GetFileNameWithoutExtension(Logger.LogFileFolder) + ".bak");
                // File.Delete ignores a missing file. The old archive is removed first.
                File.Delete(archivedLogFilePath);
                // Copies the live log to the archive path; the copy, not the live file, is what
                // gets zipped.
                Logger.CopyLogFile(archivedLogFilePath);

                // Replace changes every ".bak" in the path, not just the extension.
                string archivedLogFilePath_Zip = archivedLogFilePath.Replace(".bak", ".zip");

                using (ZipFile zipFile = new ZipFile())
                {
                    // An empty directory name puts the entry at the root of the zip.
                    zipFile.AddFile(archivedLogFilePath, string.Empty);
                    zipFile.Save(archivedLogFilePath_Zip);
                }

                byte[] buffer;
                using (FileStream fileStream = File.OpenRead(archivedLogFilePath_Zip))
                {
                    buffer = new byte[fileStream.Length];
                    // The whole zip is read into memory with a single Read call sized by the
                    // stream length.
                    fileStream.Read(buffer, 0, (int)fileStream.Length);
                }
                // Sends the zipped log as feedback, tagged with the assembly version. Any failure
                // along the way is only logged.
                new ApiUploadFeedback(XGuid.GetOne(), buffer, GlobalCache.AssemblyVersion, "EvtaZo Scanner Connector Crash Report", null).Send();

                Logger.WriteInfo("Application", "Upload Crash Report Successfully");
            }
            catch (Exception exception)
            {
                Logger.WriteException("Application", "Upload Crash Report Failed", exception);

            }
        }

        /// <summary>
        /// Only calls Shutdown; no new process is started here.
        /// </summary>
        public static void Restart()
        {
            App.Current.Shutdown();
        }
    }
}
