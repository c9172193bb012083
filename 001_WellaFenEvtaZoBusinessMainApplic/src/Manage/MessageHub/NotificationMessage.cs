/*
 * Queue item. Its type sets its priority, CreateTime (local time at construction) orders items of
 * equal type, and Data carries any payload.
 */
using System;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub
{
    internal class NotificationMessage
    {
        public NotificationMessage()
        {
            CreateTime = DateTime.Now;
        }
        public NotificationTypes NotificationType { get; set; }

        public DateTime CreateTime { get; set; }

        public object Data { get; set; }
    }
}
