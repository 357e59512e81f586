/*
 * Turns COM calls into pipe-separated text requests for the update service and reads the share's
 * queue and download records directly. Every service request goes through send, which connects on
 * first use and again after the connection drops, runs the matching presenter call, and leaves the
 * reply lines in resultSend and any error text in lastError for the public member to read. In
 * standalone mode checks and share paths are served by a ServiceCore hosted in this process.
 * Service discovery is a separate UDP broadcast that needs no connection, and Dispose tears down
 * the in-process service before the TCP objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("DUService.Tests")]

namespace DUSConsole.COM
{
    #region Communication

    /// <summary>
    /// The COM entry point of the library. It is wired like CommunicationLock, but the constructor
    /// does not connect and does not throw: the first request connects to the service. Errors are
    /// reported through LastError.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("EAA4976A-45C3-4BC5-D202-E474F4C3C831")]
    [ComDefaultInterface(typeof(ICommunication))]
    [ProgId("DUSConsole.Communication")]
    public class Communication : ICommunication, IDisposable
    {
        #region Extends

        /// <summary>
        /// The objects built in the constructor share one modelConsole and one utils, and
        /// disposeInternal sets each of them to null in turn.
        /// </summary>
        private RENVITIX.Common.Presenter.Console presenterConsole;
        private DUS.Plugin.Constants constants;
        private RENVITIX.Common.Utils.Console utils;
        private RENVITIX.Common.Model.Methods modelConsoleMethods;
        private RENVITIX.Common.TCP.ModelTCP modelTCP;
        private RENVITIX.Common.TCP.Console consoleTCP;
        private RENVITIX.Common.Model.Main modelConsole;
        private DUService.ServiceCore serviceCore;
        /// <summary>
        /// Shared by every member: most public calls reset it first, so it holds only the error of
        /// the latest call.
        /// </summary>
        private string lastError;
        /// <summary>
        /// Reply lines of the latest send, replaced by each call and left null when the connection
        /// fails or the call throws, so callers read it only after a positive status.
        /// </summary>
        private List<string> resultSend;
        /// <summary>
        /// Backing field of RootDaShareTmp; standalone() copies it into the in-process service only
        /// when that service is created.
        /// </summary>
        private string rootDaShareTmp;
        #endregion

        #region Property

        /// <summary>
        /// In standalone mode this is the share of the in-process service. Otherwise it is also
        /// sent to the service (SetDaShareTmp).
        /// </summary>
        public string RootDaShareTmp
        {
            get { return rootDaShareTmp; }
            set
            {
                // The field is stored before the request goes out, so the local value is kept even
                // when the service cannot be reached. IsStandalone therefore has to be set first,
                // or the setter tries to connect.
                rootDaShareTmp = value;
                if (!IsStandalone)
                {
                    send(new StringBuilder(value), RequestType.SetDaShareTmp);
                }
            }
        }

        /// <summary>
        /// Read only by checkUpdates, IsDownloadInProgress, daShare and the RootDaShareTmp setter;
        /// every other request still goes to the remote service through send.
        /// </summary>
        public bool IsStandalone
        {
            get;
            set;
        }

        /// <summary>
        /// The saved service address "host:port", as GetConfigService and SetConfigService.
        /// </summary>
        public string ServiceAddress
        {
            // Both directions use the presenter's saved configuration, not a field of this object,
            // so a value set here is what the next connect reads.
            get { return GetConfigService(); }
            set { SetConfigService(value); }
        }

        public string LastError
        {
            get { return lastError; }
        }

        public bool IsInternalTest
        {
            get;
            set;
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Builds and wires the presenter graph only. No socket is opened here, so constructing the
        /// object succeeds even when the service is down.
        /// </summary>
        public Communication()
        {
            modelConsole = new RENVITIX.Common.Model.Main();

            constants = new DUS.Plugin.Constants();

            utils = new RENVITIX.Common.Utils.Console(constants.BrandName, constants.SuiteName, constants.ServiceNameShort, constants.ServiceNameShortSOLROTIA);
            // Set before Initialize, which is the call that runs with it.
            utils.InstallType = "Console";
            utils.Initialize();

            utils.DebugWrite("------------------------------------------------------------------------------");
            utils.DebugWrite("Entry in DUSConsole.Communication");

            modelTCP = new RENVITIX.Common.TCP.ModelTCP(utils);
            modelTCP.ModelConsole = modelConsole;

            consoleTCP = new RENVITIX.Common.TCP.Console();
            consoleTCP.ModelConsole = modelConsole;
            consoleTCP.Utils = utils;
            consoleTCP.ModelTCP = modelTCP;
            consoleTCP.Initialize();

            modelConsoleMethods = new RENVITIX.Common.Model.Methods();
            modelConsoleMethods.ModelTCP = modelTCP;
            modelConsoleMethods.Utils = utils;

            presenterConsole = new RENVITIX.Common.Presenter.Console();
            presenterConsole.ModelConsole = modelConsole;
            presenterConsole.Utils = utils;
            presenterConsole.ConsoleTCP = consoleTCP;
            presenterConsole.ModelConsoleMethods = modelConsoleMethods;
            presenterConsole.ModelTCP = modelTCP;
            presenterConsole.Initialize();
        }
        #endregion

        #region Updates

        /// <summary>
        /// The service answers at once and then asks the backoffice: the result lands in the queue.
        /// </summary>
        public void CheckUpdates(DUSRequests dusRequests)
        {
            // Returns nothing: the outcome shows only in LastError, and the offered updates are
            // read later from the queue.
            checkUpdates(dusRequests, false);
        }

        public void CheckAllUpdates(DUSRequests dusRequests)
        {
            checkUpdates(dusRequests, true);
        }

        public int QueueUpdates(DUSRequests dusRequests)
        {
            // Same request text as CheckUpdates, but sent as a service refresh rather than an
            // update check; the return is the status of send (1 pass, -1 stop or no connection,
            // -99 exception).
            return send(requestFormat(dusRequests), RequestType.QueueUpdates);
        }

        public int QueueAllUpdates(DUSRequests dusRequests)
        {
            return send(requestFormat(dusRequests), RequestType.QueueAllUpdates);
        }

        /// <summary>
        /// The sections of queue.xml that match the product, plus, with checkBackoffice, what the
        /// backoffice offers for the request.
        /// </summary>
        public DUSQueueInfos GetQueueInfo(DUSProduct dusProduct, bool checkFileSystem, bool checkBackoffice, bool checkAll, DUSRequests dusRequests)
        {
            // The list is created up front so that the caller gets an empty list, not null, when
            // the share or the backoffice yields nothing.
            DUSQueueInfos dusQueueInfos = new DUSQueueInfos();
            dusQueueInfos.List = new List<DUSQueueInfo>();
            string daShare = GetDaShare();
            // A null share, for example when the service reports none, skips the queue file
            // entirely rather than failing.
            List<RENVITIX.Common.Model.DUSSection> sections = daShare == null ? null : new RENVITIX.Common.Utils.Database(utils).GetAllSection(daShare);
            if (sections != null)
            {
                // The filter treats every empty field of dusProduct as a wildcard (see
                // isSameProduct).
                dusQueueInfos.List = queueInfos(sections.FindAll(s => isSameProduct(dusProduct, s)), checkFileSystem);
            }

            if (checkBackoffice)
            {
                // Backoffice entries are appended after the queue entries, so one section can
                // appear twice when it is both queued and still offered.
                dusQueueInfos.List.AddRange(newUpdates(dusRequests, checkAll, checkFileSystem).List);
            }

            return dusQueueInfos;
        }

        public bool IsDownloadInProgress(DUSProduct dusProduct)
        {
            lastError = string.Empty;
            try
            {
                // In standalone mode the share is not needed, because the working sections come
                // from the in-process service, which standalone() starts if it is not running yet.
                string daShare = IsStandalone ? null : GetDaShare();
                List<RENVITIX.Common.Model.DUSSection> sections = IsStandalone
                    ? standalone().Standalone_GetSectionByStatus(RENVITIX.Common.Model.QueueSectionStatus.Working)
                    : daShare == null ? null : new RENVITIX.Common.Utils.Database(utils).GetWorkingSection(daShare);
                return sections != null && sections.Exists(s => isSameProduct(dusProduct, s));
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                // A failure reads as "no download in progress"; callers tell the two apart only
                // through LastError.
                return false;
            }
        }

        public DUSQueueInfos GetNewUpdates(DUSRequests dusRequests)
        {
            return newUpdates(dusRequests, false, false);
        }

        public DUSQueueInfos GetNewAllUpdates(DUSRequests dusRequests)
        {
            return newUpdates(dusRequests, true, false);
        }

        /// <summary>
        /// The service reads the status INF file, asks the backoffice for its updates and queues
        /// them; Extension names the product when the updates carry no product code.
        /// </summary>
        public void CheckUpdatesByStatusInf(string fullNameStatusInf, string Extension)
        {
            // The text begins with its command word because it travels on the same presenter call
            // as CleanCache (see send).
            send(new StringBuilder(string.Format("CHECKUPDATESBYSTATUSINF|{0}|{1}", fullNameStatusInf, Extension)), RequestType.CheckUpdatesByStatusInf);
        }

        public void SetCurrentVersion(string CustomerCode, string ProductCode, string SerialNumber, string Version, string ReleaseDate)
        {
            // The positional form without a brand; the trailing '|' ends the last field.
            send(new StringBuilder(string.Format("{0}|{1}|{2}|{3}|{4}|", CustomerCode, ProductCode, SerialNumber, Version, ReleaseDate)), RequestType.SetCurrentVersion);
        }

        public void SetCurrentVersionWithBrand(string CustomerCode, string ProductCode, string SerialNumber, string Version, string ReleaseDate, string Brand)
        {
            // The keyed form, used when a brand is given; the keys let the brand lead without
            // shifting the other fields.
            send(new StringBuilder(string.Format("br:{5}|cc:{0}|pc:{1}|sn:{2}|v:{3}|rd:{4}|", CustomerCode, ProductCode, SerialNumber, Version, ReleaseDate, Brand)), RequestType.SetCurrentVersion);
        }

        /// <summary>
        /// The service's cached answer: 1 on the inclusion list, 0 not, -1 error.
        /// </summary>
        public int SetProductVersion(DUSRequests dusRequests)
        {
            if (send(requestFormat(dusRequests), RequestType.SetProductVersion) > 0)
            {
                // Only the first reply line is parsed, and it is read only after a positive
                // status.
                return Convert.ToInt32(resultSend[0]);
            }

            return -1;
        }

        public void CleanCache(DUSCleanCache dusCleanCache)
        {
            // CLEAN|pc, CLEANVERSION|pc|version, CLEANVERSIONBRAND|brand|pc|version
            StringBuilder msgRequest = new StringBuilder();
            // The form is chosen by which fields are set. Example: ProductCode "P1" and
            // VersionGreaterThan "2" with no Brand gives "CLEANVERSION|P1|2". Brand is ignored
            // when VersionGreaterThan is empty.
            if (string.IsNullOrEmpty(dusCleanCache.VersionGreaterThan))
            {
                msgRequest.AppendFormat("CLEAN|{0}", dusCleanCache.ProductCode);
            }
            else if (string.IsNullOrEmpty(dusCleanCache.Brand))
            {
                msgRequest.AppendFormat("CLEANVERSION|{0}|{1}", dusCleanCache.ProductCode, dusCleanCache.VersionGreaterThan);
            }
            else
            {
                msgRequest.AppendFormat("CLEANVERSIONBRAND|{0}|{1}|{2}", dusCleanCache.Brand, dusCleanCache.ProductCode, dusCleanCache.VersionGreaterThan);
            }

            send(msgRequest, RequestType.CleanCache);
        }

        public void CleanCacheAll()
        {
            send(new StringBuilder("CLEANCACHEALL"), RequestType.CleanCacheAll);
        }

        public string GetProductDir(DUSProduct dusProduct)
        {
            string daShare = GetDaShare();
            if (daShare == null)
            {
                return null;
            }

            // The download database has to be read from the share itself; the first record whose
            // ProductCode matches exactly (case-sensitive) is used.
            RENVITIX.Common.Model.DUSDownload dusDownload = new RENVITIX.Common.Utils.Database(utils).ReadDBDwn(daShare).Find(d => d.ProductCode == dusProduct.ProductCode);
            if (dusDownload != null && !string.IsNullOrEmpty(dusDownload.ProductDownloadPath))
            {
                return dusDownload.ProductDownloadPath;
            }

            // Without a recorded path the product folder is the product code under the share, for
            // example share\P1.
            return Path.Combine(daShare, dusProduct.ProductCode);
        }

        public void DeleteFile(string fileName)
        {
            send(new StringBuilder("DELETE|" + fileName), RequestType.DeleteFile);
        }
        #endregion

        #region Service

        /// <summary>
        /// Asks the services on the discovery address (UDP EXTFIND, as ucBroadcast does): one
        /// entry for each address a service reports.
        /// </summary>
        public DUSServers GetServices()
        {
            lastError = string.Empty;
            List<DUSServer> servers = new List<DUSServer>();
            try
            {
                using (Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // A multicast TTL of 50 lets the request cross routers when DiscoveryAddress
                    // is a multicast group.
                    clientSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 50);
                    EndPoint epServer = new IPEndPoint(IPAddress.Parse(constants.DiscoveryAddress), constants.ServicePortUDPDefault);
                    // The request is "<ServiceNameShort>|CLIENT|EXTFIND"; replies are accepted
                    // only when they carry the same service name back.
                    clientSocket.SendTo(Encoding.ASCII.GetBytes(constants.ServiceNameShort + "|CLIENT|EXTFIND"), epServer);

                    // legge le risposte finché per 2 secondi non ne arrivano altre
                    byte[] byteData = new byte[1024];
                    // Poll takes microseconds, so 2000000 is a two-second wait for each further
                    // reply.
                    while (clientSocket.Poll(2000000, SelectMode.SelectRead))
                    {
                        string[] arrayMessageReceived = Encoding.ASCII.GetString(byteData, 0, clientSocket.ReceiveFrom(byteData, ref epServer)).Split('|');
                        // Reply fields: [0] service name, [1] "EXTSERVER", [2] addresses separated
                        // by ';', [4] server name, and the optional [5] customers and [6]
                        // products; [3] is not read.
                        if (arrayMessageReceived.Length >= 5 && arrayMessageReceived[0] == constants.ServiceNameShort && arrayMessageReceived[1] == "EXTSERVER")
                        {
                            foreach (string listServer in arrayMessageReceived[2].Split(';'))
                            {
                                DUSServer dusServer = new DUSServer();
                                dusServer.Name = arrayMessageReceived[4];
                                dusServer.Customers = arrayMessageReceived.Length >= 6 ? arrayMessageReceived[5] : null;
                                dusServer.Products = arrayMessageReceived.Length >= 7 ? arrayMessageReceived[6] : null;
                                string[] addressPort = listServer.Split(':');
                                // An address without ':' leaves Address and Port null, and the
                                // entry is still added.
                                if (addressPort.Length >= 2)
                                {
                                    dusServer.Address = addressPort[0];
                                    dusServer.Port = addressPort[1];
                                }

                                // Duplicates are dropped because one service may answer more than
                                // once within the polling window.
                                if (!servers.Exists(s => s.Address == dusServer.Address && s.Name == dusServer.Name && s.Port == dusServer.Port))
                                {
                                    servers.Add(dusServer);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Servers collected before the failure are still returned.
                lastError = ex.Message;
            }

            DUSServers dusServers = new DUSServers();
            dusServers.List = servers.ToArray();
            return dusServers;
        }

        /// <summary>
        /// As GetServices without the IPv4 entries, as ucBroadcast shows them by default.
        /// </summary>
        public DUSServers GetServicesName()
        {
            DUSServers dusServers = GetServices();
            // Dotted IPv4 addresses split into four parts and are dropped. Host names such as
            // "srv01", and entries with a null address, are kept.
            dusServers.List = Array.FindAll(dusServers.List, s => s.Address == null || s.Address.Split('.').Length < 4);
            return dusServers;
        }

        /// <summary>
        /// The name of the Windows service that a user interface starts, stops or checks.
        /// </summary>
        public string GetUIService()
        {
            return constants.ServiceName;
        }

        /// <summary>
        /// Saves "address[:port]"; the next request connects there.
        /// </summary>
        public void SetConfigService(string DUServiceAddress)
        {
            // "host" alone uses ServicePortTCPDefault, while "host:9000" uses 9000. A port that is
            // not a number makes Convert.ToInt32 throw, and a null argument throws on Split.
            string[] addressPort = DUServiceAddress.Split(':');
            presenterConsole.ConnectToServiceSave(addressPort[0], addressPort.Length >= 2 ? Convert.ToInt32(addressPort[1]) : constants.ServicePortTCPDefault);
            // Dropping the current connection makes the next connect() start fresh and read the
            // address that was just saved.
            presenterConsole.DisconnectFromService();
        }

        public string GetConfigService()
        {
            return presenterConsole.LoadPropertyServiceIP();
        }

        /// <summary>
        /// The DUS folder of the share, from the share saved by GetDaShareNoCache.
        /// </summary>
        public string GetDaShare()
        {
            // The cached variant: the service is asked for its share only when no UNC path is
            // saved yet.
            return daShare(constants.ServiceNameShort, false);
        }

        public string GetDaShareNoCache()
        {
            // Always asks the service again and overwrites the saved share.
            return daShare(constants.ServiceNameShort, true);
        }

        public string GetDaShareNews()
        {
            return daShare(constants.ServiceNameShortDFS, false);
        }

        public bool Ping()
        {
            lastError = string.Empty;
            // Succeeds at once when already connected, so this reports reachability only for a new
            // connection.
            return connect();
        }

        public bool PingToWeb()
        {
            // An empty request; only the status matters.
            return send(new StringBuilder(), RequestType.PingToWeb) > 0;
        }

        public string GetVersionConsole()
        {
            // The version of this library's own assembly, with no service call.
            return typeof(Communication).Assembly.GetName().Version.ToString();
        }

        public string GetVersionService()
        {
            // The first reply line is the version reported by CheckProtectionServiceVersion (see
            // send).
            return send(new StringBuilder(), RequestType.GetVersionService) > 0 ? resultSend[0] : null;
        }

        public string GetVersionWebService()
        {
            // "|PASS|" when the backoffice gives no version
            return send(new StringBuilder(), RequestType.GetVersionWebService) > 0 && resultSend.Count > 0 ? resultSend[0] : null;
        }

        /// <summary>
        /// Runs each named check among the bool members without parameters (Ping, PingToWeb,
        /// IsDaShareWritableByService, IsDaShareWritableByConsole). Result is true when all pass.
        /// </summary>
        public DUSChecks ServiceChecks(DUSCheckNames dusCheckNames)
        {
            DUSChecks dusChecks = new DUSChecks();
            dusChecks.List = new List<DUSChecks>();
            // A null list counts as empty, and TrueForAll over an empty list gives true.
            foreach (DUSCheckName dusCheckName in dusCheckNames.List ?? new DUSCheckName[0])
            {
                DUSChecks check = new DUSChecks();
                check.Name = dusCheckName.Name;
                // Names are matched case-sensitively against public members that take no
                // parameters.
                System.Reflection.MethodInfo method = GetType().GetMethod(dusCheckName.Name, Type.EmptyTypes);
                if (method != null && method.ReturnType == typeof(bool))
                {
                    check.Result = (bool)method.Invoke(this, null);
                    // Read right after the call, so it is the error that this check left behind,
                    // or empty when it passed.
                    check.ResultDescription = lastError;
                }
                else
                {
                    // An unknown or non-bool name leaves Result false, so the overall Result
                    // becomes false.
                    check.ResultDescription = "Controllo non previsto: " + dusCheckName.Name;
                }

                dusChecks.List.Add(check);
            }

            dusChecks.Result = dusChecks.List.TrueForAll(c => c.Result);
            return dusChecks;
        }

        public bool IsDaShareWritableByService()
        {
            return send(new StringBuilder(), RequestType.IsDaShareWritableByService) > 0;
        }

        /// <summary>
        /// Writes and deletes a test file in the share, as the service does.
        /// </summary>
        public bool IsDaShareWritableByConsole()
        {
            // When this returns null, lastError has already been set by daShare or the SaveDAShare
            // request.
            string daShare = GetDaShare();
            if (daShare == null)
            {
                return false;
            }

            try
            {
                // A GUID file name keeps concurrent checks from touching the same file.
                string dirNameFileName = Path.Combine(daShare, Guid.NewGuid().ToString() + ".txt");
                File.AppendAllText(dirNameFileName, "IsDaShareWritableByConsole - Test di scrittura");
                File.Delete(dirNameFileName);
                return true;
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                return false;
            }
        }
        #endregion

        #region News

        public bool AddNews(DUSFeed dusFeed)
        {
            // The request carries all seven fields of newsFormat; the status of send decides the
            // result.
            return send(newsFormat("ADD", dusFeed.CustomerCode, dusFeed.ProductCode, dusFeed.LineCode, dusFeed.Extension, dusFeed.ProductDescription, dusFeed.Brand), RequestType.Feed_Action) > 0;
        }

        public bool AddCustomNews(DUSCustomFeed dusCustomFeed)
        {
            // Custom news is identified by title and URL rather than by product fields.
            return send(new StringBuilder(string.Format("ADD|{0}|{1}", dusCustomFeed.Title, dusCustomFeed.Url)), RequestType.Feed_CustomAction) > 0;
        }

        public bool AddPill(DUSPill dusPill)
        {
            return send(newsFormat("ADD", dusPill.CustomerCode, dusPill.ProductCode, dusPill.LineCode, dusPill.Extension, dusPill.ProductDescription, dusPill.Brand), RequestType.Pill_Action) > 0;
        }

        public bool DeleteNews(DUSFeed dusFeed)
        {
            return send(newsFormat("DELETE", dusFeed.CustomerCode, dusFeed.ProductCode, dusFeed.LineCode, dusFeed.Extension, dusFeed.ProductDescription, dusFeed.Brand), RequestType.Feed_Action) > 0;
        }

        public bool DeleteCustomNews(DUSCustomFeed dusCustomFeed)
        {
            return send(new StringBuilder(string.Format("DELETE|{0}|{1}", dusCustomFeed.Title, dusCustomFeed.Url)), RequestType.Feed_CustomAction) > 0;
        }

        public bool DeletePill(DUSPill dusPill)
        {
            return send(newsFormat("DELETE", dusPill.CustomerCode, dusPill.ProductCode, dusPill.LineCode, dusPill.Extension, dusPill.ProductDescription, dusPill.Brand), RequestType.Pill_Action) > 0;
        }

        public bool DownloadNews()
        {
            // The null fields become empty, giving "DOWNLOAD||||||" with the same field count as
            // the other actions.
            return send(newsFormat("DOWNLOAD", null, null, null, null, null, null), RequestType.Feed_Action) > 0;
        }

        public bool DownloadCustomNews()
        {
            // Keeps the three-field shape of the other custom actions, with empty title and URL.
            return send(new StringBuilder("DOWNLOAD||"), RequestType.Feed_CustomAction) > 0;
        }

        public bool DownloadPills()
        {
            return send(newsFormat("DOWNLOAD", null, null, null, null, null, null), RequestType.Pill_Action) > 0;
        }

        public string GetPillFullname(DUSPill dusPill)
        {
            // fullname reads the file name from the reply that this send leaves in resultSend.
            return fullname(send(newsFormat("GET", dusPill.CustomerCode, dusPill.ProductCode, dusPill.LineCode, dusPill.Extension, dusPill.ProductDescription, dusPill.Brand), RequestType.Pill_Action));
        }

        public string GetNewsFullname(DUSFeed dusFeed)
        {
            return fullname(send(newsFormat("GET", dusFeed.CustomerCode, dusFeed.ProductCode, dusFeed.LineCode, dusFeed.Extension, dusFeed.ProductDescription, dusFeed.Brand), RequestType.Feed_Action));
        }

        public string GetCustomNewsFullname(DUSCustomFeed dusCustomFeed)
        {
            return fullname(send(new StringBuilder(string.Format("GET|{0}|{1}", dusCustomFeed.Title, dusCustomFeed.Url)), RequestType.Feed_CustomAction));
        }
        #endregion

        #region Dispose

        public void Dispose()
        {
            // Writes to utils before disposeInternal sets it to null.
            utils.DebugWrite("Dispose DUSConsole.Communication");
            utils.DebugWrite("^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^");
            disposeInternal();
        }

        ~Communication()
        {
            // disposeInternal sets utils to null, so after an explicit Dispose the finalizer does
            // nothing.
            if (utils != null)
            {
                utils.DebugWrite("Dispose DUSConsole.~Communication");
                Dispose();
            }
        }
        #endregion

        /// <summary>
        /// Connects on the first request, and again after the connection drops.
        /// </summary>
        private bool connect()
        {
            // The presenter tracks the live connection, so a dropped connection falls through and
            // reconnects here.
            if (presenterConsole.IsServiceConnected)
            {
                return true;
            }

            // Recupera l'indirizzo del servizio
            string addressDUS = consoleTCP.LoadServiceIP();
            if (string.IsNullOrEmpty(addressDUS))
            {
                lastError = "L'indirizzo del DUS non e' valido.";
                return false;
            }

            utils.DebugWrite("ConnectToService: " + addressDUS);
            string errorMessage = string.Empty;
            // The port passed is always ServicePortTCPDefault; the connection outcome is reported
            // through errorMessage, not through a return value.
            presenterConsole.ConnectToService(ref errorMessage, constants.ServicePortTCPDefault, false);
            if (errorMessage != string.Empty)
            {
                // Indirizzo del servizio non disponibile
                lastError = "Il sistema di aggiornamento non è raggiungibile oppure non è configurato correttamente.";
                utils.DebugWrite(string.Format("{0}: {1}", lastError, errorMessage));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Invia un comando al servizio. The reply lines go into resultSend.
        /// </summary>
        /// <returns>Status: 1 PASS, -1 STOP or no connection, -99 exception</returns>
        private Int32 send(StringBuilder msgRequest, RequestType requestType)
        {
            RENVITIX.Common.ResponseMessage msgResult = new RENVITIX.Common.ResponseMessage();
            // Cleared first so that no caller can read a reply from an earlier request after this
            // one fails.
            resultSend = null;
            lastError = string.Empty;

            Int32 result = 0;

            utils.DebugWrite(string.Format("Send {0}: {1}", requestType, msgRequest));
            try
            {
                if (!connect())
                {
                    // lastError already holds the reason set by connect().
                    return -1;
                }

                switch (requestType)
                {
                    case RequestType.CheckUpdates:
                        msgResult = presenterConsole.CheckOrQueueRequest(msgRequest, RENVITIX.Common.RequestType.Update, false, false, false);
                        break;
                    case RequestType.CheckAllUpdates:
                        // The flag after the request type selects the "all updates" variant, and
                        // the last flag asks only whether updates exist (see ExistUpdates).
                        msgResult = presenterConsole.CheckOrQueueRequest(msgRequest, RENVITIX.Common.RequestType.Update, true, false, false);
                        break;
                    case RequestType.QueueUpdates:
                        msgResult = presenterConsole.CheckOrQueueRequest(msgRequest, RENVITIX.Common.RequestType.ServiceRefresh, false, false, false);
                        break;
                    case RequestType.QueueAllUpdates:
                        msgResult = presenterConsole.CheckOrQueueRequest(msgRequest, RENVITIX.Common.RequestType.ServiceRefresh, true, false, false);
                        break;
                    case RequestType.ExistUpdates:
                        msgResult = presenterConsole.CheckOrQueueRequest(msgRequest, RENVITIX.Common.RequestType.Update, false, false, true);
                        break;
                    case RequestType.ExistAllUpdates:
                        msgResult = presenterConsole.CheckOrQueueRequest(msgRequest, RENVITIX.Common.RequestType.Update, true, false, true);
                        break;
                    case RequestType.SetProductVersion:
                        msgResult = presenterConsole.SetProductVersion(msgRequest);
                        break;
                    case RequestType.SetCurrentVersion:
                        msgResult = presenterConsole.SetCurrentVersion(msgRequest);
                        break;
                    case RequestType.CleanCache:
                    case RequestType.CleanCacheAll:
                    case RequestType.CheckUpdatesByStatusInf:
                        // The three requests share one presenter call and differ only in the
                        // command word at the start of the text.
                        msgResult = presenterConsole.CleanCache(msgRequest);
                        break;
                    case RequestType.Feed_Action:
                        msgResult = presenterConsole.Feed_Action(msgRequest);
                        break;
                    case RequestType.Feed_CustomAction:
                        msgResult = presenterConsole.Feed_CustomAction(msgRequest);
                        break;
                    case RequestType.Pill_Action:
                        msgResult = presenterConsole.Pill_Action(msgRequest);
                        break;
                    case RequestType.PingToWeb:
                        msgResult = presenterConsole.PingToWeb(msgRequest);
                        break;
                    case RequestType.GetVersionWebService:
                        msgResult = presenterConsole.GetVersionWebService(msgRequest);
                        break;
                    case RequestType.IsDaShareWritableByService:
                        msgResult = presenterConsole.IsDaShareWritableByService(msgRequest);
                        break;
                    case RequestType.SetDaShareTmp:
                        msgResult = presenterConsole.SetDaShareTmp(msgRequest);
                        break;
                    case RequestType.DeleteFile:
                        msgResult = presenterConsole.File_Action(msgRequest);
                        break;
                    case RequestType.GetVersionService:
                    case RequestType.SaveDAShare:
                        // version;ShareName;SharePath;SharePathFull, or one line with the error
                        string[] versionPS = presenterConsole.CheckProtectionServiceVersion();
                        // Four or more parts mean success; a shorter array holds the error line,
                        // which becomes lastError below.
                        msgResult.Status = versionPS.Length >= 4 ? 1 : -1;
                        msgResult.message.AddRange(versionPS);
                        if (requestType == RequestType.SaveDAShare && msgResult.Status > 0)
                        {
                            // Parts 1 to 3 are the share name, path and full path, saved for
                            // daShare to load.
                            presenterConsole.SaveDAShare(versionPS[1], versionPS[2], versionPS[3]);
                        }
                        break;
                }

                result = msgResult.Status;
                resultSend = msgResult.message;
                // On a negative status every reply line is appended to lastError, one per line.
                if (result < 0)
                {
                    foreach (string msg in msgResult.message)
                    {
                        lastError += msg + Environment.NewLine;
                    }
                }
            }
            catch (Exception ex)
            {
                result = -99;
                lastError = ex.Message;
            }

            return result;
        }

        private void checkUpdates(DUSRequests dusRequests, bool isAll)
        {
            if (IsStandalone)
            {
                lastError = string.Empty;
                try
                {
                    // The in-process service takes the request as plain text, in the same format
                    // that send transmits.
                    standalone().Standalone_CheckUpdates(requestFormat(dusRequests).ToString(), isAll);
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                }
            }
            else
            {
                send(requestFormat(dusRequests), isAll ? RequestType.CheckAllUpdates : RequestType.CheckUpdates);
            }
        }

        /// <summary>
        /// The service writes what the backoffice offers into a temporary queue file and replies
        /// with its name ("KO" when it has none).
        /// </summary>
        private DUSQueueInfos newUpdates(DUSRequests dusRequests, bool isAll, bool checkFileSystem)
        {
            DUSQueueInfos dusQueueInfos = new DUSQueueInfos();
            dusQueueInfos.List = new List<DUSQueueInfo>();
            // The existence check asks the service to write the offered sections to a temporary
            // queue file and reply with its name; "KO" means that there is no such file.
            if (send(requestFormat(dusRequests), isAll ? RequestType.ExistAllUpdates : RequestType.ExistUpdates) > 0 && resultSend[0] != "KO")
            {
                // The temporary file is read from the share like queue.xml, using the file name
                // taken from the reply.
                List<RENVITIX.Common.Model.DUSSection> sections = new RENVITIX.Common.Utils.Database(utils).GetAllSection(GetDaShare(), resultSend[0]);
                if (sections != null)
                {
                    dusQueueInfos.List = queueInfos(sections, checkFileSystem);
                }
            }

            return dusQueueInfos;
        }

        /// <summary>
        /// The in-process service of standalone mode, started on first use.
        /// </summary>
        private DUService.ServiceCore standalone()
        {
            // Created only once, so later changes to RootDaShareTmp do not reach a running
            // in-process service.
            if (serviceCore == null)
            {
                serviceCore = new DUService.ServiceCore();
                serviceCore.IsStandalone = true;
                serviceCore.RootDaShareTmp = RootDaShareTmp;
                serviceCore.Initialize();
            }

            return serviceCore;
        }

        /// <summary>
        /// The folder named serviceName in the share: the local path when the share is on this
        /// host. null when the service has no share.
        /// </summary>
        private string daShare(string serviceName, bool noCache)
        {
            lastError = string.Empty;
            if (IsStandalone)
            {
                // Standalone mode uses the temporary root directly, with no connection to a
                // service.
                return Path.Combine(RootDaShareTmp, serviceName);
            }

            // The saved share: [0] name, [1] local path, [2] full UNC path.
            string[] share = presenterConsole.LoadDAShare();
            if (noCache || string.IsNullOrEmpty(share[2]))
            {
                // When nothing is saved yet, or a refresh is asked for, the service's answer is
                // saved first and then loaded back.
                if (send(new StringBuilder(), RequestType.SaveDAShare) < 0)
                {
                    return null;
                }

                share = presenterConsole.LoadDAShare();
            }

            // The local path is preferred when the UNC path points at this host. Example: host
            // "PC01", share "DUS", [2] "\\PC01\DUS" (compared without case) gives [1], for
            // instance "C:\DUS".
            string root = string.Compare(share[2], string.Format(@"\\{0}\{1}", Dns.GetHostName(), share[0]), true) == 0 ? share[1] : share[2];
            return string.IsNullOrEmpty(root) ? null : Path.Combine(root, serviceName);
        }

        /// <summary>
        /// "ADD|cc|pc|lc|ext|description|brand": the service wants all seven fields.
        /// </summary>
        private static StringBuilder newsFormat(string action, string customerCode, string productCode, string lineCode, string extension, string productDescription, string brand)
        {
            // Fields are separated only by '|' and nothing is escaped, so the service splits on
            // that character alone.
            return new StringBuilder(string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}", action, customerCode, productCode, lineCode, extension, productDescription, brand));
        }

        /// <summary>
        /// The file name of a GET reply; the service answers "KO" when the item is not there.
        /// </summary>
        private string fullname(int status)
        {
            // Both a failed send and a "KO" reply give null.
            return status > 0 && resultSend[0] != "KO" ? resultSend[0] : null;
        }

        /// <summary>
        /// The request text: V1 "cc|pc|lc|ext|np|ut|dp|mc|mv|…|" without a brand, otherwise V2
        /// "br:…|cc:…|pc:…|lc:…|ext:…|np:…|ut:…|dp:…|mc:…|mv:…|…|".
        /// </summary>
        internal static StringBuilder requestFormat(DUSRequests dusRequests)
        {
            // With Brand "B", Code "C1", ProductCode "P1", LineCode "L", Extension "E", NumProduct
            // "N", UpdateType 2, DownloadPath "D" and module M 1.0, V2 is
            // "br:B|cc:C1|pc:P1|lc:L|ext:E|np:N|ut:2|dp:D|mc:M|mv:1.0|". Without a brand, V1 gives
            // "C1|P1|L|E|N|2|D|M|1.0|".
            bool isV1 = string.IsNullOrEmpty(dusRequests.Brand);
            StringBuilder msgRequest = new StringBuilder();
            // The V1 pattern starts at {1}, so Brand is passed but left out of the text; null
            // values become empty fields.
            msgRequest.AppendFormat(isV1 ? "{1}|{2}|{3}|{4}|{5}|{6}|{7}|" : "br:{0}|cc:{1}|pc:{2}|lc:{3}|ext:{4}|np:{5}|ut:{6}|dp:{7}|",
                dusRequests.Brand, dusRequests.Code, dusRequests.ProductCode, dusRequests.LineCode, dusRequests.Extension, dusRequests.NumProduct, dusRequests.UpdateType, dusRequests.DownloadPath);
            // Null Modules adds no module fields, and each module appends one code and version
            // pair in order.
            foreach (DUSRequestModule dusRequestModule in dusRequests.Modules ?? new DUSRequestModule[0])
            {
                msgRequest.AppendFormat(isV1 ? "{0}|{1}|" : "mc:{0}|mv:{1}|", dusRequestModule.Code, dusRequestModule.Version);
            }

            return msgRequest;
        }

        /// <summary>
        /// One DUSQueueInfo for each file of each section. Downloaded tells, with checkFileSystem,
        /// whether the file is already in its folder.
        /// </summary>
        internal static List<DUSQueueInfo> queueInfos(List<RENVITIX.Common.Model.DUSSection> sections, bool checkFileSystem)
        {
            List<DUSQueueInfo> list = new List<DUSQueueInfo>();
            foreach (RENVITIX.Common.Model.DUSSection section in sections)
            {
                RENVITIX.Common.Model.QueueSectionUpdateInfo sectionUpdateInfo = section.SectionUpdateInfo;
                // A section with null Updates gives no entries, so it does not appear in the
                // result at all.
                foreach (RENVITIX.Common.Model.QueueUpdateInfo update in sectionUpdateInfo.Updates ?? new RENVITIX.Common.Model.QueueUpdateInfo[0])
                {
                    DUSQueueInfo dusQueueInfo = new DUSQueueInfo();
                    // The "s" pattern is a sortable ISO-style time with no time zone.
                    dusQueueInfo.TimeStart = section.TimeStart.ToString("s");
                    dusQueueInfo.TimeEnd = section.TimeEnd.ToString("s");
                    dusQueueInfo.Status = section.Status.ToString();
                    dusQueueInfo.Brand = section.Brand;
                    dusQueueInfo.CustomerCode = section.CustomerCode;
                    dusQueueInfo.NumProduct = section.NumProduct;
                    dusQueueInfo.ProductCode = sectionUpdateInfo.ProductCode;
                    dusQueueInfo.LineCode = sectionUpdateInfo.LineCode;
                    dusQueueInfo.Extension = sectionUpdateInfo.Extension;
                    dusQueueInfo.PackageDir = sectionUpdateInfo.PackageDir;
                    dusQueueInfo.ProductDescription = sectionUpdateInfo.ProductDescription;
                    dusQueueInfo.DescriptionHTML = sectionUpdateInfo.DescriptionHTML;
                    dusQueueInfo.ReleaseDate = sectionUpdateInfo.ReleaseDate.ToString("yyyyMMdd");
                    dusQueueInfo.SectionName = sectionUpdateInfo.SectionName;
                    dusQueueInfo.PackageUrl = update.PackageUrl;
                    dusQueueInfo.PackageUrlRel = update.PackageUrlRel;
                    dusQueueInfo.Description = update.Description;
                    dusQueueInfo.LocalFileNameJob = update.LocalFileNameJob;
                    dusQueueInfo.LocalDirJob = update.LocalDirJob;
                    dusQueueInfo.LocalDirJobCustom = update.LocalDirJobCustom;
                    // "00100000000" -> "001.000.00000"
                    dusQueueInfo.ReleaseCode = update.ReleaseCode;
                    dusQueueInfo.ReleaseCodeDotted = update.ReleaseCode != null && update.ReleaseCode.Length == 11
                        ? string.Format("{0}.{1}.{2}", update.ReleaseCode.Substring(0, 3), update.ReleaseCode.Substring(3, 3), update.ReleaseCode.Substring(6))
                        : sectionUpdateInfo.ReleaseCode;
                    // The custom folder wins when set. Without checkFileSystem the disk is never
                    // touched and Downloaded stays false.
                    dusQueueInfo.Downloaded = checkFileSystem && File.Exists(Path.Combine(string.IsNullOrEmpty(update.LocalDirJobCustom) ? update.LocalDirJob : update.LocalDirJobCustom, update.LocalFileNameJob));
                    list.Add(dusQueueInfo);
                }
            }

            return list;
        }

        /// <summary>
        /// Every field the product sets must match, ignoring case.
        /// </summary>
        private static bool isSameProduct(DUSProduct dusProduct, RENVITIX.Common.Model.DUSSection section)
        {
            // For example, a product with only ProductCode "p1" matches every section of "P1",
            // whatever its line, extension, customer, number or brand.
            return isSame(dusProduct.ProductCode, section.SectionUpdateInfo.ProductCode)
                && isSame(dusProduct.LineCode, section.SectionUpdateInfo.LineCode)
                && isSame(dusProduct.Extension, section.SectionUpdateInfo.Extension)
                && isSame(dusProduct.CustomerCode, section.CustomerCode)
                && isSame(dusProduct.NumProduct, section.NumProduct)
                && isSame(dusProduct.Brand, section.Brand);
        }

        private static bool isSame(string wanted, string value)
        {
            // An empty or null wanted value matches anything, including a null section value.
            return string.IsNullOrEmpty(wanted) || string.Equals(wanted, value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// As CommunicationLock.disposeInternal, plus the in-process service of standalone mode.
        /// </summary>
        private void disposeInternal()
        {
            // The in-process service is terminated first, before the TCP objects it was created
            // next to are disposed.
            if (serviceCore != null)
            {
                serviceCore.Terminate();
                serviceCore = null;
            }

            if (presenterConsole != null)
            {
                utils.DebugWrite("DisconnectFromService...");
                // Disconnecting before consoleTCP and modelTCP are disposed lets the connection
                // close through objects that still exist.
                presenterConsole.DisconnectFromService();
                presenterConsole = null;
            }

            if (modelConsoleMethods != null)
            {
                modelConsoleMethods = null;
            }

            if (consoleTCP != null)
            {
                consoleTCP.Dispose();
                consoleTCP = null;
            }

            if (modelTCP != null)
            {
                modelTCP.Dispose();
                modelTCP = null;
            }

            if (utils != null)
            {
                utils.Dispose();
                utils = null;
            }

            if (constants != null)
            {
                constants.Dispose();
                constants = null;
            }

            if (modelConsole != null)
            {
                modelConsole = null;
            }
        }
    }
    #endregion
}
