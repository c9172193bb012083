/*
 * Queues notifications and hands them, one at a time, to subscribers on a single background
 * thread. RaiseNotification inserts into a list kept in priority order and signals an auto-reset
 * event. ThreadJob wakes, drains the list front to back, and calls NotificationArrived outside the
 * lock. The thread is created on the first raise. Stop wakes it so it can exit, and after that
 * raises are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub
{
    internal class NotificationDispatcher
    {
        /// <summary>
        /// Wakes ThreadJob and also serves as the lock for starting the thread. Because it is
        /// auto-reset, several Set calls before a wake count as one, which loses nothing since the
        /// thread drains the whole list.
        /// </summary>
        private readonly AutoResetEvent syncEvent = new AutoResetEvent(false);
        private readonly List<NotificationMessage> notificationList = new List<NotificationMessage>();
        internal event Action<NotificationMessage> NotificationArrived;

        internal void RaiseNotification(NotificationMessage notification)
        {
            if (needToStop)
            {
                return;
            }
            // Double-checked start: the outer test avoids locking once the thread exists, and the
            // inner test stops two racing callers from each starting a thread. It runs before the
            // null check, so even a null raise starts the thread.
            if (sendThread == null)
            {
                lock (syncEvent)
                {
                    if (sendThread == null)
                    {
                        sendThread = new Thread(ThreadJob) { Name = "Notification Send Thread", IsBackground = true };
                        sendThread.Start();
                    }
                }
            }
            if (notification == null)
            {
                return;
            }
            AddNotificationToList(notification);
            syncEvent.Set();
        }

        /// <summary>
        /// 按NotificationType从大到小
        /// 按Date从小到大
        /// 排序插入notification
        /// </summary>
        /// <param name="notification"></param>
        private void AddNotificationToList(NotificationMessage notification)
        {
            lock (notificationList)
            {
                var listCount = notificationList.Count();
                try
                {
                    // Skips entries of higher type and entries of the same type created no later
                    // than the new one, then inserts before the first remaining entry. Example:
                    // types [5,5,3] and a new type-5 item later than both gives an insert at index
                    // 2, so the list becomes [5,5,new,3]. Equal times keep arrival order.
                    for (int i = 0; i < listCount; i++)
                    {
                        NotificationMessage nextNotification = notificationList[i];
                        if (nextNotification.NotificationType > notification.NotificationType)
                        {
                            continue;
                        }
                        if (nextNotification.NotificationType == notification.NotificationType)
                        {
                            if (nextNotification.CreateTime.CompareTo(notification.CreateTime) <= 0)
                            {
                                continue;
                            }
                        }
                        notificationList.Insert(i, notification);
                        return;
                    }
                    //前面任何NotificationType分类都不比notification的NotificationType大
                    notificationList.Add(notification);
                }
                catch //原则：宁可造成同一消息发送多次，也不能导致消息接收错乱
                {
                    // If the scan throws, the message is still appended at the end, so it is not
                    // lost.
                    notificationList.Add(notification);
                }
            }
        }

        /// <summary>
        /// Set by Stop and never cleared, so a stopped dispatcher stays stopped; CreateNewSuite
        /// builds a new one instead.
        /// </summary>
        private bool needToStop;
        private Thread sendThread;

        public void Stop()
        {
            needToStop = true;
            syncEvent.Set();
        }

        private void ThreadJob()
        {
            while (true)
            {
                syncEvent.WaitOne();
                if (needToStop)
                {
                    return;
                }
                // With no subscriber, queued items stay in the list until a later signal finds
                // one.
                if (NotificationArrived == null)
                {
                    continue;
                }
                while (notificationList.Count > 0)
                {
                    if (needToStop)
                    {
                        return;
                    }

                    NotificationMessage notificationMessage;
                    // Only the dequeue is locked. The handler runs outside the lock, so producers
                    // on other threads are not blocked while it works.
                    lock (notificationList)
                    {
                        notificationMessage = notificationList[0];
                        notificationList.RemoveAt(0);
                    }
                    // Copying the delegate avoids calling null if the last handler detaches
                    // between the test and the call.
                    var notificationArrived = NotificationArrived;
                    if (notificationArrived != null)
                    {
                        notificationArrived(notificationMessage);
                    }
                }
            }
        }
    }
}
