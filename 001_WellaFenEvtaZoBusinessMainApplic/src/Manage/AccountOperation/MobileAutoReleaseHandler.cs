/*
 * Releases the mobile user automatically after inactivity. A notification handler records the time
 * of the last mobile activity. A 30-second DispatcherTimer started by StartWatch raises
 * MobileUserReleaseOccupy with data "AutoLogout" when a mobile user is set and no activity has
 * been seen for a full interval.
 */
using System;
using System.Windows.Threading;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.AccountOperation
{
    public static class MobileAutoReleaseHandler
    {
        private static DispatcherTimer timer;
        static MobileAutoReleaseHandler()
        {
            MessageHubSuite.CurrentSuite.NotificationArrived += CurrentSuite_NotificationArrived;
        }

        static void CurrentSuite_NotificationArrived(NotificationMessage obj)
        {
           
            switch (obj.NotificationType)
            {
                case NotificationTypes.ScannedFileCreated:
                case NotificationTypes.UploadFileSuccessful:
                case NotificationTypes.MobileUserOccupy:
                    //每次收到这个状态说明手机端有动作
                    lastMobileOperationTime = DateTime.Now;
                    break;
            }
        }
        private static DateTime lastMobileOperationTime;
        public static void StartWatch()
        {
            timer = new DispatcherTimer() { Interval = new TimeSpan(0, 0, 0, 30) };
            timer.Tick += timer_Tick;
            timer.Start();
        }

        /// <summary>
        /// The check runs only on ticks, so release comes 30 to 60 seconds after the last activity.
        /// For example, with activity at 10 s there is no release at the 30 s tick (20 s idle), but
        /// there is one at 60 s (50 s idle).
        /// </summary>
        static void timer_Tick(object sender, EventArgs e)
        {
            //整个间隔内手机端没有动作时自动释放
            if (GlobalCache.CurrentMobileUser != null && DateTime.Now - lastMobileOperationTime >= timer.Interval)
            {
                MessageHubSuite.CurrentSuite.RaiseNotification(new NotificationMessage { NotificationType = NotificationTypes.MobileUserReleaseOccupy, Data = "AutoLogout" });
            }
        }
    }
}
