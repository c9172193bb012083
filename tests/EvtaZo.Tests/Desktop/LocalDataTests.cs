using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.Connections;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.DAO;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;
using Xunit;

namespace EvtaZo.Tests.Desktop
{
    // In the Cloud collection for its DB set-up and so that nothing else touches the shared DbVersion meanwhile.
    [Collection("Cloud")]
    public class LocalDataTests
    {
        [Fact]
        public void InitDb_UserDbOfOlderVersion_IsMigratedAndTakesCurrentRows()
        {
            var name = "Old" + Guid.NewGuid().ToString("N");
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorforScanners", name + ".db3");
            using (var old = new SQLiteConnection("Data Source=" + file))
            {
                old.Open();
                new SQLiteCommand(@"Create Table 'imagetagversion' ('id' varchar(36) primary key not null,'frontimagepath' varchar(100) not null,'frontthumbnail' blob not null,'backimagepath' varchar(100) ,'backthumbnail' blob ,'createdtime' datetime not null,'upload' tinyint not null,'mobileuserid' varchar(36) not null,'scanmode' varchar(2) not null,'tagid' varchar(50) not null,'sessionid' varchar(36) not null);
                    CREATE INDEX index_upload ON imagetagversion(upload);
                    CREATE TABLE 'UserLoginRecordFirstVersion' ('id' varchar(100) primary key,'UserName' varchar(100),'Password' varchar(100),'NeedShow' tinyint not null,'LastLoginTime' datetime);
                    INSERT INTO imagetagversion VALUES ('old', 'a.enbak', x'00', 'b.enbak', x'00', '2020-01-01 00:00:00', 0, 'u1', '3', '', 's1');", old).ExecuteNonQuery();
            }
            SystemConfigurationCache.SetValue(SystemConfigurationKeys.DbVersion, "2.4.2.0");

            var saved = UserDbHelper.CurrentUserID;
            UserDbHelper.CurrentUserID = name;
            var db = new UserDbHelper();
            UserDbHelper.CurrentUserID = saved;
            db.InitDb();

            Assert.Equal("2.4.3.1", SystemConfigurationCache.GetValue(SystemConfigurationKeys.DbVersion));
            db.AddOrUpdate(new ImageTagVersion { Id = "new", FrontImagePath = "c.enbak", FrontThumbnail = new byte[1], CreatedTime = DateTime.Now, MobileUserId = "u1", ScanMode = "3", TagId = "", FrontLanguage = "ja-JP", SessionId = "s2" });
            db.AddOrUpdate(new UserLoginRecordFirstVersion { Id = "a@b.example", UserName = "a@b.example", LastLoginTime = DateTime.Now, RememberPassword = true, LoginType = 1, NeedShow = true });
            Assert.Equal(new[] { null, "ja-JP" }, db.Get<ImageTagVersion>("select * from imagetagversion order by createdtime").Select(i => i.FrontLanguage));
            var login = db.Get<UserLoginRecordFirstVersion>("select * from UserLoginRecordFirstVersion").Single();
            Assert.True(login.RememberPassword);
            Assert.Equal(1, login.LoginType);
            Assert.Empty(db.Get<MobileUserSession>("select * from mobileusersession"));
            db.Dispose();
            File.Delete(file);
        }

        [Fact]
        public void ProxySavedAsSetProxyWindowDoes_ReadsBackDecryptedAsAppReadsIt()
        {
            var proxy = new ProxyConfiguration { Id = 0, ProxyType = (int)ProxyType.HttpOrHttps, HttpAddress = "proxy.corp.local", HttpPort = 8080, HttpUserName = "山田", HttpPassword = "p@ss wörd", SocksAddress = "", SocksUserName = "", SocksPassword = "" };
            DataEncryptUtility.EncryptConfiguration(proxy);
            new SystemDbHelper().AddOrUpdate(proxy);

            var row = new SystemDbHelper().Get<ProxyConfiguration>("select * from ProxyConfiguration")[0];
            Assert.NotEqual("p@ss wörd", row.HttpPassword);
            DataEncryptUtility.DecryptConfiguration(row);
            Assert.Equal(new object[] { 1, "proxy.corp.local", 8080, "山田", "p@ss wörd", "", "" },
                new object[] { row.ProxyType, row.HttpAddress, row.HttpPort, row.HttpUserName, row.HttpPassword, row.SocksAddress, row.SocksPassword });
        }

        [Fact]
        public void EncryptDecrypt_RoundTripsTextAndBytesOfEveryLength()
        {
            const string key = "front_20201231.jpg_back_20201231.jpg";
            Assert.Equal("名刺 card ✓", DataEncryptUtility.DecryptStringToString(DataEncryptUtility.EncryptStringToString("名刺 card ✓", key), key));
            Assert.NotEqual("secret", DataEncryptUtility.DecryptStringToString(DataEncryptUtility.EncryptStringToString("secret", key), "another key"));
            foreach (var length in new[] { 16, 17, 70000 })
            {
                var bytes = Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();
                Assert.Equal(bytes, DataEncryptUtility.DecryptBytes(DataEncryptUtility.EncryptBytes(bytes, key), key));
            }
        }
    }
}
