using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DUS.Core.ProxyWS.Models;
using RENVITIX.Common.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DUService.Tests
{
    /// <summary>
    /// Il servizio vero (ServiceCore) nel processo dei test, su una share in una cartella temporanea
    /// registrata nel registro di Mono come farebbe l'installer. In coda una sezione gia' scaricata (PV, tre versioni).
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        // una sola radice per processo: Mono legge MONO_REGISTRY_PATH una volta sola
        private static readonly string Root = CommonTests.TempDir();

        public ServiceCore Core { get; private set; }

        public string Share { get { return Path.Combine(Root, "share"); } }

        /// <summary>
        /// La cartella del database della share: Share/DUS.
        /// </summary>
        public string DirectoryDUS { get { return Path.Combine(Share, "DUS"); } }

        /// <summary>
        /// Le cartelle del servizio (Config, Log) sotto DataFolder.
        /// </summary>
        public RENVITIX.Common.Utils.Console ServiceUtils { get; } = CommonTests.NewUtils("SERVICE");

        public DUService.Database.Manager Db { get; private set; }

        public SlowSite Site { get; } = new SlowSite();

        public ServiceFixture()
        {
            BackofficeStandIn.Start();
            Directory.CreateDirectory(DirectoryDUS);
            Db = new DUService.Database.Manager { DirectoryDUS = DirectoryDUS, Utils = CommonTests.NewUtils() };
            Db.AddSectionToQueue(new[] { Section("PV", "http://127.0.0.1/", "v1.zip", "v2.zip", "v3.zip") }, "CC", "NP", "");
            List<DUSSection> queue = Db.ReadDBFull();
            queue[0].Status = QueueSectionStatus.Finished;
            Db.WriteDB(queue);
            Core = Start();
        }

        /// <summary>
        /// Avvia un ServiceCore sulla share, senza i file di configurazione lasciati da esecuzioni precedenti (proxy, lock).
        /// </summary>
        internal static ServiceCore Start()
        {
            string share = Path.Combine(Root, "share");
            string key = Path.Combine(Root, "registry", "LocalMachine", "software", "melreno", "dus");
            Directory.CreateDirectory(share);
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), string.Format(
                "<values>\n<value name=\"ShareName\" type=\"string\">{0}</value>\n<value name=\"SharePath\" type=\"string\">{0}</value>\n<value name=\"SharePathFull\" type=\"string\">{0}</value>\n</values>\n", share));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Directory.Delete(CommonTests.NewUtils("SERVICE").DirConfigFullName.ToString(), true);
            var core = new ServiceCore();
            core.Initialize();
            return core;
        }

        /// <summary>
        /// Una sezione del backoffice: un file per nome, ReleaseCode 001, 002, … nell'ordine.
        /// </summary>
        private static SectionUpdateInfo Section(string productCode, string siteUrl, params string[] files)
        {
            UpdateInfo[] updates = new UpdateInfo[files.Length];
            for (int i = 0; i < files.Length; i++)
            {
                updates[i] = new UpdateInfo { PackageUrl = files[i], Description = files[i], Size = 1024, ReleaseCode = (i + 1).ToString("000") };
            }
            return new SectionUpdateInfo
            {
                PackageDir = productCode + "-1", SectionName = productCode, ProductCode = productCode, ProductDescription = productCode,
                ReleaseDate = DateTime.Today, Sites = new[] { new SiteUpdateInfo { Name = "test", URL = siteUrl } }, Updates = updates
            };
        }

        /// <summary>
        /// Accoda una sezione di due file (a.zip, b.zip) dal sito lento e fa girare il timer due volte: la prima chiude
        /// la sezione di un test precedente, se i suoi job sono finiti; cosi' il Downloader ha i job della nuova.
        /// I GuidJob sono nell'ordine in cui il Downloader li scarica; il test li chiude tutti prima di finire.
        /// </summary>
        public Guid[] Download(string productCode)
        {
            Db.AddSectionToQueue(new[] { Section(productCode, Site.Url, "a.zip", "b.zip") }, "CC", "NP", "");
            ServiceTimer.Tick(Core, "dtLastCheckQueue", TimeSpan.FromDays(1));
            ServiceTimer.Tick(Core, "dtLastCheckQueue", TimeSpan.FromDays(1));
            return Array.ConvertAll(Db.ReadDBFull().Find(s => s.SectionUpdateInfo.ProductCode == productCode).SectionUpdateInfo.Updates, u => u.GuidJob);
        }

        public Client NewClient()
        {
            return new Client();
        }

        /// <summary>
        /// Chiede il modello (DPSC_GETDATA) finche' il job c'e' e, se dato, ha lo stato atteso.
        /// </summary>
        public Download WaitJob(Client client, Guid guid, string state = null)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (true)
            {
                Assert.Equal(0, client.Methods.GetModelConsole(false).Status);
                Download job = client.Methods.Model.Downloads.Find(d => d.GuidJob == guid);
                if (job != null && (state == null || job.State == state))
                {
                    return job;
                }
                Assert.True(DateTime.Now < end, string.Format("job {0}: {1}", guid, job == null ? "assente" : job.State));
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
            Core.Terminate();
            Core.Dispose();
            Site.Dispose();
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// Il sito dei file da scaricare su 127.0.0.1: a ogni richiesta manda 10 MB piano (1 KB ogni 50 ms),
    /// cosi' il job resta in corso finche' il test non agisce.
    /// </summary>
    public class SlowSite : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public string Url { get; private set; }

        public SlowSite()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)free.LocalEndpoint).Port);
            free.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    new Thread(() => Trickle(context.Response)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // listener chiuso
            }
        }

        private static void Trickle(HttpListenerResponse response)
        {
            try
            {
                response.ContentLength64 = 10 << 20;
                byte[] chunk = new byte[1024];
                while (true)
                {
                    response.OutputStream.Write(chunk, 0, chunk.Length);
                    Thread.Sleep(50);
                }
            }
            catch (Exception)
            {
                // il Downloader ha chiuso la connessione
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>
    /// Il lato console come lo collega CommunicationLock: Methods, Presenter.Console, TCP.Console e ModelTCP.
    /// </summary>
    public class Client : IDisposable
    {
        public RENVITIX.Common.Utils.Console Utils { get; private set; }

        public RENVITIX.Common.Model.Methods Methods { get; private set; }

        public RENVITIX.Common.Presenter.Console Presenter { get; private set; }

        public RENVITIX.Common.TCP.Console ConsoleTCP { get; private set; }

        public System.Collections.Generic.List<string> Messages { get; } = new System.Collections.Generic.List<string>();

        public Client()
        {
            var constants = new DUS.Plugin.Constants();
            var model = new RENVITIX.Common.Model.Main();
            Utils = CommonTests.NewUtils();
            var modelTCP = new RENVITIX.Common.TCP.ModelTCP(Utils) { ModelConsole = model };
            ConsoleTCP = new RENVITIX.Common.TCP.Console { ModelConsole = model, Utils = Utils, ModelTCP = modelTCP };
            ConsoleTCP.Initialize();
            Methods = new RENVITIX.Common.Model.Methods { ModelTCP = modelTCP, Utils = Utils };
            Presenter = new RENVITIX.Common.Presenter.Console { ModelConsole = model, Utils = Utils, ConsoleTCP = ConsoleTCP, ModelConsoleMethods = Methods, ModelTCP = modelTCP };
            Presenter.Initialize();
            Presenter.SOLROTIAMessageChanged += (sender, e) => Messages.Add(e.Message);
            Presenter.SOLROTIAMessageChangedFP += (sender, e) => Messages.Add(e.Message);
            ConsoleTCP.SaveServiceIP("127.0.0.1:" + constants.ServicePortTCPDefault);
            string err = string.Empty;
            Presenter.ConnectToService(ref err, constants.ServicePortTCPDefault, true);
            Assert.Equal(string.Empty, err);
        }

        /// <summary>
        /// DUS_ACTIONPRODUCT: lo Status del client (1 PASS, -1 STOP).
        /// </summary>
        public int ActionProduct(string action, params string[] pcs)
        {
            return Presenter.PerformActionTabProduct(action, new List<string>(pcs)).Status;
        }

        /// <summary>
        /// LOCKUNLOCKPRODUCT come lo scrive CommunicationLock: "azione|brand|pc|lc|ext|secondi|"; 0 PASS, -1 STOP.
        /// </summary>
        public int Lock(string action, string productCode, int seconds = 60)
        {
            return Presenter.LockUnlock(new StringBuilder(string.Format("{0}|Melreno|{1}|L1|E1|{2}|", action, productCode, seconds))).Status;
        }

        public void Dispose()
        {
            Presenter.DisconnectFromService();
        }
    }
}
