/*
 * Progress page that moves its bar in two ways sharing the count field. A 500 ms DispatcherTimer
 * adds one step per tick while count is below 90, and InstallEventHandler.ProcessEvent reports
 * progress that can move the bar forward. The bar never goes back, because reports lower than
 * count are ignored. Cancel exits through ExitFunction(false).
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.Manage;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.Resources.Strings;

namespace WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.CommonControl
{
    /// <summary>
    /// Interaction logic for ProcessControl.xaml
    /// </summary>
    public partial class ProcessControl : UserControl
    {
        DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// Shared by the timer and the progress handler; at one step per 500 ms tick the timer
        /// alone reaches 90 after 45 seconds and then stops adding.
        /// </summary>
        int count = 0;

        public ProcessControl()
        {
            InitializeComponent();

            InstallEventHandler.ProcessEvent += new Action<double>(EventHandler_ProcessEvent);

            Loaded+=new RoutedEventHandler(ProcessControl_Loaded);
            // TimeSpan(days, hours, minutes, seconds, milliseconds), so this is 500 ms.
            timer.Interval = new System.TimeSpan(0, 0, 0, 0,500);
            timer.Tick += new EventHandler(timer_Tick);
            timer.Start();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Once a report has set count to 90 or more, for example 95, ticks no longer change
            // the bar.
            if (count >= 90 || count<0)
            {
                return;
            }

            count++;

            Dispatcher.Invoke(new Action(() =>
                {
                    ProgBar.Value = count;
                }
                ));
        }

        private void ProcessControl_Loaded(object sender, RoutedEventArgs e)
        {
            InstallMainView.CurrentInstance.xgdFrame.Width = Width;
            InstallMainView.CurrentInstance.xgdFrame.Height = Height;
        }

        private void EventHandler_ProcessEvent(double obj)
        {
            // Progress events may come from a non-UI thread, so count and the bar are updated
            // through the Dispatcher, on the thread where the timer also changes them.
            Dispatcher.Invoke(new Action(() =>
                {
                    // A report behind the current value is dropped, e.g. with count at 40 a report
                    // of 30 leaves the bar at 40.
                    if (obj < count)
                    {
                        return;
                    }

                    // The cast truncates, so a report of 42.7 sets count to 42 while the bar shows
                    // 42.7, and the next tick sets both to 43.
                    count = (int)obj;
                    ProgBar.Value = obj;
                }
                ));
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            InstallEventHandler.ExitFunction(false);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Mtxtprocess.Text = CultureResFetcher.GetUiString("KEY_COMMON_INTRODUCTION");
            mbtnExit.Content = CultureResFetcher.GetUiString("KEY_COMMON_CANCEL");
        }
    }
}
