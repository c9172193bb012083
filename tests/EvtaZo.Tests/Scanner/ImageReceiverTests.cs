using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using ScanSnapScanner;
using Xunit;

namespace EvtaZo.Tests.Scanner
{
    public class ImageReceiverTests
    {
        static string WriteIni(params string[] lines)
        {
            var ini = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            File.WriteAllLines(ini, lines);
            return ini;
        }

        [Fact]
        public void ReceiverProgram_HandsIniPathOn_AdapterListsItsFiles()
        {
            var adapter = new ScannedImageReceiverAdapter();
            string[] received = null;
            var done = new ManualResetEventSlim();
            adapter.Received += files => { received = files; done.Set(); };
            adapter.Start();
            try
            {
                var ini = WriteIni("[FILES]", "FileCount=2", @"File1=/scans/a b.jpg", "File2=/scans/c.jpg");
                ScannerHost.Run("ScanSnapScannerImageReceiver.exe", "\"" + ini + "\"");
                Assert.True(done.Wait(10000));
                Assert.Equal(new[] { "/scans/a b.jpg", "/scans/c.jpg" }, received);
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void ReceiverProgram_NoReceiver_ShowsMessageBox()
        {
            var output = ScannerHost.Run("ScanSnapScannerImageReceiver.exe", "/tmp/none.ini");
            Assert.Contains("ScanSnapScannerImageReceiver: ", output);
        }

        [Fact]
        public void Adapter_NegativeOrOversizedLength_ClosesWithoutReceiving()
        {
            var adapter = new ScannedImageReceiverAdapter();
            var received = false;
            adapter.Received += files => received = true;
            adapter.Start();
            try
            {
                foreach (var length in new[] { -1, 32767 * 3 + 1 })
                {
                    using (var client = new TcpClient("127.0.0.1", 10844))
                    {
                        var head = ScannerHost.Frame(new byte[0]);
                        head[0] = (byte)(length >> 24); head[1] = (byte)(length >> 16); head[2] = (byte)(length >> 8); head[3] = (byte)length;
                        client.GetStream().Write(head, 0, 4);
                        client.ReceiveTimeout = 5000;
                        Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
                    }
                }
                Assert.False(received);
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void IniFileList_ReadsFilesSectionByCountInOrder()
        {
            var getFileNames = typeof(ScannedImageReceiverAdapter).GetMethod("GetFileNames", BindingFlags.NonPublic | BindingFlags.Static);
            Func<string, string[]> list = ini => (string[])getFileNames.Invoke(null, new object[] { ini });

            // FileCount decides: keys beyond it are left out, keys missing below it come back empty
            Assert.Equal(new[] { "/x/1.jpg", "/x/2.jpg" },
                list(WriteIni("[OTHER]", "File1=/y.jpg", "[FILES]", "FileCount=2", "File2=/x/2.jpg", "File1=/x/1.jpg", "File3=/x/3.jpg")));
            Assert.Equal(new[] { "" }, list(WriteIni("[FILES]", "FileCount=1")));
            Assert.Empty(list(WriteIni("[FILES]", "File1=/x/1.jpg")));
        }

        [Fact]
        public void GetPort_ReadsOnlyAMatchingFirstLine()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            var exe = Path.Combine(dir, "ScanSnapScannerImageReceiver.exe");
            File.Copy(Path.Combine(ScannerHost.BinDir, "ScanSnapScannerImageReceiver.exe"), exe);
            var getPort = Assembly.LoadFile(exe).GetType("ScanSnapScannerImageReceiver.Program").GetMethod("GetPort", BindingFlags.NonPublic | BindingFlags.Static);
            var config = Path.Combine(dir, "ScanSnapScanner.config");

            File.WriteAllText(config, "  image_receiver_listen_port = 4321 \nother=1\n");
            Assert.Equal(4321, getPort.Invoke(null, null));
            File.WriteAllText(config, "# ports\nimage_receiver_listen_port=4321\n");
            Assert.Equal(0, getPort.Invoke(null, null));
            File.WriteAllText(config, "image_receiver_listen_port=43x21\n");
            Assert.Equal(0, getPort.Invoke(null, null));
        }
    }

    public class ChannelFramingTests
    {
        [Fact]
        public void Channel_ReassemblesSplitLengthAndLargeBody_ClosesOnNegativeLength()
        {
            var listener = new ScanSnapScanner.TcpListener { Port = 10845 };
            byte[] message = null;
            var received = new ManualResetEventSlim();
            var closed = new ManualResetEventSlim();
            listener.Accepted += channel =>
            {
                channel.ReceivedMessage += (c, body) => { message = body; received.Set(); };
                channel.Closed += c => closed.Set();
            };
            listener.Start();
            try
            {
                using (var client = new TcpClient("127.0.0.1", 10845))
                {
                    var stream = client.GetStream();
                    var body = new byte[200000];
                    new Random(1).NextBytes(body);
                    var frame = ScannerHost.Frame(body);
                    Thread.Sleep(200);
                    stream.Write(frame, 0, 2);
                    Thread.Sleep(200);
                    stream.Write(frame, 2, 70000);
                    Thread.Sleep(200);
                    stream.Write(frame, 70002, frame.Length - 70002);
                    Assert.True(received.Wait(10000));
                    Assert.Equal(body, message);

                    stream.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, 0, 4);
                    Assert.True(closed.Wait(10000));
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
