using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using EvtaZo.Tests.Scanner;
using ScanSnapScanner;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.Connections;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol;
using WellaFen.EvtaZo.Business.MainApplication.Manage.RemoteService;
using WellaFen.EvtaZo.Business.MainApplication.Manage.ScannerCommunicate;
using WellaFen.EvtaZo.Business.MainApplication.UI.Enum;
using WellaFen.Tianshu.WebService;
using Xunit;

namespace EvtaZo.Tests.Desktop
{
    /// <summary>ScanSnap Home and 004 scan a card; 001's adapter and scan intake store it for the paired user.</summary>
    [Collection("Cloud")]
    public class ScanIntakeTests : IDisposable
    {
        readonly CloudFixture cloud;
        readonly ScanSnapScanner.Scanner scanner;
        readonly ScannerUserAdapterManager manager;
        readonly List<NotificationTypes> seen = new List<NotificationTypes>();

        public ScanIntakeTests(CloudFixture cloud)
        {
            this.cloud = cloud;
            ScannerHost.Run("ScanSnapHome.exe", "install");
            ScannerHost.Run("ScanSnapScanner.exe", "setup");
            scanner = new ScanSnapScanner.Scanner();
            manager = new ScannerUserAdapterManager(scanner);
            manager.Start();
            if (MessageHubSuite.CurrentSuite == null) MessageHubSuite.CreateNewSuite();
            MessageHubSuite.CurrentSuite.NotificationArrived += Seen;
            ScanSnapHomeAdapter.Inst.Start();
        }

        void Seen(NotificationMessage m)
        {
            lock (seen) seen.Add(m.NotificationType);
        }

        HashSet<NotificationTypes> Seen()
        {
            lock (seen) return new HashSet<NotificationTypes>(seen);
        }

        [Fact]
        public void ScanCard_PairStoredEncryptedForUserAndQueued()
        {
            var user = Paired(cloud);
            // as the walkthrough and the main window set them
            GlobalCache.CurrentScanner = ScannerType.ScanSnap;
            GlobalCache.ScanMode = ScanMode.TwoSide;
            GlobalCache.FrontLanguage = "ja-jp";
            GlobalCache.SelectedTag = "7";
            var feed = ScannerHost.EmptyFeed();
            var pages = new[] { Card(Path.Combine(feed, "1.jpg"), 640), Card(Path.Combine(feed, "2.jpg"), 320) };

            ScannerHost.Run("ScanSnapHome.exe", "scan");

            ImageSender sender = null;
            for (var i = 0; i < 100 && (sender == null || sender.TotalCount == 0); i++, Thread.Sleep(200))
                sender = ImageDistribution.Instance.GetImageSender(user.Id);
            Assert.Equal(1, sender.TotalCount);
            var card = new UserDbHelper().Get<ImageTagVersion>("SELECT * FROM imagetagversion WHERE mobileuserid='" + user.Id + "'").Single();
            Assert.Equal(new[] { GlobalCache.CurrentMobileUserSession.Id, "1", "7", "ja-jp" }, new[] { card.SessionId, card.ScanMode, card.TagId, card.FrontLanguage });
            var stored = new[] { card.FrontImagePath, card.BackImagePath }.Select(p => DataEncryptUtility.DecryptBytes(File.ReadAllBytes(p), card.Id));
            Assert.Equal(pages.OrderBy(p => p.Length), stored.OrderBy(p => p.Length));
            var expected = new HashSet<NotificationTypes> { NotificationTypes.ScannerScanning, NotificationTypes.ScannerWaitScanning, NotificationTypes.ScannedFileCreated };
            for (var i = 0; i < 50 && !expected.IsSubsetOf(Seen()); i++) Thread.Sleep(100);
            Assert.Subset(Seen(), expected);
        }

        /// <summary>A JPEG card image of the given width.</summary>
        internal static byte[] Card(string path, int width)
        {
            using (var bitmap = new Bitmap(width, width * 5 / 8))
            {
                using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.SteelBlue);
                bitmap.Save(path, ImageFormat.Jpeg);
            }
            return File.ReadAllBytes(path);
        }

        /// <summary>A new account of the stand-in pairs as the phone's occupy message does; returns the user once stored.</summary>
        internal static MobileUser Paired(CloudFixture cloud)
        {
            var email = Guid.NewGuid().ToString("N") + "@example.com";
            var uid = Regex.Match(cloud.Post("admin/account?email=" + email + "&password=pw"), "\"Uid\":\"(\\d+)\"").Groups[1].Value;
            var login = new ApiLogin(email, uid, LoginType.EMail, "pw", "pc", "test", "test");
            login.Send();
            if (MessageHubSuite.CurrentSuite == null) MessageHubSuite.CreateNewSuite();
            MessageHubSuite.CurrentSuite.RaiseNotification(new NotificationMessage
            {
                NotificationType = NotificationTypes.MobileUserOccupy,
                Data = new MobileUserOccupyMessage { MobileUserId = int.Parse(uid), Account = email, Token = login.Token, SyncApi = CloudFixture.Http + "sync", Product = "EvtaZo" }
            });
            for (var i = 0; i < 100 && (GlobalCache.CurrentMobileUserSession == null || GlobalCache.CurrentMobileUserSession.MobileUserId != uid); i++) Thread.Sleep(100);
            Assert.Equal(uid, GlobalCache.CurrentMobileUserSession.MobileUserId);
            return GlobalCache.CurrentMobileUser;
        }

        public void Dispose()
        {
            ScanSnapHomeAdapter.Inst.Stop();
            MessageHubSuite.CurrentSuite.NotificationArrived -= Seen;
            manager.Stop();
            scanner.Dispose();
        }
    }
}
