using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using ScanSnapScanner;
using Xunit;

namespace EvtaZo.Tests.Scanner
{
    /// <summary>The scanner helper as Cli joins it, with the ScanSnap Home stand-in installed and a client connected.</summary>
    public class ScannerFixture : IDisposable
    {
        public readonly ScanSnapScanner.Scanner Scanner;
        public readonly ScannerUserAdapterManager Manager;
        public readonly TcpClient Client = new TcpClient();

        public ScannerFixture()
        {
            ScannerHost.Run("ScanSnapHome.exe", "install");
            ScannerHost.Run("ScanSnapScanner.exe", "setup");
            Scanner = new ScanSnapScanner.Scanner();
            Manager = new ScannerUserAdapterManager(Scanner);
            Manager.Start();
            Client.Connect("127.0.0.1", 10843);
            Client.ReceiveTimeout = 20000;
        }

        public void Dispose()
        {
            Client.Close();
            Manager.Stop();
            Scanner.Dispose();
        }
    }

    public class ScannerJobTests : IClassFixture<ScannerFixture>
    {
        const string Pfu = @"SOFTWARE\Wow6432Node\PFU";
        readonly NetworkStream stream;

        public ScannerJobTests(ScannerFixture fixture)
        {
            stream = fixture.Client.GetStream();
        }

        [Fact]
        public void Setup_RegistersWithHost_CleanupRemoves()
        {
            ScannerHost.Run("ScanSnapScanner.exe", "setup");
            using (var extension = Registry.LocalMachine.OpenSubKey(Pfu + @"\ScanSnap Extension\WellaFen ScanSnapScanner"))
            using (var version = Registry.LocalMachine.OpenSubKey(Pfu + @"\ScanSnap Software\WellaFen ScanSnapScanner"))
            {
                Assert.Equal(Path.Combine(ScannerHost.BinDir, "ScanSnapScannerImageReceiver.exe"), Path.GetFullPath((string)extension.GetValue("")));
                Assert.Equal("0.1.0", version.GetValue("Version"));
            }

            ScannerHost.Run("ScanSnapScanner.exe", "cleanup");
            Assert.Null(Registry.LocalMachine.OpenSubKey(Pfu + @"\ScanSnap Extension\WellaFen ScanSnapScanner"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Pfu + @"\ScanSnap Software\WellaFen ScanSnapScanner"));
            ScannerHost.Run("ScanSnapScanner.exe", "setup");
        }

        [Fact]
        public void StartScan_HostScansFeed_ClientGetsCachedCopies()
        {
            var feed = ScannerHost.EmptyFeed();
            ScannerHost.WriteCard(feed, "card1-front.jpg");
            ScannerHost.WriteCard(feed, "card1-back.jpg");
            var scanned = Path.Combine(Path.GetDirectoryName(feed), "Scanned");
            var earlierScans = Directory.Exists(scanned) ? Directory.GetDirectories(scanned) : new string[0];

            foreach (var other in new[] { "no xml", "<message/>" }) // not requests: passed over, the channel goes on serving
            {
                var frame = ScannerHost.Frame(Encoding.UTF8.GetBytes(other));
                stream.Write(frame, 0, frame.Length);
            }
            ScannerHost.Send(stream, "start scan");

            Assert.Equal("scan begin", ScannerHost.Receive(stream).SelectSingleNode("/message/type").InnerText);
            var images = ScannerHost.Receive(stream);
            Assert.Equal("scanned images", images.SelectSingleNode("/message/type").InnerText);
            var files = images.SelectNodes("/message/imgFileList/imgfile").Cast<System.Xml.XmlNode>().Select(n => n.InnerText).ToArray();
            Assert.Equal(2, files.Length);
            Assert.All(files, f => Assert.Contains("ScannedImageCache", f));
            Assert.All(files, f => Assert.True(File.Exists(f)));
            Assert.Equal("scan end", ScannerHost.Receive(stream).SelectSingleNode("/message/type").InnerText);
            Assert.Empty(Directory.GetFiles(feed));
            // the host's own image files of this scan are deleted once cached
            Assert.Empty(Directory.GetFiles(Directory.GetDirectories(scanned).Except(earlierScans).Single(), "*.jpg"));
        }

        [Fact]
        public void StartScan_ScannerUnplugged_ClientGetsErrorThenResumeAndEndOnConnect()
        {
            ScannerHost.Run("ScanSnapHome.exe", "disconnect");
            try
            {
                ScannerHost.Send(stream, "start scan");
                Assert.Equal("scan error", ScannerHost.Receive(stream).SelectSingleNode("/message/type").InnerText);
            }
            finally
            {
                ScannerHost.Run("ScanSnapHome.exe", "connect");
            }
            Assert.Equal("scan error resume", ScannerHost.Receive(stream).SelectSingleNode("/message/type").InnerText);
            Assert.Equal("scan end", ScannerHost.Receive(stream).SelectSingleNode("/message/type").InnerText);
        }

        [Fact]
        public void JpgPairDroppedInWatchedFolder_ReachesClient()
        {
            var watched = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WellaFen ScanSnapScanner", "ScannedImages");
            var front = ScannerHost.WriteCard(watched, Guid.NewGuid() + ".jpg");
            System.Threading.Thread.Sleep(300); // the back follows the front, within the second that pairs them
            var back = ScannerHost.WriteCard(watched, Guid.NewGuid() + ".jpg");

            var images = ScannerHost.Receive(stream);
            Assert.Equal("scanned images", images.SelectSingleNode("/message/type").InnerText);
            Assert.Equal(new[] { front, back }, images.SelectNodes("/message/imgFileList/imgfile").Cast<System.Xml.XmlNode>().Select(n => n.InnerText).ToArray());
        }
    }

    public class ScannerWithoutHostTests
    {
        [Fact]
        public void HostNotInstalled_ShowsMessageAndKeepsServing()
        {
            ScannerHost.Run("ScanSnapHome.exe", "uninstall");
            try
            {
                var output = ScannerHost.Run("ScanSnapScanner.exe", "", "x\n");
                Assert.Contains("WellaFen ScanSnapScanner: ScanSnap Home is not installed.", output);
                Assert.Contains("ScanSnapScanner Started", output);
            }
            finally
            {
                ScannerHost.Run("ScanSnapHome.exe", "install");
            }
        }
    }
}
