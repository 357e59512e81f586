using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RENVITIX.Common;
using Xunit;

namespace DUService.Tests
{
    [Collection("Service")]
    public class ServiceTests
    {
        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void ConsoleHandshakeAndGetDataBringTheModel()
        {
            using (var client = service.NewClient())
            {
                Assert.True(client.Presenter.IsServiceConnected);
                ResponseMessage data = client.Methods.GetModelConsole(false);
                Assert.Equal(0, data.Status);
                Assert.NotNull(client.Methods.Model.Downloads);
            }
        }

        [Fact]
        public void VersionReportsVersionTxtAndTheShare()
        {
            using (var client = service.NewClient())
            {
                string[] version = client.Presenter.CheckProtectionServiceVersion();
                Assert.Contains("1.0.0.0", string.Join("|", version));
                Assert.Contains(service.Share, string.Join("|", version));
            }
        }
    }
}
