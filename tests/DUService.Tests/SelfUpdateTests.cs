using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using DUService.Downloaders;
using RENVITIX.Common.Model;
using Xunit;

namespace DUService.Tests
{
    /// <summary>
    /// L'auto aggiornamento: SelfDownloader dal sito AutoUpdate del backoffice sostitutivo e Updater con
    /// il sostituto di wyUpdate accanto a DUService.exe.
    /// </summary>
    [Collection("Service")]
    public class SelfUpdateTests : IDisposable
    {
        private const string Authorised = "1001|PROD1|LIN1|EXT1|NP1|0";
        private readonly ServiceFixture service;
        private readonly string products;
        private readonly byte[] productsBefore;

        public SelfUpdateTests(ServiceFixture service)
        {
            this.service = service;
            BackofficeStandIn.Start();
            products = Path.Combine(service.DirectoryDUS, "products.xml");
            productsBefore = File.Exists(products) ? File.ReadAllBytes(products) : null;
            if (Directory.Exists(ServiceUpd(service.Share)))
            {
                Directory.Delete(ServiceUpd(service.Share), true);
            }
        }

        public void Dispose()
        {
            File.Delete(products);
            if (productsBefore != null)
            {
                File.WriteAllBytes(products, productsBefore);
            }
        }

        [Fact]
        public void TheTimerSelfDownloadBringsTheListedFilesOnlyToAProductThatAuthTxtAuthorises()
        {
            WriteProducts("1002|PROD2|LIN2|EXT2|NP2|0");
            ServiceTimer.Tick(service.Core, "dtLastCheckCheckAutoUpdate", TimeSpan.FromHours(3));
            Assert.False(Directory.Exists(ServiceUpd(service.Share)));

            WriteProducts(Authorised);
            ServiceTimer.Tick(service.Core, "dtLastCheckCheckAutoUpdate", TimeSpan.FromHours(3));
            Assert.Equal(new[] { "updateserviceoffline.all.to.1.1.0.zip", "wyserverDUService.zip" }, Files(ServiceUpd(service.Share)));
        }

        [Fact]
        public void TheOfflineSelfUpdateAppliesTheDownloadedZipThroughWyUpdateAndTheNextStartReadsTheResult()
        {
            string versionTxt = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Version.txt");
            byte[] installed = File.ReadAllBytes(versionTxt);
            string log = Path.Combine(CommonTests.NewUtils("SERVICE").DirWorkFullName.ToString(), "DUS.UpdateServiceOffline.log");
            File.Delete(log);
            WriteProducts(Authorised);
            try
            {
                using (new AppSetting("IsAutoUpdateEnabled", "true"))
                {
                    ServiceTimer.Call(service.Core, "CheckDownloadAutoUpdate");
                    Assert.True((bool)ServiceTimer.Call(service.Core, "CheckUpdateOffline"));
                    for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("Updated successfully")); i++)
                    {
                        Thread.Sleep(100);
                    }
                    Assert.StartsWith("Updated successfully", File.ReadAllText(log));
                    Assert.Equal("Version=1.1.0", File.ReadAllLines(versionTxt)[0]);

                    // il successivo avvio legge il risultato una volta e non trova altro da applicare
                    Assert.False((bool)ServiceTimer.Call(service.Core, "CheckUpdateOffline"));
                    Assert.False(File.Exists(log));
                }
            }
            finally
            {
                File.WriteAllBytes(versionTxt, installed);
            }
        }

        [Theory]
        [InlineData("Melreno", "1001", true)]
        [InlineData("MELRENO", "1001", true)]
        [InlineData("Melreno", "1002", false)]
        [InlineData("Altro", "1001", false)]
        public void AuthTxtMatchesBrandAndCustomerIgnoringCaseAndAnythingWhereItHasAStar(string brand, string customerCode, bool authorised)
        {
            var product = new DUSProduct { Brand = brand, CustomerCode = customerCode, NumProduct = "NP9", ProductCode = "X", LineCode = "Y", Extension = "Z" };
            Assert.Equal(authorised, SelfDownload(new Version(1, 0, 0, 0), product).Length == 2);
        }

        [Theory]
        [InlineData("0.0", true)]
        [InlineData("1.0.9", true)]
        [InlineData("1.1.0", false)]
        [InlineData("1.2.0", false)]
        public void LastTxtVersionIsFetchedOnlyWhenNewerThanTheInstalledOneOrNoneIsInstalled(string installedVersion, bool fetched)
        {
            var product = new DUSProduct { Brand = "Melreno", CustomerCode = "1001", NumProduct = "NP1", ProductCode = "PROD1", LineCode = "LIN1", Extension = "EXT1" };
            Assert.Equal(fetched, SelfDownload(new Version(installedVersion), product).Length == 2);
        }

        private static string[] SelfDownload(Version installed, DUSProduct product)
        {
            string share = CommonTests.TempDir();
            using (var selfDownloader = new SelfDownloader { Utils = CommonTests.NewUtils("SERVICE"), Constants = new DUS.Plugin.Constants() })
            {
                typeof(SelfDownloader).GetProperty("DaShare").SetValue(selfDownloader, share);
                typeof(SelfDownloader).GetProperty("CurrentServiceVersionDUS").SetValue(selfDownloader, installed);
                selfDownloader.Start(new List<DUSProduct> { product });
            }
            return Files(ServiceUpd(share));
        }

        private void WriteProducts(string request)
        {
            var download = new DUSDownload { ProductCode = request.Split('|')[1], ProductScheduledDownload = true, ProductRequest = request };
            using (var writer = new StreamWriter(products))
            {
                new XmlSerializer(typeof(List<DUSDownload>)).Serialize(writer, new List<DUSDownload> { download });
            }
        }

        private static string ServiceUpd(string share)
        {
            return Path.Combine(share, "DUS", "ServiceUpd");
        }

        private static string[] Files(string folder)
        {
            string[] names = Directory.Exists(folder) ? Array.ConvertAll(Directory.GetFiles(folder), Path.GetFileName) : new string[0];
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }
    }
}
