/*
 * Drives the feed, pill and custom-feed actions that edit news.xml in the service's DUS folder and
 * download into the share's DFS folder, plus the timer path that refreshes them all. The
 * constructor resets the dtLastCheckNewsPills timestamp and removes news.xml and DFS, so every
 * test starts with no entries and no downloaded files. A request is an action name followed
 * directly by the pipe-separated fields (Prod1 or a custom title and URL), and a Status of 1 means
 * the action succeeded. WriteNews and News write and read news.xml through Database, Product and
 * Custom build its entries, and Dfs builds the expected download paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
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
        /// <summary>
        /// Appended after an action name, so the request starts "ADD|"; its codes are the ones
        /// Product("PROD1", …) builds, and its downloads end up in DFS files named
        /// brand_customer_product_line_extension.xml.
        /// </summary>
        private const string Prod1 = "|1001|PROD1|LIN1|EXT1|Prodotto uno|Melreno";
        private readonly ServiceFixture service;

        public NewsTests(ServiceFixture service)
        {
            this.service = service;
            // Sets dtLastCheckNewsPills with a zero offset, the same call the blocked-hours test
            // makes at its end after ticking.
            ServiceTimer.LastCheck(service.Core, "dtLastCheckNewsPills", TimeSpan.Zero);
            // File.Delete does not throw on a missing file, so this clears news.xml whether or not
            // a previous test left one.
            File.Delete(Path.Combine(service.DirectoryDUS, "news.xml"));
            // Directory.Delete throws on a missing directory, hence the check before the recursive
            // delete.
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
                // ADD through Feed_Action stores exactly one product, flagged as an enabled feed
                // and not as a pill.
                DUSNewsProduct added = Assert.Single(News().DUSNewsProducts.DUSNewsProduct);
                Assert.True(added.IsFeed && added.IsEnabled && !added.IsPill);

                // GET answers with the local path of the product's feed file as its only message;
                // the later reads use this path.
                string feed = Assert.Single(client.Methods.Feed_Action(new StringBuilder("GET" + Prod1)).message);
                Assert.Equal(1, client.Methods.Feed_Action(new StringBuilder("DOWNLOAD" + Prod1)).Status);
                // DOWNLOAD brings the current news item but not the old one, while DOWNLOADALL
                // below rewrites the file after it has been deleted.
                Assert.Contains("Notizia del prodotto uno", File.ReadAllText(feed));
                Assert.DoesNotContain("Notizia vecchia", File.ReadAllText(feed));

                File.Delete(feed);
                Assert.Equal(1, client.Methods.Feed_Action(new StringBuilder("DOWNLOADALL" + Prod1)).Status);
                Assert.Contains("<item>", File.ReadAllText(feed));

                Assert.Equal(1, client.Methods.Feed_Action(new StringBuilder("DELETE" + Prod1)).Status);
                Assert.Empty(News().DUSNewsProducts.DUSNewsProduct);
                // After DELETE the product is gone from news.xml, and GET answers with the single
                // message "KO" instead of a path.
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

                // With no local pills file yet, DOWNLOAD writes it from the site.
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
                // A custom request carries the feed title and its URL on the local test site; the
                // title is what appears as FeedTitle in news.xml.
                string custom = "|Personale|http://127.0.0.1:18090/feeds/custom.xml";
                Assert.Equal(1, client.Methods.Feed_CustomAction(new StringBuilder("ADD" + custom)).Status);
                Assert.Equal("Personale", Assert.Single(News().DUSNewsCustoms.DUSNewsCustom).FeedTitle);

                string feed = Assert.Single(client.Methods.Feed_CustomAction(new StringBuilder("GET" + custom)).message);
                client.Methods.Feed_CustomAction(new StringBuilder("DOWNLOAD" + custom));
                Assert.Contains("Voce del feed personalizzato", File.ReadAllText(feed));
                File.Delete(feed);
                client.Methods.Feed_CustomAction(new StringBuilder("DOWNLOADALL" + custom));
                // After the file is deleted, DOWNLOADALL writes it again.
                Assert.True(File.Exists(feed));

                client.Methods.Feed_CustomAction(new StringBuilder("DELETE" + custom));
                Assert.Empty(News().DUSNewsCustoms.DUSNewsCustom);
                // As with product feeds, GET after DELETE answers "KO".
                Assert.Equal("KO", Assert.Single(client.Methods.Feed_CustomAction(new StringBuilder("GET" + custom)).message));
            }
        }

        [Fact]
        public void TheTimerRefreshesFeedsPillsAndCustomFeedsAtRefreshTimeMinutes()
        {
            // Refresh time is 1 minute. A tick 40 s after the last check is below it and fetches
            // nothing, so DFS does not exist yet. A tick at 70 s is past it, and the product feed,
            // the pills and the custom feed are all downloaded. GetTsCheckFeeds is invoked once
            // news.xml holds this content and again in finally once news.xml is gone.
            WriteNews(1, Product("PROD1", true), Custom());
            try
            {
                ServiceTimer.Call(service.Core, "GetTsCheckFeeds");
                ServiceTimer.Tick(service.Core, "dtLastCheckNewsPills", TimeSpan.FromSeconds(40));
                Assert.False(Directory.Exists(Path.Combine(service.Share, "DFS")));

                ServiceTimer.Tick(service.Core, "dtLastCheckNewsPills", TimeSpan.FromSeconds(70));
                Assert.Contains("Notizia del prodotto uno", File.ReadAllText(Dfs("Feeds", "Melreno_1001_PROD1_LIN1_EXT1.xml")));
                Assert.Contains("Pillola uno", File.ReadAllText(Dfs("Pills", "Melreno_1001_PROD1_LIN1_EXT1.xml")));
                Assert.Contains("Voce del feed personalizzato", File.ReadAllText(Dfs("CustomFeeds", "Personale.xml")));
            }
            finally
            {
                File.Delete(Path.Combine(service.DirectoryDUS, "news.xml"));
                ServiceTimer.Call(service.Core, "GetTsCheckFeeds");
            }
        }

        [Fact]
        public void OnlyEnabledProductsWithSomethingNewerThanTheirFileAreDue()
        {
            // With a 15-minute refresh time and a one-hour tick, PROD1 is due. PROD1's pills file
            // is written locally first so that no pill is newer than it, and the tick must leave
            // it as "locale" while still downloading PROD1's feed. PROD2 is disabled and gets no
            // feed file.
            WriteNews(15, Product("PROD1", true), Product("PROD2", false));
            string pills = Dfs("Pills", "Melreno_1001_PROD1_LIN1_EXT1.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(pills));
            File.WriteAllText(pills, "locale");

            ServiceTimer.Tick(service.Core, "dtLastCheckNewsPills", TimeSpan.FromHours(1));

            Assert.True(File.Exists(Dfs("Feeds", "Melreno_1001_PROD1_LIN1_EXT1.xml")));
            Assert.Equal("locale", File.ReadAllText(pills));
            Assert.False(File.Exists(Dfs("Feeds", "Melreno_1002_PROD2_LIN2_EXT2.xml")));
        }

        [Fact]
        public void NothingIsFetchedInTheBlockedNewsHours()
        {
            WriteNews(15, Product("PROD1", true));
            // The blocked window runs from the current hour to two hours later, wrapping past
            // midnight through % 24; at 23 it is 23 to 1.
            int hour = DateTime.Now.Hour;
            using (new AppSetting("TransmissionNewsBlockFromHour", hour.ToString()))
            using (new AppSetting("TransmissionNewsBlockToHour", ((hour + 2) % 24).ToString()))
            using (var client = service.NewClient())
            {
                // Neither the timer tick nor an explicit DOWNLOADALL may create DFS/Feeds while
                // the current hour is blocked.
                ServiceTimer.Tick(service.Core, "dtLastCheckNewsPills", TimeSpan.FromHours(1));
                client.Methods.Feed_Action(new StringBuilder("DOWNLOADALL" + Prod1));
                Assert.False(Directory.Exists(Path.Combine(service.Share, "DFS", "Feeds")));
                // The tick moved the last-check timestamp, so it is reset here as the constructor
                // does.
                ServiceTimer.LastCheck(service.Core, "dtLastCheckNewsPills", TimeSpan.Zero);
            }
        }

        [Fact]
        public void FeedsAndPillsFallBackToRssUrl2()
        {
            WriteNews(15, Product("PROD1", true));
            // rssUrl points at port 1 on the loopback address, where the download fails. The feed
            // and pill content checked below must therefore come from the rssUrl2 fallback.
            using (new AppSetting("rssUrl", "http://127.0.0.1:1/News.aspx"))
            using (var client = service.NewClient())
            {
                client.Methods.Feed_Action(new StringBuilder("DOWNLOADALL" + Prod1));
                client.Methods.Pill_Action(new StringBuilder("DOWNLOADALL" + Prod1));
            }
            Assert.Contains("<item>", File.ReadAllText(Dfs("Feeds", "Melreno_1001_PROD1_LIN1_EXT1.xml")));
            Assert.Contains("</category>", File.ReadAllText(Dfs("Pills", "Melreno_1001_PROD1_LIN1_EXT1.xml")));
        }

        /// <summary>
        /// Takes the digits after "PROD" (PROD1 gives "1") to build customer 1001, LIN1 and EXT1,
        /// matching Prod1 and the Dfs file names the tests expect.
        /// </summary>
        private static DUSNewsProduct Product(string productCode, bool isEnabled)
        {
            string n = productCode.Substring(4);
            return new DUSNewsProduct { Brand = "Melreno", CustomerCode = "100" + n, ProductCode = productCode, LineCode = "LIN" + n, Extension = "EXT" + n, IsFeed = true, IsPill = true, IsEnabled = isEnabled };
        }

        private static DUSNewsCustom Custom()
        {
            return new DUSNewsCustom { FeedTitle = "Personale", FeedUrl = "http://127.0.0.1:18090/feeds/custom.xml", IsEnabled = true };
        }

        /// <summary>
        /// Splits the mixed items by type into the product and custom lists, so a call can pass
        /// both kinds in any order, and writes them with the refresh time into the DUS folder's
        /// news.xml.
        /// </summary>
        private void WriteNews(int refreshTimeMinutes, params object[] items)
        {
            var news = new DUSNews();
            news.DUSNewsScheduler.RefreshTimeMinutes = refreshTimeMinutes;
            news.DUSNewsProducts.DUSNewsProduct = items.OfType<DUSNewsProduct>().ToList();
            news.DUSNewsCustoms.DUSNewsCustom = items.OfType<DUSNewsCustom>().ToList();
            new RENVITIX.Common.Utils.Database(CommonTests.NewUtils()).WriteDBNews(service.DirectoryDUS, news);
        }

        private string Dfs(string folder, string file)
        {
            return Path.Combine(service.Share, "DFS", folder, file);
        }

        /// <summary>
        /// Reads news.xml back from the DUS folder through the same Database type WriteNews uses.
        /// </summary>
        private DUSNews News()
        {
            return new RENVITIX.Common.Utils.Database(CommonTests.NewUtils()).ReadDBNews(service.DirectoryDUS);
        }
    }
}
