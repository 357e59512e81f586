/*
 * Integration tests that drive the console's Communication, CommunicationLock and Events against
 * the service running in the test process and the backoffice process. They cover update checks and
 * queues, version reporting, the share and its caches, news and feeds, file deletion, discovery,
 * product locks and done notifications. The Service collection shares one ServiceFixture across
 * these tests, and the assertions take share paths from it. Each test gets a fresh Communication,
 * pointed at the service by the constructor and disposed afterwards. Queueing and notifications
 * happen asynchronously, so those tests poll with WaitFor. Expected release codes and texts are
 * the ones the backoffice answers with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using DUSConsole.COM;
using Xunit;

namespace DUService.Tests
{
    /// <summary>
    /// I lavori di DUSConsole.COM contro il servizio vero nel processo e il backoffice sostitutivo.
    /// </summary>
    [Collection("Service")]
    public class CommunicationJobTests : IDisposable
    {
        /// <summary>
        /// Shared fixture; DirectoryDUS and Share give the paths the share and queue assertions
        /// compare against.
        /// </summary>
        private readonly ServiceFixture service;
        private readonly Communication com;

        public CommunicationJobTests(ServiceFixture service)
        {
            this.service = service;
            com = new Communication();
            // Targets the service on loopback at its default TCP port, the same one the discovery
            // test expects.
            com.SetConfigService("127.0.0.1:" + new DUS.Plugin.Constants().ServicePortTCPDefault);
            // la share di questa esecuzione nella cache della console
            com.GetDaShareNoCache();
        }

        public void Dispose()
        {
            com.Dispose();
        }

        /// <summary>
        /// Builds a request with one module. NumProduct is always 1.
        /// </summary>
        private static DUSRequests Request(string customer, string product, string line, string extension, string module, string version)
        {
            var request = new DUSRequests { Code = customer, ProductCode = product, LineCode = line, Extension = extension, NumProduct = "1" };
            request.AddItem(new DUSRequestModule { Code = module, Version = version });
            return request;
        }

        /// <summary>
        /// By default M1 is at 00100000000, below every release the backoffice offers for PROD1.
        /// </summary>
        private static DUSRequests Prod1(string versionM1 = "00100000000")
        {
            return Request("1001", "PROD1", "LIN1", "EXT1", "M1", versionM1);
        }

        /// <summary>
        /// Polls every 200 ms until the condition holds or the deadline passes, then checks once
        /// more, so a condition that became true during the last pause still counts. With 10
        /// seconds that is about 50 tries plus the final one.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
            {
                if (condition())
                {
                    return true;
                }
            }
            return condition();
        }

        /// <summary>
        /// Sorted so the comparison does not depend on queue order. Duplicates stay, so a section
        /// with two files shows its release twice.
        /// </summary>
        private static string[] Releases(DUSQueueInfos infos)
        {
            return infos.List.ConvertAll(i => i.ReleaseCodeDotted).OrderBy(r => r).ToArray();
        }

        [Fact]
        public void CheckUpdatesQueuesWhatTheBackofficeOffers()
        {
            com.CheckAllUpdates(Request("1002", "PROD2", "LIN2", "EXT2", "A1", "00200000001"));
            // An empty LastError only means the request was accepted. Queueing happens afterwards,
            // hence the wait below.
            Assert.Equal(string.Empty, com.LastError);

            var product = new DUSProduct { ProductCode = "PROD2" };
            Assert.True(WaitFor(() => com.GetQueueInfo(product, false, false, false, null).List.Count > 0));
            DUSQueueInfo info = com.GetQueueInfo(product, false, false, false, null).List[0];
            // Joining the four fields checks them all in one assertion. The request version
            // 00200000001 appears as 002.000.00001 in dotted form.
            Assert.Equal("1002|PROD2|002.000.00001|prod2_001.txt", string.Join("|", info.CustomerCode, info.ProductCode, info.ReleaseCodeDotted, info.LocalFileNameJob));
        }

        [Fact]
        public void QueueUpdatesStoresTheRequestForTheScheduledChecks()
        {
            DUSRequests request = Request("1002", "PRODERR", "LINERR", "EXTERR", "E1", "00100000001");
            var db = new RENVITIX.Common.Utils.Database(CommonTests.NewUtils());

            // 1 means the request was stored. The stored ProductRequest is the request flattened
            // with pipes, in which the module code E1 and its version appear.
            Assert.Equal(1, com.QueueUpdates(request));
            RENVITIX.Common.Model.DUSDownload download = db.ReadDBDwn(service.DirectoryDUS).Find(d => d.ProductCode == "PRODERR");
            Assert.Equal("1002|PRODERR|LINERR|EXTERR|1|0||E1|00100000001|", download.ProductRequest);
            // QueueUpdates leaves the request type empty. Queueing the same product through
            // QueueAllUpdates must change it to ALL.
            Assert.Equal(string.Empty, download.ProductRequestType);

            Assert.Equal(1, com.QueueAllUpdates(request));
            Assert.Equal("ALL", db.ReadDBDwn(service.DirectoryDUS).Find(d => d.ProductCode == "PRODERR").ProductRequestType);
        }

        [Fact]
        public void NewUpdatesAndQueueInfoListTheBackofficeSectionsWithoutQueueingThem()
        {
            // M1 gia' alla 001: nuova solo la sezione del modulo M2 (due file); tutte anche la 001
            DUSRequests request = Prod1("00100000001");
            // The request version 00100000001 matches the dotted 001.000.00001. GetNewAllUpdates
            // includes that release, while GetNewUpdates does not.
            Assert.Equal(new[] { "001.000.00002", "001.000.00002" }, Releases(com.GetNewUpdates(request)));
            Assert.Equal(new[] { "001.000.00001", "001.000.00002", "001.000.00002" }, Releases(com.GetNewAllUpdates(request)));

            // un brand che la coda non ha: solo le sezioni del backoffice
            var product = new DUSProduct { ProductCode = "PROD1", Brand = "Nessuno" };
            Assert.Equal(new[] { "001.000.00002", "001.000.00002" }, Releases(com.GetQueueInfo(product, false, true, false, request)));
        }

        [Fact]
        public void SetCurrentVersionReachesTheBackofficeInV1AndV2()
        {
            // V1 porta il brand Melreno, V2 il suo; il backoffice sostitutivo annota ogni chiamata in received.log
            string serial = Guid.NewGuid().ToString("N"), date = DateTime.Now.ToString("yyyyMMdd");
            // The serial is new on every run, so matching lines in received.log can only come from
            // these two calls.
            com.SetCurrentVersion("1001", "PROD1", serial + "-1", "00100000001", date);
            com.SetCurrentVersionWithBrand("1001", "PROD1", serial + "-2", "00100000002", date, "Altro");

            // received.log is read from the test base directory, where Backoffice.exe is started.
            string received = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "received.log"));
            Assert.Contains("Customer=1001 | brand=Melreno productCode=PROD1 serialNumber=" + serial + "-1 version=00100000001", received);
            Assert.Contains("Customer=1001 | brand=Altro productCode=PROD1 serialNumber=" + serial + "-2 version=00100000002", received);
        }

        [Fact]
        public void SetProductVersionAnswersTheInclusionListOfTheLastCall()
        {
            // il servizio risponde dalla sua cache e poi la aggiorna dal backoffice: conta la seconda risposta
            DUSRequests enabled = Prod1(), notEnabled = Request("1001", "PROD2", "LIN2", "EXT2", "A1", "00200000001");
            // The first two calls only prime the service cache. The repeated calls must answer 1
            // for the enabled product and 0 for the other.
            com.SetProductVersion(enabled);
            com.SetProductVersion(notEnabled);
            Assert.Equal(1, com.SetProductVersion(enabled));
            Assert.Equal(0, com.SetProductVersion(notEnabled));
        }

        [Fact]
        public void ShareIsTheServiceShareAndBothSidesCanWriteIt()
        {
            // The cached and uncached share must agree with the fixture's DirectoryDUS.
            Assert.Equal(service.DirectoryDUS, com.GetDaShareNoCache());
            Assert.Equal(service.DirectoryDUS, com.GetDaShare());
            // News live in the DFS folder under the share root, not under DirectoryDUS.
            Assert.Equal(Path.Combine(service.Share, "DFS"), com.GetDaShareNews());
            Assert.Equal(Path.Combine(service.DirectoryDUS, "PROD1"), com.GetProductDir(new DUSProduct { ProductCode = "PROD1" }));
            Assert.True(com.IsDaShareWritableByService());
            Assert.True(com.IsDaShareWritableByConsole());
        }

        [Fact]
        public void VersionsAndPingsComeFromTheServiceAndTheBackoffice()
        {
            Assert.True(com.Ping());
            Assert.True(com.PingToWeb());
            Assert.Equal("1.0.0.0", com.GetVersionService());
            Assert.Equal("1.0.0", com.GetVersionWebService());
            Assert.Equal("1.0.0.0", com.GetVersionConsole());
        }

        [Fact]
        public void CleanCacheEmptiesTheProductFolderAndCleanCacheAllTheCache()
        {
            // One product folder and one nested folder inside Cache, each holding a file.
            string productDir = Directory.CreateDirectory(Path.Combine(service.DirectoryDUS, "CLEANME")).FullName;
            string cacheDir = Directory.CreateDirectory(Path.Combine(service.DirectoryDUS, "Cache", "sub")).FullName;
            File.WriteAllText(Path.Combine(productDir, "a.txt"), "x");
            File.WriteAllText(Path.Combine(cacheDir, "b.txt"), "x");

            com.CleanCache(new DUSCleanCache { ProductCode = "CLEANME" });
            Assert.Empty(Directory.GetFiles(productDir));
            // A product with no folder must not set LastError.
            com.CleanCache(new DUSCleanCache { ProductCode = "NOFOLDER" });
            Assert.Equal(string.Empty, com.LastError);

            com.CleanCacheAll();
            // CleanCacheAll must remove the subfolder as well, leaving Cache with no entries at
            // all.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(service.DirectoryDUS, "Cache")));
        }

        [Fact]
        public void NewsPillsAndCustomFeedsAreAddedDownloadedAndDeleted()
        {
            var feed = new DUSFeed { CustomerCode = "1001", ProductCode = "PROD1", LineCode = "LIN1", Extension = "EXT1", ProductDescription = "Prodotto uno", Brand = "Melreno" };
            var pill = new DUSPill { CustomerCode = "1001", ProductCode = "PROD1", LineCode = "LIN1", Extension = "EXT1", ProductDescription = "Prodotto uno", Brand = "Melreno" };
            // The custom feed URL keeps the scheme and host of rssUrl and replaces the path, so it
            // is served by the same server.
            var custom = new DUSCustomFeed { Title = "Custom", Url = new Uri(new Uri(new DUS.Plugin.Constants().rssUrl), "/feeds/custom.xml").ToString() };

            // && stops at the first false, so one failing call skips the rest and fails the
            // assertion.
            Assert.True(com.AddNews(feed) && com.AddPill(pill) && com.AddCustomNews(custom));
            Assert.True(com.DownloadNews() && com.DownloadPills() && com.DownloadCustomNews());
            Assert.Contains("Notizia del prodotto uno", File.ReadAllText(com.GetNewsFullname(feed)));
            Assert.Contains("Pillola due", File.ReadAllText(com.GetPillFullname(pill)));
            Assert.Contains("Voce del feed personalizzato", File.ReadAllText(com.GetCustomNewsFullname(custom)));

            Assert.True(com.DeleteNews(feed) && com.DeletePill(pill) && com.DeleteCustomNews(custom));
            // Once deleted, every full-name lookup returns null.
            Assert.Null(com.GetNewsFullname(feed));
            Assert.Null(com.GetPillFullname(pill));
            Assert.Null(com.GetCustomNewsFullname(custom));
        }

        [Fact]
        public void DeleteFileRemovesTheMatchingFilesOnly()
        {
            string dir = Directory.CreateDirectory(Path.Combine(service.DirectoryDUS, "DELETEME")).FullName;
            foreach (string name in new[] { "a.tmp", "b.tmp", "c.txt" })
            {
                File.WriteAllText(Path.Combine(dir, name), "x");
            }

            // A wildcard pattern: only a.tmp and b.tmp match, and c.txt must remain.
            com.DeleteFile(Path.Combine(dir, "*.tmp"));
            Assert.Equal(string.Empty, com.LastError);
            Assert.Equal(new[] { "c.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).ToArray());
        }

        [Fact]
        public void ServicesAnswerTheDiscoveryWithTheirNameAndPort()
        {
            string port = new DUS.Plugin.Constants().ServicePortTCPDefault.ToString();
            DUSServers servers = com.GetServices();
            Assert.Equal(string.Empty, com.LastError);
            // This machine's service must appear with the host name as both name and address, and
            // every listed server must report the default port.
            Assert.Contains(servers.List, s => s.Name == Dns.GetHostName() && s.Address == Dns.GetHostName() && s.Port == port);
            Assert.All(servers.List, s => Assert.Equal(port, s.Port));
        }

        [Fact]
        public void StandaloneChecksAndQueuesInItsOwnShare()
        {
            string root = CommonTests.TempDir();
            // In standalone mode the share is the DUS folder under RootDaShareTmp, so checks and
            // queues go to a fresh temp folder instead of the service share.
            using (var standalone = new Communication { IsStandalone = true, RootDaShareTmp = root })
            {
                var product = new DUSProduct { ProductCode = "PROD1" };
                standalone.CheckUpdates(Prod1("00100000001"));
                Assert.Equal(string.Empty, standalone.LastError);
                Assert.Equal(Path.Combine(root, "DUS"), standalone.GetDaShare());
                Assert.Equal(new[] { "001.000.00002", "001.000.00002" }, Releases(standalone.GetQueueInfo(product, false, false, false, null)));
            }
        }

        [Fact]
        public void LockHoldsTheProductWhileKeptAliveUntilUnlock()
        {
            var product = new DUSLockProduct { Brand = "Melreno", ProductCode = "LOCKP", LineCode = "L", Extension = "E" };
            // Two locks on the same product with a one-second keep-alive interval.
            using (var first = new CommunicationLock { LockProduct = product, KeepAliveIntervalSeconds = 1 })
            using (var second = new CommunicationLock { LockProduct = product, KeepAliveIntervalSeconds = 1 })
            {
                Assert.Equal(0, first.Lock());
                // senza KEEPALIVE il lock scadrebbe dopo un secondo
                Thread.Sleep(2000);
                // While first keeps the lock alive, second is refused with -1. After first
                // unlocks, second gets the lock and releases it.
                Assert.Equal(-1, second.Lock());
                Assert.Equal(0, first.Unlock());
                Assert.Equal(0, second.Lock());
                Assert.Equal(0, second.Unlock());
            }
        }

        [Fact]
        public void ASecondDisposeOfTheLockDoesNothing()
        {
            var communicationLock = new CommunicationLock { LockProduct = new DUSLockProduct { Brand = "Melreno", ProductCode = "LOCKD", LineCode = "L", Extension = "E" } };
            // The explicit Dispose plus the one from using disposes twice. The test passes if the
            // second call does not throw.
            using (communicationLock)
            {
                Assert.Equal(0, communicationLock.Lock());
                communicationLock.Dispose();
            }
        }

        [Fact]
        public void EventsRaiseOnDoneWithTheWrittenStatus()
        {
            var done = new List<string>();
            var events = new Events();
            // OnDone may be raised on another thread, hence the lock around the list.
            events.OnDone += (status, message) => { lock (done) done.Add(status + "|" + message); };
            string notification = Path.Combine(service.DirectoryDUS, "notification.txt");
            // The unique tag stops notifications left from earlier runs from matching.
            string tag = Guid.NewGuid().ToString("N");

            // The first line is the status and the second the message. For example, Finished and
            // "uno <tag>" must arrive as "Finished|uno <tag>".
            File.WriteAllLines(notification, new[] { "Finished", "uno " + tag });
            Assert.True(WaitFor(() => { lock (done) return done.Contains("Finished|uno " + tag); }, 10));
            File.WriteAllLines(notification, new[] { "Error", "due " + tag });
            Assert.True(WaitFor(() => { lock (done) return done.Contains("Error|due " + tag); }, 10));
        }
    }
}
