using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using RENVITIX.Common;
using RENVITIX.Common.Model;
using Xunit;

namespace DUService.Tests
{
    /// <summary>
    /// I lavori di aggiornamento (issue 4) dal lato console (Methods, Presenter.Console) contro il servizio e il
    /// backoffice sostitutivo (BackofficeStandIn; dati, www e received.log accanto ai test). Il timer di 30 s del servizio
    /// e' fermato: i test eseguono il suo gestore (Tick).
    /// Dati del backoffice: cliente 1001 con PROD1 (PROD1_001 modulo M1, PROD1_002 modulo M2, PROD1_000 revocata),
    /// cliente 1002 con PROD2 (PROD2_001) e PRODERR (PRODERR_001, un file manca dal mirror).
    /// </summary>
    [Collection("Service")]
    public class UpdateJobsTests : IDisposable
    {
        private static readonly string standIn = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Used to build the expected probe URLs.
        /// </summary>
        private static readonly string baseUrl = string.Format("http://127.0.0.1:{0}/", BackofficeStandIn.Port);
        /// <summary>
        /// The shared fixture; sections and product records written by one test stay in the share
        /// for the next.
        /// </summary>
        private readonly ServiceFixture service;
        private readonly System.Timers.Timer timer;
        /// <summary>
        /// Byte length of received.log when the test began, or 0 if the file does not exist yet.
        /// Received seeks here so that assertions only see calls made during the current test.
        /// </summary>
        private readonly long receivedStart;

        public UpdateJobsTests(ServiceFixture service)
        {
            this.service = service;
            // The service's private timer, read by reflection so the test can change its interval
            // and check whether it is enabled.
            timer = (System.Timers.Timer)Field("timerCheckDownloads").GetValue(service.Core);
            // One hour keeps the real timer from firing while the test runs; every round comes
            // from Tick instead.
            timer.Interval = TimeSpan.FromHours(1).TotalMilliseconds;
            // un giro del timer gia' partito finisce con Start()
            Until(() => timer.Enabled, () => Thread.Sleep(100));
            // Measured after the wait for the timer, so calls from a round that was already
            // running count as earlier history.
            receivedStart = File.Exists(Path.Combine(standIn, "received.log")) ? new FileInfo(Path.Combine(standIn, "received.log")).Length : 0;
        }

        /// <summary>
        /// Lascia finire i download avviati, toglie dalla coda le sezioni ancora in attesa e ridà al timer i suoi 30 s.
        /// </summary>
        public void Dispose()
        {
            // First ticks until no section is Working, so downloads started by the test end here
            // and do not run into the next test.
            Until(() => Queue().All(s => s.Status != QueueSectionStatus.Working), Tick);
            object dbManager = Field("dbManager").GetValue(service.Core);
            List<DUSSection> sections = Queue();
            // Queued sections are removed and written back through the service's own database
            // manager. A request the test left queued therefore never runs later.
            sections.RemoveAll(s => s.Status == QueueSectionStatus.Queued);
            dbManager.GetType().GetMethod("WriteDB").Invoke(dbManager, new object[] { sections });
            // Restores the service's normal 30 s period, undoing the constructor.
            timer.Interval = TimeSpan.FromSeconds(30).TotalMilliseconds;
        }

        #region Lavori

        [Fact]
        public void CheckUpdQueuesTheNewSectionsAndCheckAllUpdAllOfThemV1AndV2()
        {
            string dirV1 = CommonTests.TempDir(), dirV2 = CommonTests.TempDir();
            using (var client = service.NewClient())
            {
                // Check returns only after a follow-up PingToWeb, so the queue is already written
                // when PackageDirs reads it below.
                Assert.Equal(1, Check(client, Prod1V1(dirV1, "00100000001"), false).Status);
                Assert.Equal(1, Check(client, Prod2V2(dirV2, "00200000001"), true).Status);
            }

            // M1 e' gia' alla versione di PROD1_001: resta PROD1_002 (M2); ALL da' PROD2_001 anche se A1 e' aggiornato
            Assert.Equal(new[] { "PROD1_002" }, PackageDirs(dirV1));
            Assert.Equal(new[] { "PROD2_001" }, PackageDirs(dirV2));
        }

        [Fact]
        public void QueueUpdStoresTheRequestAndForceRunsItAtTheNextCheck()
        {
            string dir = CommonTests.TempDir();
            string request = Prod2V2(dir, "00000000000");
            using (var client = service.NewClient())
            {
                Assert.Equal(1, client.Presenter.CheckOrQueueRequest(new StringBuilder(request), RequestType.ServiceRefresh, false, false, false).Status);
                Tick();
                // The product record keeps the request string exactly as it was sent.
                Assert.Equal(request, Product("PROD2").ProductRequest);
                Assert.Empty(PackageDirs(dir));

                Assert.Equal(1, client.Presenter.CheckOrQueueRequest(new StringBuilder(request), RequestType.ServiceRefresh, true, true, false).Status);
                Assert.Equal("ALL", Product("PROD2").ProductRequestType);
            }
            Tick();
            Assert.Equal(new[] { "PROD2_001" }, PackageDirs(dir));
        }

        [Fact]
        public void ExistUpdWritesTheSectionsToTheTemporaryQueueFile()
        {
            using (var client = service.NewClient())
            {
                // An empty folder field is enough because these sections are only listed, never
                // downloaded.
                ResponseMessage reply = client.Presenter.CheckOrQueueRequest(new StringBuilder(Prod1V1("", "00100000001")), RequestType.Update, false, false, true);
                ResponseMessage replyAll = client.Presenter.CheckOrQueueRequest(new StringBuilder(Prod1V1("", "00100000001")), RequestType.Update, true, false, true);

                var database = new RENVITIX.Common.Utils.Database(CommonTests.NewUtils());
                Assert.Equal(new[] { "PROD1_002" }, database.GetAllSection(service.DirectoryDUS, Assert.Single(reply.message)).Select(s => s.SectionUpdateInfo.PackageDir));
                Assert.Equal(new[] { "PROD1_001", "PROD1_002" }, database.GetAllSection(service.DirectoryDUS, Assert.Single(replyAll.message)).Select(s => s.SectionUpdateInfo.PackageDir));
            }
        }

        [Fact]
        public void TheQueueDownloadsTheSectionIntoTheCustomFolderAndReportsIt()
        {
            string dir = CommonTests.TempDir();
            using (var client = service.NewClient())
            {
                Check(client, Prod2V2(dir, "00000000000"), false);
            }
            DUSSection section = Finish(dir);

            Assert.Equal(QueueSectionStatus.Finished, section.Status);
            Assert.Equal(new[] { "dynet.ok", "elenco.dav", "lista", "prod2_001.txt", "rep.log" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Empty(Directory.GetFiles(Path.Combine(service.DirectoryDUS, "PROD2")));
            Assert.Equal(File.ReadAllText(Path.Combine(standIn, "www/mirror1/PROD2/001/prod2_001.txt")), File.ReadAllText(Path.Combine(dir, "prod2_001.txt")));
            DUSDownload product = Product("PROD2");
            // The product record takes the download folder from the request and the description
            // from the backoffice.
            Assert.Equal(dir, product.ProductDownloadPath);
            Assert.Equal("Prodotto due", product.ProductDescription);
            // The backoffice must have been told the section was downloaded, with the customer
            // 1002 and the package name.
            Assert.Contains(Received(), l => l.Contains("SetSectionStatus Customer=1002") && l.Contains("PackageDir=PROD2_001") && l.Contains("Result=DusDownloadOk"));
        }

        [Fact]
        public void CheckUpdatesByStatusInfDownloadsTheSectionsAndReportsThemForTheCustomerOfTheFile()
        {
            string statusInf = Path.Combine(CommonTests.TempDir(), "status.inf");
            File.WriteAllLines(statusInf, new[] { "CustomerCode=1002", "Brand=Melreno", "ProductCode=PROD2", "LineCode=LIN2", "Extension=EXT2", "A1=00000000000" });
            // Section GUIDs already in the queue. The section this request adds is the one whose
            // GUID is not in this list.
            List<Guid> known = Queue().ConvertAll(s => s.SectionGuid);
            using (var com = new DUSConsole.COM.Communication())
            {
                com.SetConfigService("127.0.0.1:" + new DUS.Plugin.Constants().ServicePortTCPDefault);
                com.CheckUpdatesByStatusInf(statusInf, "EXT2");
                Assert.Equal(string.Empty, com.LastError);
            }
            // Re-reads the queue on each call, so status changes made by Tick are seen.
            Func<DUSSection> section = () => Queue().Find(s => !known.Contains(s.SectionGuid));
            // The customer code of the new section must come from the file (1002).
            Assert.Equal(new[] { "1002", "PROD2_001" }, new[] { section().CustomerCode, section().SectionUpdateInfo.PackageDir });
            Until(() => section().Status == QueueSectionStatus.Finished, Tick);
            Assert.Contains(Received(), l => l.Contains("SetSectionStatus Customer=1002") && l.Contains("PackageDir=PROD2_001") && l.Contains("Result=DusDownloadOk"));
            // la cartella di PROD2 nella share torna vuota per gli altri test
            Array.ForEach(Directory.GetFiles(Path.Combine(service.DirectoryDUS, "PROD2")), File.Delete);
        }

        [Fact]
        public void AnUnreachableFileEndsTheSectionInErrorWithItsFilesRemoved()
        {
            string dir = CommonTests.TempDir();
            using (var client = service.NewClient())
            {
                // A positional request like Prod1V1, with module E1 at version zero.
                Check(client, string.Format("1002|PRODERR|LINERR|EXTERR|1|0|{0}|E1|00000000000", dir), false);
            }
            DUSSection section = Finish(dir);

            Assert.Equal(QueueSectionStatus.Error, section.Status);
            Assert.Equal(new[] { "Ended", "EndedWithError" }, section.SectionUpdateInfo.Updates.Select(u => u.Status));
            // The file that did download is removed from both the product folder and the Cache,
            // and no dynet.ok is written, so nothing is left to consume.
            Assert.False(File.Exists(Path.Combine(service.DirectoryDUS, "PRODERR", "presente.txt")));
            Assert.False(File.Exists(Path.Combine(service.DirectoryDUS, "Cache", "PRODERR", "presente.txt")));
            Assert.False(File.Exists(Path.Combine(service.DirectoryDUS, "PRODERR", "dynet.ok")));
            // rep.log is still written, and it records the errors.
            Assert.Contains("Aggiornamenti scaricati con ERRORI.", File.ReadAllText(Path.Combine(service.DirectoryDUS, "PRODERR", "rep.log")));
            Assert.Contains(Received(), l => l.Contains("PackageDir=PRODERR_001") && l.Contains("Result=DusDownloadError"));
        }

        [Fact]
        public void ActionProductDownloadRunsTheStoredRequestAtOnce()
        {
            string dir = CommonTests.TempDir();
            using (var client = service.NewClient())
            {
                client.Presenter.CheckOrQueueRequest(new StringBuilder(Prod1V1(dir, "00000000000")), RequestType.ServiceRefresh, false, false, false);
                Assert.Empty(PackageDirs(dir));
                Assert.Equal(1, client.Presenter.PerformActionTabProduct("DOWNLOAD", new List<string> { "PROD1" }).Status);
            }
            Assert.Equal(new[] { "PROD1_001", "PROD1_002" }, PackageDirs(dir));
        }

        [Fact]
        public void TestProxyQueuesTheProbeDownloadsFromTheProbeUrls()
        {
            string dir = Path.Combine(service.DirectoryDUS, "TestProxy");
            File.Delete(Path.Combine(dir, "dynet.ok"));
            List<Guid> before = Queue().ConvertAll(s => s.SectionGuid);
            using (var client = service.NewClient())
            {
                ResponseMessage reply = client.Presenter.TestProxy();
                Assert.Equal(1, reply.Status);
                // The reply must carry exactly one message, the success text.
                Assert.Equal("Test del proxy riuscito.", Assert.Single(reply.message));
            }

            List<DUSSection> probes = Queue().FindAll(s => !before.Contains(s.SectionGuid));
            Assert.Equal(new[] { baseUrl + "probe/probe.0.zip", baseUrl + "probe/probe.1.zip" }, probes.Select(s => s.SectionUpdateInfo.Updates[0].PackageUrl));
            // The probe folder gets dynet.ok only when its downloads finish. The size check then
            // confirms probe.0.zip arrived whole.
            Until(() => File.Exists(Path.Combine(dir, "dynet.ok")), Tick);
            Assert.Equal(new FileInfo(Path.Combine(standIn, "www/probe/probe.0.zip")).Length, new FileInfo(Path.Combine(dir, "probe.0.zip")).Length);
        }

        [Fact]
        public void SetProductVersionAnswersFromTheCacheThenRefreshesItFromTheBackoffice()
        {
            string numProduct = Guid.NewGuid().ToString("N");
            string enabled = string.Format("1001|PROD1|LIN1|EXT1|{0}|0|", numProduct);
            string notEnabled = string.Format("1001|PROD2|LIN2|EXT2|{0}|0|", numProduct);
            string cache = Path.Combine(CommonTests.NewUtils("SERVICE").DirConfigFullName.ToString(), "IsCustomerEnable.config");
            using (var client = service.NewClient())
            {
                // la risposta viene da IsCustomerEnable.config, che la chiamata al backoffice aggiorna dopo
                Assert.Equal("0", Assert.Single(client.Presenter.SetProductVersion(new StringBuilder(enabled)).message));
                Assert.Equal("1", Assert.Single(client.Presenter.SetProductVersion(new StringBuilder(enabled)).message));
                Assert.Equal("0", Assert.Single(client.Presenter.SetProductVersion(new StringBuilder(notEnabled)).message));
                // The result is ignored; like in Check, this request only returns once the service
                // has finished the previous one, so the cache file is up to date.
                client.Presenter.PingToWeb(new StringBuilder());
            }
            string[] lines = File.ReadAllLines(cache);
            // Cache keys join customer, product number, product, line and extension with
            // underscores, followed by '=' and the answer.
            Assert.Contains(string.Format("1001_{0}_PROD1_LIN1_EXT1=1", numProduct), lines);
            Assert.Contains(string.Format("1001_{0}_PROD2_LIN2_EXT2=0", numProduct), lines);
        }

        [Fact]
        public void SetCurrentVersionRegistersTheVersionV1AndV2()
        {
            using (var client = service.NewClient())
            {
                Assert.Equal(1, client.Presenter.SetCurrentVersion(new StringBuilder("1001|PROD1|SN-V1|1.2.3|20240301")).Status);
                Assert.Equal(1, client.Presenter.SetCurrentVersion(new StringBuilder("br:Melreno|cc:1002|pc:PROD2|sn:SN-V2|v:2.0|rd:20240315")).Status);
                Assert.Equal(-1, client.Presenter.SetCurrentVersion(new StringBuilder("9999|PROD1|SN-X|1.0|20240301")).Status);
            }
            List<string> received = Received();
            // The backoffice receives the date as 2024-03-01 from 20240301. The positional
            // request, which sends no brand, is reported with the same brand as the keyed one.
            Assert.Contains(received, l => l.Contains("SetCurrentVersionBranded Customer=1001 | brand=Melreno productCode=PROD1 serialNumber=SN-V1 version=1.2.3 releaseDate=2024-03-01"));
            Assert.Contains(received, l => l.Contains("SetCurrentVersionBranded Customer=1002 | brand=Melreno productCode=PROD2 serialNumber=SN-V2 version=2.0 releaseDate=2024-03-15"));
        }

        [Fact]
        public void PingToWebAndGetVersionWebServiceAskTheBackoffice()
        {
            using (var client = service.NewClient())
            {
                Assert.Equal(1, client.Presenter.PingToWeb(new StringBuilder()).Status);
                ResponseMessage version = client.Presenter.GetVersionWebService(new StringBuilder());
                Assert.Equal(1, version.Status);
                Assert.Equal("1.0.0", Assert.Single(version.message));
            }
        }

        [Fact]
        public void RevocationDeletesTheFilesOfARevokedPackageAndReportsIt()
        {
            // il prodotto ha ancora il pacchetto di PROD1_000, che il backoffice ha revocato
            string dir = CommonTests.TempDir();
            File.WriteAllText(Path.Combine(dir, "prod1_000.txt"), "000");
            using (var client = service.NewClient())
            {
                Check(client, Prod1V1(dir, "00100000000"), false);
            }
            // The job GUID is kept so the section can be found again in the raw queue after its
            // package name is overwritten.
            Guid guidJob = Queue().Find(s => s.SectionUpdateInfo.PackageDir == "PROD1_001" && Target(s) == dir).SectionUpdateInfo.Updates[0].GuidJob;

            // dopo un download riuscito lo stesso giro del timer controlla le revoche
            Until(() => !File.Exists(Path.Combine(dir, "prod1_000.txt")), Tick);
            // The whole folder must end up empty, and the PROD1_001 file must be gone from the
            // share Cache.
            Assert.Empty(Directory.GetFiles(dir));
            Assert.False(File.Exists(Path.Combine(service.DirectoryDUS, "Cache", "PROD1", "prod1_001.txt")));
            // The section stays in queue.xml with PackageDir set to the deleted marker. The
            // console reader skips such sections, so RawQueue deserializes the file directly.
            Assert.Equal("---DELETED---", RawQueue().Find(s => s.SectionUpdateInfo.Updates[0].GuidJob == guidJob).SectionUpdateInfo.PackageDir);
            // The backoffice gets a revoked status for PROD1_000 under customer 1001.
            Assert.Contains(Received(), l => l.Contains("Customer=1001") && l.Contains("PackageDir=PROD1_000") && l.Contains("Result=STATUS_REVOKED"));
        }

        [Fact]
        public void RevocationLeavesTheLockOfAClientOnTheProduct()
        {
            // un client tiene il lock di PROD1 mentre il servizio controlla le revoche
            string dir = CommonTests.TempDir();
            File.WriteAllText(Path.Combine(dir, "prod1_000.txt"), "000");
            using (var client = service.NewClient())
            {
                Check(client, Prod1V1(dir, "00100000000"), false);
                // 0 means the lock was granted.
                Assert.Equal(0, client.Presenter.LockUnlock(new StringBuilder("LOCK|Melreno|PROD1|LIN1|EXT1|60|")).Status);
                Finish(dir);
                // Called directly, with a null argument, so revocation runs now and not inside a
                // Tick that could interleave with other work.
                ServiceTimer.Call(service.Core, "CheckRevocation", new object[] { null });
                Assert.True(File.Exists(Path.Combine(dir, "prod1_000.txt")));
                // A second LOCK is refused (-1), which shows the revocation check left the
                // client's lock in place.
                Assert.Equal(-1, client.Presenter.LockUnlock(new StringBuilder("LOCK|Melreno|PROD1|LIN1|EXT1|60|")).Status);
                // The UNLOCK releases the product for later tests.
                Assert.Equal(0, client.Presenter.LockUnlock(new StringBuilder("UNLOCK|Melreno|PROD1|LIN1|EXT1|60|")).Status);
            }
        }

        #endregion

        #region Regole

        [Fact]
        public void DynetOkBlocksQueueingAndStartingTheSectionsOfItsFolder()
        {
            string dir = CommonTests.TempDir();
            File.WriteAllText(Path.Combine(dir, "dynet.ok"), "OK");
            using (var client = service.NewClient())
            {
                Check(client, Prod2V2(dir, "00000000000"), false);
                Assert.Empty(PackageDirs(dir));

                // il prodotto consuma l'aggiornamento precedente: la richiesta accoda
                File.Delete(Path.Combine(dir, "dynet.ok"));
                Check(client, Prod2V2(dir, "00000000000"), false);
            }
            // un nuovo dynet.ok tiene la sezione in coda finche' non viene consumato
            File.WriteAllText(Path.Combine(dir, "dynet.ok"), "OK");
            Tick();
            Tick();
            Assert.Equal(QueueSectionStatus.Queued, Queue().Find(s => Target(s) == dir).Status);
            File.Delete(Path.Combine(dir, "dynet.ok"));
            Assert.Equal(QueueSectionStatus.Finished, Finish(dir).Status);
        }

        [Fact]
        public void FiveStalledChecksEndAWorkingSectionInError()
        {
            string dir = CommonTests.TempDir();
            using (var client = service.NewClient())
            {
                Check(client, Prod2V2(dir, "00000000000"), false);
            }
            // una sezione Working senza job nel downloader, come dopo un riavvio a meta' download
            object dbManager = Field("dbManager").GetValue(service.Core);
            List<DUSSection> sections = Queue();
            DUSSection stalled = sections.Find(s => Target(s) == dir);
            stalled.Status = QueueSectionStatus.Working;
            dbManager.GetType().GetMethod("WriteDB").Invoke(dbManager, new object[] { sections });
            string partial = Path.Combine(service.DirectoryDUS, "PROD2", "prod2_001.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(partial));
            File.WriteAllText(partial, "parziale");

            // Four rounds, i from 1 to 4, keep the section Working. The fifth, below, ends it in
            // Error and removes the partial file.
            for (int i = 1; i < 5; i++)
            {
                Tick();
                Assert.Equal(QueueSectionStatus.Working, Queue().Find(s => Target(s) == dir).Status);
            }
            Tick();
            Assert.Equal(QueueSectionStatus.Error, Queue().Find(s => Target(s) == dir).Status);
            Assert.False(File.Exists(partial));
            Assert.Contains("Aggiornamenti scaricati con ERRORI.", File.ReadAllText(Path.Combine(service.DirectoryDUS, "PROD2", "rep.log")));
        }

        [Fact]
        public void TheCompletionFilesDescribeTheDownloadedSection()
        {
            string dir = CommonTests.TempDir();
            using (var client = service.NewClient())
            {
                Check(client, Prod2V2(dir, "00000000000"), false);
            }
            Finish(dir);
            // The report figures are built from the actual downloaded size. "#,#" groups digits
            // with the current culture's separator, so for example 2048 appears as 2,048 in a
            // culture that uses commas.
            long size = new FileInfo(Path.Combine(dir, "prod2_001.txt")).Length;

            Assert.Equal("OK", File.ReadAllText(Path.Combine(dir, "dynet.ok")));
            Assert.Equal(new[] { "prod2_001.txt" }, File.ReadAllLines(Path.Combine(dir, "lista")));
            // data, P, ReleaseCode del file, descrizione su 30 caratteri, nome del file
            Assert.Equal(new[] { DateTime.Now.ToString("dd/MM/yy") + "P00200000001" + "Dati prodotto due".PadRight(30) + "prod2_001.txt" }, File.ReadAllLines(Path.Combine(dir, "elenco.dav")));
            string[] rep = File.ReadAllLines(Path.Combine(dir, "rep.log"));
            Assert.StartsWith("Sessione iniziata ", rep[0]);
            Assert.Contains("Aggiornamenti scaricati con SUCCESSO.", rep);
            Assert.Contains("Dati prodotto due", rep);
            Assert.Contains(string.Format("     Bytes totali trasferiti: {0:#,#}", size), rep);
            // File row: name padded to 16, then the size right-aligned in 15 and again in 16
            // characters, then the status Ended.
            Assert.Contains(string.Format("       {0} {1} {2}   Ended", "prod2_001.txt".PadRight(16), size.ToString("#,#").PadLeft(15), size.ToString("#,#").PadLeft(16)), rep);
            Assert.Contains(rep, l => l.StartsWith("Sessione terminata "));
            Assert.Equal(File.ReadAllText(Path.Combine(dir, "rep.log")), File.ReadAllText(Path.Combine(service.DirectoryDUS, "Cache", "PROD2", "Reports", "rep_PROD2_001.log")));
        }

        [Fact]
        public void TheBlockedHoursWindowSkipsTheBackofficeCalls()
        {
            string dir = CommonTests.TempDir();
            int hour = DateTime.Now.Hour;
            using (new AppSetting("TransmissionBlockFromHour", hour.ToString()))
            using (new AppSetting("TransmissionBlockToHour", ((hour + 2) % 24).ToString()))
            using (var client = service.NewClient())
            {
                Assert.Equal(-1, client.Presenter.PingToWeb(new StringBuilder()).Status);
                Assert.Equal(-1, client.Presenter.GetVersionWebService(new StringBuilder()).Status);
                Assert.Equal(-1, client.Presenter.SetCurrentVersion(new StringBuilder("1001|PROD1|SN-BLOCK|1.0|20240301")).Status);
                Check(client, Prod2V2(dir, "00000000000"), false);
            }
            Assert.Empty(PackageDirs(dir));
            Assert.DoesNotContain(Received(), l => l.Contains("SN-BLOCK"));
        }

        [Fact]
        public void ATickThatThrowsLeavesTheTimerRunning()
        {
            // la lettura della sezione in lavoro dalla coda fallisce: il giro esce con l'eccezione
            var dbManager = (DUService.Database.Manager)Field("dbManager").GetValue(service.Core);
            string directoryDUS = dbManager.DirectoryDUS;
            dbManager.DirectoryDUS = null;
            try
            {
                // The automatic-check timestamp is marked a day old, so the handler runs that part
                // of the round.
                ServiceTimer.LastCheck(service.Core, "dtLastAutoCheck", TimeSpan.FromDays(1));
                // Invoke through reflection wraps the handler's exception in
                // TargetInvocationException.
                Assert.Throws<TargetInvocationException>(() => ServiceTimer.Call(service.Core, "timerCheckDownloads_Elapsed", null, null));
            }
            finally
            {
                dbManager.DirectoryDUS = directoryDUS;
            }
            // The timer must be enabled again even though the round threw.
            Assert.True(timer.Enabled);
        }

        #endregion

        #region Aiuti

        private static void Until(Func<bool> condition, Action between)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Condizione non raggiunta in 30 s.");
                between();
            }
        }

        private static FieldInfo Field(string name)
        {
            return typeof(ServiceCore).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Un giro del timer del servizio, con il controllo della coda scaduto.
        /// </summary>
        private void Tick()
        {
            // A short pause before each round, so Until loops built on Tick do not call the
            // handler back to back.
            Thread.Sleep(50);
            ServiceTimer.Tick(service.Core, "dtLastCheckQueue", TimeSpan.FromDays(1));
        }

        /// <summary>
        /// Fa girare la coda finche' la sezione per la cartella non e' finita (Finished o Error).
        /// </summary>
        private DUSSection Finish(string dir)
        {
            // Re-reads the queue on each call. A section is matched by its first update's custom
            // folder, which is why every test uses a fresh temporary folder.
            Func<DUSSection> section = () => Queue().Find(s => Target(s) == dir);
            Until(() => section().Status == QueueSectionStatus.Finished || section().Status == QueueSectionStatus.Error, Tick);
            return section();
        }

        private static ResponseMessage Check(Client client, string request, bool isAll)
        {
            ResponseMessage reply = client.Presenter.CheckOrQueueRequest(new StringBuilder(request), RequestType.Update, isAll, false, false);
            // il servizio accoda dopo aver risposto; la richiesta seguente aspetta che abbia finito
            client.Presenter.PingToWeb(new StringBuilder());
            return reply;
        }

        private static string Prod1V1(string dir, string m1)
        {
            // Positional format: customer, product, line, extension, the values 1 and 0, folder,
            // module, module version.
            return string.Format("1001|PROD1|LIN1|EXT1|1|0|{0}|M1|{1}", dir, m1);
        }

        private static string Prod2V2(string dir, string a1)
        {
            // Keyed format carrying the same kinds of fields, each with a short key.
            return string.Format("br:Melreno|cc:1002|pc:PROD2|lc:LIN2|ext:EXT2|np:1|ut:0|dp:{0}|mc:A1|mv:{1}", dir, a1);
        }

        private List<DUSSection> Queue()
        {
            // A null result, as when no queue exists, is turned into an empty list so callers can
            // search it.
            return new RENVITIX.Common.Utils.Database(CommonTests.NewUtils()).GetAllSection(service.DirectoryDUS) ?? new List<DUSSection>();
        }

        /// <summary>
        /// queue.xml con le sezioni eliminate (---DELETED---), che la lettura della console salta.
        /// </summary>
        private List<DUSSection> RawQueue()
        {
            using (var reader = new StreamReader(Path.Combine(service.DirectoryDUS, "queue.xml")))
            {
                return (List<DUSSection>)new XmlSerializer(typeof(List<DUSSection>)).Deserialize(reader);
            }
        }

        private List<string> PackageDirs(string dir)
        {
            // Package names of the sections aimed at the folder, in queue order, which the array
            // assertions rely on.
            return Queue().FindAll(s => Target(s) == dir).ConvertAll(s => s.SectionUpdateInfo.PackageDir);
        }

        private static string Target(DUSSection section)
        {
            // Only the first update is read; all updates of a section are taken to share one
            // target folder.
            return section.SectionUpdateInfo.Updates[0].LocalDirJobCustom;
        }

        private DUSDownload Product(string productCode)
        {
            // Product records from the share's download database; Find returns null when the
            // product is absent.
            return new RENVITIX.Common.Utils.Database(CommonTests.NewUtils()).ReadDBDwn(service.DirectoryDUS).Find(p => p.ProductCode == productCode);
        }

        private List<string> Received()
        {
            // FileShare.ReadWrite lets the test read the log even while another process has it
            // open for writing.
            using (var stream = new FileStream(Path.Combine(standIn, "received.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = receivedStart;
                // Split on the platform newline with empty entries dropped, so each element is one
                // logged call.
                return new StreamReader(stream).ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
        }

        #endregion
    }
}
