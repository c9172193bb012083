using System;
using System.Net;
using EvtaZo.Tests.Scanner;
using WellaFen.EvtaZo.Business.MainApplication.Manage.Authority;
using WellaFen.EvtaZo.Business.MainApplication.Manage.ScannerCommunicate;
using Xunit;

namespace EvtaZo.Tests.Desktop
{
    [Collection("Cloud")]
    public class LicenceTests
    {
        readonly CloudFixture cloud;

        public LicenceTests(CloudFixture cloud)
        {
            this.cloud = cloud;
        }

        [Fact]
        public void ServerSerials_LicenceServerRefuses_ListIsEmpty()
        {
            // The list's fixed address reaches the stand-in through this test alone.
            WebRequest.RegisterPrefix("https://s.serial-service.example/", new ToCloudStandIn());
            // WalkThroughWindow.ConfigScanSnap takes an empty list as the NoNetwork panel: no scanner passes.
            Assert.Empty(SerialFunction.GetServerSerials());
            cloud.WaitForState("serials");
        }

        [Fact]
        public void ScanSnapHomeVersion_ReadFromHostRegistration()
        {
            ScannerHost.Run("ScanSnapHome.exe", "install");
            Assert.Equal("2.0.0.0", new ScannerDriverHelper().GetScanSnapHomeVersion());
        }

        class ToCloudStandIn : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                return WebRequest.Create(CloudFixture.Http + uri.PathAndQuery.TrimStart('/'));
            }
        }
    }
}
