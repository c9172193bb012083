/*
 * Holds one process-wide message hub that ties a NotificationDispatcher to a
 * SocketCommunicationWrapper. CreateNewSuite must run first: it builds the dispatcher and
 * subscribes the suite to it. StartSocket then hands the socket layer that same dispatcher, so
 * messages from the socket threads and from RaiseNotification share one ordered queue. The
 * dispatcher thread calls back into the suite, which runs the global pre- and post-filters around
 * its own NotificationArrived event. Outgoing packages go straight to the wrapper's send queue.
 */
using System;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub
{
    internal class MessageHubSuite
    {
        /// <summary>
        /// Shared instance returned by CurrentSuite and null until CreateNewSuite first runs, so
        /// CreateNewSuite must run before any socket message is handled.
        /// </summary>
        private static MessageHubSuite currentSuite;

        public static MessageHubSuite CurrentSuite
        {
            get { return currentSuite; }
        }
        private NotificationDispatcher notificationDispatcher;
        private SocketCommunicationWrapper socketCommunicationWrapper;

        /// <summary>
        /// Reuses the existing instance. A second call stops the old dispatcher and socket, then
        /// installs a fresh dispatcher. The wrapper field still points at the stopped wrapper,
        /// which discards sends, until StartSocket runs again.
        /// </summary>
        public static MessageHubSuite CreateNewSuite()
        {
            if (currentSuite == null)
            {
                currentSuite = new MessageHubSuite();
            }
            else
            {
                currentSuite.Stop();
            }
            currentSuite.notificationDispatcher = new NotificationDispatcher();
            // Only the new dispatcher is subscribed, because Stop detached the old one, so each
            // message reaches this handler once.
            currentSuite.notificationDispatcher.NotificationArrived += currentSuite.notificationDispatcher_NotificationArrived;
            return currentSuite;
        }

        /// <summary>
        /// 收到消息并经过过滤之后发生的事件
        /// </summary>
        public event Action<NotificationMessage> NotificationArrived;

        /// <summary>
        /// Runs on the dispatcher's background thread. Null messages are dropped. Errors are logged
        /// and rethrown, so they still leave the dispatcher thread.
        /// </summary>
        private void notificationDispatcher_NotificationArrived(NotificationMessage obj)
        {
            try
            {
                if (obj == null)
                {
                    return;
                }
                GlobalMessageFilter.PreMessageArrived(obj);
                if (NotificationArrived != null)
                {
                    NotificationArrived(obj);
                }
                // The post-filter runs only when at least one subscriber is attached at this
                // point.
                if (NotificationArrived != null)
                {
                    GlobalMessageFilter.AfterMessageArrived(obj);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(LogLevel.Error, "MessageHubSuite", string.Format("Occur Unhandled Exception:{0}", ex));
                throw;
            }
            
        }

        /// <summary>
        /// 发送消息（包括socket消息，错误消息等）
        /// </summary>
        /// <param name="notification"></param>
        public void RaiseNotification(NotificationMessage notification)
        {
            // NetworkResumeConnected is queued without a log line; every other type is logged
            // before queuing.
            if (notification.NotificationType != NotificationTypes.NetworkResumeConnected)
            {
                Logger.WriteInfo(null, string.Format("Raise Notification : {0}", notification.NotificationType));
            }
            notificationDispatcher.RaiseNotification(notification);
        }

        public void StartSocket()
        {
            Logger.WriteInfo(null, "StartSocket");
            // Each call makes a new wrapper bound to the current dispatcher, which exists only
            // after CreateNewSuite.
            currentSuite.socketCommunicationWrapper = new SocketCommunicationWrapper(currentSuite.notificationDispatcher);
            currentSuite.socketCommunicationWrapper.Start();
        }

        public void Stop()
        {
            Logger.WriteInfo(null, "StopSocker");
            // Detaching first means messages already queued are no longer delivered to this suite;
            // the stopped dispatcher then ignores new raises.
            notificationDispatcher.NotificationArrived -= currentSuite.notificationDispatcher_NotificationArrived;
            notificationDispatcher.Stop();
            if (socketCommunicationWrapper != null)
            {
                socketCommunicationWrapper.Stop();
            }
        }

        /// <summary>
        /// Blocks until the send thread has written the message to the socket; the log line comes
        /// only after that.
        /// </summary>
        [Obsolete]
        public void Send(SocketMessagePackage message)
        {
            if (message == null)
            {
                return;
            }
            if (socketCommunicationWrapper == null)
            {
                return;
            }
            socketCommunicationWrapper.Send(message);
            Logger.WriteInfo(null, "socketCommunicationWrapper Send Message :" + message);
        }

        /// <summary>
        /// Returns as soon as the message is queued. Null messages and calls made before
        /// StartSocket are ignored.
        /// </summary>
        public void SendSocketAsync(SocketMessagePackage message)
        {
            if (message == null)
            {
                return;
            }
            if (socketCommunicationWrapper == null)
            {
                return;
            }
            socketCommunicationWrapper.SendAsync(message);
        }
    }
}
