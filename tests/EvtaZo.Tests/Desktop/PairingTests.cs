using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.Connections;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;
using WellaFen.EvtaZo.Business.MainApplication.Manage.AccountOperation;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol;
using Xunit;

namespace EvtaZo.Tests.Desktop
{
    /// <summary>The phone (the stand-in's /phone calls) pairs with and releases the PC over the message hub.</summary>
    [Collection("Cloud")]
    public class PairingTests : IDisposable
    {
        readonly CloudFixture cloud;
        readonly List<NotificationMessage> seen = new List<NotificationMessage>();
        readonly string scanner = "PAIR-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        readonly string email;

        public PairingTests(CloudFixture cloud)
        {
            this.cloud = cloud;
            email = scanner + "@example.com";
            // As App and DesktopMainWindow.InitNetwork set the hub up.
            if (GlobalCache.ProxyConfiguration == null) GlobalCache.ProxyConfiguration = new ProxyConfiguration();
            if (MessageHubSuite.CurrentSuite == null) MessageHubSuite.CreateNewSuite();
            MessageHubSuite.CurrentSuite.NotificationArrived += Seen;
            GlobalCache.CurrentScannerId = scanner;
            MessageHubSuite.CurrentSuite.StartSocket();
            MessageHubSuite.CurrentSuite.SendSocketAsync(new SocketMessagePackage(new PcInitInfo { ScannerId = scanner }));
            cloud.WaitForState(scanner);
            cloud.Post("admin/account?email=" + email + "&password=pw&name=Pat&tags=red,blue");
        }

        void Seen(NotificationMessage m)
        {
            lock (seen) seen.Add(m);
        }

        NotificationMessage WaitFor(NotificationTypes type)
        {
            for (var i = 0; i < 200; i++, Thread.Sleep(100))
                lock (seen)
                    if (seen.Any(m => m.NotificationType == type)) return seen.First(m => m.NotificationType == type);
            throw new TimeoutException(type.ToString());
        }

        MobileUserSession Paired(string account = null)
        {
            var phoneToken = cloud.Post("phone/occupy?scannerId=" + scanner + "&user=" + (account ?? email));
            WaitFor(NotificationTypes.MobileUserOccupy);
            var user = GlobalCache.CurrentMobileUser;
            Assert.Equal(account ?? email, user.Email);
            Assert.DoesNotContain(user.Token, phoneToken); // the exchanged token
            Assert.Equal(2, user.Tags.Count);
            return GlobalCache.CurrentMobileUserSession;
        }

        /// <summary>Waits for the PC's SimpleEventNotify of that event type at the hub.</summary>
        void PhoneHears(int eventType)
        {
            cloud.WaitForState(scanner + "\",\"json\":\"{\\\"type\\\":105,\\\"event_type\\\":" + eventType + "}");
        }

        /// <summary>The release stamps the logout time, clears the user and tells the phone (event 5).</summary>
        void AssertReleased(MobileUserSession session)
        {
            for (var i = 0; i < 100 && GlobalCache.CurrentMobileUser != null; i++) Thread.Sleep(100);
            Assert.Null(GlobalCache.CurrentMobileUserSession);
            var stored = new UserDbHelper().Get<MobileUserSession>("select * from mobileusersession where id='" + session.Id + "'").Single();
            Assert.True(stored.LogOutTime >= stored.LogInTime);
            PhoneHears(5);
        }

        [Fact]
        public void PhoneOccupyThenRelease_UserPairedWithFoldersAndTags_ThenReleased()
        {
            var session = Paired();
            Assert.Equal(CloudFixture.Http + "sync/upload_proscons_file", session.SyncApi);
            Assert.Contains("\"Folders\":[\"EvtaZo_Image\",\"EvtaZo\"]", cloud.State());
            Assert.Single(new UserDbHelper().Get<MobileUser>("select * from mobileuser where email='" + email + "'"));

            // The same user again keeps the session and hears event 3.
            cloud.Post("phone/occupy?scannerId=" + scanner + "&user=" + email);
            PhoneHears(3);
            Assert.Same(session, GlobalCache.CurrentMobileUserSession);

            cloud.Post("phone/release?scannerId=" + scanner + "&user=" + email);
            WaitFor(NotificationTypes.MobileUserReleaseOccupy);
            AssertReleased(session);
        }

        [Fact]
        public void BusinessPhoneOccupy_TagsFromTokenCheckTagApi_BatchUploadPath()
        {
            var corp = "corp-" + email;
            cloud.Post("admin/account?email=" + corp + "&password=pw&corp=1&tags=red,blue");
            var session = Paired(corp);
            Assert.Equal(CloudFixture.Http + "corpsync/batchupload_scanner_file", session.SyncApi);
        }

        [Fact]
        public void IdlePairedUser_TimerTick_ReleasedAsAutoLogout()
        {
            MobileAutoReleaseHandler.StartWatch();
            var session = Paired();
            Thread.Sleep(200); // the occupy reaches the handler's activity stamp after this test's own subscriber
            var tick = typeof(MobileAutoReleaseHandler).GetMethod("timer_Tick", BindingFlags.NonPublic | BindingFlags.Static);
            tick.Invoke(null, new object[] { null, EventArgs.Empty });
            Thread.Sleep(500);
            lock (seen) Assert.DoesNotContain(seen, m => m.NotificationType == NotificationTypes.MobileUserReleaseOccupy);

            typeof(MobileAutoReleaseHandler).GetField("lastMobileOperationTime", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, DateTime.Now.AddMinutes(-1));
            tick.Invoke(null, new object[] { null, EventArgs.Empty });
            Assert.Equal("AutoLogout", WaitFor(NotificationTypes.MobileUserReleaseOccupy).Data);
            AssertReleased(session);
        }

        public void Dispose()
        {
            MessageHubSuite.CurrentSuite.NotificationArrived -= Seen;
            MessageHubSuite.CreateNewSuite(); // stops this test's socket
            GlobalCache.CurrentMobileUser = null;
            GlobalCache.CurrentMobileUserSession = null;
        }
    }
}
