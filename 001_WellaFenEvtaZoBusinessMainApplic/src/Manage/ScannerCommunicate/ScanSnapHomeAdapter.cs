using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.ScannerCommunicate
{
    /// <summary>
    /// Client of the ScanSnap helper (ScanSnapScanner) on 127.0.0.1:10843. Each message is a 4-byte
    /// big-endian length followed by UTF-8 XML. Scanner states become hub notifications, and
    /// scanned images are handed to the scan intake through ScanTaskHandler.TempPicDir.
    /// </summary>
    internal class ScanSnapHomeAdapter
    {
        private const int Port = 10843;

        private const int ReconnectInterval = 1500;

        private static readonly ScanSnapHomeAdapter inst = new ScanSnapHomeAdapter();

        private readonly object _sync = new object();

        private Thread _connectThread;

        private TcpClient _client;

        private volatile bool _isRunning;

        /// <summary>
        /// Set once ScanManagerStoped is raised, so ScanManagerResume follows the next connection.
        /// </summary>
        private bool _isHelperLost;

        public static ScanSnapHomeAdapter Inst
        {
            get { return inst; }
        }

        public void Start()
        {
            ScanTaskHandler.Instance.Start();
            lock (_sync)
            {
                if (_connectThread != null) return;
                _isRunning = true;
                _connectThread = new Thread(ConnectThreadJob) {Name = "ScanSnap Home Adapter Thread", IsBackground = true};
                _connectThread.Start();
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                _isRunning = false;
                _connectThread = null;
                if (_client != null) _client.Close();
            }
        }

        private void ConnectThreadJob()
        {
            while (_isRunning)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, Port);
                        lock (_sync)
                        {
                            if (!_isRunning) return;
                            _client = client;
                        }
                        Logger.WriteInfo("ScanSnapHomeAdapter", "Connected to the ScanSnap helper");
                        if (_isHelperLost)
                        {
                            _isHelperLost = false;
                            Raise(NotificationTypes.ScanManagerResume);
                        }
                        var stream = client.GetStream();
                        byte[] body;
                        while ((body = ReadMessage(stream)) != null)
                        {
                            HandleMessage(body);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!_isHelperLost && _isRunning)
                        Logger.WriteException("ScanSnapHomeAdapter", "ScanSnap helper connection fail", ex);
                }
                lock (_sync) _client = null;
                if (!_isRunning) return;
                if (!_isHelperLost)
                {
                    _isHelperLost = true;
                    Raise(NotificationTypes.ScanManagerStoped);
                }
                Thread.Sleep(ReconnectInterval);
            }
        }

        private static byte[] ReadMessage(Stream stream)
        {
            var head = ReadBytes(stream, 4);
            if (head == null) return null;
            var length = SocketProtocolUtil.GetIntFromByteArray(head, 0);
            if (length < 0) throw new IOException("Bad message length: " + length);
            return ReadBytes(stream, length);
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        private static void HandleMessage(byte[] body)
        {
            try
            {
                var xml = new XmlDocument {XmlResolver = null};
                xml.LoadXml(Encoding.UTF8.GetString(body));
                var typeNode = xml.SelectSingleNode("/message/type");
                var type = typeNode == null ? null : typeNode.InnerText;
                Logger.WriteInfo("ScanSnapHomeAdapter", "Receive: " + type);
                switch (type)
                {
                    case "scan begin":
                        Raise(NotificationTypes.ScannerScanning);
                        break;
                    case "scan end":
                    case "scan error resume":
                        Raise(NotificationTypes.ScannerWaitScanning);
                        break;
                    case "scan error":
                        Raise(NotificationTypes.ScannerOccurError);
                        break;
                    case "scanned images":
                        foreach (XmlNode node in xml.SelectNodes("/message/imgFileList/imgfile"))
                        {
                            PutImage(node.InnerText);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException("ScanSnapHomeAdapter", "Handle message fail", ex);
            }
        }

        /// <summary>
        /// Copies the image to the temp folder first and then moves it in, so the intake's watcher
        /// sees only complete files.
        /// </summary>
        private static void PutImage(string imagePath)
        {
            var name = Guid.NewGuid() + ".jpg";
            var stagingPath = Path.Combine(Path.GetTempPath(), name);
            File.Copy(imagePath, stagingPath, true);
            File.Move(stagingPath, Path.Combine(ScanTaskHandler.TempPicDir, name));
        }

        private static void Raise(NotificationTypes type)
        {
            MessageHubSuite.CurrentSuite.RaiseNotification(new NotificationMessage {NotificationType = type});
        }
    }
}
