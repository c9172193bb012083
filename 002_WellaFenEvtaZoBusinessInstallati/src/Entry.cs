/*
 * Hosts the installer's custom UI. Run records the engine for other code, picks the install
 * language from the region (only "CN" gives CN, any other region gives EN), and sets the bundle
 * name and uninstaller path variables. An embedded uninstall is driven to the end by the plan and
 * apply events. Otherwise the install window is shown, detection starts, and Run stays on the
 * dispatcher loop until the window shuts it down.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.Manage;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.Resources.Strings;
namespace WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction
{
    public class Entry : BootstrapperApplication
    {
        /// <summary>
        /// Captured on Run's thread so window code can shut down the loop that Run blocks in.
        /// </summary>
        public static Dispatcher BootstrapperDispatcher
        {
            get;
            private set;
        }

        protected override void Run()
        {
            // Set first, because the InstallMainView constructor subscribes its engine events
            // through GlobalCache.Bootstrapper.
            GlobalCache.Bootstrapper = this;
            this.Engine.Log(LogLevel.Verbose, "Launching custom Installation UX");

            BootstrapperDispatcher = Dispatcher.CurrentDispatcher;

            if (CultureResFetcher.CurrentRegionName == "CN")
            {
                this.Engine.StringVariables["InstallLanguage"] = "CN";
            }
            else
            {
                this.Engine.StringVariables["InstallLanguage"] = "EN";
            }

            this.Engine.StringVariables["WixBundleName"] = CultureResFetcher.GetUiString("KEY_COMMON_PRODUCT_NAME");

            //注册表中保存的路径不对,这里纠正一下
            this.Engine.StringVariables["UNINSTALLER_PATH"] = string.Format("{0}\\Package Cache\\{1}\\Setup.exe", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), this.Engine.StringVariables["WixBundleProviderKey"]);

            // An embedded uninstall shows no UI. Detect, plan and apply are chained through
            // events, and Quit is called with the engine's status from PlanComplete (failed plan)
            // or ApplyComplete rather than at the end of Run.
            if ((this.Command.Action == LaunchAction.Uninstall) && (this.Command.Display == Display.Embedded))
            {
                this.Engine.CloseSplashScreen();
                GlobalCache.Bootstrapper.ApplyComplete += Bootstrapper_ApplyComplete;
                GlobalCache.Bootstrapper.PlanComplete += Bootstrapper_PlanComplete;
                GlobalCache.Bootstrapper.Engine.Detect();
                GlobalCache.Bootstrapper.Engine.Plan(LaunchAction.Uninstall);
                return;
            }
            else
            {
                // The window subscribes to the engine events in its constructor, so it is created
                // before Detect is started and can receive its results.
                InstallMainView mainView = new InstallMainView();
                mainView.Show();
                GlobalCache.Bootstrapper.Engine.Detect();
                // Blocks until InstallMainView's ExitFunction shuts down BootstrapperDispatcher.
                // Only then does Quit(0) run, whatever the result of the work was.
                Dispatcher.Run();
            }

            this.Engine.Quit(0);
        }

        private void Bootstrapper_PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // A negative status is a failed plan. Nothing is applied and the failure is passed on.
            if (e.Status >= 0)
            {
                this.Engine.Apply(IntPtr.Zero);
            }
            else
            {
                this.Engine.Quit(e.Status);
            }
        }

        private void Bootstrapper_ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // The apply status is passed on as the exit code.
            this.Engine.Quit(e.Status);
        }
    }
}
