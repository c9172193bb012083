using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol;
using Xunit;

namespace EvtaZo.Tests.Desktop
{
    /// <summary>Inbound frames of the message hub: parsing, decryption and framing across socket reads.</summary>
    [Collection("Cloud")] // shares SocketCommunicationWrapper.ServiceIp/ServicePort with the cloud tests
    public class MessageHubRuleTests
    {
        /// <summary>A hub-to-PC frame: length, version 2, 8 zero bytes, the JSON encrypted with the key the app decrypts with.</summary>
        static byte[] Frame(string json)
        {
            var cipher = SocketProtocolUtil.EncryptBytesToTianShuProtocal(Encoding.UTF8.GetBytes(json), "APP_KEY_16_BYTES", GlobalCache.TianShuAESInitRgbIV);
            var frame = new byte[16 + cipher.Length];
            SocketProtocolUtil.SetIntToByteArray(frame, frame.Length, 0);
            SocketProtocolUtil.SetIntToByteArray(frame, 2, 4);
            cipher.CopyTo(frame, 16);
            return frame;
        }

        static string Occupy(int uid, string name = "")
        {
            return "{\"type\":206,\"uid_mobile\":" + uid + ",\"user_name\":\"" + name + "\",\"account\":\"a@example.com\",\"token\":\"t\",\"sync_api\":\"http://s/sync\",\"product\":\"EvtaZo\"}";
        }

        /// <summary>Reads one PC-to-hub frame and decrypts it with the key the app encrypts with.</summary>
        static string ReadPcFrame(NetworkStream stream)
        {
            var head = new byte[4];
            for (var got = 0; got < 4; ) got += stream.Read(head, got, 4 - got);
            var frame = new byte[SocketProtocolUtil.GetIntFromByteArray(head, 0)];
            head.CopyTo(frame, 0);
            for (var got = 4; got < frame.Length; ) got += stream.Read(frame, got, frame.Length - got);
            return Encoding.UTF8.GetString(SocketProtocolUtil.DecryptBytesFromTianShuProtocal(frame.Skip(16).ToArray(), "YOUR-AES-KEY-16B", GlobalCache.TianShuAESInitRgbIV));
        }

        /// <summary>Starts the app's hub socket against a loopback listener acting as the hub, then restores the cloud's port.</summary>
        static void WithHub(Action<TcpListener> test)
        {
            var hub = new TcpListener(IPAddress.Loopback, 0);
            hub.Start();
            var port = SocketCommunicationWrapper.ServicePort;
            if (GlobalCache.ProxyConfiguration == null) GlobalCache.ProxyConfiguration = new ProxyConfiguration();
            if (MessageHubSuite.CurrentSuite == null) MessageHubSuite.CreateNewSuite();
            try
            {
                SocketCommunicationWrapper.ServicePort = ((IPEndPoint)hub.LocalEndpoint).Port;
                MessageHubSuite.CurrentSuite.StartSocket();
                test(hub);
            }
            finally
            {
                MessageHubSuite.CreateNewSuite(); // stops this test's socket
                SocketCommunicationWrapper.ServicePort = port;
                hub.Stop();
            }
        }

        [Fact]
        public void InboundFrames_DecryptedAndParsedByType()
        {
            var occupy = (MobileUserOccupyMessage)new SocketMessagePackage(Frame(Occupy(1042, "Pat"))).BaseSocketMessage;
            Assert.Equal(new object[] { 1042, "Pat", "a@example.com", "t", "http://s/sync", "EvtaZo" },
                new object[] { occupy.MobileUserId, occupy.MobileUserName, occupy.Account, occupy.Token, occupy.SyncApi, occupy.Product });
            // A type without a message class is left unparsed and raises nothing.
            Assert.Null(new SocketMessagePackage(Frame("{\"type\":205}")).BaseSocketMessage);
        }

        [Fact]
        public void HubFrames_TwoInOneWriteAndOneSplitAcrossWrites_AllArrive()
        {
            var seen = new List<int>();
            Action<NotificationMessage> onArrived = m =>
            {
                if (m.NotificationType == NotificationTypes.MobileUserOccupy) lock (seen) seen.Add(((MobileUserOccupyMessage)m.Data).MobileUserId);
            };
            WithHub(hub =>
            {
                MessageHubSuite.CurrentSuite.NotificationArrived += onArrived;
                using (var pc = hub.AcceptTcpClient())
                {
                    var stream = pc.GetStream();
                    var two = Frame(Occupy(901)).Concat(Frame(Occupy(902))).ToArray();
                    stream.Write(two, 0, two.Length);
                    // Larger than the 10240-byte receive buffer, and sent in two parts.
                    var big = Frame(Occupy(903, new string('n', 12000)));
                    stream.Write(big, 0, 100);
                    Thread.Sleep(300);
                    stream.Write(big, 100, big.Length - 100);
                    for (var i = 0; i < 100 && seen.Count < 3; i++) Thread.Sleep(100);
                }
            });
            MessageHubSuite.CurrentSuite.NotificationArrived -= onArrived;
            lock (seen) Assert.Equal(new[] { 901, 902, 903 }, seen.OrderBy(x => x));
        }

        [Fact]
        public void HubClosesConnection_PcReconnectsAndReportsScannerAgain()
        {
            GlobalCache.CurrentScannerId = "RECONNECT-1";
            WithHub(hub =>
            {
                MessageHubSuite.CurrentSuite.SendSocketAsync(new SocketMessagePackage(new PcInitInfo { ScannerId = "RECONNECT-1" }));
                using (var first = hub.AcceptTcpClient())
                {
                    first.ReceiveTimeout = 10000;
                    Assert.Contains("\"sid\":\"RECONNECT-1\"", ReadPcFrame(first.GetStream()));
                }
                using (var second = hub.AcceptTcpClient())
                {
                    second.ReceiveTimeout = 10000;
                    Assert.Contains("\"sid\":\"RECONNECT-1\"", ReadPcFrame(second.GetStream()));
                }
            });
        }
    }
}
