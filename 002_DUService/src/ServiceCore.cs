/*
 * Keeps a queue of product update downloads moving in the background and answers local clients.
 * Initialize builds the shared utils, model, downloader, presenter and database manager, all
 * pointed at the same share directories, and then opens a TCP listener for framed client commands
 * and a UDP multicast responder for discovery. Only after that does a 30-second timer start. On
 * each tick it runs queue processing, feed and pill downloads, revocation and integrity passes,
 * automatic requests and self-update, each gated by its own last-run time, interval and
 * blocked-hours window. When a download group finishes, report, list and flag files are written
 * beside the product, the outcome is sent to the back office and the stored status is changed.
 * Terminate sets the stop flag and halts the timer before it disposes the components and closes
 * the sockets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Timers;
using System.Web;

using DUService.BackOffice;
using DUService.Database;
using DUService.Downloaders;
using DUService.Model;
using DUService.Presenters;
using RENVITIX.Common;
using RENVITIX.Common.Model;
using RENVITIX.Common.Utils;
using DUS.Core.ProxyWS.Models;
using DUS.Plugin;

using EventLog = System.Diagnostics.EventLog;
using MulticastOption = System.Net.Sockets.MulticastOption;
using Console = RENVITIX.Common.Utils.Console;
using Module = DUS.Core.ProxyWS.Models.Module;

namespace DUService {
    /// <summary>
    /// Owns the long-lived components and the timer and socket state that ties them together.
    /// Callers must invoke Initialize once, then Terminate, and must set IsStandalone and
    /// RootDaShareTmp before Initialize.
    /// </summary>
    public class ServiceCore : IDisposable {

        #region MemberVar

        // internal var
        private Constants constants;
        /// <summary>
        /// Shared hub for request parsing, share path lookup, port and host lookup, client input
        /// handling and feed downloads. It gets references to the same constants, utils, model,
        /// downloader and dbManager, so all of them act on one shared state.
        /// </summary>
        private Presenter presenter;
        /// <summary>
        /// Logging and path helper. Every WriteEvent and DebugWrite call goes through it, so
        /// StartMain creates it first and Terminate disposes it last.
        /// </summary>
        private RENVITIX.Common.Utils.Console utils;
        /// <summary>
        /// Supplies the port-busy checks, the free ephemeral port search and the local address list
        /// that the TCP, UDP and broadcast code use.
        /// </summary>
        private DUService.Utils.CheckIP checkIP;
        /// <summary>
        /// Reads and writes the queue, automatic request and news stores under the share
        /// directories. The timer steps, the socket handlers, the presenter and the downloader all
        /// use this one instance.
        /// </summary>
        private DUService.Database.Manager dbManager;
        private DUService.Rss.Manager rssManager;
        private DUService.BackOffice.BOManager boManager;
        /// <summary>
        /// Filled by checkIP.IsBusy with a port status text. The TCP and UDP start paths share it,
        /// so it holds whatever the last check wrote.
        /// </summary>
        private string msgErrorPort;

        // Downloader object
        private Downloader downloader;

        //Local Model
        private RENVITIX.Common.Model.Main modelService;
        /// <summary>
        /// Wraps modelService and supplies the auto-check minutes and the proxy model.
        /// OnDataReceived reassigns its Model after refreshing the download list.
        /// </summary>
        private RENVITIX.Common.Model.Methods modelServiceMethods;
        /// <summary>
        /// Serializes OnDataReceived. Receives on several client sockets complete on pool threads,
        /// but only one frame at a time is parsed, handed to the presenter and used to adjust the
        /// timers.
        /// </summary>
        private readonly object thisLock = new object();
        private StringBuilder sbLog = new StringBuilder();

        /// <summary>
        /// Root of the product share. Each product's rep.log, lista, elenco.dav and dynet.ok live
        /// in &lt;root&gt;\&lt;ProductCode&gt;, and cached copies live under
        /// &lt;root&gt;\Cache\&lt;ProductCode&gt;\TEMP.
        /// </summary>
        private string registrySharePathFullResult;
        private string registrySharePathFullResultDFS;
        /// <summary>
        /// Read from the presenter in StartMain and handed to dbManager. The public getter lets the
        /// host read it after Initialize.
        /// </summary>
        public string registrySharePathFullResultDFSinternal { get; private set; }
        /// <summary>
        /// StartMain copies this value into the presenter once, so it must be set before
        /// Initialize. Later assignments do not reach the presenter.
        /// </summary>
        public string RootDaShareTmp { get; set; }
        /// <summary>
        /// When true, Initialize skips the self-update checks and StartService opens no TCP or UDP
        /// sockets. StartMain copies the value into the presenter, so it must be set before
        /// Initialize.
        /// </summary>
        public bool IsStandalone { get; set; }

        // Scheduler
        private System.Timers.Timer timerCheckDownloads = new System.Timers.Timer();
        private string lastObjDisposedMessage = String.Empty;
        /// <summary>
        /// Maximum age in days passed to the feed and pill downloads. It is 0 until GetTsCheckFeeds
        /// sets it to 30 or to the stored MaxAgeDays.
        /// </summary>
        private int maxAgeFeeds = 0;
        
        // Control Check Download
        private int intNullOrEmpty = 0;

        // external method
        // udp del servizio para auto update
        private Socket serverSocketUDP;
        /// <summary>
        /// Last host:port string returned by presenter.GetHost. It is refreshed each time the
        /// broadcast reply is rebuilt.
        /// </summary>
        private string hostService = "";
        /// <summary>
        /// Reply sent to a discovery datagram. OnReceiveUDP rebuilds it before every reply, so it
        /// reflects the current TCP port and local addresses.
        /// </summary>
        private string messageBroadcast = "";

        //internal TCP server method
        private AsyncCallback pfnWorkerCallBack;
        /// <summary>
        /// Listening TCP socket. OnClientConnect posts a new accept after each connection for as
        /// long as this field is non-null. CloseSockets closes it and sets it to null.
        /// </summary>
        private Socket mainSocketTCP;
        private IPEndPoint endPointLocal;
        /// <summary>
        /// Passed to modelServiceMethods.Initialize when StartMain builds the model.
        /// </summary>
        private int MaxConnection = 64;
         /// <summary>
         /// Number of slots appended to workerSocketList. OnClientConnect increments it with
         /// Interlocked and uses the result as the 1-based client number of a new slot.
         /// </summary>
         private int clientCount;

        private string logFullName;

        private Process processUpdater = null;
        /// <summary>
        /// Terminate sets this first. The UDP, accept and receive callbacks test it and return at
        /// once, so completions that arrive during shutdown do no work.
        /// </summary>
        private bool isServiceStopped = false;
        /// <summary>
        /// Passed with isServiceStopped to presenter.ExamineInput for every interpreted client
        /// frame.
        /// </summary>
        private bool isServicePaused = false;
        private bool isCloseTCP = false;

        // time for online updates
        private DateTime dtLastAutoCheck = DateTime.Now;
        /// <summary>
        /// MinValue makes the first tick outside the revocation window run CheckRevocation at once.
        /// After a successful download it is moved 35 minutes back, so the next tick runs another
        /// pass.
        /// </summary>
        private DateTime dtLastCheckRevocation = DateTime.MinValue;
        /// <summary>
        /// Starts at construction time, so the timer's first self-update check comes two hours
        /// later. Initialize does its own immediate check when not standalone.
        /// </summary>
        private DateTime dtLastCheckCheckAutoUpdate = DateTime.Now;
        /// <summary>
        /// MinValue lets the first tick outside the transmission window process the queue
        /// immediately.
        /// </summary>
        private DateTime dtLastCheckQueue = System.DateTime.MinValue;
        /// <summary>
        /// Starts at construction time, so the first feed and pill download waits a full
        /// tsCheckFeeds interval.
        /// </summary>
        private DateTime dtLastCheckNewsPills = DateTime.Now;

        // timespans
        private TimeSpan tsCheckQueue = new TimeSpan(0, 0, 15);
        /// <summary>
        /// Initial value only. GetTsCheckFeeds replaces it with 15 minutes or with the stored
        /// refresh time.
        /// </summary>
        private TimeSpan tsCheckFeeds = new TimeSpan(0, 25, 0);
        /// <summary>
        /// Revocation interval. CheckDownloads also uses 35 minutes as the offset that forces an
        /// early revocation pass after a successful group.
        /// </summary>
        private TimeSpan tsCheckRevocation = new TimeSpan(0, 35, 0);
        /// <summary>
        /// Interval between self-update checks on the timer: two hours.
        /// </summary>
        private TimeSpan tsCheckCheckAutoUpdate = new TimeSpan(2, 0, 0);
        /// <summary>
        /// StartMain replaces this with the minutes read through ReadAutoCheck. It is replaced
        /// again when a client's SetServerAutoCheck changes that value.
        /// </summary>
        private TimeSpan tsAutoCheck = new TimeSpan(0, 30, 0);

        // Constanti mcast address
        private static IPAddress mcastAddress = IPAddress.Parse(new Constants().DiscoveryAddress);

        // buffer per  udp operations
        private byte[] byteData = new byte[1024];

        //TCP Methods
        private System.Collections.ArrayList workerSocketList = ArrayList.Synchronized(new ArrayList());

        /// <summary>
        /// Read once in StartMain from the version file beside the assembly. It is handed to the
        /// presenter and to each back-office manager built in CallWSSectionStatus.
        /// </summary>
        private Version _currentServiceVersion = null;

        private bool disposedValue = false;		// To detect redundant calls
        #endregion

        #region Constructors
        /// <summary>
        /// Only creates constants and wires the timer. The timer stays disabled until Initialize
        /// has built every component its handler uses.
        /// </summary>
        public ServiceCore() {
            //Create Plugin COnstants Instance
            this.constants = new Constants();

            this.timerCheckDownloads.Elapsed += new System.Timers.ElapsedEventHandler(timerCheckDownloads_Elapsed);
            // 30 seconds between ticks. Every interval check in the handler is evaluated at this
            // granularity, so a 15-second queue interval still yields at most one queue run per
            // tick.
            this.timerCheckDownloads.Interval = new TimeSpan(0, 0, 30).TotalMilliseconds;
        }

        #endregion

        #region Startup and ShutDown functions

        /// <summary>
        /// The order of these calls is required. StartMain builds utils, presenter, downloader and
        /// dbManager. PreStartService logs and uses the share path that StartMain read.
        /// StartService needs the downloader and presenter. Only then is the timer enabled.
        /// </summary>
        public void Initialize() {
            StartMain();
            PreStartService();

            if (!IsStandalone) {
                utils.DebugWrite("CheckDownloadAutoUpdate...");
                CheckDownloadAutoUpdate();

                // CheckUpdateOffline is true only when the updater returned 2. In that case the
                // code logs, waits 3 seconds and then continues with the normal start.
                if (CheckUpdateOffline()) {
                    WriteEvent("Restart service...");
                    Thread.Sleep(3000);
                    WriteEvent("Restart service fallito.");
                }
            }

            WriteEvent("Completamento dello start del servizio.");

            StartService();

            // These three checks only log whether each blocked window is active at start-up.
            // Nothing here depends on their results.
            bool transBlocked1 = utils.IsTransmissionBlocked(Console.Block.Transmission, constants.TransmissionBlockFromHour, constants.TransmissionBlockToHour, null);
            bool transBlocked2 = utils.IsTransmissionBlocked(Console.Block.Revocation , constants.TransmissionRevocationBlockFromHour, constants.TransmissionRevocationBlockToHour, null);
            bool transBlocked3 = utils.IsTransmissionBlocked(Console.Block.News , constants.TransmissionNewsBlockFromHour, constants.TransmissionNewsBlockToHour, null);
            utils.DebugWrite(string.Format("Trasmission is blocked: {0}", transBlocked1));
            utils.DebugWrite(string.Format("Revocation is blocked: {0}", transBlocked2));
            utils.DebugWrite(string.Format("News is blocked: {0}", transBlocked3));
            utils.DebugWrite(string.Format("Revocation checking time each: {0}'", this.tsCheckRevocation.TotalMinutes));
            // Runs one revocation and queue integrity pass right away with forceCheck false,
            // before the timer takes over.
            CheckRevocation(false);            
            this.timerCheckDownloads.Enabled = true;
            this.timerCheckDownloads.Start();
        }

        /// <summary>
        /// Writes the defaults of 15 minutes and 30 days first, then overrides both from the stored
        /// news settings and pushes them to the presenter. If reading fails, the defaults stay in
        /// the fields, and StartMain copies them to the presenter afterwards.
        /// </summary>
        private void GetTsCheckFeeds() {
            try {
                this.tsCheckFeeds = new System.TimeSpan(0, 15, 0);
                maxAgeFeeds = 30;
                try {
                    RENVITIX.Common.Model.DUSNews dusnews = dbManager.ReadDBNews();
                    // RefreshTimeMinutes becomes a whole-minute interval. For example, 20 makes
                    // the timer call CheckFeeds at most once every 20 minutes.
                    this.tsCheckFeeds = new System.TimeSpan(0, dusnews.DUSNewsScheduler.RefreshTimeMinutes, 0);
                    maxAgeFeeds = dusnews.DUSNewsProducts.MaxAgeDays;
                    presenter.maxAgeFeeds = this.maxAgeFeeds;
                    presenter.tsCheckFeeds = this.tsCheckFeeds;
                } catch (Exception ex) {
                    utils.DebugWrite("Read RefreshTimeMinutes Exception: " + ex.Message);
                }
                utils.DebugWrite("SET Refresh Feeds TimeMinutes to: " + this.tsCheckFeeds.TotalMinutes.ToString());
            } catch (Exception e) {
                utils.DebugWrite("GetTsCheckFeeds Exception: " + e.Message);
            }            
        }

        /// <summary>
        /// Sets the stop flag and halts the timer before disposing anything, so socket callbacks
        /// and later ticks see the flag. utils goes last because every WriteEvent before it logs
        /// through utils.
        /// </summary>
        public void Terminate() {
            isServiceStopped = true;

            WriteEvent("Inizio Chiusura.", true);

            this.timerCheckDownloads.Stop();
            this.timerCheckDownloads.Enabled = false;
            // System.Timers.Timer.Stop does not wait for an Elapsed handler that is already
            // running. This one-second pause comes before the disposals that such a handler may
            // still be using.
            System.Threading.Thread.Sleep(1000);

            if (processUpdater != null) {
                WriteEvent("Stop del processo dell'Updater");
                processUpdater.Kill();
            }

            WriteEvent("Chiusura del plugin.", true);
            if (constants != null) {
                constants.Dispose();
                constants = null;
            }

            WriteEvent("Chiusura delle utility TCP e UDP.", true);
            if (checkIP != null) {
                checkIP.Dispose();
                checkIP = null;
            }

            WriteEvent("Chiusura del presenter.", true);
            if (presenter != null) {
                presenter.Dispose();
                presenter = null;
            }

            WriteEvent("Chiusura del downloader.", true);
            if (downloader != null) {
                // Failures in disposing the downloader and the back-office manager are logged, and
                // the remaining teardown steps still run.
                try {
                    downloader.Dispose();
                    downloader = null;
                } catch (Exception exdl) {
                    WriteEvent("Errore: ." + exdl.Message, true);
                }
            }

            WriteEvent("Chiusura del canale del web service.", true);
            if (boManager != null) {
                try {
                    boManager.Dispose();
                    boManager = null;
                } catch (Exception exwb) {
                    WriteEvent("Errore: ." + exwb.Message, true);
                }
            }

            WriteEvent("Chiusura del canale TCP e UDP.", true);
            try {
                // Closes the UDP socket, the listener and every client slot. The listener field
                // becomes null, so OnClientConnect stops posting new accepts.
                CloseSockets();
            } catch (Exception extp) {
                WriteEvent("Errore: ." + extp.Message, true);
            }

            WriteEvent("Chiusura del utility.");
            if (utils != null) {
                utils.Dispose();
                utils = null;
            }

            // This message goes to the Windows event log through writeEvent2, which does not use
            // utils, because utils is gone by this point.
            writeEvent2("Stop del servizio completato.");
        }

        // inizializza le strutture fondamentali di informazione
        private void StartMain() {
            // Builds the shared objects in dependency order. utils comes first because every later
            // step logs through it. Next come the model, downloader, RSS manager and presenter.
            // Then the share paths are read through the presenter, and the database manager needs
            // those paths.
            this.utils = new Console(constants.BrandName, constants.SuiteName, constants.ServiceNameShort, constants.ServiceNameShortSOLROTIA);
            this.utils.InstallType = "SERVICE";
            this.utils.Initialize();
            utils.DebugWrite("----------------------------------------------------------------------------------------------------");
            this.checkIP = new Utils.CheckIP();

            _currentServiceVersion = this.getVersion("Version");

            utils.DebugWrite("new DUS.Common.Model.Main()");
            modelService = new RENVITIX.Common.Model.Main();
            // The model's log path comes from utils, so utils.Initialize must have run.
            modelService.LogFullName = this.utils.DirLogFullName.ToString();

            utils.DebugWrite("new DUS.Common.Model.Methods()");
            this.modelServiceMethods = new RENVITIX.Common.Model.Methods();
            modelServiceMethods.Model = modelService;
            modelServiceMethods.Utils = utils;
            // Model and Utils must be set before Initialize is called on the methods object.
            modelServiceMethods.Initialize(this.MaxConnection);

            // ReadAutoCheck returns minutes. For example, 60 gives a 60-minute automatic request
            // interval, and because dtLastAutoCheck is reset to now, the first request comes about
            // an hour after start.
            int iMinutes = modelServiceMethods.ReadAutoCheck();
            this.tsAutoCheck = new TimeSpan(0, iMinutes, 0);
            dtLastAutoCheck = DateTime.Now;
            utils.DebugWrite("Set Auto request to: " + tsAutoCheck.TotalMinutes.ToString() + " '");
            utils.DebugWrite("Set First Auto request at: " + dtLastAutoCheck.Add(tsAutoCheck).ToShortTimeString());

            utils.DebugWrite("new Downloader()");
            downloader = new Downloader(constants.DownloaderProvider);
            downloader.Constants = constants;
            downloader.Utils = utils;
            // The downloader and the RSS manager each take the proxy model from
            // modelServiceMethods at this moment.
            downloader.Proxy = this.modelServiceMethods.getModelProxy();

            utils.DebugWrite("new Rss.Manager()");
            this.rssManager = new DUService.Rss.Manager(constants.rssUrl);
            rssManager.Constants = this.constants;
            rssManager.Utils = this.utils;
            rssManager.modelServiceProxy = this.modelServiceMethods.getModelProxy();

            utils.DebugWrite("new Presenters.Presenter()");
            presenter = new Presenter();
            presenter.CurrentServiceVersion = _currentServiceVersion;
            presenter.Constants = constants;
            presenter.Host = null;
            presenter.Utils = utils;
            presenter.ModelService = modelService;
            presenter.ModelServiceMethods = modelServiceMethods;
            presenter.Downloader = downloader;
            // RootDaShareTmp and IsStandalone are copied here, which is why the host has to set
            // them before Initialize.
            presenter.RootDaShareTmp = this.RootDaShareTmp;
            presenter.IsStandalone = this.IsStandalone;

            utils.DebugWrite("this.presenter.GetMelrenoShareDUS()");
            // Three share roots. The product share is used for report files, the cache and the
            // downloader. The two DFS paths are passed on only to dbManager.
            this.registrySharePathFullResult = presenter.GetMelrenoShareDUS();
            this.registrySharePathFullResultDFS = presenter.GetMelrenoShareDFS();
            this.registrySharePathFullResultDFSinternal = presenter.GetMelrenoShareDFSinternal();

            utils.DebugWrite("new Manager()");
            dbManager = new Database.Manager();
            dbManager.DirectoryDUS = registrySharePathFullResult;
            dbManager.DirectoryDFS = registrySharePathFullResultDFS;
            dbManager.DirectoryDFSinternal = this.registrySharePathFullResultDFSinternal;
            downloader.RegistrySharePathFullResult = this.registrySharePathFullResult;
            dbManager.Utils = utils;

            // To solve DbManager null
            presenter.DbManager = dbManager;
            // presenter and downloader get dbManager only now, because it could not be built
            // before the share paths were known.
            downloader.DbManager = dbManager;

            // These four dbManager housekeeping calls run before the timer or the sockets can read
            // the stored queue.
            dbManager.DeleteIfOldVersion();
            dbManager.DeleteQueued();
            dbManager.DeleteErrorNotComplete();
            dbManager.ModifyDasharePath();

            // Copied to the presenter again here, because GetTsCheckFeeds updates the presenter
            // only when the stored news settings are read without error.
            GetTsCheckFeeds();
            presenter.tsCheckFeeds = this.tsCheckFeeds;
            presenter.maxAgeFeeds = this.maxAgeFeeds;

            utils.DebugWrite("StartMain.");
        }

        /// <summary>
        /// Logs identity, version, directories and downloader provider, then creates the Cache
        /// folder under the product share. None of these steps stops the start on failure.
        /// </summary>
        private void PreStartService() {
            WriteEvent("Start log file: " + Path.Combine(Path.GetTempPath(), "startPU_yyyy_MM_dd.txt"), true);
            WriteEvent("Inizializzazione del servizio.", true); 
            
            try {
                // Resolves the SID of the running account. A failure is only logged.
                SecurityIdentifier sidUser =(SecurityIdentifier)new NTAccount(WindowsIdentity.GetCurrent().Name).Translate(typeof(SecurityIdentifier));
                WriteEvent(string.Format("SID: {0}", sidUser.Value), true);
            } catch (Exception ex) {
                WriteEvent(string.Format("Error SID: {0}", ex.Message), true);
            }

            WriteEvent(string.Format("Accesso come utente {0}.", WindowsIdentity.GetCurrent().Name), true);
            
            try {                
                WriteEvent("Versione servizio " + this.getVersion("Version")?.ToString(), true);
            } catch (Exception ex) {
                WriteEvent("Errore nella lettura della versione del servizio. " + ex.Message, true);
            }

            System.Version ver500 = new System.Version(5, 1, 4, 0);
            string versionCustom = string.Format("{0}.{1}.{2}", ver500.Major, ver500.Minor, ver500.Build);
            WriteEvent("Versione servizio CUSTOM " + versionCustom, true); 

            WriteEvent("Directory del servizio : " + utils.DirFullName?.ToString(), true);            
            WriteEvent("Share path: " + this.registrySharePathFullResult);
            WriteEvent("Downloader provider : " + constants.DownloaderProvider.ToString(), true);

            WriteEvent("Initilize DB Manager : " + this.registrySharePathFullResult, true);

            try {
                // Does nothing when the folder already exists. A failure is logged and start-up
                // continues.
                Directory.CreateDirectory(Path.Combine(this.registrySharePathFullResult,"Cache"));
            } catch (Exception) {
                WriteEvent("Error PreStartService CreateDirectory : " + Path.Combine(this.registrySharePathFullResult, "Cache"));
            }
        }

        private string getExecuteDir() {
            string strExecuteDir = new Uri(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase)).LocalPath;
            return strExecuteDir;
        }

        /// <summary>
        /// Returns true only when auto-update is enabled and the updater's Start returns 2. Any
        /// other code gives false, and so does the initial 0 when auto-update is off. The updater
        /// is disposed before the result is tested.
        /// </summary>
        private bool CheckUpdateOffline() {
            int ris = 0;

            if (this.constants.IsAutoUpdateEnabled) {
                utils.DebugWrite("------------- Updater START -------------");
                utils.DebugWriteAutoUpdate("------------- Updater START -------------");

                using (Updater updater = new Updater(this.utils, presenter.getModelProxy())) {
                    updater.VersionInstalled = this.getVersion("Version");
                    utils.DebugWriteAutoUpdate("Check autoupdate offline.");
                    ris = updater.Start("clientOffline.wyc");
                }

                utils.DebugWrite("------------- Updater END -------------");
                utils.DebugWriteAutoUpdate("------------- Updater END -------------");
            }
            
            if (ris != 2) {
                return false;
            } else { return true; }
        }

        #endregion

        #region Timer Controls

        /// <summary>
        /// Stops the timer for the whole tick and restarts it in finally, so ticks never overlap
        /// even when a step runs longer than 30 seconds. Each task then runs only if its own
        /// interval since its last run has passed.
        /// </summary>
        private void timerCheckDownloads_Elapsed(object sender, ElapsedEventArgs e) {
            this.timerCheckDownloads.Stop();

            try {
                // The five-argument overload with false only tests the window. While transmission
                // is blocked, the queue, feed, revocation and automatic request steps are all
                // skipped. At minutes 0 and 30 the other overload is also called, and its result
                // is unused.
                if (utils.IsTransmissionBlocked (Console.Block.Transmission, constants.TransmissionBlockFromHour, constants.TransmissionBlockToHour, null, false)) {
                    if (DateTime.Now.Minute == 0 || DateTime.Now.Minute == 30) {
                        utils.IsTransmissionBlocked(Console.Block.Transmission, constants.TransmissionBlockFromHour, constants.TransmissionBlockToHour, null);
                    }
                } else {
                    // Check Queue
                    if (DateTime.Now - dtLastCheckQueue > this.tsCheckQueue) {
                        this.utils.DebugWrite("CheckDownloads - timer_Elapsed...");
                        // Stamped before the run, so the next queue run is timed from the start of
                        // this one.
                        dtLastCheckQueue = DateTime.Now;
                        CheckDownloads();
                    }

                    // Check NewsPills                    
                    if (!utils.IsTransmissionBlocked (Console.Block.News, constants.TransmissionNewsBlockFromHour, constants.TransmissionNewsBlockToHour, null, false)) { 
                        // Feeds and pills have their own blocked window, which is tested only when
                        // transmission itself is open.
                        if (DateTime.Now - dtLastCheckNewsPills > this.tsCheckFeeds) {
                            this.utils.DebugWrite("CheckFeeds - timer_Elapsed...");
                            dtLastCheckNewsPills = DateTime.Now;
                            CheckFeeds();
                        }
                    }

                    // Check revocation
                    if (!utils.IsTransmissionBlocked(Console.Block.Revocation, constants.TransmissionRevocationBlockFromHour, constants.TransmissionRevocationBlockToHour, null, false)) {
                        // Revocation has a separate blocked window and a 35-minute interval.
                        if (DateTime.Now - dtLastCheckRevocation > this.tsCheckRevocation) {
                            dtLastCheckRevocation = DateTime.Now;
                            CheckRevocation();
                        }
                    }

                    // check auto request
                    if (DateTime.Now - dtLastAutoCheck > this.tsAutoCheck) {
                        this.utils.DebugWrite("CheckAutoRequest - timer_Elapsed...");
                        // Automatic requests wait while a section is in the working queue.
                        // dtLastAutoCheck is not moved in that case, so the check repeats on every
                        // tick until the queue is idle.
                        RENVITIX.Common.Model.DUSSection section = dbManager.GetWorkingQueueSection();
                        if (section == null) {
                            dtLastAutoCheck = DateTime.Now;
                            this.utils.DebugWrite("CheckAutoRequest...");
                            CheckAutoRequest();
                        }
                    }
                }


                // Self-update sits outside the transmission window test, so it also runs during
                // blocked hours. Every two hours SelfDownloader fetches packages first, and an
                // offline update is applied only when no section is downloading.
                if (DateTime.Now - dtLastCheckCheckAutoUpdate > this.tsCheckCheckAutoUpdate) {
                    this.utils.DebugWrite("CheckAutoUpdate - timer_Elapsed...");
                    dtLastCheckCheckAutoUpdate = DateTime.Now;

                    this.utils.DebugWrite("------------- CheckDownloadAutoUpdate START -------------");
                    this.utils.DebugWriteAutoUpdate("------------- CheckDownloadAutoUpdate START -------------");
                    CheckDownloadAutoUpdate();

                    RENVITIX.Common.Model.DUSSection section = dbManager.GetWorkingQueueSection();
                    if (section == null) {
                        this.utils.DebugWrite("CheckAutoUpdate...");
                        this.utils.DebugWriteAutoUpdate("CheckAutoUpdate...");
                        CheckAutoUpdate();
                        this.utils.DebugWriteAutoUpdate("CheckAutoUpdate.");
                        this.utils.DebugWrite("CheckAutoUpdate.");
                    }
                    this.utils.DebugWriteAutoUpdate("------------- CheckDownloadAutoUpdate END -------------");
                    this.utils.DebugWrite("------------- CheckDownloadAutoUpdate END -------------");
                }
            } finally {
                // Restarting in finally keeps the timer alive even when a step throws.
                this.timerCheckDownloads.Start();
            }
        }

        /// <summary>
        /// Builds one DUSProduct per stored automatic request by parsing its request string. It
        /// then hands the list, with the installed versions of this service and of two sibling
        /// components, to SelfDownloader. Any failure is logged and swallowed.
        /// </summary>
        private void CheckDownloadAutoUpdate() {
            try {
                List<RENVITIX.Common.Model.DUSProduct> products = new List<RENVITIX.Common.Model.DUSProduct>();
                foreach (RENVITIX.Common.Model.DUSDownload download in dbManager.GetAutoRequests()) {
                    products.Add(this.GetAutoRequestsForAutoUpdate(download.ProductRequest));
                }

                this.utils.DebugWrite("------------- SelfDownloader START -------------");
                this.utils.DebugWriteAutoUpdate("------------- SelfDownloader START -------------");

                using (DUService.Downloaders.SelfDownloader selfDownloader = new DUService.Downloaders.SelfDownloader()) {
                    selfDownloader.Utils = this.utils;
                    selfDownloader.Constants = this.constants;
                    selfDownloader.ModelServiceProxy = presenter.getModelProxy();
                    selfDownloader.CurrentServiceVersionDUS = this.getVersion("Version");
                    selfDownloader.CurrentServiceVersionSOLROTIA = this.getVersionSOLROTIA("Version");
                    selfDownloader.CurrentServiceVersionSPS = this.getVersionSPS("Version");

                    // DaShare is the parent of the product share. For example, a share
                    // X:\root\products gives X:\root.
                    selfDownloader.DaShare = new DirectoryInfo(presenter.GetMelrenoShareDUS()).Parent.FullName;

                    selfDownloader.Start(products);
                }
                this.utils.DebugWriteAutoUpdate("------------- SelfDownloader END -------------");
                this.utils.DebugWrite("------------- SelfDownloader END -------------");
            } catch (System.Exception e) {
                utils.DebugWrite("SelfDownloader Exception: " + e.Message);
            }
        }

        /// <summary>
        /// After asking the presenter for updates on each automatic request, shortens the queue
        /// interval to TsCheckDownloadsShort so new queue entries are picked up on the next ticks.
        /// The logged next time uses dtLastAutoCheck, which the caller has already reset.
        /// </summary>
        private void CheckAutoRequest() {
            try {
                GetAutoRequests();
                this.utils.DebugWrite("Set timer check to: " + constants.TsCheckDownloadsShort .TotalMinutes.ToString() + " '");
                this.tsCheckQueue = constants.TsCheckDownloadsShort;
            } catch (Exception e) {
                this.utils.DebugWrite("AutoCheck error: " + e.Message);
            }
            this.utils.DebugWrite("Set Next Auto request at: " + dtLastAutoCheck.Add(tsAutoCheck).ToShortTimeString());
        }

        /// <summary>
        /// Runs the same offline update check as Initialize. Any exception goes to both the normal
        /// log and the auto-update log.
        /// </summary>
        private void CheckAutoUpdate() {
            try {
                if (CheckUpdateOffline()) {
                    WriteEvent("Restart service...");
                    Thread.Sleep(3000);
                    WriteEvent("Restart service fallito.");
                }
            } catch (Exception e) {
                utils.DebugWriteAutoUpdate("CheckAutoUpdate Exception: " + e.Message);
                utils.DebugWrite("CheckAutoUpdate Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Three independent passes, each in its own try so one failure does not skip the others.
        /// First, revocation lists for the products GetProductWithDynetOk returns. Second, a full
        /// cache clean when the queue is empty. Third, filling in missing local file names in
        /// queued updates.
        /// </summary>
        private void CheckRevocation(bool? forceCheck=null) {

            // Revocation
            try {
                this.utils.DebugWrite("--------- CheckRevocation START ---------");
                
                // forceCheck is passed straight through. The timer uses the default null, and
                // Initialize passes false.
                if (!utils.IsTransmissionBlocked (Console.Block.Revocation, constants.TransmissionRevocationBlockFromHour, constants.TransmissionRevocationBlockToHour, forceCheck)) {

                    List<RENVITIX.Common.Model.DUSDownload> productsWithDynetOk = new List<RENVITIX.Common.Model.DUSDownload>();

                    productsWithDynetOk = dbManager.GetProductWithDynetOk(registrySharePathFullResult);

                    if (productsWithDynetOk.Count > 0) {
                        GetRevocationList(productsWithDynetOk);
                    }
                }

                this.utils.DebugWrite("--------- CheckRevocation END ---------");
            } catch (System.Exception e) {
                utils.DebugWrite("*** CheckRevocation Exception: " + e.Message);
            }


            // Integrity
            try {
                this.utils.DebugWrite("--------- checkIntegrityQueue START ---------");
                                
                // Queue
                List<RENVITIX.Common.Model.DUSSection> sections1 = dbManager.ReadDBFull();
                // Runs only when the queue is read and is empty. A null result skips the clean-up,
                // and the whole cache is cleared only when GetProductWithZip returns at least one
                // product.
                if (sections1 != null && sections1.Count == 0) {
                    this.utils.DebugWrite("Queue vuota...");

                    List<RENVITIX.Common.Model.DUSDownload> productsWithZip = new List<RENVITIX.Common.Model.DUSDownload>();

                    this.utils.DebugWrite("registrySharePathFullResult: " + this.registrySharePathFullResult);

                    productsWithZip = dbManager.GetProductWithZip(this.registrySharePathFullResult);

                    if (productsWithZip.Count > 0) {
                        this.utils.DebugWrite("*** CleanCacheAll...");
                        dbManager.CleanCacheAll();
                        this.utils.DebugWrite("*** CleanCacheAll.");
                    }
                    this.utils.DebugWrite("Queue vuota.");
                }
                
                this.utils.DebugWrite("--------- checkIntegrityQueue END ---------");
            } catch (System.Exception e) {
                utils.DebugWrite("*** checkIntegrityQueue Exception: " + e.Message);
            }


            try {
                this.utils.DebugWrite("--------- checkIntegrityQueue LocalFileNameJob START ---------");

                // Queue
                List<RENVITIX.Common.Model.DUSSection> sections2 = dbManager.ReadDBFull();
                // This pass repairs queued updates whose LocalFileNameJob is empty, so that later
                // report and list files have a name to write.
                if (sections2 != null && sections2.Count > 0) {
                    this.utils.DebugWrite("Esamino Queue...");

                    bool writeQueue = false;
                    foreach (RENVITIX.Common.Model.DUSSection dUSSection in sections2) {
                        if (dUSSection.SectionUpdateInfo != null) {
                            foreach (RENVITIX.Common.Model.QueueUpdateInfo queueUpdateInfo in dUSSection.SectionUpdateInfo.Updates) {
                                if (String.IsNullOrEmpty(queueUpdateInfo.LocalFileNameJob)) {
                                    this.utils.DebugWrite("*** LocalFileNameJob IsNullOrEmpty...");
                                    this.utils.DebugWrite("*** PackageUrl: " + queueUpdateInfo.PackageUrl);
                                    Uri packageUrl = new Uri(queueUpdateInfo.PackageUrl);
                                    queueUpdateInfo.LocalFileNameJob = packageUrl.Segments[packageUrl.Segments.Length - 1];
                                    this.utils.DebugWrite("*** LocalFileNameJob: " + queueUpdateInfo.LocalFileNameJob);
                                    writeQueue = true;
                                }
                            }
                        }
                    }
                    // The queue is rewritten once, and only when at least one name was filled in.
                    if (writeQueue) {
                        this.utils.DebugWrite("*** Save queue.xml...");
                        dbManager.WriteDB(sections2);
                    }

                    this.utils.DebugWrite("Esamino Queue.");
                }

                this.utils.DebugWrite("--------- checkIntegrityQueue LocalFileNameJob END ---------");
            } catch (System.Exception e) {
                utils.DebugWrite("*** checkIntegrityQueue LocalFileNameJob Exception: " + e.Message);
            }
            
        }

        /// <summary>
        /// GetAutoRequestsNewsPills already catches errors for each source. These handlers only log
        /// anything that escapes.
        /// </summary>
        private void CheckFeeds() {
            try {                
                // Feeds
                try {
                    GetAutoRequestsNewsPills();
                } catch (Exception e) {
                    this.utils.DebugWrite("CheckFeeds Exception: " + e.Message);
                }
            } catch (Exception e) {
                this.utils.DebugWrite("CheckFeeds 2 Exception: " + e.Message);
            }

        }

        /// <summary>
        /// Runs in two phases per tick. Phase one runs only when nothing is in progress: it picks
        /// the first next-section group whose share folder is free and queues that group's sections
        /// in the downloader. Phase two works on what is now in progress: it collects finished
        /// jobs, starts waiting ones, counts idle ticks, and when the group ends it writes the
        /// output files and the final status.
        /// </summary>
        private void CheckDownloads() {
            List<RENVITIX.Common.Model.DUSSection> sections = null;
            try {
                sections = dbManager.GetWorkingSection();

                // Null means no section is being worked on. The interval goes back to the longer
                // TsCheckDownloads until new work appears.
                if (sections == null) {
                    tsCheckQueue = constants.TsCheckDownloads;

                    sections = new List<RENVITIX.Common.Model.DUSSection>();

                    // Imposto la stessa guid a tutti i prodotti che hanno lo stesso PackageDir e la medesima sezione, ma con altre destinazioni.
                    // In seguito allo stesso aggiornamento viene cosi applicata la destinazione delle varie sezioni.
                    dbManager.SetSameGUidToSameProduct();

                    List<RENVITIX.Common.Model.DUSSection> nextSections = dbManager.GetAllNextSection();

                    List<RENVITIX.Common.Model.DUSSection> nextSectionsSameGuid = null;
                    if (nextSections != null) {
                        foreach (RENVITIX.Common.Model.DUSSection section in nextSections) {

                            // Sections that share this guid are downloaded together. The first
                            // guid that yields at least one section ends the search, so only one
                            // group starts per run.
                            nextSectionsSameGuid = dbManager.ReadSectionWithSameGuid(section.SectionGuid);

                            if (nextSectionsSameGuid != null) {
                                bool downloadStarted = false;
                                foreach (RENVITIX.Common.Model.DUSSection downloadSection in nextSectionsSameGuid) {

                                    // Controllo che la cartella di destinazione del prodotto sia libera, ma solo sul primo prodotto in coda scelto per l'aggiornamento
                                    if (dbManager.IsShareDirIsBusy(downloadSection)) {
                                        // A busy destination stops adding further sections of this
                                        // group. If it is the first section, nothing was added,
                                        // and the loop moves on to the next guid.
                                        this.WriteEvent("Directory di download occupata da un precedente aggiornamento. Codice prodotto: " +
                                            downloadSection.SectionUpdateInfo.ProductCode);
                                        break;
                                    }

                                    sections.Add(downloadSection);
                                    downloadStarted = true;
                                }
                                if (downloadStarted) {
                                    break;
                                }
                            }
                        }
                    }

                    // Nothing is handed to the downloader when every candidate group was blocked
                    // by a busy folder.
                    if (sections.Count > 0) {
                        downloader.AddToDownloaderFromQueue(sections);
                    }
                }
            } catch (System.Exception e) {
                utils.DebugWrite("Elaborazione della coda Exception: " + e.Message);
            }

            try {
                // Re-read so that sections queued in phase one are checked and started in the same
                // tick.
                sections = dbManager.GetWorkingSection();
                if (sections != null) {
                    bool jobCompleted = false;
                    // When CheckCompletedJobs reports a change, the sections are saved right away.
                    if (downloader.CheckCompletedJobs(sections)) {
                        jobCompleted = true;
                        dbManager.WriteSections(sections);
                    }

                    downloader.CheckAndStartJobs(sections);

                    if (!jobCompleted) {
                        // Counts consecutive queue runs in which no job completed and
                        // CheckSectionNullorEmpty is true. After 5 of them the group is forced
                        // into error: a report is written, files and cache are deleted and the
                        // status becomes Error. With 30-second ticks that is about 2.5 minutes.
                        if (downloader.CheckSectionNullorEmpty(sections)) {
                            intNullOrEmpty++;
                            this.utils.DebugWrite("CheckSectionNullorEmpty: " + intNullOrEmpty.ToString());

                            if (intNullOrEmpty >= 5) {
                                utils.DebugWrite("CheckSectionNullorEmpty is equal to max (5)...");

                                utils.DebugWrite("WriteRepLog for error");
                                WriteRepLog(true, sections);

                                utils.DebugWrite("DeleteFileAndCache");
                                foreach (RENVITIX.Common.Model.DUSSection downloadSection in sections) {
                                    // Site and Retry are set to their limits on the in-memory
                                    // sections before ChangeStatus stores them as Error.
                                    downloadSection.Site = downloadSection.SiteMax;
                                    downloadSection.Retry = 3;
                                    downloadSection.Status = QueueSectionStatus.Error;
                                }
                                foreach (RENVITIX.Common.Model.DUSSection section in sections) {
                                    downloader.DeleteFileAndCache(section);
                                }

                                utils.DebugWrite("ChangeStatus to error");
                                ChangeStatus(true, sections);

                                // Reset after the forced error, so a following group starts
                                // counting from zero.
                                intNullOrEmpty = 0;
                            }
                        } else {
                            utils.DebugWrite("SET CheckSectionNullorEmpty to 0.");
                            intNullOrEmpty = 0;
                        }
                    } else {
                        utils.DebugWrite("SET CheckSectionNullorEmpty to 0.");
                        intNullOrEmpty = 0;
                    }

                    // Final handling runs only in the tick where a job completed and
                    // CheckSectionEnded reports that the group has ended.
                    if (jobCompleted && downloader.CheckSectionEnded(sections)) {
                        bool isError = downloader.CheckifError(sections);

                        #region Creazione del file rep.log

                        utils.DebugWrite("WriteRepLog");
                        // rep.log is written for both outcomes. On error, the files and cache are
                        // removed. On success, elenco.dav, lista and dynet.ok are written in that
                        // order, followed by the optional move to a custom directory.
                        WriteRepLog(isError, sections);

                        #endregion

                        #region In caso di errore cancello tutti i file e le cache

                        if (isError) {
                            utils.DebugWrite("DeleteFileAndCache");
                            foreach (RENVITIX.Common.Model.DUSSection section in sections) {
                                downloader.DeleteFileAndCache(section);
                            }
                        } else {
                            #region Creazione del file elenco dav

                            utils.DebugWrite("WriteElencoDav");
                            WriteElencoDav(isError, sections);

                            #endregion

                            #region Creazione del file lista

                            utils.DebugWrite("WriteLista");
                            WriteLista(isError, sections);

                            #endregion

                            #region Creazione del file dynet.ok

                            utils.DebugWrite("WriteDynetOk");
                            WriteDynetOk(isError, sections);

                            #endregion

                            #region Se prevista copia dei file in una directory diversa
                            try {
                                // A failed custom move is logged, and WriteDwn, the back-office
                                // call and ChangeStatus still run.
                                CopyToCustomPath(sections);
                            } catch (System.Exception e) {
                                utils.DebugWrite("CopyToCustomPath error: " + e.Message);
                            }
                            #endregion
                        }

                        #endregion

                        // Records each section's download location for both outcomes.
                        WriteDwn(sections);

                        #region Replica dello stato al Web Service

                        utils.DebugWrite("CallWSSectionStatus");
                        CallWSSectionStatus(isError, sections);

                        #endregion

                        #region Modifica dello stato dei jobs

                        utils.DebugWrite("ChangeStatus");
                        // The stored status changes last, after the files and the back-office
                        // call.
                        ChangeStatus(isError, sections);

                        #endregion

                        if (!isError) {
                            utils.DebugWrite("Set dtLastCheckRevocation Start");
                            // 35 minutes back equals tsCheckRevocation. The next tick outside the
                            // revocation window therefore runs a pass that includes the product
                            // just finished.
                            dtLastCheckRevocation = DateTime.Now.AddMinutes(-35);
                        }
                    }

                    this.utils.DebugWrite("Set timer check to: " + constants.TsCheckDownloadsShort.TotalMinutes.ToString() + " '");
                    // While any section is in progress, the queue keeps the short interval.
                    this.tsCheckQueue = constants.TsCheckDownloadsShort;
                }
            } catch (Exception e) {
                utils.DebugWrite("Elaborazione dei jobs Exception: " + e.Message);
            }

        }

        /// <summary>
        /// Makes one presenter.CheckUpdates call per stored automatic request, with strict mode
        /// off. A request type of ALL, compared case-insensitively, asks for all updates.
        /// </summary>
        private void GetAutoRequests() {
            List<RENVITIX.Common.Model.DUSDownload> downloads = dbManager.GetAutoRequests();
            
            StringBuilder strMsg = new StringBuilder();
            foreach (RENVITIX.Common.Model.DUSDownload download in downloads) {
                utils.DebugWrite("GetAutoRequests ProductCode: " + download.ProductCode);
                                
                // con il check di sistema, non devo applicarlo
                bool isStrict = false;
                bool isAll = false;
                if (String.Compare(download.ProductRequestType, "ALL", true) == 0) { isAll = true; }
                presenter.CheckUpdates(null, new StringBuilder(download.ProductRequest), null, strMsg, isAll, isStrict, RENVITIX.Common.RequestType.AutoRequest);
            }
        }

        /// <summary>
        /// Parses the stored request string with the presenter's RequestParse. Brand, customer code
        /// and product identifiers are then copied into a new DUSProduct, and fields the parser
        /// leaves unset keep their defaults.
        /// </summary>
        private RENVITIX.Common.Model.DUSProduct GetAutoRequestsForAutoUpdate(string _ProductRequest) {
            RENVITIX.Common.Model.DUSProduct _product = new RENVITIX.Common.Model.DUSProduct();
            
            utils.DebugWrite("GetAutoRequestsForAutoUpdate _ProductRequest: " + _ProductRequest);

            StringBuilder strProductRequest = new StringBuilder(_ProductRequest);
            List<Module> requestModuleList = new List<Module>();
            ClientStatus requestInfo = new ClientStatus();
            CustomerCredentials requestCredentials = new CustomerCredentials();
            Module requestModule = new Module();
            string[] pairs = null;
            string masterPairRequestDiffType = null;
            string masterPairRequestDiffKey = null;
            StringBuilder strMsg = new StringBuilder();
            bool isAll = false;
            
            presenter.RequestParse(strProductRequest, ref masterPairRequestDiffKey, requestModuleList, requestInfo, requestCredentials, ref requestModule, ref pairs, ref masterPairRequestDiffType, strMsg, ref isAll);

            _product.Brand = requestInfo.Brand;
            _product.CustomerCode = requestCredentials.Code;
            _product.NumProduct = requestInfo.NumProduct;
            _product.ProductCode = requestInfo.ProductCode;
            _product.LineCode = requestInfo.LineCode;
            _product.Extension = requestInfo.Extension;

            return _product;
        }

        /// <summary>
        /// Three independent sources: feeds, pills and custom feeds. Each has its own try, so one
        /// failing source does not block the others, and an empty list skips the presenter call.
        /// Feeds and pills share the maxAgeFeeds limit.
        /// </summary>
        private void GetAutoRequestsNewsPills() {
            try {
                List<RENVITIX.Common.Model.DUSNewsProduct> newsProducts = dbManager.GetAutoRequestsFeeds();
                if (newsProducts.Count > 0) {
                    utils.DebugWrite(string.Format("Download Feeds...", new object[0]));
                    presenter.DownloadFeeds(newsProducts, maxAgeFeeds, false);
                }
            } catch (Exception e) {
                utils.DebugWrite(string.Format("GetAutoRequestsFeeds DownloadFeeds Exception: {0}", e.Message));
            }

            try {
                List<RENVITIX.Common.Model.DUSNewsProduct> newsProducts = dbManager.GetAutoRequestsPills();
                if (newsProducts.Count > 0) {
                    utils.DebugWrite(string.Format("Download Pills...", new object[0]));
                    presenter.DownloadPills(newsProducts, maxAgeFeeds, false);
                }
                
            } catch (Exception e) {
                utils.DebugWrite(string.Format("GetAutoRequestsPills DownloadPills Exception: {0}", e.Message));
            }

            try {
                List<RENVITIX.Common.Model.DUSNewsCustom> newsProductsCustomFeeds = dbManager.GetAutoRequestsCustomFeeds();
                if (newsProductsCustomFeeds.Count > 0)
                {
                    utils.DebugWrite(string.Format("Download Custom Feeds...", new object[0]));
                    presenter.DownloadCustomFeeds(newsProductsCustomFeeds);
                }
                
            } catch (Exception e) {
                utils.DebugWrite(string.Format("GetAutoRequestsCustomFeeds DownloadFeeds Exception: {0}", e.Message));
            }

        }

        /// <summary>
        /// Makes one presenter.CheckRevocationList call per product, passing its stored request
        /// string, the product share and the download entry itself.
        /// </summary>
        private void GetRevocationList(List<RENVITIX.Common.Model.DUSDownload> productsWithDynetOk) {
            foreach (RENVITIX.Common.Model.DUSDownload download in productsWithDynetOk) {                
                string strProductRequest = download.ProductRequest;
                presenter.CheckRevocationList(null, new StringBuilder(strProductRequest), null, null, registrySharePathFullResult, download);
            }
        }
        
        private string getCurrentDir() {
            string strExecuteDir = new Uri(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase)).LocalPath;
            return Path.Combine(strExecuteDir, "Console");
        }

        /// <summary>
        /// Cambia lo stato delle section
        /// </summary>
        /// <param name="isError"></param>
        /// <param name="sections"></param>
        private void ChangeStatus(bool isError, List<RENVITIX.Common.Model.DUSSection> sections) {
            #region Modifica dello stato dei jobs

            // Both outcomes store every section of the group in one dbManager call.
            if (isError) {
                utils.DebugWrite("ChangeStatus to Error");
                dbManager.ChangeStatus(sections, QueueSectionStatus.Error);
            } else {
                utils.DebugWrite("ChangeStatus to Finished");
                dbManager.ChangeStatus(sections, QueueSectionStatus.Finished);
            }

            #endregion

        }

        /// <summary>
        /// Replica dello stato al Web Service
        /// </summary>
        /// <param name="isError"></param>
        /// <param name="sections"></param>
        private void CallWSSectionStatus(bool isError, List<RENVITIX.Common.Model.DUSSection> sections) {
            #region Replica dello stato al Web Service

            try {
                // Inside the transmission window nothing is sent for this group. Here the fourth
                // argument is the forceCheck value false, not the test-only flag used by the
                // timer.
                if (!utils.IsTransmissionBlocked (Console.Block.Transmission, constants.TransmissionBlockFromHour, constants.TransmissionBlockToHour, false)) { 
                    utils.DebugWrite(string.Format("--------- Invio dati al Backoffice: SetSectionStatus ---------", new object[0]));

                    // A new back-office manager is built for each call, initialized after its
                    // properties are set and disposed right after the send. The boManager field is
                    // not involved.
                    using (BOManager boManager  = new BOManager(presenter.getModelProxy())) {
                        boManager.CurrentServiceVersion = this._currentServiceVersion;
                        boManager.Constants = constants;
                        boManager.Utils = utils; 
                        boManager.DbManager = dbManager;
                        boManager.Initialize();
                        boManager.SetSectionStatus(isError, sections);
                    }

                    utils.DebugWrite(string.Format("--------- Backoffice END ---------", new object[0]));
                }
            } catch (System.Exception e) {
                utils.DebugWrite("WS SetSectionStatus: " + e.Message);
            }

            #endregion
        }

        /// <summary>
        /// Creazione del file dynet.ok
        /// </summary>
        /// <param name="isError"></param>
        /// <param name="sections"></param>
        private void WriteDynetOk(bool isError, List<RENVITIX.Common.Model.DUSSection> sections) {
            // Nothing is written on error. The flag file contains OK and is overwritten on each
            // success, and a missing product folder throws to the caller's handler.
            if (isError) { return; }

            utils.DebugWrite("WriteDynetOk");
                        
            foreach (RENVITIX.Common.Model.DUSSection section in sections) {
                string fileFlag = Path.Combine(Path.Combine(registrySharePathFullResult, section.SectionUpdateInfo.ProductCode), "dynet.ok");
                File.WriteAllText(fileFlag, "OK");
            }
        }

        /// <summary>
        /// Creazione del file lista
        /// </summary>
        /// <param name="isError"></param>
        /// <param name="sections"></param>
        private void WriteLista(bool isError, List<RENVITIX.Common.Model.DUSSection> sections) {
            // If the product folder has no lista but the cache TEMP folder does, the cached file
            // is moved in first so its earlier names are kept. A failed move is ignored.
            foreach (RENVITIX.Common.Model.DUSSection section in sections) {
                string listaFileFullName = Path.Combine(Path.Combine(registrySharePathFullResult, section.SectionUpdateInfo.ProductCode), "lista");

                string tempListaFileFullName = Path.Combine(registrySharePathFullResult, "Cache");
                tempListaFileFullName = Path.Combine(tempListaFileFullName, section.SectionUpdateInfo.ProductCode);
                tempListaFileFullName = Path.Combine(tempListaFileFullName, "TEMP");
                tempListaFileFullName = Path.Combine(tempListaFileFullName, "lista");

                if (!File.Exists(listaFileFullName) && File.Exists(tempListaFileFullName)) {
                    try {
                        File.Move(tempListaFileFullName, listaFileFullName);
                    } catch (Exception) {
                    }
                }

                foreach (RENVITIX.Common.Model.QueueUpdateInfo update in section.SectionUpdateInfo.Updates) {
                    // Appends one line per update with its local file name, and creates the file
                    // when absent.
                    File.AppendAllText(listaFileFullName, string.Format("{0}", update.LocalFileNameJob) + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Creazione del file elenco dav
        /// </summary>
        /// <param name="isError"></param>
        /// <param name="sections"></param>
        private void WriteElencoDav(bool isError, List<RENVITIX.Common.Model.DUSSection> sections) {
            // Same move-from-cache step as WriteLista, then one fixed-layout line per update is
            // appended to elenco.dav.
            foreach (RENVITIX.Common.Model.DUSSection section in sections) {
                string elencoFileFullName = Path.Combine(Path.Combine(registrySharePathFullResult, section.SectionUpdateInfo.ProductCode), "elenco.dav");

                string tempElencoFileFullName = Path.Combine(registrySharePathFullResult, "Cache");
                tempElencoFileFullName = Path.Combine(tempElencoFileFullName, section.SectionUpdateInfo.ProductCode);
                tempElencoFileFullName = Path.Combine(tempElencoFileFullName, "TEMP");
                tempElencoFileFullName = Path.Combine(tempElencoFileFullName, "elenco.dav");

                if (!File.Exists(elencoFileFullName) && File.Exists(tempElencoFileFullName)) {
                    try {
                        File.Move(tempElencoFileFullName, elencoFileFullName);
                    } catch (Exception) {
                    }
                }

                foreach (RENVITIX.Common.Model.QueueUpdateInfo update in section.SectionUpdateInfo.Updates) {
                    Uri packageUrl = new Uri(update.PackageUrl);

                    // The description becomes exactly 30 characters: trimmed, padded with spaces,
                    // then cut. A 40-character description keeps its first 30, and "Fix" gets 27
                    // trailing spaces.
                    string descPad = update.Description.Trim().PadRight(30);
                    if (descPad.Length > 30) {
                        descPad = descPad.Substring(0, 30);
                    }

                    // Each line has no separators: the date as dd/MM/yy, the letter P, the release
                    // code, the 30-character description, then the package file name from the
                    // URL's last segment.
                    File.AppendAllText(elencoFileFullName, string.Format("{0}{1}{2}{3}{4}{5}", DateTime.Now.ToString("dd/MM/yy"), "P", update.ReleaseCode, descPad, packageUrl.Segments[packageUrl.Segments.Length - 1], Environment.NewLine));
                }
            }
        }

        /// <summary>
        /// Creazione del file rep.log
        /// </summary>
        /// <param name="isError"></param>
        /// <param name="sections"></param>
        private void WriteRepLog(bool isError, List<RENVITIX.Common.Model.DUSSection> sections) {
            // Appends one session block per section to <share>\<ProductCode>\rep.log, moving a
            // cached TEMP copy in first when the product has none. The whole file is then copied
            // over Cache\<ProductCode>\Reports\rep_<PackageDir>.log. Any exception ends the
            // remaining sections and is logged.
            try {
                TimeSpan duration = new TimeSpan();
                int size = 0;
                foreach (RENVITIX.Common.Model.DUSSection section in sections) {

                    duration = new TimeSpan();
                    size = 0;

                    foreach (RENVITIX.Common.Model.QueueUpdateInfo update in section.SectionUpdateInfo.Updates) {
                        // Totals are per section, because size and duration are reset for each
                        // one. For example, three updates of 1,000,000 bytes total 3,000,000.
                        size += (int)update.BytesScaricati;
                        duration += update.Duration;
                    }

                    #region Logfile generale

                    string repFileFullName = Path.Combine(registrySharePathFullResult, section.SectionUpdateInfo.ProductCode);
                    repFileFullName = Path.Combine(repFileFullName, "rep.log");

                    string tempRepFileFullName = Path.Combine(registrySharePathFullResult, "Cache");
                    tempRepFileFullName = Path.Combine(tempRepFileFullName, section.SectionUpdateInfo.ProductCode);
                    tempRepFileFullName = Path.Combine(tempRepFileFullName, "TEMP");
                    tempRepFileFullName = Path.Combine(tempRepFileFullName, "rep.log");

                    if (!File.Exists(repFileFullName) && File.Exists(tempRepFileFullName)) {
                        try {
                            File.Move(tempRepFileFullName, repFileFullName);
                        } catch (Exception) {
                        }
                    }

                    #endregion

                    #region Logfile archiviato

                    string rarchiveDir = Path.Combine(registrySharePathFullResult, "Cache");
                    rarchiveDir = Path.Combine(rarchiveDir, section.SectionUpdateInfo.ProductCode);
                    rarchiveDir = Path.Combine(rarchiveDir, "Reports");
                    // The Reports folder is created before the archive path is built, and nothing
                    // happens when it already exists.
                    Directory.CreateDirectory(rarchiveDir);

                    rarchiveDir = Path.Combine(rarchiveDir, string.Format("rep_{0}.log", section.SectionUpdateInfo.PackageDir));

                    #endregion

                    File.AppendAllText(repFileFullName, string.Format("Sessione iniziata {0} alle {1}", section.TimeStart.ToLongDateString(), section.TimeStart.ToShortTimeString()) + Environment.NewLine);
                    File.AppendAllText(repFileFullName, string.Format("===============================================") + Environment.NewLine);
                    File.AppendAllText(repFileFullName, string.Format("") + Environment.NewLine);
                    if (isError) {
                        File.AppendAllText(repFileFullName, string.Format("Aggiornamenti scaricati con ERRORI.") + Environment.NewLine);
                    } else {
                        File.AppendAllText(repFileFullName, string.Format("Aggiornamenti scaricati con SUCCESSO.") + Environment.NewLine);
                    }
                    File.AppendAllText(repFileFullName, string.Format("") + Environment.NewLine);
                    File.AppendAllText(repFileFullName, string.Format(section.SectionUpdateInfo.SectionName) + Environment.NewLine);
                    // The #,# format prints an empty field when zero bytes were transferred.
                    File.AppendAllText(repFileFullName, string.Format(string.Format("     Bytes totali trasferiti: {0:#,#}{1}", size, Environment.NewLine)));
                    File.AppendAllText(repFileFullName, string.Format(string.Format("     Tempo impiegato        : {0}{1}", duration, Environment.NewLine)));
                    File.AppendAllText(repFileFullName, string.Format("") + Environment.NewLine);
                    File.AppendAllText(repFileFullName, string.Format("     Elenco file scaricati") + Environment.NewLine);
                    File.AppendAllText(repFileFullName, string.Format("") + Environment.NewLine);
                    File.AppendAllText(repFileFullName, string.Format("       Nome             Bytes scaricati   Dim. originale   Esito") + Environment.NewLine);
                    File.AppendAllText(repFileFullName, string.Format("       ---------------------------------------------------------") + Environment.NewLine);

                    foreach (RENVITIX.Common.Model.QueueUpdateInfo update in section.SectionUpdateInfo.Updates) {
                        // The name column is padded and then cut to 16 characters. The byte
                        // columns use group separators and are right-aligned to 15 and 16
                        // characters.
                        File.AppendAllText(repFileFullName, string.Format("       {0} {1} {2}   {3}",
                            update.LocalFileNameJob.PadRight(16, ' ').Substring(0, 16),
                            update.BytesScaricati.ToString("#,#").PadLeft(15, ' '),
                            update.Size.ToString("#,#").PadLeft(16, ' '),
                            update.Status) + Environment.NewLine);
                    }

                    File.AppendAllText(repFileFullName, string.Format(" ") + Environment.NewLine);
                    File.AppendAllText(repFileFullName, string.Format("Sessione terminata {0} alle {1}", DateTime.Now.ToLongDateString(), DateTime.Now.ToShortTimeString()) + Environment.NewLine);
                    File.AppendAllText(repFileFullName, string.Format(" ") + Environment.NewLine);
                    File.AppendAllText(repFileFullName, string.Format(" ") + Environment.NewLine);

                    // By this point rarchiveDir holds the archive file path, not a folder. The
                    // copy overwrites an earlier report for the same PackageDir.
                    File.Copy(repFileFullName, rarchiveDir, true);
                }
            } catch (Exception e) {
                // Logs the message and up to two levels of inner exceptions.
                utils.DebugWrite("WriteRepLog: " + e.Message);
                if (e.InnerException != null) {
                    e = e.InnerException;
                    utils.DebugWrite("WriteRepLog InnerException: " + e.Message);
                    if (e.InnerException != null) {
                        e = e.InnerException;
                        utils.DebugWrite("WriteRepLog InnerException 2: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the first update that has a custom directory, and uses its local job directory as
        /// the single source for the whole call. Files are moved by copy then delete, with rep.log
        /// second to last and dynet.ok at the very end.
        /// </summary>
        private void CopyToCustomPath(List<RENVITIX.Common.Model.DUSSection> sections) {

            string sourceDir = null;
            string customDir = null;

            // leggo la custom dir dal primo membro disponibile
            foreach (RENVITIX.Common.Model.DUSSection section in sections) {
                foreach (RENVITIX.Common.Model.QueueUpdateInfo update in section.SectionUpdateInfo.Updates) {

                    if (!String.IsNullOrEmpty(update.LocalDirJobCustom)) {
                        sourceDir = update.LocalDirJob;
                        customDir = update.LocalDirJobCustom;
                        break;
                    }

                }
                if (!String.IsNullOrEmpty(customDir)) {
                    break;
                }
            }

            // Without a custom directory nothing is moved.
            if (!String.IsNullOrEmpty(customDir)) {

                // ciclo su tutti i files tranne dynet.ok e rep.log
                foreach (string filePath in Directory.GetFiles(sourceDir, "*.*", SearchOption.TopDirectoryOnly)) {
                    string fileName = Path.GetFileName(filePath);
                    if (String.Compare(fileName, "dynet.ok", true) != 0) {
                        if (String.Compare(fileName, "rep.log", true) != 0) {
                            string customFilePath = Path.Combine(customDir, fileName);

                            WriteEvent("Custom Copy: " + filePath + " to " + customFilePath);
                            File.Copy(filePath, customFilePath, true);

                            WriteEvent("Custom Delete: " + filePath);
                            File.Delete(filePath);
                        }
                    }
                }

                foreach (string filePath in Directory.GetFiles(sourceDir, "rep.log", SearchOption.TopDirectoryOnly)) {
                    string fileName = Path.GetFileName(filePath);
                    string customFilePath = Path.Combine(customDir, fileName);

                    WriteEvent("Custom Copy: " + filePath + " to " + customFilePath);
                    File.Copy(filePath, customFilePath, true);

                    WriteEvent("Custom Delete: " + filePath);
                    File.Delete(filePath);
                }

                // dynet.ok moves only after every other file, including rep.log.
                foreach (string filePath in Directory.GetFiles(sourceDir, "dynet.ok", SearchOption.TopDirectoryOnly)) {
                    string fileName = Path.GetFileName(filePath);
                    string customFilePath = Path.Combine(customDir, fileName);

                    WriteEvent("Custom Copy: " + filePath + " to " + customFilePath);
                    File.Copy(filePath, customFilePath, true);

                    WriteEvent("Custom Delete: " + filePath);
                    File.Delete(filePath);
                }
            }
        }

        /// <summary>
        /// Builds one DUSDownload per section from its first update: the custom directory when one
        /// is set, otherwise the local job directory. A section without updates is still added with
        /// default fields, and the list is saved in one call.
        /// </summary>
        private void WriteDwn(List<RENVITIX.Common.Model.DUSSection> sections) {
            List<RENVITIX.Common.Model.DUSDownload> downloads = new List<RENVITIX.Common.Model.DUSDownload>();
            foreach (RENVITIX.Common.Model.DUSSection section in sections) {
                RENVITIX.Common.Model.DUSDownload download = new RENVITIX.Common.Model.DUSDownload();

                foreach (RENVITIX.Common.Model.QueueUpdateInfo update in section.SectionUpdateInfo.Updates) {
                    download.ProductCode = section.SectionUpdateInfo.ProductCode;
                    download.ProductDescription = section.SectionUpdateInfo.ProductDescription;
                    if (String.IsNullOrEmpty(update.LocalDirJobCustom)) {
                        download.ProductDownloadPath = update.LocalDirJob;
                    } else {
                        download.ProductDownloadPath = update.LocalDirJobCustom;
                    }                    
                    download.ProductScheduledDownload = true;
                    break;
                }
                downloads.Add(download);
            }

            dbManager.WriteSectionsDwn(downloads);
        }

        /// <summary>
        /// Cancella dalle richieste di Auto Download (Auto Request) la richiesta del prodotto scaricato (presente in sections)
        /// </summary>
        /// <param name="sections"></param>
        private void DeleteProductRequestFromAutoRequest(List<RENVITIX.Common.Model.DUSSection> sections) {

            bool changes = false;

            try {
                List<RENVITIX.Common.Model.DUSDownload> autoRequests = dbManager.ReadDBDownload();

                foreach (RENVITIX.Common.Model.DUSDownload request in autoRequests) {
                    foreach (RENVITIX.Common.Model.DUSSection section in sections) {
                        foreach (RENVITIX.Common.Model.QueueUpdateInfo update in section.SectionUpdateInfo.Updates) {
                            if (section.SectionUpdateInfo.ProductCode == request.ProductCode) {
                                request.ProductRequest = string.Empty;
                                changes = true;
                            }
                        }
                    }
                }

                if (changes) {
                    dbManager.WriteDBDwn(autoRequests);
                }

            } catch (Exception e) {
                WriteEvent("DeleteProductRequestFromAutoRequest Exception: " + e.Message);
            }
        }

        #endregion

        #region Service Core

        /// <summary>
        /// Each start step has its own try so one failure does not stop the rest. The steps are the
        /// downloader, the lock file reload, TCP and UDP unless standalone, and finally the proxy
        /// configuration sync.
        /// </summary>
        private void StartService() {
            try {
                WriteEvent("Inizializzazione del downloader.", true);
                StartDownloader();
            }
            catch (Exception e) {
                WriteEvent("Inizializzazione del downloader terminata con errori:", true);
                WriteEvent(e.Message, true);
            }

            try {
                WriteEvent("Verifica file di lock: " + utils.LockFullName.ToString(), true);
                // Locked products are reloaded only when the lock file exists. If loading throws,
                // the file is deleted.
                if (File.Exists(utils.LockFullName.ToString())) {
                    presenter.LoadLockedProducts();
                }
            } catch (Exception e) {
                WriteEvent("Load del file " + utils.LockFullName.ToString() + " terminato con errori", true);
                WriteEvent(e.Message, true);
                try {
                    File.Delete(utils.LockFullName.ToString());
                } catch (Exception) {
                    WriteEvent("Delete del file " + utils.LockFullName.ToString() + " terminato con errori", true);
                    WriteEvent(e.Message, true);
                }
            }

            if (!IsStandalone) {
                try {
                    WriteEvent("Inizializzazione della comunicazione TCP.", true);
                    // The first try uses the configured or default port as it is. The second, with
                    // withCheckBusy, moves to a free ephemeral port when the port is taken.
                    bool isOpenTCP = StartSocket(false);
                    if (!isOpenTCP) {
                        isOpenTCP = StartSocket(true);
                    }
                    if (!isOpenTCP) {
                        this.WriteEvent("StartSocket TCP Error");
                    }
                } catch (Exception e) {
                    WriteEvent("Inizializzazione della comunicazione TCP terminata con errori: ", true);
                    WriteEvent(e.Message);
                }

                try {
                    WriteEvent("Inizializzazione della comunicazione UDP.", true);
                    StartUDP();
                } catch (Exception e) {
                    WriteEvent("Inizializzazione della comunicazione UDP terminata con errori: ", true);
                    WriteEvent(e.Message);
                }
            }


            #region Gestione proxy

            try {
                // If a <config>.proxy file exists and differs byte for byte from the application
                // configuration, it overwrites that file, and the system.net and defaultProxy
                // sections are reloaded.
                string proxyConfigFile = utils.ConfigFullName?.ToString() + ".proxy";
                string appConfigFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                
                WriteEvent("Check exist file: " + proxyConfigFile);
                if (File.Exists(proxyConfigFile)) {                    
                    WriteEvent("Check Sincronizzazione files: " + proxyConfigFile + " = " + appConfigFile);
                    if (!isFileEqual(proxyConfigFile, appConfigFile)) {
                        WriteEvent("Sincronizzazione files: " + proxyConfigFile + " >> " + appConfigFile);
                        File.Copy(proxyConfigFile, appConfigFile, true);
                        System.Configuration.ConfigurationManager.RefreshSection("system.net");
                        System.Configuration.ConfigurationManager.RefreshSection("defaultProxy");
                    }
                }
            } catch (Exception e) {
                WriteEvent("Sincronizzazione del proxy fallita. Errore: " + e.Message);
            }

            #endregion

            this.utils.DebugWrite("StartService end.", true, true);
            writeEvent2("Servizio operativo.");
        }

        /// <summary>
        /// Reads both files whole and compares them byte by byte. Different lengths return false at
        /// once, and a missing file throws to the caller's catch.
        /// </summary>
        private bool isFileEqual(string file11, string file21) {
            byte[] file1 = File.ReadAllBytes(file11);
            byte[] file2 = File.ReadAllBytes(file21);
            if (file1.Length == file2.Length) {
                for (int i = 0; i < file1.Length; i++) {
                    if (file1[i] != file2[i]) {
                        return false;
                    }
                }
                return true;
            } else {
                return false;
            }
        }

        // inizializza il downloader manager
        private void StartDownloader() {
            downloader.Initialize();
        }

        /// <summary>
        /// Port rules for presenter.GetTCPPort: a positive value replaces the default, and zero
        /// keeps it, with both subject to the busy check. A negative value is forced as its
        /// absolute value, so -8080 means 8080, with no busy check. Any failure closes the socket
        /// and returns false.
        /// </summary>
        private bool StartSocket(bool withCheckBusy) {

            bool tcpOpened = true;
            try {
                int lngTcpPort = presenter.GetTCPPort();
                if (lngTcpPort > 0) {
                    constants.ServicePortTCPDefault = lngTcpPort;
                    WriteEvent(string.Format("Porta TCP  {0} letta dal file di configurazione : {1}", constants.ServicePortTCPDefault, utils.TCPPortFullName.ToString()));
                }
                if (lngTcpPort < 0) {
                    WriteEvent("Forzatura della porta di connessione");
                    constants.ServicePortTCPDefault = lngTcpPort * -1;
                    WriteEvent(string.Format("Porta TCP {0} letta dal file di configurazione : {1}", constants.ServicePortTCPDefault, utils.TCPPortFullName.ToString()));
                } else {
                    if (withCheckBusy) {
                        if (checkIP.IsBusy(constants.ServicePortTCPDefault, System.Net.Sockets.ProtocolType.Tcp, ref msgErrorPort)) {
                            WriteEvent("La porta TCP risulta occupata. Ricerca di una porta TCP libera.");
                            // The chosen port is stored in constants, so the broadcast replies
                            // advertise it.
                            constants.ServicePortTCPDefault = checkIP.FindFreeEphemeralPort();
                            WriteEvent("Installazione del servizio alla porta TCP : " + constants.ServicePortTCPDefault.ToString());
                            if (!String.IsNullOrEmpty(msgErrorPort)) {
                                WriteEvent(string.Format("Status Port: {0}", msgErrorPort));
                            }
                        }
                    }
                }

                this.mainSocketTCP = new Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                    System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                this.endPointLocal = new IPEndPoint(IPAddress.Any, constants.ServicePortTCPDefault);
                this.mainSocketTCP.Bind(this.endPointLocal);

                System.Net.Sockets.LingerOption lo = new System.Net.Sockets.LingerOption(false, 0);
                mainSocketTCP.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lo);

                // Allows a backlog of 4 pending connections. Accepted clients are tracked in
                // workerSocketList.
                mainSocketTCP.Listen(4);

                // Starts the accept loop, which OnClientConnect keeps posting after each
                // connection.
                mainSocketTCP.BeginAccept(new AsyncCallback(OnClientConnect), null);
            } catch (Exception e) {
                tcpOpened = false;
                this.mainSocketTCP?.Close();
                WriteEvent("Installazione del servizio alla porta TCP errore: " + e.Message);
            }

            return (tcpOpened);
        }


        /// <summary>
        /// Same two-try pattern as TCP. The initial plain broadcast reply is built even when both
        /// tries failed.
        /// </summary>
        private void StartUDP() {
            //inizializza l'UDP per auto download
            bool udpOpened = InitializeUDP(false);
            if (!udpOpened) {
                udpOpened = InitializeUDP(true);
            }
            if (!udpOpened) {
                this.WriteEvent("InitializeUDP Error");
            }

            UpdateMessageBroadcast(false);
        }

        /// <summary>
        /// phase counts the steps reached, so the error log shows where the start stopped. For
        /// example, phase 4 means Bind failed. Port rules match StartSocket, with a negative value
        /// forcing its absolute value.
        /// </summary>
        private bool InitializeUDP(bool withCheckBusy) {
            bool udpOpened = true;
            int phase = 0;
            try {
                phase++;
                int lngUdpPort = presenter.GetUDPPort();
                if (lngUdpPort > 0) {
                    constants.ServicePortUDPDefault = lngUdpPort;
                    WriteEvent(string.Format("Porta UDP {0} letta dal file di configurazione : {1}", constants.ServicePortUDPDefault, utils.UDPPortFullName.ToString()));
                }
                if (lngUdpPort < 0) {
                    WriteEvent("Forzatura della porta di connessione");
                    constants.ServicePortUDPDefault = lngUdpPort * -1;
                    WriteEvent(string.Format("Porta UDP {0} letta dal file di configurazione : {1}", constants.ServicePortUDPDefault, utils.UDPPortFullName.ToString()));
                } else {
                    if (withCheckBusy) {
                        if (checkIP.IsBusy(constants.ServicePortUDPDefault, System.Net.Sockets.ProtocolType.Tcp, ref msgErrorPort)) {
                            WriteEvent("La porta UDP risulta occupata. Ricerca di una porta UDP libera.");
                            constants.ServicePortUDPDefault = checkIP.FindFreeEphemeralPort();
                            WriteEvent("Inizializzazione della porta UDP : " + constants.ServicePortUDPDefault.ToString());

                            if (!String.IsNullOrEmpty(msgErrorPort)) {
                                WriteEvent(string.Format("Status Port: {0}", msgErrorPort));
                            }
                        }
                    }
                }

                phase++;
                //aggiunto per update automatico
                serverSocketUDP = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                    SocketType.Dgram, ProtocolType.Udp);

                phase++;
                IPEndPoint endpointudp = new IPEndPoint(IPAddress.Any, constants.ServicePortUDPDefault);
                // presenter.Host is set before Bind, so it holds this endpoint even when binding
                // fails.
                presenter.Host = endpointudp;

                phase++;
                serverSocketUDP.Bind(endpointudp);

                int attempt, maxAttempt = 6;
                // Joining the multicast group is tried up to 6 times, one second apart. If every
                // try fails, start-up continues and the bound socket still receives datagrams sent
                // directly to it.
                for (attempt = 0; attempt < maxAttempt; attempt++) {
                    if (attempt > 0) {
                        Thread.Sleep (1000);
                    }
                    try {
                        MulticastOption mcastoption = new MulticastOption(mcastAddress, IPAddress.Any);
                        serverSocketUDP.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, mcastoption);
                        WriteEvent("Inizializzazione del parametro MulticastOption OK");
                        break;
                    } catch (Exception e) {
                        WriteEvent("Inizializzazione del parametro MulticastOption (tentativo nr.: " + attempt + ")");
                        WriteEvent("Inizializzazione del parametro MulticastOption Exception: " + e.Message);
                    }
                }

                phase++;//phase 6
                // Multicast TTL of 50. DontRoute keeps outgoing datagrams on directly attached
                // networks.
                serverSocketUDP.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 50);  //ttl

                phase++;//phase 7
                serverSocketUDP.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);       //non uscire dalla rete locale

                phase++;//phase 8
                IPEndPoint ipeSender = new IPEndPoint(IPAddress.Any, 0);

                phase++;//phase 9
                EndPoint epSender = (EndPoint)ipeSender;

                phase++;//phase 10
                byteData = new byte[1024];

                phase++;//phase 11
                // byteData is the shared receive buffer. OnReceiveUDP reads it and replaces it
                // before posting the next receive.
                serverSocketUDP.BeginReceiveFrom(byteData, 0, byteData.Length, SocketFlags.None, ref epSender, new AsyncCallback(OnReceiveUDP), epSender);
                WriteEvent("Inizializzazione della porta UDP : " + constants.ServicePortUDPDefault.ToString() + " riuscita.");
            } catch (Exception e) {
                udpOpened = false;
                serverSocketUDP?.Close();
                WriteEvent("Errore nell'inizializzazione della porta UDP (fase " + phase.ToString() + ") : " + e.Message);
            }

            return (udpOpened);
        }

        // callback udp ricezione host richiede installazione plugin
        private void OnReceiveUDP(IAsyncResult ar) {
            // Handles a discovery datagram of exactly three |-separated fields.
            // ServiceNameShort|CLIENT|EXTFIND gets the extended reply, and any other three-field
            // message gets the plain one. Other messages get no reply, but a new receive is posted
            // in every case.
            if (isServiceStopped) return;

            try {
                IPEndPoint ipeSender = new IPEndPoint(IPAddress.Any, 0);
                EndPoint epSender = (EndPoint)ipeSender;

                this.serverSocketUDP.EndReceiveFrom(ar, ref epSender);

                // The whole 1024-byte buffer is decoded, trailing zero bytes included. Those bytes
                // end up in the last field, and StartsWith still matches there.
                string[] strArray = System.Text.Encoding.ASCII.GetString(byteData, 0, byteData.Length).Split('|');

                if (strArray.Length == 3) {
                    if (strArray[0] == constants.ServiceNameShort && strArray[1] == "CLIENT" && strArray[2].StartsWith("EXTFIND")) {
                        // messaggio di broadcast esteso
                        utils.DebugWrite("Messagio UDP versione estesa ricevuto da " + epSender.ToString(), true, true);
                        UpdateMessageBroadcast(true);
                    } else {
                        utils.DebugWrite("Messagio UDP ricevuto da " + epSender.ToString(), true, true);
                        UpdateMessageBroadcast(false);
                    }

                    // The reply is sent back to the sender's endpoint. A send that fails to start
                    // is ignored, so a new receive is still posted.
                    byte[] byTo = Encoding.ASCII.GetBytes(messageBroadcast);

                    try {
                        serverSocketUDP.BeginSendTo(byTo, 0, byTo.Length, SocketFlags.None, epSender, new AsyncCallback(OnSendUDP), epSender);
                    } catch { }
                    byTo = null;
                }

                // A fresh buffer is used for each receive, so no leftover bytes from a longer
                // earlier datagram remain.
                byteData = new byte[1024];

                serverSocketUDP.BeginReceiveFrom(this.byteData, 0, this.byteData.Length, SocketFlags.None, ref epSender, new AsyncCallback(this.OnReceiveUDP), null);

            } catch (ObjectDisposedException eod) {
                lastObjDisposedMessage = eod.Message;
                lastObjDisposedMessage = String.Empty;
            } catch (Exception e) {
                // On other errors a new receive is posted, so one bad datagram does not stop
                // discovery.
                this.WriteEvent("DUS OnReceiveUDP " + e.Message);
                try {
                    EndPoint epAny = new IPEndPoint(IPAddress.Any, 0);
                    serverSocketUDP.BeginReceiveFrom(this.byteData, 0, this.byteData.Length, SocketFlags.None, ref epAny, new AsyncCallback(this.OnReceiveUDP), null);
                } catch { }
            }

        }

        // aggiorna il messaggio di brodcast per l'individuazione del servizio
        // amche per auto update
        private void UpdateMessageBroadcast(bool ext) {
            try {
                hostService = presenter.GetHost();
                string hostMessage = hostService;

                // individuo l'host in cui sta girando il plugin (non in localhost)
                if (hostService.StartsWith("0.0.0.0"))
                {
                    string hostPort = hostService.Split(':') [1];
                    List<IPAddress> ipAddresses = checkIP.GetIP();
                    if (ipAddresses != null) {
                        if (ipAddresses.Count == 1) {
                            if (ext) {
                                hostMessage = string.Format("{0}:{1}", Dns.GetHostName(), constants.ServicePortTCPDefault);
                                hostMessage += ";";
                                hostMessage += string.Format("{0}:{1}", ipAddresses[0].ToString(), constants.ServicePortTCPDefault);
                            } else {
                                hostMessage = string.Format("{0}:{1}", ipAddresses[0].ToString(), constants.ServicePortTCPDefault);
                            }
                        } else if (ext) {
                            hostMessage = string.Format("{0}:{1}", Dns.GetHostName(), constants.ServicePortTCPDefault);
                            foreach (IPAddress ipAddress in ipAddresses) {
                                hostMessage += ";";
                                hostMessage += string.Format("{0}:{1}", ipAddress.ToString(), constants.ServicePortTCPDefault);
                            }
                        } else {
                            hostMessage = string.Format("{0}:{1}", Dns.GetHostName(), constants.ServicePortTCPDefault);
                        }
                    } else {
                        hostMessage = string.Format("{0}:{1}", Dns.GetHostName(), constants.ServicePortTCPDefault);
                    }
                }

                // The reply has seven |-separated fields: short name, SERVER or EXTSERVER, host
                // list, brand, machine name, and two fields that stay empty here.
                StringBuilder customers = new StringBuilder(),
                    plugins = new StringBuilder();

                // aggiorno la variabile che contiene i file e messaggi da mandare in broadcast
                if (ext) {
                    messageBroadcast = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}", constants.ServiceNameShort, "EXTSERVER", hostMessage, constants.BrandName, Dns.GetHostName(),
                        customers.ToString(), plugins.ToString());
                    utils.DebugWrite("Message di broadcast inviato (tipo esteso) : " + messageBroadcast, true, true);
                } else {
                    messageBroadcast = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}", constants.ServiceNameShort, "SERVER", hostMessage, constants.BrandName, Dns.GetHostName(),
                        customers.ToString(), plugins.ToString());
                    utils.DebugWrite("Message di broadcast inviato : " + messageBroadcast, true, true);
                }
                customers = null;
                plugins = null;
            } catch (Exception e) {
                this.WriteEvent("UpdateMessageBroadcast : " + e.Message);
            }
        }

        // callback udp invio
        private void OnSendUDP(IAsyncResult ar) {
            // Completes a reply send. Errors are only logged.
            if (isServiceStopped) return;

            try {
                this.serverSocketUDP.EndSend(ar);
            } catch (Exception e) {
                this.WriteEvent("DUS OnSendUDP " + e.Message);
            }
        }

        //Wait Data
        public void WaitForData(Socket currentSocket, int clientNumber, byte[] bufferTotal, bool isReceptionStarted) {
            // Posts the next receive for a client and carries the partial frame and the started
            // flag in a new SocketPacketUP, so OnDataReceived can keep assembling. The Winsock
            // codes 10053 and 10054 close the slot; the client number is 1-based and the slot
            // index 0-based.
            int errorCode = 0;
            try {
                #region InitializeGlobals
                errorCode = 1;
                // The callback delegate is created once and reused for every receive.
                if (pfnWorkerCallBack == null) {
                    pfnWorkerCallBack = new AsyncCallback(OnDataReceived);
                }
                errorCode = 2;
                SocketPacketUP theSocPkt = new SocketPacketUP(currentSocket, clientNumber, bufferTotal, isReceptionStarted);
                errorCode = 3;
                currentSocket.BeginReceive(theSocPkt.DataBuffer, 0, theSocPkt.DataBuffer.Length, SocketFlags.None, pfnWorkerCallBack, theSocPkt);
                #endregion
            } catch (ObjectDisposedException eod) {
                lastObjDisposedMessage = eod.Message;
                lastObjDisposedMessage = String.Empty;
            } catch (System.Net.Sockets.SocketException e) {
                if (e.ErrorCode == 10054 || e.ErrorCode == 10053) {
                    // Socket was closed by client
                    String SocketCloseMessage = "WaitForData:Client " + clientNumber + " Disconnected\n";

                    CloseSocket(clientNumber - 1);
                } else {
                    WriteEvent("WaitForData SocketException : " + errorCode.ToString() + " " + e.Message);
                }
            } catch (Exception e) {
                WriteEvent("WaitForData Exception : " + errorCode.ToString() + " " + e.Message);
            } 
        }

        //Data received
        public void OnDataReceived(IAsyncResult asyn) {
            // Reassembles framed messages. A frame starts with bytes 255,254 and ends with
            // 255,254, and the chunks in between are appended to DataBufferTotal. Only when the
            // end marker arrives is the whole frame passed to the presenter. Zero bytes read means
            // the peer closed.
            if (isServiceStopped) return;

            int errorCode = 0;

            lock (this.thisLock) {
                errorCode = 1;

                SocketPacketUP theSockId = (SocketPacketUP)asyn.AsyncState;

                #region Endreceive
                int iRx = 0;
                bool canInterpret;
                byte[] theBufferTemp;
                RequestTypePlus requestType;
                List<RENVITIX.Common.Model.DUSSection> sections;
                try {
                    errorCode = 2;
                    iRx = theSockId.CurrentSocket.EndReceive(asyn);

                    if (iRx == 0) {
                        errorCode = 3;
                        CloseSocket(theSockId.ClientNumber - 1);
                    } else {
                        errorCode = 4;

                        canInterpret = false;

                        // A chunk shorter than 2 bytes resets the frame, and the end-marker test
                        // below requires at least 2 bytes.
                        if (iRx < 2) {
                            //Errore
                            WriteEvent("OnDataReceived : Ricevuti meno di 2 bytes");
                            theSockId.DataBufferTotal = new byte[0];
                            theSockId.IsReceptionStarted = false;
                            canInterpret = false;
                        }

                        errorCode = 5;

                        if (theSockId.DataBuffer[0] == 255 && theSockId.DataBuffer[1] == 254) {
                            // A start marker in a chunk longer than 2 bytes while a frame is open
                            // discards the open frame, and this chunk is not appended. A bare
                            // 2-byte marker while a frame is open is appended and then closes the
                            // frame.
                            if (theSockId.IsReceptionStarted && iRx > 2) {
                                WriteEvent("OnDataReceived : La precedente comunicazione non e' terminata correttamente.");
                                theSockId.DataBufferTotal = new byte[0];
                                theSockId.IsReceptionStarted = false;
                                canInterpret = false;
                            } else {
                                theSockId.IsReceptionStarted = true;
                            }
                        }

                        errorCode = 6;

                        #region prepare data

                        // Grows the total by copying the old bytes into an array of length old
                        // plus iRx and placing the chunk at the end. For example, 10 stored bytes
                        // plus 6 received gives 16, with the chunk at 10 to 15.
                        if (theSockId.IsReceptionStarted) {
                            // Copy a byte array
                            errorCode = 7;
                            theBufferTemp = new byte[theSockId.DataBufferTotal.Length];
                            errorCode = 8;
                            Array.Copy(theSockId.DataBufferTotal, 0, theBufferTemp, 0, theSockId.DataBufferTotal.Length);
                            errorCode = 9;
                            theSockId.DataBufferTotal = new byte[theSockId.DataBufferTotal.Length + iRx];
                            errorCode = 10;
                            Array.Copy(theBufferTemp, 0, theSockId.DataBufferTotal, 0, theBufferTemp.Length);
                            errorCode = 11;
                            theBufferTemp = null;
                            errorCode = 12;
                            Array.Copy(theSockId.DataBuffer, 0, theSockId.DataBufferTotal, theSockId.DataBufferTotal.Length - iRx, iRx);
                        }

                        #endregion

                        #region Is this the last data?

                        // The end marker is checked only on the last two bytes of this chunk. A
                        // single chunk that both starts and ends with the markers is interpreted
                        // in one pass.
                        if (iRx >= 2 && theSockId.DataBuffer[iRx - 2] == 255 && theSockId.DataBuffer[iRx - 1] == 254) {
                            if (theSockId.IsReceptionStarted) {
                                theSockId.IsReceptionStarted = false;
                                canInterpret = true;
                            } else {
                                WriteEvent("OnDataReceived : La comunicazione non e' iniziata correttamente.");
                                theSockId.DataBufferTotal = new byte[0];
                                theSockId.IsReceptionStarted = false;
                                canInterpret = false;
                            }
                        }

                        if (canInterpret) {
                            errorCode = 13;
                            requestType = presenter.PreExamineInput(theSockId);
                            errorCode = 14;

                            // Before a status answer, each download gets its product, section and
                            // update descriptions from the queue update with the same job guid.
                            // The presenter and the methods object then get the refreshed model,
                            // and the feed timings are reloaded.
                            if (requestType == RequestTypePlus.GetDownloadStatus) {
                                errorCode = 15;
                                modelService.Downloads = downloader.GetDownloads();
                                sections = dbManager.ReadDBFull();
                                foreach (RENVITIX.Common.Model.Download dl in modelService.Downloads) {
                                    foreach (RENVITIX.Common.Model.DUSSection section in sections) {
                                        foreach (RENVITIX.Common.Model.QueueUpdateInfo update in section.SectionUpdateInfo.Updates) {
                                            if (dl.GuidJob == update.GuidJob) {
                                                dl.ProductDescription = section.SectionUpdateInfo.ProductDescription;
                                                dl.SectionName = section.SectionUpdateInfo.SectionName;
                                                dl.Description = update.Description;
                                                break;
                                            }
                                        }
                                    }
                                }

                                errorCode = 151;
                                //Set Presenter Model Proprerty
                                presenter.ModelService = modelService;

                                modelServiceMethods.Model = modelService;

                                GetTsCheckFeeds();

                                if (workerSocketList != null) {
                                    this.WriteEvent("Connessioni aperte: " + this.workerSocketList.Count);
                                }
                            }

                            // set next auto-check
                            if (requestType == RequestTypePlus.ResetAutoUpdateNotify || requestType == RequestTypePlus.ResetAutoUpdateNotifyAll) {
                                // One day back makes the next unblocked tick run the automatic
                                // request check if the queue is idle, unless tsAutoCheck is longer
                                // than a day.
                                dtLastAutoCheck = System.DateTime.Now.AddDays(-1);
                                this.tsCheckQueue = constants.TsCheckDownloadsShort;
                                this.utils.DebugWrite("Set timer check to: " + constants.TsCheckDownloadsShort.TotalMinutes.ToString() + " '");

                                this.utils.DebugWrite("Reset timer dtLastAutoCheck");
                            }

                            errorCode = 16;
                            // ExamineInput handles the request itself. The timer adjustments
                            // around it depend only on the type from PreExamineInput.
                            presenter.ExamineInput(theSockId, this.isServiceStopped, this.isServicePaused, true);

                            // Requests that add or change work shorten the queue interval, so the
                            // next tick picks them up.
                            if (requestType == RequestTypePlus.StartDownload || requestType == RequestTypePlus.StartDownloadAll ||
                                requestType == RequestTypePlus.ClientListening || requestType == RequestTypePlus.SetProductAutoCheck ||
                                requestType == RequestTypePlus.SetServerAutoCheck) {
                                this.utils.DebugWrite("Set timer check to: " + constants.TsCheckDownloadsShort.TotalMinutes.ToString() + " '");
                                this.tsCheckQueue = constants.TsCheckDownloadsShort;
                            }

                            if (requestType == RequestTypePlus.SetServerAutoCheck) {
                                int iMinutes = this.modelServiceMethods.ReadAutoCheck();
                                // Only a changed value resets the countdown. Switching from 30 to
                                // 60 minutes, for example, schedules the next automatic request 60
                                // minutes from now.
                                if (new TimeSpan(0, iMinutes, 0) != this.tsAutoCheck) {
                                    this.tsAutoCheck = new TimeSpan(0, iMinutes, 0);
                                    dtLastAutoCheck = DateTime.Now;
                                    this.utils.DebugWrite("Set Auto request to: " + tsAutoCheck.TotalMinutes.ToString() + " '");
                                    this.utils.DebugWrite("Set Next Auto request at: " + dtLastAutoCheck.Add(tsAutoCheck).ToShortTimeString());
                                }
                            }

                            //riazzero il buffer totale
                            theSockId.DataBufferTotal = new byte[0];
                            // After handling, the frame state is cleared, so the next frame starts
                            // empty.
                            theSockId.IsReceptionStarted = false;
                        }

                        #endregion
                    }

                    errorCode = 17;
                    // Frames can span many receives, so the partial buffer and the started flag
                    // are passed on to the next receive.
                    WaitForData(theSockId.CurrentSocket, theSockId.ClientNumber, theSockId.DataBufferTotal, theSockId.IsReceptionStarted);
                    errorCode = 18;
                } catch (System.Net.Sockets.SocketException SocketException) {
                    // A client disconnect closes its slot. Other socket errors are only logged.
                    if (SocketException.ErrorCode == 10054 || SocketException.ErrorCode == 10053) {
                        // Socket was closed by client
                        if (theSockId != null) {
                            String SocketCloseMessage = "OnDataReceived:Client " + theSockId.ClientNumber + " Disconnected\n";

                            CloseSocket(theSockId.ClientNumber - 1);
                        }
                    } else {
                        WriteEvent("OnDataReceived SocketException: " + SocketException.Message + "( " + errorCode.ToString() + " )");
                    }
                } catch (ObjectDisposedException e) {
                    WriteEvent("OnDataReceived ObjectDisposedException: " + e.Message + "( " + errorCode.ToString() + " )");
                } catch (Exception e) {
                    WriteEvent("OnDataReceived Exception: " + e.Message + "( " + errorCode.ToString() + " )");
                    CloseSocket(theSockId.ClientNumber - 1);
                }
                #endregion
            }
        }

        //TCP Methods

        //Get Downloads List
        public List<RENVITIX.Common.Model.Download> GetDownloads() {
            // Passes through the downloader's current list of downloads.
            return this.downloader.GetDownloads();
        }

        // callback tcp
        private void OnClientConnect(IAsyncResult asyn) {
            // Reuses the first slot whose socket is null or disconnected, or else appends a new
            // one. With slots [connected, dead], for example, the client takes index 1 as number
            // 2. The finally block posts a new accept while the listener field is set.
            if (isServiceStopped) return;

            int errorCode = 0;
            try {
                Socket clientSocket = mainSocketTCP.EndAccept(asyn);                

                bool addConnection = false;
                //Check ClientSocket List or Add ClientSocket Element
                Socket tmpClientSocket = null;
                for (int i = 0; i < this.workerSocketList.Count; i++) {
                    tmpClientSocket = (Socket)workerSocketList[i];
                    if (tmpClientSocket == null || !tmpClientSocket.Connected) {
                        workerSocketList[i] = clientSocket;
                        addConnection = true;
                        // errorCode holds the 1-based client number here, and it is passed to the
                        // presenter as the 0-based index.
                        errorCode = i + 1;
                        break;
                    }
                }
                if (!addConnection) {
                    workerSocketList.Add(clientSocket);
                    Interlocked.Increment(ref clientCount);
                    errorCode = clientCount;
                }

                presenter.UpdateSocket(errorCode - 1, clientSocket.RemoteEndPoint.ToString());

                WaitForData(clientSocket, errorCode, new byte[0], false);

            } catch (ObjectDisposedException eod) {
                lastObjDisposedMessage = eod.Message;
                lastObjDisposedMessage = String.Empty;
            } catch (System.Net.Sockets.SocketException srvSock) {
                WriteEvent("OnClientConnection - SocketException : " + srvSock.Message);
            } catch (Exception ex) {
                WriteEvent("OnClientConnection - Exception : " + ex.Message);
            } finally {
                if (this.mainSocketTCP != null) {
                    mainSocketTCP.BeginAccept(new AsyncCallback(OnClientConnect), null);
                }
            }
        }

        private void CloseSockets() {
            try {
                if (serverSocketUDP != null) {
                    if (serverSocketUDP.Connected) {
                        utils.DebugWrite("UDP Shutdown.");
                        serverSocketUDP.Shutdown(SocketShutdown.Both);
                    }
                    utils.DebugWrite("UDP Close.");
                    serverSocketUDP.Close();
                    serverSocketUDP = null;
                }

                if (mainSocketTCP != null) {
                    utils.DebugWrite("TCP Close.");

                    mainSocketTCP.Close();
                    mainSocketTCP = null;
                }

                // Closes each client slot by index. CloseSocket also marks modelService.Infos at
                // the same index as closed, so Infos and workerSocketList share indexes.
                for (int i = 0; i < this.workerSocketList.Count; i++) {

                    CloseSocket(i);
                }
            } catch (Exception e) {
                this.WriteEvent("Errore in CloseSockets : " + e.Message);
            }
            if (lastObjDisposedMessage != String.Empty) {
                utils.DebugWrite("Errore in CloseSockets -> lastObjDisposedMessage : " + lastObjDisposedMessage, true, true);
            }
        }

        /// <summary>
        /// Closes the socket in slot i and marks the matching model info entry closed. The slot
        /// keeps its reference, and OnClientConnect reuses it once Connected is false.
        /// </summary>
        private void CloseSocket(int i) {
            try {
                Socket tmpSocket = null;
                tmpSocket = (Socket)this.workerSocketList[i];
                if (tmpSocket != null) {
                    tmpSocket.Close();
                    modelService.Infos[i].Open = false;

                    tmpSocket = null;
                }
            } catch (Exception e) {
                this.WriteEvent("Errore CloseSocket  n. " + i.ToString() + " : " + e.Message);
            }
        }
        #endregion

        #region FullTextReport Operations
        private void WriteEvent(string msgEvent) {
            WriteEvent(msgEvent, false);
        }
        /// <summary>
        /// Logs through utils and swallows any failure, so logging after Terminate has released
        /// utils does not throw.
        /// </summary>
        private void WriteEvent(string msgEvent, bool writeEvent) {
            try {
                // Direct write to file
                utils.DebugWrite(msgEvent, true, true);
            } catch {
            }
        }
        #endregion

        #region utils functions
        /// <summary>
        /// Reads key=value lines from Version.txt beside the assembly, and VersionUpd.txt wins when
        /// both exist. The first line starting with key=, ignoring case, is parsed, so Version=1.2
        /// gives 1.2. A missing file, a missing key or a bad value gives 0.0.
        /// </summary>
        private Version getVersion(string key) {
            Version ver = new Version();

            try {
                //Read file
                FileInfo fi = new FileInfo(Assembly.GetExecutingAssembly().Location);
                string fileVer = Path.Combine(fi.DirectoryName, "Version.txt");
                string fileVerUpd = Path.Combine(fi.DirectoryName, "VersionUpd.txt");
                string fileUtilize = null;
                if (File.Exists(fileVer)) { fileUtilize = fileVer; }
                if (File.Exists(fileVerUpd)) { fileUtilize = fileVerUpd; }
                if (!String.IsNullOrEmpty(fileUtilize)) {
                    string[] lines = File.ReadAllLines(fileUtilize);
                    if (lines != null && lines.Length > 0) {
                        foreach (string line in lines) {
                            if (line.StartsWith(key + "=", StringComparison.InvariantCultureIgnoreCase)) {
                                ver = new Version(line.Split('=')[1].Trim());
                                break;
                            }
                        }
                    }
                }
            } catch (Exception) {
                ver = new Version();
            }

            return ver;
        }

        private Version getVersionSOLROTIA(string key) {
            Version ver = new Version();

            try {
                //Read file
                FileInfo fi = new FileInfo(Assembly.GetExecutingAssembly().Location);
                this.utils.DebugWrite(string.Format("getVersionSOLROTIA GetExecutingAssembly Location: {0}", fi.FullName));
                // Same lookup as getVersion, in the Protection folder under the parent of the
                // service directory.
                string _dirSOLROTIA = Path.Combine(fi.Directory.Parent.FullName, "Protection");
                this.utils.DebugWrite(string.Format("getVersionSOLROTIA _dirSOLROTIA: {0}", _dirSOLROTIA));

                fi = new FileInfo(Path.Combine(_dirSOLROTIA, "SOLROTIA.Plugin.dll"));
                this.utils.DebugWrite(string.Format("getVersionSOLROTIA GetExecutingAssembly Location SOLROTIA: {0}", fi.FullName));

                string fileVer = Path.Combine(fi.DirectoryName, "Version.txt");
                string fileVerUpd = Path.Combine(fi.DirectoryName, "VersionUpd.txt");
                string fileUtilize = null;
                if (File.Exists(fileVer)) { fileUtilize = fileVer; }
                if (File.Exists(fileVerUpd)) { fileUtilize = fileVerUpd; }
                if (!String.IsNullOrEmpty(fileUtilize)) {
                    string[] lines = File.ReadAllLines(fileUtilize);
                    if (lines != null && lines.Length > 0) {
                        foreach (string line in lines) {
                            if (line.StartsWith(key + "=", StringComparison.InvariantCultureIgnoreCase)) {
                                ver = new Version(line.Split('=')[1].Trim());
                                break;
                            }
                        }
                    }
                }
            } catch (Exception) {
                ver = new Version();
            }

            return ver;
        }

        private Version getVersionSPS(string key) {
            Version ver = new Version();

            try {
                //Read file
                FileInfo fi = new FileInfo(Assembly.GetExecutingAssembly().Location);
                this.utils.DebugWrite(string.Format("getVersionSOLROTIA GetExecutingAssembly Location: {0}", fi.FullName));
                // Same lookup, in SolnoRa\Protection under the folder two levels above the service
                // directory.
                string _dirSOLROTIA = Path.Combine(fi.Directory.Parent.Parent.FullName, "SolnoRa");
                _dirSOLROTIA = Path.Combine(_dirSOLROTIA, "Protection");
                this.utils.DebugWrite(string.Format("getVersionSOLROTIA _dirSOLROTIA: {0}", _dirSOLROTIA));

                fi = new FileInfo(Path.Combine(_dirSOLROTIA, "SOLROTIA.Plugin.dll"));
                this.utils.DebugWrite(string.Format("getVersionSOLROTIA GetExecutingAssembly Location SOLROTIA: {0}", fi.FullName));

                string fileVer = Path.Combine(fi.DirectoryName, "Version.txt");
                string fileVerUpd = Path.Combine(fi.DirectoryName, "VersionUpd.txt");
                string fileUtilize = null;
                if (File.Exists(fileVer)) { fileUtilize = fileVer; }
                if (File.Exists(fileVerUpd)) { fileUtilize = fileVerUpd; }
                if (!String.IsNullOrEmpty(fileUtilize)) {
                    string[] lines = File.ReadAllLines(fileUtilize);
                    if (lines != null && lines.Length > 0) {
                        foreach (string line in lines) {
                            if (line.StartsWith(key + "=", StringComparison.InvariantCultureIgnoreCase)) {
                                ver = new Version(line.Split('=')[1].Trim());
                                break;
                            }
                        }
                    }
                }
            } catch (Exception) {
                ver = new Version();
            }

            return ver;
        }

        /// <summary>
        /// Writes to the Windows event log under the service name, first registering that source in
        /// a log named after the short name when needed. Any failure is ignored, including missing
        /// rights to create the source.
        /// </summary>
        private void writeEvent2(string msgEvent) {
            try {
                if (this.constants != null) {
                    using (EventLog eventLog = new EventLog()) {
                        if (!System.Diagnostics.EventLog.SourceExists(this.constants.ServiceName)) {
                            System.Diagnostics.EventLog.CreateEventSource(
                                this.constants.ServiceName,
                                this.constants.ServiceNameShort);
                        }
                        eventLog.Source = this.constants.ServiceName;
                        eventLog.WriteEntry(msgEvent);
                        eventLog.Close();
                    }
                }
            }
            catch (Exception) { }
        }
        #endregion

        #region IDisposable Support

        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {
                disposedValue = true;
            }
        }

        public void Dispose() {
            Dispose(true);
        }
        #endregion

        #region Standalone METHODS

        /// <summary>
        /// Asks the presenter for updates on one request. If any section is then Archived or
        /// NextToDownload, the queue interval is shortened so the next tick handles it. Before
        /// Initialize the presenter is null and nothing happens.
        /// </summary>
        public void Standalone_CheckUpdates(string _message, bool _isAll) {
            if (this.presenter != null) {
                presenter.CheckUpdates(null, new StringBuilder(_message), null, null, _isAll, false, RENVITIX.Common.RequestType.AUTO);

                List<RENVITIX.Common.Model.DUSSection> sectionArchived = Standalone_GetSectionByStatus(QueueSectionStatus.Archived);
                List<RENVITIX.Common.Model.DUSSection> sectionNextToDowload = Standalone_GetSectionByStatus(QueueSectionStatus.NextToDownload);
                if ((sectionArchived != null && sectionArchived.Count > 0) || (sectionNextToDowload != null && sectionNextToDowload.Count > 0)) {
                    this.utils.DebugWrite("Set timer check to: " + constants.TsCheckDownloadsShort.TotalMinutes.ToString() + " '");
                    this.tsCheckQueue = constants.TsCheckDownloadsShort;
                }
            }            
        }

        /// <summary>
        /// Returns null until Initialize has created dbManager.
        /// </summary>
        public List<RENVITIX.Common.Model.DUSSection> Standalone_GetSectionByStatus(QueueSectionStatus status) {
            if (dbManager != null) {
                return dbManager.GetSectionByStatus(status);
            }

            return null;
        }
        #endregion

    }
}
