extern alias sidebar;

using System.Net;
using System.Net.Sockets;
using sidebar::App.Accounting;
using sidebar::Ledger;
using Xunit;

namespace Tests.Sidebar
{
    /// <summary>
    /// The licence serial that the sidebar program asks of the accounting package at
    /// ServiceGateway.ServiceUrl, and which the licence server and the cloud store know it by.
    /// </summary>
    [Collection("ServiceGateway.ServiceUrl")]
    public class LicenceTests
    {
        [Fact]
        public void LicenceCheckFailsWithItsErrorWhenThePackageIsNotReached()
        {
            string saved = ServiceGateway.ServiceUrl;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            try
            {
                ServiceGateway.ServiceUrl = "http://127.0.0.1:" + port;
                LicenseService.LicenseResult license = LicenseService.CheckLicense();
                Assert.False(license.HasAppSerial);
                Assert.Equal(string.Empty, license.AppSerial);
                Assert.NotEqual(string.Empty, license.ErrorMessage);
            }
            finally
            {
                ServiceGateway.ServiceUrl = saved;
            }
        }
    }
}
