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
    }
}
