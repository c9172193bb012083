using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EvtaZo.Tests.Scanner;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.Connections;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol;
using Xunit;

namespace EvtaZo.Tests.Desktop
{
    /// <summary>
    /// Starts the cloud stand-in (HTTP 127.0.0.1:18080, message hub 127.0.0.1:18081) with a fresh data folder,
    /// points the app's message hub at it, and creates the app's databases anew as App does at start.
    /// </summary>
    public class CloudFixture : IDisposable
    {
        public const string Http = "http://127.0.0.1:18080/";
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "CloudStandIn-" + Guid.NewGuid().ToString("N"));
        readonly Process server;

        public CloudFixture()
        {
            server = ScannerHost.Start("CloudStandIn.exe", "--http-port 18080 --hub-port 18081 --data \"" + DataDir + "\"");
            server.BeginErrorReadLine(); // drained, so its error lines never fill the pipe
            try
            {
                Assert.StartsWith("CloudStandIn:", server.StandardOutput.ReadLine()); // its start line, once it listens

                // the app's local data starts empty, as on a new machine
                var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorforScanners");
                if (Directory.Exists(appData))
                {
                    Directory.Delete(appData, true);
                }
                SocketCommunicationWrapper.ServiceIp = "127.0.0.1";
                SocketCommunicationWrapper.ServicePort = 18081;
                new SystemDbHelper().InitDb();
                UserDbHelper.CurrentUserID = "CCBSIMAGE";
                new UserDbHelper().InitDb();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>POSTs to the stand-in's admin calls; returns its JSON answer.</summary>
        public string Post(string pathAndQuery, byte[] body = null)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
                return Encoding.UTF8.GetString(client.UploadData(Http + pathAndQuery, body ?? new byte[0]));
            }
        }

        public string State()
        {
            using (var client = new WebClient())
            {
                return client.DownloadString(Http + "admin/state");
            }
        }

        /// <summary>Waits until the stand-in's state holds the text.</summary>
        public string WaitForState(string text, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            string state;
            while (!(state = State()).Contains(text) && DateTime.Now < until)
            {
                Thread.Sleep(200);
            }
            Assert.Contains(text, state);
            return state;
        }

        public void Dispose()
        {
            if (!server.HasExited)
            {
                server.Kill();
            }
            server.WaitForExit();
        }
    }

    [CollectionDefinition("Cloud")]
    public class CloudCollection : ICollectionFixture<CloudFixture>
    {
    }
}
