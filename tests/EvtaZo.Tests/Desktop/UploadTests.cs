using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.Connections;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;
using WellaFen.EvtaZo.Business.MainApplication.Manage.RemoteService;
using Xunit;

namespace EvtaZo.Tests.Desktop
{
    /// <summary>ImageDistribution and ImageSender upload a paired user's pending cards to the cloud stand-in.</summary>
    [Collection("Cloud")]
    public class UploadTests
    {
        readonly CloudFixture cloud;

        public UploadTests(CloudFixture cloud)
        {
            this.cloud = cloud;
        }

        [Fact]
        public void PendingCard_ResumedAfterRestart_UploadedAndCounted()
        {
            var user = ScanIntakeTests.Paired(cloud);
            var card = Pending(user, "ko-kr");

            ImageDistribution.Instance.UploadOldImage();

            Assert.Equal(1, Stored(card).Upload);
            cloud.WaitForState("\"uid\":\"" + user.Id + "\",\"vcf_id\"");
            Assert.Equal(1, new UserDbHelper().Get<MobileUserSession>("SELECT * FROM mobileusersession WHERE id='" + card.SessionId + "'").Single().ImageCount);

            // A card that can't be decrypted stays pending without holding up the ones behind it; a front-only card is sent.
            var broken = Pending(user, "ko-kr");
            File.WriteAllBytes(broken.FrontImagePath, new byte[16]);
            var frontOnly = Pending(user, "ko-kr", false);
            var next = Pending(user, "ko-kr");
            foreach (var c in new[] { broken, frontOnly, next }) ImageDistribution.Instance.AddNewImage(c);
            Assert.Equal(1, Stored(next).Upload);
            Assert.Equal(3, Regex.Matches(cloud.State(), "\"uid\":\"" + user.Id + "\",\"vcf_id\"").Count);
            Assert.Equal(0, Stored(broken, 0).Upload);
        }

        [Fact]
        public void UploadFails_406DropsCard_OtherErrorRetriedUntilServed()
        {
            var expired = ScanIntakeTests.Paired(cloud);
            var dropped = Pending(expired, "en-us");
            new UserDbHelper().ExecuteSql("UPDATE mobileuser SET token='expired' WHERE id='" + expired.Id + "'");
            var user = ScanIntakeTests.Paired(cloud);
            var retried = Pending(user, "en-us");
            var orphan = Pending(user, "en-us");
            orphan.SessionId = "missing"; // no session row: retried, not fatal
            var syncApi = GlobalCache.CurrentMobileUserSession.SyncApi;
            new UserDbHelper().ExecuteSql("UPDATE mobileusersession SET syncapi='" + CloudFixture.Http + "sync/unserved' WHERE id='" + retried.SessionId + "'");

            ImageDistribution.Instance.AddNewImage(dropped);
            ImageDistribution.Instance.AddNewImage(retried);
            ImageDistribution.Instance.AddNewImage(orphan);

            Assert.Equal(1, Stored(dropped).Upload);
            Thread.Sleep(1000);
            Assert.Equal(0, Stored(retried, 0).Upload);
            new UserDbHelper().ExecuteSql("UPDATE mobileusersession SET syncapi='" + syncApi + "' WHERE id='" + retried.SessionId + "'");
            Assert.Equal(1, Stored(retried).Upload);
            Thread.Sleep(1000);
            orphan.SessionId = retried.SessionId;
            Assert.Equal(1, Stored(orphan).Upload);
            Assert.Contains("\"uid\":\"" + user.Id + "\",\"vcf_id\"", cloud.State());
            Assert.DoesNotContain("\"uid\":\"" + expired.Id + "\",\"vcf_id\"", cloud.State());
        }

        /// <summary>A scanned card as ScanTaskHandler stores it for the paired user: encrypted images and a pending row.</summary>
        static ImageTagVersion Pending(MobileUser user, string language, bool back = true)
        {
            var id = Guid.NewGuid().ToString("N");
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorforScanners", "Images");
            Directory.CreateDirectory(dir);
            Func<string, string> side = name =>
            {
                var path = Path.Combine(dir, id + name + ".enbak");
                File.WriteAllBytes(path, DataEncryptUtility.EncryptBytes(ScanIntakeTests.Card(path + ".jpg", 640), id));
                File.Delete(path + ".jpg");
                return path;
            };
            var card = new ImageTagVersion
            {
                Id = id, FrontImagePath = side("f"), FrontThumbnail = new byte[1], BackImagePath = back ? side("b") : "", BackThumbnail = new byte[1],
                CreatedTime = DateTime.Now, MobileUserId = user.Id, SessionId = GlobalCache.CurrentMobileUserSession.Id, ScanMode = "1", TagId = "", FrontLanguage = language
            };
            new UserDbHelper().AddOrUpdate(card);
            return card;
        }

        /// <summary>The card's row once its upload flag is as expected, or after 20 seconds.</summary>
        static ImageTagVersion Stored(ImageTagVersion card, int upload = 1)
        {
            ImageTagVersion row = null;
            for (var i = 0; i < 100 && (row == null || row.Upload != upload); i++, Thread.Sleep(200))
                row = new UserDbHelper().Get<ImageTagVersion>("SELECT * FROM imagetagversion WHERE id='" + card.Id + "'").Single();
            return row;
        }
    }
}
