using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Manage.AccountOperation;
using WellaFen.Tianshu.WebService.SyncAPIs;
using Xunit;

namespace EvtaZo.Tests.Desktop
{
    [Collection("Cloud")]
    public class FeedbackTests
    {
        readonly CloudFixture cloud;

        public FeedbackTests(CloudFixture cloud)
        {
            this.cloud = cloud;
        }

        [Fact]
        public void FeedbackAndBugReport_UserTextAndCompressedLogReachTheService()
        {
            // As FeedbackWindow sends it: the user's reason in the description, its e-mail address as typed.
            var id = XGuid.GetOne();
            var description = "id : " + id + ";\nEmail : ann+scans@example.com;\nReason : Q&A cards #2 jam, 50% of them;\n";
            new ApiFeedBack(id, "ann+scans@example.com", string.Empty, description, "EvtaZo Connector for Scanners_FeedBack",
                "EvtaZo Connector for Scanners", "1.0.0.0", "PC").Send();
            var feedback = Events(cloud.WaitForState(id)).Single(e => (string)e.Element("id") == id);
            Assert.Equal(description, (string)feedback.Element("content"));
            Assert.Equal("ann+scans@example.com", (string)feedback.Element("email"));

            // The log, zlib-compressed as the service inflates it, under an id of the handler's own.
            var marker = "bug report " + id;
            Logger.WriteInfo(null, marker);
            Assert.True(SpinWait.SpinUntil(() => ReadShared(Logger.LogFilePath).Contains(marker), 5000));
            ReportBugHandler.SendReportBug();
            Assert.True(SpinWait.SpinUntil(() => Events(cloud.State()).Any(e => (string)e.Element("kind") == "log"
                && ReadShared(Path.ChangeExtension((string)e.Element("file"), ".log")).Contains(marker)), 20000));
        }

        static XElement[] Events(string state)
        {
            return XDocument.Load(JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(state), XmlDictionaryReaderQuotas.Max))
                .Root.Element("Events").Elements().ToArray();
        }

        static string ReadShared(string path)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                return reader.ReadToEnd();
        }
    }
}
