using System;
using System.IO;
using System.Text;
using RENVITIX.Common;
using RENVITIX.Common.Model;
using Xunit;

namespace DUService.Tests
{
    /// <summary>
    /// Feed, pillole e feed personalizzati di news.xml, scaricati dal backoffice sostitutivo.
    /// </summary>
    [Collection("Service")]
    public class NewsTests
    {
        private const string Prod1 = "|1001|PROD1|LIN1|EXT1|Prodotto uno|Melreno";
        private readonly ServiceFixture service;

        public NewsTests(ServiceFixture service)
        {
            this.service = service;
            BackofficeStandIn.Start();
            File.Delete(Path.Combine(service.DirectoryDUS, "news.xml"));
            if (Directory.Exists(Path.Combine(service.Share, "DFS")))
            {
                Directory.Delete(Path.Combine(service.Share, "DFS"), true);
            }
        }

        [Fact]
        public void FeedActionAddsGetsDownloadsAndDeletesTheProductFeed()
        {
            using (var client = service.NewClient())
            {
                Assert.Equal(1, client.Methods.Feed_Action(new StringBuilder("ADD" + Prod1)).Status);
                DUSNewsProduct added = Assert.Single(News().DUSNewsProducts.DUSNewsProduct);
                Assert.True(added.IsFeed && added.IsEnabled && !added.IsPill);

                string feed = Assert.Single(client.Methods.Feed_Action(new StringBuilder("GET" + Prod1)).message);
                Assert.Equal(1, client.Methods.Feed_Action(new StringBuilder("DOWNLOAD" + Prod1)).Status);
                Assert.Contains("Notizia del prodotto uno", File.ReadAllText(feed));
                Assert.DoesNotContain("Notizia vecchia", File.ReadAllText(feed));

                File.Delete(feed);
                Assert.Equal(1, client.Methods.Feed_Action(new StringBuilder("DOWNLOADALL" + Prod1)).Status);
                Assert.Contains("<item>", File.ReadAllText(feed));

                Assert.Equal(1, client.Methods.Feed_Action(new StringBuilder("DELETE" + Prod1)).Status);
                Assert.Empty(News().DUSNewsProducts.DUSNewsProduct);
                Assert.Equal("KO", Assert.Single(client.Methods.Feed_Action(new StringBuilder("GET" + Prod1)).message));
            }
        }

        [Fact]
        public void PillActionDownloadsOnlyWhatIsNewerUnlessAll()
        {
            using (var client = service.NewClient())
            {
                Assert.Equal(1, client.Methods.Pill_Action(new StringBuilder("ADD" + Prod1)).Status);
                Assert.True(Assert.Single(News().DUSNewsProducts.DUSNewsProduct).IsPill);
                string pills = Assert.Single(client.Methods.Pill_Action(new StringBuilder("GET" + Prod1)).message);

                client.Methods.Pill_Action(new StringBuilder("DOWNLOAD" + Prod1));
                Assert.Contains("Pillola due", File.ReadAllText(pills));

                // nessuna pillola più recente del file: DOWNLOAD lo lascia, DOWNLOADALL lo riscarica
                File.WriteAllText(pills, "locale");
                client.Methods.Pill_Action(new StringBuilder("DOWNLOAD" + Prod1));
                Assert.Equal("locale", File.ReadAllText(pills));
                client.Methods.Pill_Action(new StringBuilder("DOWNLOADALL" + Prod1));
                Assert.Contains("</category>", File.ReadAllText(pills));

                client.Methods.Pill_Action(new StringBuilder("DELETE" + Prod1));
                Assert.Empty(News().DUSNewsProducts.DUSNewsProduct);
            }
        }

        [Fact]
        public void FeedCustomActionDownloadsTheCustomFeedUrl()
        {
            using (var client = service.NewClient())
            {
                string custom = "|Personale|http://127.0.0.1:18090/feeds/custom.xml";
                Assert.Equal(1, client.Methods.Feed_CustomAction(new StringBuilder("ADD" + custom)).Status);
                Assert.Equal("Personale", Assert.Single(News().DUSNewsCustoms.DUSNewsCustom).FeedTitle);

                string feed = Assert.Single(client.Methods.Feed_CustomAction(new StringBuilder("GET" + custom)).message);
                client.Methods.Feed_CustomAction(new StringBuilder("DOWNLOAD" + custom));
                Assert.Contains("Voce del feed personalizzato", File.ReadAllText(feed));
                File.Delete(feed);
                client.Methods.Feed_CustomAction(new StringBuilder("DOWNLOADALL" + custom));
                Assert.True(File.Exists(feed));

                client.Methods.Feed_CustomAction(new StringBuilder("DELETE" + custom));
                Assert.Empty(News().DUSNewsCustoms.DUSNewsCustom);
                Assert.Equal("KO", Assert.Single(client.Methods.Feed_CustomAction(new StringBuilder("GET" + custom)).message));
            }
        }

        private DUSNews News()
        {
            return new RENVITIX.Common.Utils.Database(CommonTests.NewUtils()).ReadDBNews(service.DirectoryDUS);
        }
    }
}
