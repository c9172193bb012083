/*
 * Keeps one TCP connection to a configured endpoint, optionally through an HTTP or SOCKS5 proxy,
 * and moves framed packages over it on two background threads. The receive thread owns connecting:
 * it calls Connect, which retries until it succeeds, then reads length-prefixed frames and passes
 * each to SocketMessagePackage.SendNotification. Any error marks the socket as failed, raises
 * TcpDisconnected and loops back to Connect. The send thread drains a queue in order, waits on a
 * connected signal while offline, and retries each message until it is written. Both threads and
 * Stop share the stop flag, the socket and the events.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;
using Starksoft.Aspen.Proxy;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol
{
    internal class SocketCommunicationWrapper
    {
        /// <summary>
        /// Static, so every wrapper uses the same endpoint; set ServiceIp and ServicePort before
        /// Start. Without a proxy the address goes through IPAddress.Parse, so it must be a literal
        /// IP. A host name throws on every attempt and Connect keeps retrying.
        /// </summary>
        private static string _serviceIp = "127.0.0.1";
        private static int _servicePort = 1234;
        public static string ServiceIp
        {
            get { return _serviceIp; }
            set { _serviceIp = value; }
        }

        public static int ServicePort
        {
            get { return _servicePort; }
            set { _servicePort = value; }
        }

        /// <summary>
        /// Set by Connect after each successful connect and by Stop. Because it is auto-reset, each
        /// set releases one waiting send thread.
        /// </summary>
        private readonly AutoResetEvent _connectedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Wakes the send thread after a message is queued or on Stop, and is also the lock used
        /// when starting the threads.
        /// </summary>
        private readonly AutoResetEvent _sendMessageSyncEvent = new AutoResetEvent(false);
        /// <summary>
        /// Outgoing queue. The head is removed only after it has been written, so a message is
        /// retried until it goes out and later messages wait behind it.
        /// </summary>
        private readonly List<MessageWrapper> _notificationList = new List<MessageWrapper>();
        private readonly NotificationDispatcher _notificationDispatcher;

        /// <summary>
        /// Written by Connect on the receive thread and read by the send thread to decide whether
        /// to wait for a connection.
        /// </summary>
        private bool _isConnected;
        private Socket _socketConnection;
        private Thread _receiveThread;
        private Thread _sendThread;
        private bool _needToStop;

        internal SocketCommunicationWrapper(NotificationDispatcher notificationDispatcher)
        {
            _notificationDispatcher = notificationDispatcher;
        }

        /// <summary>
        /// Starts both threads at most once per instance with a double-checked lock. A stopped
        /// wrapper never starts.
        /// </summary>
        internal void Start()
        {
            if (_needToStop)
            {
                return;
            }
            if (_sendThread != null)
            {
                return;
            }
            lock (_sendMessageSyncEvent)
            {
                if (_sendThread != null)
                {
                    return;
                }
                _receiveThread = new Thread(ReceiveMessageThreadJob) { Name = "Receive Message Thread", IsBackground = true };
                _receiveThread.Start();
                _sendThread = new Thread(SendMessageThreadJob) { Name = "Send Message Thread", IsBackground = true };
                _sendThread.Start();
            }
        }

        /// <summary>
        /// The flag is set before both events are signalled, so the woken threads see it and exit.
        /// Closing the socket makes a blocked Receive or Send throw, and their catch blocks return
        /// because the flag is set.
        /// </summary>
        internal void Stop()
        {
            _needToStop = true;
            _sendMessageSyncEvent.Set();
            _connectedEvent.Set();
            if (_socketConnection != null)
            {
                _socketConnection.Close();
            }
        }

        /// <summary>
        /// Drops the message when GlobalCache reports no mobile connection, after Stop, or when it
        /// is null; otherwise queues it and returns at once.
        /// </summary>
        internal void SendAsync(SocketMessagePackage message)
        {
            if (!GlobalCache.IsMobileConnected)
            {
                return;
            }
            if (_needToStop)
            {
                return;
            }
            if (message == null)
            {
                return;
            }
            var wrapper = new MessageWrapper
            {
                Message = message,
            };

            lock (_notificationList)
            {
                _notificationList.Add(wrapper);
            }

            _sendMessageSyncEvent.Set();
        }

        [Obsolete]
        internal void Send(SocketMessagePackage message)
        {
            if (!GlobalCache.IsMobileConnected)
            {
                return;
            }
            if (_needToStop)
            {
                return;
            }
            if (message == null)
            {
                return;
            }
            var wrapper = new MessageWrapper
                {
                    Message = message,
                };

            lock (_notificationList)
            {
                _notificationList.Add(wrapper);
            }
            
            _sendMessageSyncEvent.Set();

            // Waits until the send thread signals this message's event after a successful write.
            wrapper.FinishEvent.WaitOne();
        }

        /// <summary>
        /// Loops until a connection is made or Stop is called. Each failure sets HasSocketError,
        /// raises TcpDisconnected with the exception as data, and sleeps 1.5 s. Only the first
        /// three failures are logged, so a long outage does not flood the log.
        /// </summary>
        private void Connect()
        {
            var exceptionTimes = 0;
            while (true)
            {
                if (_needToStop)
                {
                    return;
                }
                try
                {
                    var socketConnection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // The proxy choice is read from GlobalCache.ProxyConfiguration on every
                    // attempt, so a changed setting applies at the next retry.
                    if (GlobalCache.ProxyConfiguration.ProxyType == (int)ProxyType.HttpOrHttps)
                    {
                        //http代理
                        try
                        {
                            var proxy = new HttpProxyClient
                            {
                                ProxyHost = GlobalCache.ProxyConfiguration.HttpAddress,
                                ProxyPort = GlobalCache.ProxyConfiguration.HttpPort,
                            };
                            // When a user name is configured, the client is rebuilt with
                            // credentials through the four-argument constructor.
                            if (!string.IsNullOrEmpty(GlobalCache.ProxyConfiguration.HttpUserName))
                            {
                                proxy = new HttpProxyClient(GlobalCache.ProxyConfiguration.HttpAddress,
                                                            GlobalCache.ProxyConfiguration.HttpPort,
                                                            GlobalCache.ProxyConfiguration.HttpUserName,
                                                            GlobalCache.ProxyConfiguration.HttpPassword);
                            }
                            // Takes the underlying Socket from the proxy's connection, so the rest
                            // of the class behaves the same with or without a proxy.
                            socketConnection = proxy.CreateConnection(ServiceIp, ServicePort).Client;
                        }
                        catch (Exception exception)
                        {
                            if (exceptionTimes < 3)
                            {
                                Logger.WriteException(null, "http proxy socket", exception);
                            }
                            throw;
                        }
                    }
                    else //代理
                    {
                        if (GlobalCache.ProxyConfiguration.ProxyType == (int)ProxyType.Socks)
                        {
                            //Socks5代理
                            try
                            {
                                var proxy = new Socks5ProxyClient
                                {
                                    ProxyHost = GlobalCache.ProxyConfiguration.SocksAddress,
                                    ProxyPort = GlobalCache.ProxyConfiguration.SocksPort,
                                };
                                if (!string.IsNullOrEmpty(GlobalCache.ProxyConfiguration.SocksUserName))
                                {
                                    proxy.ProxyUserName = GlobalCache.ProxyConfiguration.SocksUserName;
                                    proxy.ProxyPassword = GlobalCache.ProxyConfiguration.SocksPassword;
                                }
                                socketConnection = proxy.CreateConnection(ServiceIp, ServicePort).Client;
                            }
                            catch (Exception exception)
                            {
                                if (exceptionTimes < 3)
                                {
                                    Logger.WriteException(null, "Socks proxy socket", exception);
                                }
                                throw;
                            }
                        }
                        else
                        {
                            //非代理
                            var host = new IPEndPoint(IPAddress.Parse(ServiceIp), ServicePort);
                            socketConnection.Connect(host);
                        }
                    }
                    //设置socket连接的keepalive属性
                    var bytesOfSetting = new byte[Marshal.SizeOf(default(UInt32)) * 3];
                    BitConverter.GetBytes((UInt32) 1).CopyTo(bytesOfSetting,0);
                    BitConverter.GetBytes((UInt32) 1000).CopyTo(bytesOfSetting, Marshal.SizeOf(default(UInt32)));
                    BitConverter.GetBytes((UInt32) 1000).CopyTo(bytesOfSetting, Marshal.SizeOf(default(UInt32))*2);
                    socketConnection.IOControl(IOControlCode.KeepAliveValues, bytesOfSetting, null);

                    // The socket is published before the flag and event are set, so a woken send
                    // thread can use it at once.
                    _socketConnection = socketConnection;
                    _isConnected = true;
                    _connectedEvent.Set();
                    // Recovery path, taken only when an earlier failure set HasSocketError. It
                    // clears the flag, reports TcpResumeConnected, and queues a PcInitInfo with
                    // the current scanner id through MessageHubSuite.CurrentSuite, which drops it
                    // when no mobile is connected. It then reports NetworkResumeConnected unless a
                    // network error is still flagged.
                    if (GlobalCache.HasSocketError)
                    {
                        GlobalCache.HasSocketError = false;
                        _notificationDispatcher.RaiseNotification(new NotificationMessage() {NotificationType = NotificationTypes.TcpResumeConnected});
                        //连接成功之后发送PcInitInfo
                        MessageHubSuite.CurrentSuite.SendSocketAsync(new SocketMessagePackage(new PcInitInfo()
                            {
                                ScannerId = GlobalCache.CurrentScannerId,
                            }));
                        Logger.WriteInfo("Socket Send", "PcInitInfo");
                        if (!GlobalCache.HasNetworkError)
                        {
                            _notificationDispatcher.RaiseNotification(new NotificationMessage() { NotificationType = NotificationTypes.NetworkResumeConnected });
                        }
                    }
                }
                catch (Exception exception)
                {
                    _isConnected = false;
                    GlobalCache.HasSocketError = true;
                    if (exceptionTimes < 3)
                    {
                        Logger.WriteException("Socket Communicator", "Open Socket Occurs Exception", exception);
                    }
                    exceptionTimes++;
                    _notificationDispatcher.RaiseNotification(new NotificationMessage() { Data = exception, NotificationType = NotificationTypes.TcpDisconnected });
                    Thread.Sleep(1500);
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Pairs a queued package with an event that the send thread sets once the package is
        /// written; the blocking Send waits on it.
        /// </summary>
        private class MessageWrapper
        {
            public SocketMessagePackage Message { get; set; }
            public AutoResetEvent FinishEvent { get; private set; }

            public MessageWrapper()
            {
                FinishEvent = new AutoResetEvent(false);
            }
        }

        /// <summary>
        /// Sleeps until signalled, then sends queued messages from the head. A failed write is
        /// retried on the same message after 1.5 s, so order is kept and nothing is skipped. While
        /// the link is marked down, it waits for the connected event.
        /// </summary>
        private void SendMessageThreadJob()
        {
            while (true)
            {
                _sendMessageSyncEvent.WaitOne();
                if (_needToStop)
                {
                    return;
                }
                while (_notificationList.Count > 0)
                {
                    if (_needToStop)
                    {
                        return;
                    }
                    MessageWrapper messageWrapper;
                    lock (_notificationList)
                    {
                        // Only peeks at the head. Removal happens after a successful send, so
                        // SendAsync can keep appending in the meantime.
                        messageWrapper = _notificationList[0];
                    }
                    while (true)
                    {
                        if (_needToStop)
                        {
                            return;
                        }
                        if (!_isConnected)
                        {
                            _connectedEvent.WaitOne();
                        }
                        try
                        {
                            _socketConnection.Send(messageWrapper.Message.RawSocketBytes);
                            var type = messageWrapper.Message.BaseSocketMessage.SocketMessageType;
                            Logger.WriteInfo("Socket Communication", string.Format("Send Message: ({0}){1}", (int)type, type));
                            messageWrapper.FinishEvent.Set();
                            // Reports TcpResumeConnected after a successful write while the error
                            // flag is still set; only Connect clears the flag.
                            if (GlobalCache.HasSocketError)
                            {
                                _notificationDispatcher.RaiseNotification(new NotificationMessage() { NotificationType = NotificationTypes.TcpResumeConnected });
                            }
                        }
                        catch (Exception exception)
                        {
                            // A send that fails because Stop closed the socket ends the thread
                            // quietly.
                            if (_needToStop)
                            {
                                return;
                            }
                            GlobalCache.HasSocketError = true;
                            var type = messageWrapper.Message.BaseSocketMessage.SocketMessageType;
                            Logger.WriteException("Socket Communication", string.Format("Send Message occurs error: ({0}){1}", (int)type, type), exception);
                            _notificationDispatcher.RaiseNotification(new NotificationMessage() { Data = exception, NotificationType = NotificationTypes.TcpDisconnected });
                            Thread.Sleep(1500);
                            continue;
                        }
                        break;
                    }
                    lock (_notificationList)
                    {
                        _notificationList.Remove(messageWrapper);
                    }
                }
            }
        }

        /// <summary>
        /// Outer loop: connect, read until an error, report it, then reconnect. A frame starts with
        /// a 4-byte total length that counts the header itself, followed by the rest of the
        /// package.
        /// </summary>
        private void ReceiveMessageThreadJob()
        {
            while (true)
            {
                if (_needToStop)
                {
                    return;
                }
                Connect();
                try
                {
                    // Parser state lasts across Receive calls. lengthRemination counts the header
                    // bytes still missing (4 down to 0), packageLength is the declared total, and
                    // totalIndex is how many bytes of the current package are stored.
                    byte[] packageBytes = null;
                    var lengthBytes = new byte[4];
                    var lengthRemination = 4;
                    var packageLength = 0;
                    var totalIndex = 0;
                    while (true)
                    {
                        var receiveBytes = new byte[10240];
                        {
                            var receiveCount = _socketConnection.Receive(receiveBytes);
                            if (receiveCount == 0)
                            {
                                //服务端关闭连接，按错误处理，重连后重新发送PcInitInfo
                                throw new SocketException((int)SocketError.ConnectionReset);
                            }
                            for (var index = 0; index < receiveCount; index++)
                            {
                                var receiveByte = receiveBytes[index];
                                if (lengthRemination > 0)//读取长度信息
                                {
                                    lengthBytes[4 - lengthRemination] = receiveByte;
                                    lengthRemination--;
                                    if (lengthRemination == 0)
                                    {
                                        packageLength = SocketProtocolUtil.GetIntFromByteArray(lengthBytes, 0);
                                        // A declared length below 4 cannot hold its own header, so
                                        // the stream is treated as broken: the catch below reports
                                        // a disconnect and the loop reconnects.
                                        if (packageLength < lengthBytes.Length)
                                        {
                                            throw new ProtocolViolationException(string.Format("Invalid package length: {0}", packageLength));
                                        }
                                        // The buffer starts at the declared length, capped at one
                                        // read chunk (10240 bytes), and grows later. Example: a
                                        // 30000-byte package starts at 10240, doubles to 20480,
                                        // then is capped at 30000. The header is copied in because
                                        // SocketMessagePackage rereads the length from the first
                                        // four bytes.
                                        packageBytes = new byte[Math.Min(packageLength, receiveBytes.Length)];
                                        totalIndex = 4;
                                        for (var i = 0; i < lengthBytes.Length; i++)
                                        {
                                            packageBytes[i] = lengthBytes[i];
                                        }
                                    }
                                }
                                else
                                {
                                    if (packageBytes != null)
                                    {
                                        if (totalIndex == packageBytes.Length)
                                        {
                                            // Doubling is capped at packageLength, so a finished
                                            // buffer has exactly the declared length that
                                            // SocketMessagePackage checks.
                                            Array.Resize(ref packageBytes, (int)Math.Min((long)packageLength, (long)packageBytes.Length * 2));
                                        }
                                        packageBytes[totalIndex] = receiveByte;
                                        totalIndex++;
                                    }
                                    // The package is complete, so it is handled on this thread,
                                    // and the reset makes the next byte start a new header.
                                    if (totalIndex == packageLength)
                                    {
                                        new SocketMessagePackage(packageBytes).SendNotification();
                                        lengthRemination = 4;
                                    }
                                }
                            }
                            // Covers a package that is only its 4-byte header when the chunk ends
                            // right after that header, since the byte loop never reaches its
                            // completion check then. Every other finished package has already
                            // reset lengthRemination to 4, so it is not handled twice.
                            if (lengthRemination == 0 && totalIndex == packageLength)
                            {
                                var package = new SocketMessagePackage(packageBytes);
                                package.SendNotification();
                                lengthRemination = 4;
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // After Stop, the exception comes from the closed socket and the thread ends.
                    // Otherwise the failure is flagged, logged and reported, and the loop calls
                    // Connect again. Exceptions thrown while handling a received package also land
                    // here.
                    if (_needToStop)
                    {
                        return;
                    }
                    GlobalCache.HasSocketError = true;
                    Logger.WriteException("Socket Communication", "receive socket data error", exception);
                    _notificationDispatcher.RaiseNotification(new NotificationMessage() { Data = exception, NotificationType = NotificationTypes.TcpDisconnected });
                }
            }
        }
    }
}
