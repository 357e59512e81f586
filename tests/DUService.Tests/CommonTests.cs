using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using RENVITIX.Common.Model;
using Xunit;

namespace DUService.Tests
{
    public class CommonTests
    {
        internal static RENVITIX.Common.Utils.Console NewUtils(string installType = "Console")
        {
            var utils = new RENVITIX.Common.Utils.Console("Melreno", "CommunicationServices", "DUS", "SOLROTIA");
            utils.InstallType = installType;
            utils.Initialize();
            return utils;
        }

        internal static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dus-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void BlockedHoursWindowWrapsPastMidnightAndEqualHoursNeverBlock()
        {
            var utils = NewUtils();
            int h = DateTime.Now.Hour;
            var block = RENVITIX.Common.Utils.Console.Block.Transmission;

            Assert.True(utils.IsTransmissionBlocked(block, h, (h + 1) % 24));
            Assert.False(utils.IsTransmissionBlocked(block, (h + 1) % 24, (h + 2) % 24));
            // finestra oltre la mezzanotte che contiene l'ora corrente
            Assert.True(utils.IsTransmissionBlocked(block, h == 0 ? 23 : h, h == 0 ? 1 : 0, null, false));
            Assert.False(utils.IsTransmissionBlocked(block, h, h));
            Assert.False(utils.IsTransmissionBlocked(block, h, (h + 1) % 24, true));
        }

        [Fact]
        public void QueueLeavesOutDeletedSectionsAndFiltersWorking()
        {
            string dir = TempDir();
            var sections = new List<DUSSection>
            {
                Section("A", QueueSectionStatus.Working),
                Section("---DELETED---", QueueSectionStatus.Working),
                Section("B", QueueSectionStatus.Queued),
            };
            using (var w = new StreamWriter(Path.Combine(dir, "queue.xml")))
            {
                new XmlSerializer(typeof(List<DUSSection>)).Serialize(w, sections);
            }

            var db = new RENVITIX.Common.Utils.Database(NewUtils());
            Assert.Equal(new[] { "A", "B" }, db.GetAllSection(dir).ConvertAll(s => s.SectionUpdateInfo.PackageDir));
            Assert.Equal(new[] { "A" }, db.GetWorkingSection(dir).ConvertAll(s => s.SectionUpdateInfo.PackageDir));
        }

        [Fact]
        public void ProductsAndNewsAreReadFromTheShare()
        {
            string dir = TempDir();
            var products = new List<DUSDownload> { new DUSDownload { ProductCode = "P1" } };
            using (var w = new StreamWriter(Path.Combine(dir, "products.xml")))
            {
                new XmlSerializer(typeof(List<DUSDownload>)).Serialize(w, products);
            }

            var db = new RENVITIX.Common.Utils.Database(NewUtils());
            Assert.Equal("P1", Assert.Single(db.ReadDBDwn(dir)).ProductCode);

            var news = new DUSNews();
            news.DUSNewsScheduler.RefreshTimeMinutes = 42;
            db.WriteDBNews(dir, news);
            Assert.Equal(42, db.ReadDBNews(dir).DUSNewsScheduler.RefreshTimeMinutes);
        }

        [Fact]
        public void ProxyFileRoundTripsThroughMethodsWithOneKey()
        {
            var methods = new Methods { Utils = NewUtils() };
            var proxy = new ProxySetup(ProxySetType.Manual) { ProxyAddress = "127.0.0.1", ProxyPort = 3128, ProxyUser = "u", ProxyPassword = "secret" };

            Assert.Equal(0, methods.SetModelProxyLocal(proxy).Status);
            Assert.Equal("secret", methods.getModelProxy().ProxyPassword);

            ProxySetup read = null;
            Assert.Equal(0, methods.GetModelProxyLocal(ref read).Status);
            Assert.Equal(ProxySetType.Manual, read.ProxySet);
            Assert.Equal("secret", read.ProxyPassword);
        }

        private static DUSSection Section(string packageDir, QueueSectionStatus status)
        {
            return new DUSSection { Status = status, SectionUpdateInfo = new QueueSectionUpdateInfo { PackageDir = packageDir } };
        }
    }
}
