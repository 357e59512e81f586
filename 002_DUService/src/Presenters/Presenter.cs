/*
 * Receives framed requests from clients on a socket, works out which command each carries, runs it
 * against the update database, the back-office managers, the download queue and the shared folder,
 * and answers with framed status messages. ExamineInput strips the frame, How matches the command
 * prefix and extracts its data, and Analyze dispatches to a handler that sends a message ending in
 * PASS|, STOP| or WARNING| through ToSend and currentSocketSend. The collaborators (utils,
 * constants, dbManager, downloader, host, modelService) arrive through properties and must be set
 * before the first request. Proxy settings, customer-enable values and product locks persist to
 * files between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DUService.Model;
using DUService.Properties;
using System.Xml;
using RENVITIX.Common.Utils;
using DUService.Downloaders;
using System.Threading;
using RENVITIX.Common.Model;
using System.IO;
using System.Xml.Serialization;
using DUS;
using System.Net;
using RENVITIX.Common;
using Microsoft.Win32;
using System.Security.Permissions;
using System.Security.AccessControl;
using System.Security.Principal;
using DUService.Database;
using System.Data;
using System.Net.Sockets;
using System.ServiceProcess;
using DUS.Plugin;
using System.Web;
using System.Globalization;

namespace DUService.Presenters
{
    /// <summary>
    /// Keeps little request state of its own: the lock list, the open lock file writer and
    /// DaShareTmp. Every handler takes its context from its arguments and the injected
    /// collaborators. Dispose only closes the lock file writer, so disposing the presenter releases
    /// the physical share lock but leaves the logical lock list and its saved file as they are.
    /// </summary>
    public class Presenter : IDisposable
    {
        #region Variabili
        /// <summary>
        /// Writer held open on the file named lock in the share folder while a product lock is
        /// held. StreamWriter opens the file for writing and shares it for reading only, so any
        /// other attempt to open it for writing fails, and isProductLocked reads that failure as a
        /// physical lock. Only one handle exists at a time: a new LOCK closes the previous handle
        /// first, and UNLOCK and Dispose close it.
        /// </summary>
        private StreamWriter swLock = null;

        //Oggetto usato per la serializzazione del modello
        private RENVITIX.Common.Model.Main modelService;
        /// <summary>
        /// Model whose Infos list holds the socket slots searched by FindSocketByID and
        /// FindSocketByUidWks; the UPDConsole handler also writes its ServiceStatusFP when
        /// registering a console fails.
        /// </summary>
        public RENVITIX.Common.Model.Main ModelService
        {
            get { return modelService; }
            set { modelService = value; }
        }

        //Oggetto usato per la serializzazione del modello
        private Methods modelServiceMethods;
        /// <summary>
        /// Serializer and crypto helper: it turns the model and the proxy setup into reply bytes,
        /// encrypts and decrypts the stored proxy password, reads and writes the proxy file and
        /// stores the auto-check setting used by SAVECHECK and READCHECK.
        /// </summary>
        public Methods ModelServiceMethods
        {
            get { return modelServiceMethods; }
            set { modelServiceMethods = value; }
        }

        /// <summary>
        /// Copied onto every BOManager before Initialize, together with constants, utils and
        /// dbManager, so each back-office call reports the running service version.
        /// </summary>
        public Version CurrentServiceVersion { get; set; }

        public TimeSpan tsCheckFeeds { get; internal set; }
        /// <summary>
        /// Number of days back used as the begin date when feeds are downloaded: DownloadFeeds
        /// subtracts it from the current time, so a value of 30 asks for items from the last 30
        /// days. It is passed on to both the feed and the pill download loops.
        /// </summary>
        public int maxAgeFeeds { get; internal set; }

        //Oggetto console (contatori, semafori e variabili)
        private RENVITIX.Common.Utils.Console utils = null;
        /// <summary>
        /// Write-only. utils supplies the port, proxy, lock and config file paths, the debug log
        /// and the transmission-block test, so almost every method dereferences it; it must be set
        /// before any other call.
        /// </summary>
        public RENVITIX.Common.Utils.Console Utils
        {
            set { utils = value; }
        }

        private DUS.Plugin.Constants constants = null;
        /// <summary>
        /// Write-only. Supplies the feed base URL, the operation and news transmission-block hours,
        /// the registry key name and the service folder names used to build share paths.
        /// </summary>
        public DUS.Plugin.Constants Constants
        {
            set { constants = value; }
        }

        private DUService.Downloaders.Downloader downloader = null;
        /// <summary>
        /// Write-only. Receives the RESUME, SUSPEND, CANCEL and COMPLETE job actions from
        /// PerformActionJob with the list of job ids.
        /// </summary>
        public DUService.Downloaders.Downloader Downloader
        {
            set { downloader = value; }
        }

        //Gestione database
        private DUService.Database.Manager dbManager = null;
        /// <summary>
        /// Write-only. The update database behind queues, news, pill and custom-feed records,
        /// product code normalization, share cleaning and revocation updates; it is also handed to
        /// every BOManager.
        /// </summary>
        public DUService.Database.Manager DbManager
        {
            set { dbManager = value; }
        }

        //Local host
        private IPEndPoint host = null;
        /// <summary>
        /// Write-only. GetHost calls ToString on it, so that call requires Host to have been set.
        /// </summary>
        public IPEndPoint Host
        {
            set { host = value; }
        }

        /// <summary>
        /// Pushed together with IsStandalone into the static MyRegistry settings before each
        /// registry read in the share lookup, so it affects every share path this class resolves.
        /// </summary>
        public string RootDaShareTmp { get; internal set; }
        /// <summary>
        /// Set by the SetDaShareTmp request to the raw request data, taken as sent.
        /// </summary>
        private string DaShareTmp = null;
        public bool IsStandalone { get; internal set; }

        /// <summary>
        /// Logical lock list. It is created on the first PerformLockUnlock call if
        /// LoadLockedProducts has not already filled it, and it is written to utils.LockFullName
        /// after every lock action.
        /// </summary>
        private List<DUSLockProduct> productsLocked;
        #endregion

        #region Costruttore
        /// <summary>
        /// Does nothing; all collaborators are supplied later through the properties.
        /// </summary>
        public Presenter()
        {
        }
        #endregion

        #region Metodi funzione getter e setter
        // Gestione udpPort
        public int GetUDPPort()
        {
            // Reads the UDP port stored as decimal text in the port file. A missing file, an
            // unreadable file or text that does not parse as an integer all leave the result at 0,
            // which callers receive as a normal value.
            int port = 0;
            try
            {
                if (File.Exists(utils.UDPPortFullName.ToString()))
                {
                    // Convert.ToInt32 accepts surrounding white space, so file text followed by a
                    // newline still parses; any other non-numeric text throws and the exception is
                    // swallowed.
                    port = Convert.ToInt32(File.ReadAllText(utils.UDPPortFullName.ToString()));
                }
            }
            catch (Exception)
            {
            }
            return port;
        }
        /// <summary>
        /// Overwrites the port file with the decimal text of port. Write failures are swallowed, so
        /// a later GetUDPPort may still return the previous value, or 0 if the file never existed.
        /// </summary>
        public void SetUDPPort(int port)
        {
            try
            {
                File.WriteAllText(utils.UDPPortFullName.ToString(), port.ToString());
            }
            catch (Exception)
            {
            }
        }

        // Gestione host
        public string GetHost()
        {
            // Returns the local endpoint as address and port text; throws NullReferenceException
            // if the Host property was never set.
            return host.ToString();
        }

        // Gestione tcpPort
        public int GetTCPPort()
        {
            // Same reading rules as GetUDPPort for the TCP port file: 0 when the file is missing,
            // unreadable or does not hold an integer.
            int port = 0;
            try
            {
                if (File.Exists(utils.TCPPortFullName.ToString()))
                {
                    port = Convert.ToInt32(File.ReadAllText(utils.TCPPortFullName.ToString()));
                }
            }
            catch (Exception)
            {
            }
            return port;
        }
        public void SetTCPPort(int port)
        {
            try
            {
                // Write errors are ignored as in SetUDPPort, so callers get no sign that the port
                // was not stored.
                File.WriteAllText(utils.TCPPortFullName.ToString(), port.ToString());
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region Metodi di gestione principali
        // Metodo DESTRUTTORE
        public void Dispose()
        {
            // Closing the writer releases the share lock file so other processes can open it
            // again; swLock is set to null so a second Dispose does nothing.
            if (swLock != null)
            {
                utils.DebugWrite(System.String.Format("PerformLockUnlock Dispose: CHIUSURA LOCK FISICO PREC"));
                swLock.Close();
                swLock.Dispose();
                swLock = null;
            }
        }
        /// <summary>
        /// Classifies a packet without acting on it: it performs the same unframing and parsing as
        /// ExamineInput, but with full debug logging of the command text and without calling
        /// Analyze, so no reply is ever sent from here.
        /// </summary>
        internal RequestTypePlus PreExamineInput(SocketPacketUP socketData)
        {
            RequestTypePlus ret = 0;
            StringBuilder retStartString = new StringBuilder();
            StringBuilder extraData = new StringBuilder();

            byte[] commandByteDecrypted = null;

            // Drops two bytes at each end of the received buffer, the same frame size that ToSend
            // adds around each part of a reply. A 10-byte buffer gives a 6-byte payload copied
            // from index 2; a buffer shorter than 4 bytes makes the length negative and the array
            // allocation throws.
            byte[] packetData = new byte[socketData.DataBufferTotal.Length - 4];
            Array.Copy(socketData.DataBufferTotal, 2, packetData, 0, packetData.Length);

            SocketRequest socketInfo = new SocketRequest();
            socketInfo.DataRichiesta = DateTime.Now;
            // Records the caller for this request; SocketID is ClientNumber minus one, so client
            // number 1 maps to slot 0 in the model's socket list.
            socketInfo.RemoteHost = socketData.CurrentSocket.RemoteEndPoint.ToString();
            socketInfo.SocketID = socketData.ClientNumber - 1;

            commandByteDecrypted = new byte[packetData.Length];
            Array.Copy(packetData, 0, commandByteDecrypted, 0, packetData.Length);

            if (commandByteDecrypted != null)
            {
                // retStartString is passed in How's extraData position and receives the parsed
                // request data; the local named extraData sits in the pinCode position and How
                // does not write it.
                ret = How(commandByteDecrypted, socketInfo, ref retStartString, ref extraData, true);
            }
            else
            {
                utils.DebugWrite("ExamineInput : Comando non riconosciuto", true, true);
                ret = RequestTypePlus.ErrorDecrypt;
            }

            packetData = null;
            commandByteDecrypted = null;
            retStartString = null;
            extraData = null;
            return ret;
        }
        /// <summary>
        /// Entry point for a received packet: unframes it, parses it with How without full debug
        /// logging, records the command name and dispatches to Analyze. Only the request types
        /// listed in the switch reach Analyze; anything else, including a command that matched no
        /// prefix and left the type at 0, gets no reply at all. The stopped and paused flags are
        /// passed on unchanged.
        /// </summary>
        internal void ExamineInput(SocketPacketUP socketData, bool isServiceStopped, bool isServicePaused, bool p)
        {
            RequestTypePlus ret = 0;
            StringBuilder retStartString = new StringBuilder();
            StringBuilder extraData = new StringBuilder();

            byte[] commandByteDecrypted = null;

            // Same two-byte trim at each end as in PreExamineInput, with the same failure for
            // buffers under 4 bytes.
            byte[] packetData = new byte[socketData.DataBufferTotal.Length - 4];
            Array.Copy(socketData.DataBufferTotal, 2, packetData, 0, packetData.Length);

            SocketRequest socketInfo = new SocketRequest();
            socketInfo.DataRichiesta = DateTime.Now;
            socketInfo.RemoteHost = socketData.CurrentSocket.RemoteEndPoint.ToString();
            socketInfo.SocketID = socketData.ClientNumber - 1;

            commandByteDecrypted = new byte[packetData.Length];
            Array.Copy(packetData, 0, commandByteDecrypted, 0, packetData.Length);

            if (commandByteDecrypted != null)
            {
                // As in PreExamineInput, retStartString receives the parsed data and is handed to
                // Analyze in its extraData position a few lines below.
                ret = How(commandByteDecrypted, socketInfo, ref retStartString, ref extraData, false);
            }
            else
            {
                utils.DebugWrite("ExamineInput : Comando non riconosciuto", true, true);
                ret = RequestTypePlus.ErrorDecrypt;
            }

            // The command name is recorded on the request record before dispatch, using the enum
            // name of the parsed type, so even undispatched requests carry it.
            socketInfo.Command = ret.ToString();
            switch (ret)
            {
                case RequestTypePlus.UPDConsole:
                case RequestTypePlus.GetData:
                case RequestTypePlus.Version:
                case RequestTypePlus.ActionJob:
                case RequestTypePlus.ActionProduct:
                case RequestTypePlus.GetModelProxy:
                case RequestTypePlus.CheckUpd:
                case RequestTypePlus.CheckAllUpd:
                case RequestTypePlus.QueueUpd:
                case RequestTypePlus.QueueAllUpd:
                case RequestTypePlus.QueueUpdForce:
                case RequestTypePlus.QueueAllUpdForce:
                case RequestTypePlus.SetProductVersion:
                case RequestTypePlus.SetCurrentVersion:
                case RequestTypePlus.SetProxy:
                case RequestTypePlus.TestProxy:
                case RequestTypePlus.SOLROTIACustomerActionFeed:
                case RequestTypePlus.SOLROTIACustomerActionFeedCustom:
                case RequestTypePlus.SOLROTIACustomerActionPill:
                case RequestTypePlus.PingToWeb:
                case RequestTypePlus.GetVersionWebService:
                case RequestTypePlus.IsDaShareWritableByService:
                case RequestTypePlus.SetDaShareTmp:
                case RequestTypePlus.ExistAllUpdRequest:
                case RequestTypePlus.ExistUpdRequest:
                case RequestTypePlus.DUSCustomerActionProductLock:
                case RequestTypePlus.FileAction:
                case RequestTypePlus.DUSCustomerActionNews:
                    // packetData is the unframed payload; Analyze only checks its length, for
                    // GetData and GetModelProxy, and otherwise works from the parsed data.
                    Analyze(ret, socketData, socketInfo, packetData, retStartString, extraData, isServiceStopped, isServicePaused);
                    break;
            }

            packetData = null;
            commandByteDecrypted = null;
            retStartString = null;
            extraData = null;
        }
        /// <summary>
        /// Maps the payload to a request type by testing the first ';' field against command
        /// prefixes with StartsWith. Every test also requires ret to be still 0, so the first match
        /// wins and a longer command must be tested before any shorter command that is its prefix.
        /// For most commands only the second ';' field becomes the request data, and text after a
        /// further ';' is dropped.
        /// </summary>
        private RequestTypePlus How(byte[] commandByteDecrypted, SocketRequest socketInfo, ref StringBuilder extraData, ref StringBuilder pinCode, bool isFullDebug)
        {
            RequestTypePlus ret = 0;
            int start = 0;
            int end = 0;

            // BytesToString decodes UTF-8 into a char array with one slot per byte; when
            // multi-byte characters produce fewer chars the unused slots stay '\0'. Replacing '\0'
            // with spaces and then trimming removes that padding before the text is split.
            StringBuilder commandString = BytesToString(commandByteDecrypted, end, commandByteDecrypted.Length);
            commandString.Replace('\0', ' ');
            // After trimming, field 0 of the ';' split is the command word and field 1 normally
            // carries the data for it.
            string[] requestTypeString = commandString.ToString().Trim().Split(';');
            if (isFullDebug)
            {
                // Commands longer than 501 characters are logged as their first 500 only, which
                // keeps large proxy or news payloads out of the log.
                if (commandString.Length > 501)
                {
                    utils.DebugWrite("COMANDO : " + commandString.ToString(0, 500));
                }
                else
                {
                    utils.DebugWrite("COMANDO : " + commandString.ToString());
                }
            }

            // Example: 'DPSC_GETMODELPROXY;x' sets GetModelProxy with data 'x'; without a ';' the
            // data builder stays the empty one passed in.
            if (requestTypeString[0].StartsWith("DPSC_GETMODELPROXY") && (ret == 0))
            {
                ret = RequestTypePlus.GetModelProxy;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
            }
            // Tested before DUS_QUEUEUPD, whose text is a prefix of this one:
            // 'DUS_QUEUEUPDFORCE;d' matches here, and the later DUS_QUEUEUPD test is skipped
            // because ret is no longer 0.
            if (requestTypeString[0].StartsWith("DUS_QUEUEUPDFORCE") && (ret == 0))
            {
                ret = RequestTypePlus.QueueUpdForce;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
            }
            // Likewise tested before DUS_QUEUEALLUPD, which is a prefix of DUS_QUEUEALLUPDFORCE;
            // the reverse order would turn forced queue requests into plain ones.
            if (requestTypeString[0].StartsWith("DUS_QUEUEALLUPDFORCE") && (ret == 0))
            {
                ret = RequestTypePlus.QueueAllUpdForce;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
            }
            if (requestTypeString[0].StartsWith("DUS_SETPRODUCTVERSION") && (ret == 0))
            {
                ret = RequestTypePlus.SetProductVersion;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
            }
            // Reached for 'DUS_QUEUEUPD' only when the FORCE variant above did not match;
            // 'DUS_QUEUEALLUPD' does not start with this text, so it is not caught here.
            if (requestTypeString[0].StartsWith("DUS_QUEUEUPD") && (ret == 0))
            {
                ret = RequestTypePlus.QueueUpd;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
            }
            if (requestTypeString[0].StartsWith("DUS_QUEUEALLUPD") && (ret == 0))
            {
                ret = RequestTypePlus.QueueAllUpd;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
            }
            if (requestTypeString[0].StartsWith("DUS_CHECKUPD") && (ret == 0))
            {
                ret = RequestTypePlus.CheckUpd;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
            }
            if (requestTypeString[0].StartsWith("SetDaShareTmp") && (ret == 0))
            {
                ret = RequestTypePlus.SetDaShareTmp;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
            }
            if (requestTypeString[0].StartsWith("DUS_EXISTALLUPD") && (ret == 0))
            {
                ret = RequestTypePlus.ExistAllUpdRequest;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
            }
            if (requestTypeString[0].StartsWith("DUS_EXISTUPD") && (ret == 0))
            {
                ret = RequestTypePlus.ExistUpdRequest;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
            }
            if (requestTypeString[0].StartsWith("DUS_CHECKALLUPD") && (ret == 0))
            {
                ret = RequestTypePlus.CheckAllUpd;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
            }
            if (requestTypeString[0].StartsWith("DUS_SetCurrentVersion") && (ret == 0))
            {
                ret = RequestTypePlus.SetCurrentVersion;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
            }
            // These three commands take no data; any fields after the first ';' are ignored.
            if (requestTypeString[0].StartsWith("DUS_PingToWeb") && (ret == 0))
            {
                ret = RequestTypePlus.PingToWeb;
            }
            if (requestTypeString[0].StartsWith("DUS_GetVersionWebService") && (ret == 0))
            {
                ret = RequestTypePlus.GetVersionWebService;
            }
            if (requestTypeString[0].StartsWith("DUS_IsDaShareWritableByService") && (ret == 0))
            {
                ret = RequestTypePlus.IsDaShareWritableByService;
            }
            // The else-if only pairs these two SOLROTIA_ tests; both still run only while ret is
            // 0, like every other test.
            if (requestTypeString[0].StartsWith("SOLROTIA_VERSION") && (ret == 0))
            {
                ret = RequestTypePlus.Version;
            }
            else if (requestTypeString[0].StartsWith("SOLROTIA_UPDCONSOLE") && (ret == 0))
            {
                ret = RequestTypePlus.UPDConsole;
            }
            // Sets isFullDebug from whether debug.config exists in the config folder; the
            // parameter is passed by value, so the caller does not see the change. Errors while
            // checking the file are logged and the request type is kept.
            if (requestTypeString[0].StartsWith("DPSC_GETDATA") && (ret == 0))
            {
                ret = RequestTypePlus.GetData;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
                try
                {
                    if (File.Exists(Path.Combine(utils.DirConfigFullName.ToString(), "debug.config")))
                    {
                        isFullDebug = true;
                    }
                    else
                    {
                        isFullDebug = false;
                    }
                }
                catch (Exception ex)
                {
                    utils.DebugWrite("DPSC_GETDATA Error debug.config: " + ex.Message);
                }
            }
            // Tested before DUS_ACTION, which is a prefix of DUS_ACTIONPRODUCT; with the opposite
            // order every product action would be parsed as a job action.
            if (requestTypeString[0].StartsWith("DUS_ACTIONPRODUCT") && (ret == 0))
            {
                ret = RequestTypePlus.ActionProduct;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
            }
            if (requestTypeString[0].StartsWith("DUS_ACTION") && (ret == 0))
            {
                ret = RequestTypePlus.ActionJob;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
            }
            // Proxy commands keep the whole decoded payload, command word included and without the
            // null-to-space step, because Analyze splits it on ';' itself and reads the proxy
            // fields from index 1.
            if (requestTypeString[0].StartsWith("SOLROTIA_SETPROXY") && (ret == 0))
            {
                ret = RequestTypePlus.SetProxy;
                extraData = BytesToString(commandByteDecrypted, start, commandByteDecrypted.Length);
            }
            if (requestTypeString[0].StartsWith("SOLROTIA_TESTPROXY") && (ret == 0))
            {
                ret = RequestTypePlus.TestProxy;
                extraData = BytesToString(commandByteDecrypted, start, commandByteDecrypted.Length);
            }
            if (requestTypeString[0].StartsWith("FILE_ACTION") && (ret == 0))
            {
                ret = RequestTypePlus.FileAction;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
            }
            if (requestTypeString[0].StartsWith("FEED_CUSTOMACTION") && (ret == 0))
            {
                ret = RequestTypePlus.SOLROTIACustomerActionFeedCustom;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
            }
            if (requestTypeString[0].StartsWith("FEED_ACTION") && (ret == 0))
            {
                ret = RequestTypePlus.SOLROTIACustomerActionFeed;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
            }
            if (requestTypeString[0].StartsWith("PILL_ACTION") && (ret == 0))
            {
                ret = RequestTypePlus.SOLROTIACustomerActionPill;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
            }
            // News data keeps every field after the first, rejoined with ';', so content that
            // itself contains ';' reaches Analyze intact. Example: 'NEWS_ACTION;f|a;b' gives the
            // data 'f|a;b'.
            if (requestTypeString[0].StartsWith("NEWS_ACTION") && (ret == 0))
            {
                ret = RequestTypePlus.DUSCustomerActionNews;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(string.Join(";", requestTypeString, 1, requestTypeString.Length - 1));
                }
            }
            if (requestTypeString[0].StartsWith("LOCKUNLOCKPRODUCT") && (ret == 0))
            {
                ret = RequestTypePlus.DUSCustomerActionProductLock;
                if (requestTypeString.Length >= 2)
                {
                    extraData = new StringBuilder(requestTypeString[1]);
                }
            }


            commandString = null;
            requestTypeString = null;


            // Returns 0 when no prefix matched; ExamineInput then dispatches nothing and no reply
            // is sent.
            return ret;
        }
        /// <summary>
        /// Decodes lenght bytes from start with a fresh UTF-8 decoder (ASCIIEncoding.UTF8 is
        /// Encoding.UTF8), so no partial-character state carries over between calls. The char array
        /// has one slot per byte: plain ASCII fills it exactly, while multi-byte characters leave
        /// trailing '\0' slots in the result.
        /// </summary>
        private StringBuilder BytesToString(byte[] commandByte, int start, int lenght)
        {
            //Decode the byte array to a string.
            char[] characters = new char[lenght];
            ASCIIEncoding.UTF8.GetDecoder().GetChars(commandByte, start, lenght, characters, 0);
            StringBuilder retStartString = new StringBuilder(new String(characters));
            return retStartString;
        }
        /// <summary>
        /// Runs one parsed request and answers on socketData for every type it has a case for.
        /// Replies go through ToSend, which frames an optional payload and a message; the message
        /// ends with PASS|, STOP| or WARNING|, sometimes preceded by a value and '|'. Several cases
        /// delegate to handlers that build and send their own reply. commandByte is the unframed
        /// payload and extraData the data How extracted.
        /// </summary>
        public void Analyze(RequestTypePlus operationTypePlus, SocketPacketUP socketData, SocketRequest socketInfo, byte[] commandByte, StringBuilder extraData, StringBuilder pinCode, bool isServiceStop, bool isServicePausedParam)
        {
            byte[] responseDecrypted = null;
            StringBuilder message = new StringBuilder();
            StringBuilder messagePart1 = new StringBuilder();
            StringBuilder messagePart2 = new StringBuilder();
            string[] extraDataParams = null;
            int result = 0;
            ASCIIEncoding encoding = new ASCIIEncoding();

            byte[] buffer;
            switch (operationTypePlus)
            {
                case RequestTypePlus.UPDConsole:
                    try
                    {
                        // UpdateSocket returns -2 when an open slot already carries the CONSOLE
                        // user and workstation, -1 when this socket id has no slot, and 0
                        // otherwise; the three branches map these to the LOCK, STOP and PASS
                        // replies.
                        result = UpdateSocket(socketInfo.SocketID, "CONSOLE", "CONSOLE");
                        if (result == -2)
                        {
                            message.Append("Una DUS Console risulta essere gia' collegata.|LOCK|");
                            result = currentSocketSend(socketData, ToSend(message));
                        }
                        else if (result == -1)
                        {
                            message.Append("STOP|");
                            result = currentSocketSend(socketData, ToSend(message));
                        }
                        else
                        {
                            message.Append("PASS|");
                            result = currentSocketSend(socketData, ToSend(message));
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure the exception text is stored as the service status before the
                        // STOP reply is sent.
                        modelService.ServiceStatusFP = ex.Message;
                        message.Append("STOP|");

                        result = currentSocketSend(socketData, ToSend(message));
                    }
                    break;
                case RequestTypePlus.GetData:
                    // The serialized model travels as the payload frame and is sent even with
                    // STOP, which is chosen when either the request payload or the serialized
                    // model is empty.
                    responseDecrypted = modelServiceMethods.SerializeModelService();
                    buffer = null;
                    if ((commandByte.Length == 0) || (responseDecrypted.Length == 0))
                    {
                        message.Append("STOP|");
                        buffer = ToSend(responseDecrypted, message);
                        result = currentSocketSend(socketData, buffer);
                    }
                    else
                    {
                        message.Append("PASS|");
                        buffer = ToSend(responseDecrypted, message);
                        result = currentSocketSend(socketData, buffer);
                    }
                    responseDecrypted = null;
                    buffer = null;
                    break;
                case RequestTypePlus.Version:
                    utils.DebugWrite("RequestTypePlus.GetVersion");
                    string fileVersion = null;

                    try
                    {
                        utils.DebugWrite("RequestTypePlus.GetVersion.getVersion");
                        fileVersion = getVersion("Version");
                        if (string.IsNullOrEmpty(fileVersion))
                        {
                            throw new Exception("Versione non trovata");
                        }

                        utils.DebugWrite("RequestTypePlus.GetVersion.GetMelrenoShare");
                        message.Append(GetMelrenoShare(fileVersion));
                        result = currentSocketSend(socketData, ToSend(message));
                    }
                    catch (Exception ex)
                    {
                        utils.DebugWrite("RequestTypePlus.GetVersion.catch: " + ex.Message);
                        message.Append("STOP|");
                        result = currentSocketSend(socketData, ToSend(message));
                    }
                    break;
                case RequestTypePlus.ActionJob:
                    utils.DebugWrite("RequestTypePlus.ActionJob");
                    // Data format ACTION|guid|guid...: index 0 is the action and every further
                    // field must parse as a Guid. A malformed Guid throws FormatException before
                    // any job is touched, giving STOP. An unknown action does nothing and still
                    // answers PASS.
                    extraDataParams = extraData.ToString().Split(new Char[] { '|' });
                    List<Guid> guids = null;
                    string action = null;
                    if ((extraDataParams != null) && (extraDataParams.Length >= 1))
                    {
                        action = extraDataParams[0];
                        guids = new List<Guid>();
                        try
                        {
                            for (int i = 1; i < extraDataParams.Length; i++)
                            {
                                guids.Add(new Guid(extraDataParams[i]));
                            }
                            PerformActionJob(action, guids);

                            utils.DebugWrite("RequestTypePlus.ActionJob.Send");
                            message.Append("PASS|");
                            result = currentSocketSend(socketData, ToSend(message));
                        }
                        catch (Exception ex)
                        {
                            utils.DebugWrite("RequestTypePlus.ActionJob.catch: " + ex.Message);
                            message.Append("STOP|");
                            result = currentSocketSend(socketData, ToSend(message));
                        }
                    }
                    else
                    {
                        utils.DebugWrite("No action or guids.");
                        message.Append("STOP|");
                        result = currentSocketSend(socketData, ToSend(message));
                    }
                    extraDataParams = null;
                    break;
                case RequestTypePlus.ActionProduct:
                    utils.DebugWrite("RequestTypePlus.ActionProduct");
                    // Data format ACTION|code|code..., with the codes passed on as given. A
                    // non-empty value returned by PerformActionProduct, as READCHECK returns, is
                    // put before PASS|. Exceptions reply STOP| followed by the exception text with
                    // no trailing '|'.
                    extraDataParams = extraData.ToString().Split(new Char[] { '|' });
                    string retString = null;
                    List<string> pcs = null;
                    action = null;
                    if ((extraDataParams != null) && (extraDataParams.Length >= 1))
                    {
                        action = extraDataParams[0];
                        pcs = new List<string>();
                        try
                        {
                            for (int i = 1; i < extraDataParams.Length; i++)
                            {
                                pcs.Add(extraDataParams[i]);
                            }

                            retString = PerformActionProduct(action, pcs);

                            utils.DebugWrite("RequestTypePlus.ActionProduct.Send");
                            if (!string.IsNullOrEmpty(retString))
                            {
                                message.Append(retString + "|");
                            }
                            message.Append("PASS|");
                            result = currentSocketSend(socketData, ToSend(message));
                        }
                        catch (Exception ex)
                        {
                            utils.DebugWrite("RequestTypePlus.ActionProduct.catch: " + ex.Message);
                            message.Append("STOP|");
                            message.Append(ex.Message);
                            result = currentSocketSend(socketData, ToSend(message));
                        }
                    }
                    else
                    {
                        message.Append("STOP|");
                        message.Append("La struttura della richiesta e' errata.");
                        result = currentSocketSend(socketData, ToSend(message));
                    }
                    extraDataParams = null;
                    break;
                case RequestTypePlus.GetModelProxy:
                    // getModelProxy reads the stored proxy file, creating a default one when
                    // absent, and the serialized setup goes back as the payload; STOP when either
                    // the request payload or the serialized setup is empty.
                    responseDecrypted = modelServiceMethods.SerializeProxy(getModelProxy());
                    if ((commandByte.Length == 0) || (responseDecrypted.Length == 0))
                    {
                        message.Append("STOP|");
                        result = currentSocketSend(socketData, ToSend(responseDecrypted, message));
                    }
                    else
                    {
                        message.Append("PASS|");
                        result = currentSocketSend(socketData, ToSend(responseDecrypted, message));
                    }
                    responseDecrypted = null;
                    break;
                case RequestTypePlus.ExistAllUpdRequest:
                    // ExistUpdates and the update handlers below build and send their own replies;
                    // responseDecrypted is still null here, so they frame an empty payload.
                    ExistUpdates(socketData, extraData, true, RequestType.AUTO);
                    responseDecrypted = null;
                    break;
                case RequestTypePlus.ExistUpdRequest:
                    ExistUpdates(socketData, extraData, false, RequestType.AUTO);
                    responseDecrypted = null;
                    break;
                case RequestTypePlus.CheckUpd:
                    // CheckUpd and CheckAllUpd differ only in isAll; neither is queue-only, so
                    // CheckUpdates goes on to ask the back office and queue what it finds.
                    CheckUpdates(socketData, extraData, responseDecrypted, message, false, false, RequestType.AUTO);
                    responseDecrypted = null;
                    break;
                case 
                    RequestTypePlus.CheckAllUpd:
                    CheckUpdates(socketData, extraData, responseDecrypted, message, true, false, RequestType.AUTO);
                    responseDecrypted = null;
                    break;
                case RequestTypePlus.QueueUpd:
                    // Queue requests pass isToQueue true, so CheckUpdates only writes the next
                    // request from the queue and replies. The FORCE variants below call it with
                    // the same arguments as their plain forms.
                    CheckUpdates(socketData, extraData, responseDecrypted, message, false, true, RequestType.SECTION);
                    responseDecrypted = null;
                    break;
                case RequestTypePlus.QueueAllUpd:
                    CheckUpdates(socketData, extraData, responseDecrypted, message, true, true, RequestType.SECTION);
                    responseDecrypted = null;
                    break;
                case RequestTypePlus.QueueUpdForce:
                    CheckUpdates(socketData, extraData, responseDecrypted, message, false, true, RequestType.SECTION);
                    responseDecrypted = null;
                    break;
                case RequestTypePlus.QueueAllUpdForce:
                    CheckUpdates(socketData, extraData, responseDecrypted, message, true, true, RequestType.SECTION);
                    responseDecrypted = null;
                    break;
                case RequestTypePlus.SetProductVersion:
                    SetProductVersion(socketData, extraData, responseDecrypted, message);
                    responseDecrypted = null;
                    break;
                case RequestTypePlus.PingToWeb:
                    PingToWeb(socketData, extraData, responseDecrypted, message);
                    responseDecrypted = null;
                    break;
                case RequestTypePlus.SetDaShareTmp:
                    SetDaShareTmp(socketData, extraData, responseDecrypted, message);
                    responseDecrypted = null;
                    break;
                case RequestTypePlus.IsDaShareWritableByService:
                    IsDaShareWritableByService(socketData, extraData, responseDecrypted, message);
                    responseDecrypted = null;
                    break;
                case RequestTypePlus.GetVersionWebService:
                    GetVersionWebService(socketData, extraData, responseDecrypted, message);
                    responseDecrypted = null;
                    break;
                case RequestTypePlus.SetCurrentVersion:
                    // A trailing '|' is removed so Split does not yield an empty last field; this
                    // edits the request builder in place.
                    if (extraData.ToString().EndsWith("|"))
                    {
                        extraData.Remove(extraData.Length - 1, 1);
                    }
                    string[] requestUpdates = extraData.ToString().Split(new Char[] { '|' });
                    string paramProductCode = null;
                    string paramSerialNumber = null;
                    string paramVersion = null;
                    string paramBrand = null;
                    // The release date defaults to now, so a request with no date field still
                    // passes the date check below; a date field that fails to parse sets MinValue
                    // and the request ends in STOP.
                    DateTime paramReleaseDate = DateTime.Now;
                    DUS.Core.ProxyWS.Models.CustomerCredentials ccSetCurrentVersion = new DUS.Core.ProxyWS.Models.CustomerCredentials();

                    try
                    {
                        // Data containing 'cc:' anywhere is read as key:value fields (V2);
                        // anything else is read as positional fields (V1).
                        if (extraData.ToString().Contains("cc:"))
                        {
                            GetMessageCurrentVersionV2(requestUpdates, ref paramProductCode, ref paramSerialNumber, ref paramVersion, ref paramReleaseDate, ccSetCurrentVersion, ref paramBrand);
                        }
                        else
                        {
                            GetMessageCurrentVersionV1(requestUpdates, ref paramProductCode, ref paramSerialNumber, ref paramVersion, ref paramReleaseDate, ccSetCurrentVersion, ref paramBrand);                            
                        }
                        bool testCurrentVersion = false;
                        // The back office is called only when the date is valid and
                        // utils.IsTransmissionBlocked reports no OPERATION block for the
                        // configured hours; otherwise testCurrentVersion stays false and the reply
                        // is STOP.
                        if (paramReleaseDate > DateTime.MinValue)
                        {
                            if (!utils.IsTransmissionBlocked(RENVITIX.Common.Utils.Console.Block.OPERATION, constants.TransmissionBlockFromHour, constants.TransmissionBlockToHour))
                            {
                                // Each BOManager is built with the stored proxy setup and receives
                                // version, constants, utils and dbManager before Initialize; the
                                // using block disposes it after the call. The same setup recurs in
                                // every back-office call in this class.
                                using (DUService.BackOffice.BOManager manager = new DUService.BackOffice.BOManager(getModelProxy()))
                                {
                                    manager.CurrentServiceVersion = CurrentServiceVersion;
                                    manager.Constants = constants;
                                    manager.Utils = utils;
                                    manager.DbManager = dbManager;
                                    manager.Initialize();
                                    utils.DebugWrite("SetCurrentVersion.");
                                    testCurrentVersion = manager.SetCurrentVersion(ccSetCurrentVersion, paramProductCode, paramSerialNumber, paramVersion, paramReleaseDate, paramBrand);
                                }
                            }
                        }
                        if (testCurrentVersion)
                        {
                            message.Append("PASS|");
                            result = currentSocketSend(socketData, ToSend(responseDecrypted, message));
                        }
                        else
                        {
                            message.Append("STOP|");
                            result = currentSocketSend(socketData, ToSend(responseDecrypted, message));
                        }
                    }
                    catch (Exception ex)
                    {
                        utils.DebugWrite("SetCurrentVersion Error: " + ex.Message);
                        message.Append("STOP|");
                        result = currentSocketSend(socketData, ToSend(responseDecrypted, message));
                    }
                    responseDecrypted = null;

                    break;
                case RequestTypePlus.SetProxy:

                    // Data is the whole payload split on ';': index 0 is the command word, then
                    // mode, address, port, domain, user and password. Fewer than 7 fields or a
                    // non-integer port gives STOP without touching the stored settings. Example:
                    // 'SOLROTIA_SETPROXY;Manual;proxyhost;8080;dom;usr;pw' sets Manual mode on
                    // port 8080.
                    extraDataParams = extraData.ToString().Split(new Char[] { ';' });
                    int proxyPort;
                    if ((extraDataParams.Length < 7) || !int.TryParse(extraDataParams[3], out proxyPort))
                    {
                        message.Append("STOP|");
                        message.Append("La struttura della richiesta e' errata.");
                        result = currentSocketSend(socketData, ToSend(message));
                        break;
                    }
                    ProxySetup modelServiceProxy = new ProxySetup();
                    // The mode is matched against the enum names exactly and case-sensitively; a
                    // name that matches none leaves the mode a new ProxySetup starts with.
                    if (System.Convert.ToString(extraDataParams[1]) == ProxySetType.None.ToString()) { modelServiceProxy.ProxySet = ProxySetType.None; }
                    if (System.Convert.ToString(extraDataParams[1]) == ProxySetType.DefaultSystem.ToString()) { modelServiceProxy.ProxySet = ProxySetType.DefaultSystem; }
                    if (System.Convert.ToString(extraDataParams[1]) == ProxySetType.Manual.ToString()) { modelServiceProxy.ProxySet = ProxySetType.Manual; }
                    if (System.Convert.ToString(extraDataParams[1]) == ProxySetType.ForceNone.ToString()) { modelServiceProxy.ProxySet = ProxySetType.ForceNone; }
                    modelServiceProxy.ProxyAddress = System.Convert.ToString(extraDataParams[2]);
                    modelServiceProxy.ProxyPort = proxyPort;
                    modelServiceProxy.ProxyDomain = System.Convert.ToString(extraDataParams[4]);
                    modelServiceProxy.ProxyUser = System.Convert.ToString(extraDataParams[5]);
                    modelServiceProxy.ProxyPassword = System.Convert.ToString(extraDataParams[6]);
                    // The new values are copied onto the stored setup, so any other fields it
                    // holds are kept, and then saved; setModelProxy encrypts the password inside
                    // that same object before writing it.
                    ProxySetup modelServiceProxyLocal = getModelProxy();
                    modelServiceProxyLocal.ProxySet = modelServiceProxy.ProxySet;
                    modelServiceProxyLocal.ProxyAddress = modelServiceProxy.ProxyAddress;
                    modelServiceProxyLocal.ProxyPort = modelServiceProxy.ProxyPort;
                    modelServiceProxyLocal.ProxyDomain = modelServiceProxy.ProxyDomain;
                    modelServiceProxyLocal.ProxyUser = modelServiceProxy.ProxyUser;
                    modelServiceProxyLocal.ProxyPassword = modelServiceProxy.ProxyPassword;
                    setModelProxy(modelServiceProxyLocal);
                    // The log line lists mode, address, port, domain and user but leaves out the
                    // password.
                    utils.DebugWrite(RequestTypePlus.SetProxy.ToString() + "|" +
                        modelServiceProxyLocal.ProxySet.ToString() + "|" +
                        modelServiceProxyLocal.ProxyAddress.ToString() + "|" +
                        modelServiceProxyLocal.ProxyPort.ToString() + "|" +
                        modelServiceProxyLocal.ProxyDomain.ToString() + "|" +
                        modelServiceProxyLocal.ProxyUser.ToString(), true, true);


                    try
                    {
                        bool setup = false;
                        System.Xml.XmlNode rootNode = null;
                        System.Xml.XmlNode proxyNode = null;
                        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                        // Rewrites the service's own configuration file: any defaultProxy element
                        // under system.net is removed, and for ForceNone a disabled defaultProxy
                        // with empty proxy, bypasslist and module children is added. The file is
                        // saved, with a copy at ConfigFullName plus '.proxy', only when something
                        // changed, and both sections are refreshed so the running process rereads
                        // them.
                        doc.Load(System.AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
                        foreach (System.Xml.XmlNode tmpNode in doc.ChildNodes)
                        {
                            if (string.Compare(tmpNode.Name, "configuration", true) == 0)
                            {
                                foreach (System.Xml.XmlNode node in tmpNode.ChildNodes)
                                {
                                    if (string.Compare(node.Name, "system.net", true) == 0)
                                    {
                                        rootNode = node;
                                        foreach (System.Xml.XmlNode _node in node.ChildNodes)
                                        {
                                            if (string.Compare(_node.Name, "defaultProxy", true) == 0)
                                            {
                                                proxyNode = _node;
                                                break;
                                            }
                                        }
                                        if (proxyNode != null)
                                        {
                                            setup = true;
                                            node.RemoveChild(proxyNode);
                                        }
                                    }
                                }
                            }

                        }
                        // A missing system.net element is created under the root element, but the
                        // document is only saved when the ForceNone branch below, or an earlier
                        // removal, set setup.
                        if (rootNode == null)
                        {
                            System.Xml.XmlNode tmpNodeToAdd = doc.CreateNode(System.Xml.XmlNodeType.Element, "system.net", null);
                            rootNode = doc.DocumentElement.AppendChild(tmpNodeToAdd);
                        }
                        if (rootNode != null && modelServiceProxyLocal.ProxySet == RENVITIX.Common.Model.ProxySetType.ForceNone)
                        {
                            setup = true;
                            System.Xml.XmlNode tmpNodeToAdd = doc.CreateNode(System.Xml.XmlNodeType.Element, "defaultProxy", null);
                            System.Xml.XmlNode tmpNodeToAdd1 = doc.CreateNode(System.Xml.XmlNodeType.Element, "proxy", null);
                            System.Xml.XmlNode tmpNodeToAdd2 = doc.CreateNode(System.Xml.XmlNodeType.Element, "bypasslist", null);
                            System.Xml.XmlNode tmpNodeToAdd3 = doc.CreateNode(System.Xml.XmlNodeType.Element, "module", null);
                            System.Xml.XmlAttribute tmpAttributeToAdd1 = doc.CreateAttribute("enabled");
                            // bool.ToString gives 'False', so both attributes are written with
                            // that text.
                            tmpAttributeToAdd1.Value = false.ToString();
                            System.Xml.XmlAttribute tmpAttributeToAdd2 = doc.CreateAttribute("useDefaultCredentials");
                            tmpAttributeToAdd2.Value = false.ToString();
                            tmpNodeToAdd.Attributes.Append(tmpAttributeToAdd1);
                            tmpNodeToAdd.Attributes.Append(tmpAttributeToAdd2);

                            tmpNodeToAdd.AppendChild(tmpNodeToAdd1);
                            tmpNodeToAdd.AppendChild(tmpNodeToAdd2);
                            tmpNodeToAdd.AppendChild(tmpNodeToAdd3);
                            rootNode.AppendChild(tmpNodeToAdd);
                        }
                        if (setup)
                        {
                            doc.Save(System.AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
                            doc.Save(utils.ConfigFullName?.ToString() + ".proxy");
                            System.Configuration.ConfigurationManager.RefreshSection("system.net");
                            System.Configuration.ConfigurationManager.RefreshSection("defaultProxy");
                        }
                    }
                    catch (Exception ex)
                    {
                        utils.DebugWrite("ConfigurationManager ERROR: " + ex.Message);
                    }

                    modelServiceProxy = null;
                    modelServiceProxyLocal = null;
                    message.Append("Impostazioni proxy salvate.|PASS|");

                    // The reply is PASS even when the configuration rewrite failed; such failures
                    // only reach the debug log, while the proxy file was already written.
                    result = currentSocketSend(socketData, ToSend(message));
                    break;
                case RequestTypePlus.TestProxy:
                    // Candidates are tried in order: the stored setup first, then None,
                    // DefaultSystem, Default and ForceNone, skipping the mode the stored setup
                    // already uses. A stored Manual setup gives five candidates; a stored None
                    // setup gives four.
                    List<ProxySetup> modelServiceProxyTest = new System.Collections.Generic.List<ProxySetup>();

                    ProxySetup modelServiceProxyLocalTest = getModelProxy();
                    // -1 remains the result only when the OPERATION block is active, which gives
                    // the 'Test del proxy fallito' reply without any network test.
                    result = -1;

                    if (!utils.IsTransmissionBlocked(RENVITIX.Common.Utils.Console.Block.OPERATION, constants.TransmissionBlockFromHour, constants.TransmissionBlockToHour))
                    {
                        modelServiceProxyTest.Add(modelServiceProxyLocalTest);
                        if (modelServiceProxyLocalTest.ProxySet != ProxySetType.None)
                            modelServiceProxyTest.Add(new ProxySetup(ProxySetType.None));

                        if (modelServiceProxyLocalTest.ProxySet != ProxySetType.DefaultSystem)
                            modelServiceProxyTest.Add(new ProxySetup(ProxySetType.DefaultSystem));

                        if (modelServiceProxyLocalTest.ProxySet != ProxySetType.Default)
                            modelServiceProxyTest.Add(new ProxySetup(ProxySetType.Default));

                        if (modelServiceProxyLocalTest.ProxySet != ProxySetType.ForceNone)
                            modelServiceProxyTest.Add(new ProxySetup(ProxySetType.ForceNone));

                        result = 0;
                        // The loop stops at the first candidate whose test returns 0; otherwise
                        // result ends as the last -1 or 1 returned. A value outside these three
                        // leaves result as it was, which before any other answer is the 0 set just
                        // above.
                        foreach (ProxySetup proxy in modelServiceProxyTest)
                        {
                            using (DUService.BackOffice.BOManager manager = new DUService.BackOffice.BOManager(proxy))
                            {
                                manager.CurrentServiceVersion = CurrentServiceVersion;
                                manager.Constants = constants;
                                manager.Utils = utils;
                                manager.DbManager = dbManager;
                                manager.Initialize();
                                utils.DebugWrite("TestProxySetup.");
                                string[] probeDurl = new string[0];
                                int localResult = manager.TestProxy(ref probeDurl);
                                switch (localResult)
                                {
                                    case -1: //STOP
                                        result = localResult;
                                        break;
                                    case 0: //PASS
                                        result = localResult;
                                        // On a pass the back office may return probe download
                                        // URLs; each becomes a synthetic one-package section, and
                                        // all are queued under the test customer and product
                                        // names, which puts the probes through the same download
                                        // queue as real updates.
                                        if ((probeDurl != null) && (probeDurl.Length > 0))
                                        {
                                            DUS.Core.ProxyWS.Models.SectionUpdateInfo oSectionUpdateInfo = new DUS.Core.ProxyWS.Models.SectionUpdateInfo();
                                            DUS.Core.ProxyWS.Models.SectionUpdateInfo[] sectionUpdateInfos = new DUS.Core.ProxyWS.Models.SectionUpdateInfo[probeDurl.Length];
                                            for (int i = 0; i < probeDurl.Length; i++)
                                            {
                                                // The index goes into the file name so probes do not
                                                // share a name: for i = 1 a path ending in probe.zip
                                                // ends in probe.1.zip. Replace changes every
                                                // occurrence of 'probe.zip' in the URL, not only the
                                                // last.
                                                probeDurl[i] = probeDurl[i].Replace("probe.zip", string.Format("probe.{0}.zip", i));
                                                Uri probeUri = new Uri(probeDurl[i]);
                                                oSectionUpdateInfo = new DUS.Core.ProxyWS.Models.SectionUpdateInfo();
                                                // PackageDir is built from the current time parts
                                                // and the index without zero padding, so two probes
                                                // created in the same millisecond still differ by
                                                // index.
                                                oSectionUpdateInfo.PackageDir = string.Format("Proxy-{0}-{1}-{2}-{3}-{4}-{5}-{6}-{7}", DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, DateTime.Now.Millisecond, i);
                                                oSectionUpdateInfo.Sites = new DUS.Core.ProxyWS.Models.SiteUpdateInfo[1];
                                                oSectionUpdateInfo.Sites[0] = new DUS.Core.ProxyWS.Models.SiteUpdateInfo();
                                                oSectionUpdateInfo.Sites[0].Name = "TestProxy";
                                                // The site keeps only the probe URL's scheme and
                                                // authority, followed by '/', and the package path
                                                // is rebuilt separately below.
                                                oSectionUpdateInfo.Sites[0].URL = string.Format("{0}://{1}/", probeUri.Scheme, probeUri.Authority);
                                                oSectionUpdateInfo.ProductCode = "TestProxy";
                                                oSectionUpdateInfo.ProductDescription = "TestProxy";
                                                oSectionUpdateInfo.LineCode = "";
                                                oSectionUpdateInfo.Extension = "";
                                                oSectionUpdateInfo.DescriptionHTML = "Test Proxy";
                                                oSectionUpdateInfo.DocumentUrl = "";
                                                oSectionUpdateInfo.ReleaseDate = DateTime.Now;
                                                oSectionUpdateInfo.SectionName = "Test Proxy";
                                                oSectionUpdateInfo.ReleaseCode = "001.000.00000";
                                                oSectionUpdateInfo.PackageType = DUS.Core.ProxyWS.Models.PackageTypes.Dynet;
                                                oSectionUpdateInfo.Updates = new DUS.Core.ProxyWS.Models.UpdateInfo[1];
                                                oSectionUpdateInfo.Updates[0] = new DUS.Core.ProxyWS.Models.UpdateInfo();
                                                oSectionUpdateInfo.Updates[0].PackageUrl = string.Empty;
                                                // Segment 0 is the leading '/', so starting at 1
                                                // gives the path without it: for /a/b/probe.0.zip
                                                // the segments are '/', 'a/', 'b/', 'probe.0.zip'
                                                // and PackageUrl becomes a/b/probe.0.zip.
                                                for (int j = 1; j < probeUri.Segments.Length; j++)
                                                {
                                                    oSectionUpdateInfo.Updates[0].PackageUrl += probeUri.Segments[j];
                                                }
                                                oSectionUpdateInfo.Updates[0].Description = "Test Proxy";
                                                oSectionUpdateInfo.Updates[0].Size = 1000;
                                                oSectionUpdateInfo.Updates[0].Crc = "-1";
                                                oSectionUpdateInfo.Updates[0].ReleaseCode = "00100000000";
                                                oSectionUpdateInfo.Updates[0].Modules = new DUS.Core.ProxyWS.Models.ModuleOut[1];
                                                oSectionUpdateInfo.Updates[0].Modules[0] = new DUS.Core.ProxyWS.Models.ModuleOut();
                                                oSectionUpdateInfo.Updates[0].Modules[0].Code = "0000";
                                                oSectionUpdateInfo.Updates[0].Modules[0].Version = "00100000000";
                                                oSectionUpdateInfo.Updates[0].Modules[0].MinVersion = "00100000000";
                                                sectionUpdateInfos[i] = new DUS.Core.ProxyWS.Models.SectionUpdateInfo();
                                                sectionUpdateInfos[i] = oSectionUpdateInfo;
                                            }
                                            utils.DebugWrite(string.Format("Aggiornamenti per test trovati: {0} ", sectionUpdateInfos.Length));
                                            // The probes are queued through AddToQueue with an
                                            // empty download path, like any section found by an
                                            // update check.
                                            AddToQueue(sectionUpdateInfos, GetMelrenoShareDUS(), "TestProxyCC", "TestProxyProduct", "");
                                        }
                                        else
                                        {
                                            utils.DebugWrite(string.Format("Nessun aggiornamento trovato."));
                                        }
                                        break;
                                    case 1: //WARNING
                                        result = localResult;
                                        break;
                                }
                                utils.DebugWrite(RequestTypePlus.SetProxy.ToString() + "|" + localResult.ToString(), true, true);
                            }
                            if (result == 0)
                                break;
                        }
                    }
                    // Only -1, 0 and 1 produce a reply; WARNING is reported when the last
                    // candidate tested gave a partial success.
                    switch (result)
                    {
                        case -1: //STOP
                            message.Append("Test del proxy fallito.|STOP|");
                            result = currentSocketSend(socketData, ToSend(message));
                            break;
                        case 0: //PASS
                            message.Append("Test del proxy riuscito.|PASS|");
                            result = currentSocketSend(socketData, ToSend(message));
                            break;
                        case 1: //WARNING
                            message.Append("Test del proxy riuscito parzialmente.|WARNING|");
                            result = currentSocketSend(socketData, ToSend(message));
                            break;
                    }

                    modelServiceProxyTest = null;
                    modelServiceProxyLocalTest = null;

                    break;
                case RequestTypePlus.SOLROTIACustomerActionPill:
                    extraDataParams = extraData.ToString().Split(new Char[] { '|' });
                    retString = null;
                    // Pill data needs seven fields: action, customer, product, line, extension,
                    // description, brand. A non-empty result is sent before PASS|; an empty result
                    // for GET is sent as KO|PASS|, marking that no pill file is registered; other
                    // actions with an empty result send only PASS|.
                    if ((extraDataParams != null) && (extraDataParams.Length >= 7))
                    {
                        action = extraDataParams[0];
                        try
                        {
                            DUSNewsProduct _DUSNewsProductSearch = new DUSNewsProduct();
                            _DUSNewsProductSearch.CustomerCode = extraDataParams[1];
                            _DUSNewsProductSearch.ProductCode = extraDataParams[2];
                            _DUSNewsProductSearch.LineCode = extraDataParams[3];
                            _DUSNewsProductSearch.Extension = extraDataParams[4];
                            _DUSNewsProductSearch.ProductDescription = extraDataParams[5];
                            _DUSNewsProductSearch.Brand = extraDataParams[6];
                            _DUSNewsProductSearch.IsPill = true;

                            retString = PerformPillAction(action, _DUSNewsProductSearch);

                            if (!string.IsNullOrEmpty(retString))
                            {
                                message.AppendFormat("{0}|", retString);
                            }
                            else if (action == "GET")
                            {
                                message.AppendFormat("{0}|", "KO");
                            }

                            message.Append("PASS|");
                            utils.DebugWrite(string.Format("RETURN : {0}", message));
                            result = currentSocketSend(socketData, ToSend(message));
                        }
                        catch (Exception ex)
                        {
                            utils.DebugWrite("RequestTypePlus.ActionProPillAction Exception: " + ex.Message);
                            message.Append("STOP|");
                            message.Append(ex.Message);
                            result = currentSocketSend(socketData, ToSend(message));
                        }
                    }
                    else
                    {
                        message.Append("STOP|");
                        message.Append("La struttura della richiesta e' errata.");
                        result = currentSocketSend(socketData, ToSend(message));
                    }
                    extraDataParams = null;
                    break;
                case RequestTypePlus.SOLROTIACustomerActionFeed:
                    extraDataParams = extraData.ToString().Split(new Char[] { '|' });
                    pcs = null;
                    retString = null;
                    // Same seven-field layout and reply rules as the pill case, but the search
                    // record is marked as a feed and handled by PerformFeedAction.
                    if ((extraDataParams != null) && (extraDataParams.Length >= 7))
                    {
                        action = extraDataParams[0];
                        try
                        {
                            DUSNewsProduct _DUSNewsProductSearch = new DUSNewsProduct();
                            _DUSNewsProductSearch.CustomerCode = extraDataParams[1];
                            _DUSNewsProductSearch.ProductCode = extraDataParams[2];
                            _DUSNewsProductSearch.LineCode = extraDataParams[3];
                            _DUSNewsProductSearch.Extension = extraDataParams[4];
                            _DUSNewsProductSearch.ProductDescription = extraDataParams[5];
                            _DUSNewsProductSearch.Brand = extraDataParams[6];
                            _DUSNewsProductSearch.IsFeed = true;

                            retString = PerformFeedAction(action, _DUSNewsProductSearch);

                            if (!string.IsNullOrEmpty(retString))
                            {
                                message.AppendFormat("{0}|", retString);
                            }
                            else if (action == "GET")
                            {
                                message.AppendFormat("{0}|", "KO");
                            }

                            message.Append("PASS|");
                            utils.DebugWrite(string.Format("RETURN : {0}", message));
                            result = currentSocketSend(socketData, ToSend(message));
                        }
                        catch (Exception ex)
                        {
                            utils.DebugWrite("RequestTypePlus.ActionProPillAction Exception: " + ex.Message);
                            message.Append("STOP|");
                            message.Append(ex.Message);
                            result = currentSocketSend(socketData, ToSend(message));
                        }
                    }
                    else
                    {
                        message.Append("STOP|");
                        message.Append("La struttura della richiesta e' errata.");
                        result = currentSocketSend(socketData, ToSend(message));
                    }
                    extraDataParams = null;
                    break;
                case RequestTypePlus.SOLROTIACustomerActionFeedCustom:
                    extraDataParams = extraData.ToString().Split(new Char[] { '|' });
                    pcs = null;
                    retString = null;
                    // Custom feeds need three fields: action, feed title and feed URL; the reply
                    // rules match the pill case, including KO for an empty GET.
                    if ((extraDataParams != null) && (extraDataParams.Length >= 3))
                    {
                        action = extraDataParams[0];
                        try
                        {
                            DUSNewsCustom _DUSNewsCustomSearch = new DUSNewsCustom();
                            _DUSNewsCustomSearch.FeedTitle = extraDataParams[1];
                            _DUSNewsCustomSearch.FeedUrl = extraDataParams[2];

                            retString = PerformCustomFeedAction(action, _DUSNewsCustomSearch);

                            if (!string.IsNullOrEmpty(retString))
                            {
                                message.AppendFormat("{0}|", retString);
                            }
                            else if (action == "GET")
                            {
                                message.AppendFormat("{0}|", "KO");
                            }

                            message.Append("PASS|");
                            utils.DebugWrite(string.Format("RETURN : {0}", message));
                            result = currentSocketSend(socketData, ToSend(message));
                        }
                        catch (Exception ex)
                        {
                            utils.DebugWrite("RequestTypePlus.ActionProPillAction Exception: " + ex.Message);
                            message.Append("STOP|");
                            message.Append(ex.Message);
                            result = currentSocketSend(socketData, ToSend(message));
                        }
                    }
                    else
                    {
                        message.Append("STOP|");
                        message.Append("La struttura della richiesta e' errata.");
                        result = currentSocketSend(socketData, ToSend(message));
                    }
                    extraDataParams = null;
                    break;
                case RequestTypePlus.DUSCustomerActionNews:
                    extraDataParams = extraData.ToString().Split(new Char[] { '|' });
                    // Data is target file name|content. The file must resolve inside the share
                    // folder according to IsInsideShare; content is every field after the first
                    // rejoined with '|', so 'x|a|b' writes 'a|b' to x.
                    if ((extraDataParams != null) && (extraDataParams.Length >= 2) && IsInsideShare(extraDataParams[0]))
                    {
                        string newsFullname = extraDataParams[0];
                        string newsContent = string.Join("|", extraDataParams, 1, extraDataParams.Length - 1);
                        bool isNewsWritten = false;
                        utils.DebugWrite(string.Format("NewsAction newsFullname: {0}", newsFullname));
                        // Up to 101 attempts with no delay between them; each failure is logged
                        // and retried, and the first success replies PASS and leaves the loop. If
                        // every attempt fails, STOP is sent.
                        for (int retry = 0; retry <= 100; retry++)
                        {
                            try
                            {
                                if (File.Exists(newsFullname))
                                {
                                    File.Delete(newsFullname);
                                }
                                File.WriteAllText(newsFullname, newsContent);
                                isNewsWritten = true;
                                message.Append("PASS|");
                                utils.DebugWrite(string.Format("RETURN : {0}", message));
                                result = currentSocketSend(socketData, ToSend(message));
                            }
                            catch (Exception ex)
                            {
                                utils.DebugWrite(string.Format("NewsAction newsFullname Exception: {0}", ex.Message));
                                continue;
                            }
                            break;
                        }
                        if (!isNewsWritten)
                        {
                            message.Append("STOP|");
                            message.Append("La struttura della richiesta e' errata.");
                            result = currentSocketSend(socketData, ToSend(message));
                        }
                    }
                    else
                    {
                        message.Append("STOP|");
                        message.Append("La struttura della richiesta e' errata.");
                        result = currentSocketSend(socketData, ToSend(message));
                    }
                    break;
                case RequestTypePlus.DUSCustomerActionProductLock:
                    extraDataParams = extraData.ToString().Split(new Char[] { '|' });
                    string resultLock = null;
                    // Lock data needs six fields: action, brand, product, line, extension and
                    // keep-alive seconds. For the four known actions the product is filled from
                    // them, and a non-integer seconds field throws and answers STOP with the error
                    // text. If PerformLockUnlock returns anything but OK or KO, no marker is
                    // appended and the reply carries an empty message.
                    if ((extraDataParams != null) && (extraDataParams.Length >= 6))
                    {
                        action = extraDataParams[0];
                        try
                        {
                            DUSLockProduct _DUSProduct = new DUSLockProduct();
                            if (action == "LOCK" || action == "UNLOCK" || action == "KEEPALIVE" || action == "SETKEEPALIVE")
                            {
                                _DUSProduct.Brand = extraDataParams[1];
                                _DUSProduct.ProductCode = extraDataParams[2];
                                _DUSProduct.LineCode = extraDataParams[3];
                                _DUSProduct.Extension = extraDataParams[4];
                                _DUSProduct.LastKeepAlive = DateTime.Now;
                                _DUSProduct.KeepAliveIntervalSeconds = Convert.ToInt32(extraDataParams[5]);
                            }
                            // Locks are taken on the service folder inside the share returned by
                            // GetMelrenoShareDUS, which can wait for that folder to become
                            // creatable before answering.
                            resultLock = PerformLockUnlock(action, _DUSProduct, GetMelrenoShareDUS());
                            if (!string.IsNullOrEmpty(resultLock))
                            {
                                if (resultLock == "OK")
                                {
                                    message.Append("PASS|");
                                }
                                if (resultLock == "KO")
                                {
                                    message.Append("STOP|");
                                }
                            }

                            utils.DebugWrite(string.Format("RETURN : {0}", message));
                            result = currentSocketSend(socketData, ToSend(message));
                        }
                        catch (Exception ex)
                        {
                            utils.DebugWrite("RequestTypePlus.LockUnlock Exception: " + ex.Message);
                            message.Append("STOP|");
                            message.Append(ex.Message);
                            result = currentSocketSend(socketData, ToSend(message));
                        }
                    }
                    else
                    {
                        message.Append("STOP|");
                        message.Append("La struttura della richiesta e' errata.");
                        result = currentSocketSend(socketData, ToSend(message));
                    }
                    extraDataParams = null;
                    break;
                case RequestTypePlus.FileAction:
                    extraDataParams = extraData.ToString().Split(new Char[] { '|' });
                    // Data is action|path, and the path must lie inside the share folder. Only
                    // DELETE acts; any other action answers PASS without touching files.
                    if ((extraDataParams != null) && (extraDataParams.Length >= 2) && IsInsideShare(extraDataParams[1]))
                    {
                        action = extraDataParams[0];
                        try
                        {
                            if (action == "DELETE")
                            {
                                // The path is split into folder and file pattern, so a path ending
                                // in a separator deletes every file in that folder ('*.*'), while
                                // a name such as '*.tmp' deletes matching files.
                                // Directory.GetFiles searches that folder only, not its
                                // subfolders.
                                string dirName = Path.GetDirectoryName(extraDataParams[1]);
                                string fileNameWC = System.IO.Path.GetFileName(extraDataParams[1]);
                                if (string.IsNullOrEmpty(fileNameWC))
                                {
                                    fileNameWC = "*.*";
                                }
                                utils.DebugWrite(string.Format("DELETE FILE dirName: {0}", dirName));
                                utils.DebugWrite(string.Format("DELETE FILE fileNameWC: {0}", fileNameWC));

                                String[] files = Directory.GetFiles(dirName, fileNameWC);
                                foreach (String file in files)
                                {
                                    utils.DebugWrite(string.Format("DELETE FILE : {0}", file));
                                    try
                                    {
                                        File.Delete(file);
                                    }
                                    catch (Exception)
                                    {
                                        // A file that cannot be deleted gets one retry after 2.5
                                        // seconds; a second failure leaves the loop, so later
                                        // files stay, and the reply is STOP with the error text.
                                        Thread.Sleep(2500);
                                        File.Delete(file);
                                    }
                                }
                            }
                            message.Append("PASS|");
                            utils.DebugWrite(string.Format("RETURN : {0}", message));
                            result = currentSocketSend(socketData, ToSend(message));
                        }
                        catch (Exception ex)
                        {
                            utils.DebugWrite("RequestTypePlus.FileAction Exception: " + ex.Message);
                            message.Append("STOP|");
                            message.Append(ex.Message);
                            result = currentSocketSend(socketData, ToSend(message));
                        }
                    }
                    else
                    {
                        message.Append("STOP|");
                        message.Append("La struttura della richiesta e' errata.");
                        result = currentSocketSend(socketData, ToSend(message));
                    }
                    extraDataParams = null;
                    break;
            }

            responseDecrypted = null;
            message = null;
            messagePart1 = null;
            messagePart2 = null;
            extraDataParams = null;
        }

        #endregion

        /// <summary>
        /// Reads positional SetCurrentVersion fields: 0 customer code (which also yields the
        /// derived password), 1 product code, 2 serial number, 3 version, 4 release date as
        /// yyyyMMdd. Fields past index 4 are ignored and the brand is always set to the default
        /// literal. A date shorter than eight characters or with non-numeric or out-of-range parts
        /// sets MinValue, which makes the caller answer STOP.
        /// </summary>
        private void GetMessageCurrentVersionV1(string[] requestUpdates1, ref string paramProductCode, ref string paramSerialNumber, ref string paramVersion, ref DateTime paramReleaseDate, DUS.Core.ProxyWS.Models.CustomerCredentials ccSetCurrentVersion, ref string paramBrand)
        {
            paramBrand = "Melreno";
            int numParam = 0;
            foreach (string s1 in requestUpdates1)
            {
                switch (numParam)
                {
                    case 0:
                        ccSetCurrentVersion.Code = s1;
                        // The password is computed from the customer code by
                        // Serialization.CalculatePassword rather than taken from the request.
                        ccSetCurrentVersion.Password = new Serialization().CalculatePassword(ccSetCurrentVersion.Code);
                        utils.DebugWrite("Richiesta Code: " + ccSetCurrentVersion.Code);
                        break;
                    case 1:
                        paramProductCode = s1;
                        utils.DebugWrite("Richiesta paramProductCode: " + paramProductCode);
                        break;
                    case 2:
                        paramSerialNumber = s1;
                        utils.DebugWrite("Richiesta paramSerialNumber: " + paramSerialNumber);
                        break;
                    case 3:
                        paramVersion = s1;
                        utils.DebugWrite("Richiesta paramVersion: " + paramVersion);
                        break;
                    case 4:
                        try
                        {
                            // Characters 0-3 are the year, 4-5 the month and 6-7 the day; anything
                            // after the eighth character is ignored.
                            int year = Convert.ToInt32(s1.Substring(0, 4));
                            int month = Convert.ToInt32(s1.Substring(4, 2));
                            int day = Convert.ToInt32(s1.Substring(6, 2));
                            paramReleaseDate = new DateTime(year, month, day);
                            utils.DebugWrite("Richiesta paramReleaseDate: " + paramReleaseDate.ToString());
                        }
                        catch (Exception ex)
                        {
                            utils.DebugWrite("Errore di conversione del parametro ReleaseDate: " + ex.Message);
                            paramReleaseDate = DateTime.MinValue;
                        }
                        break;
                }
                numParam++;
            }
        }
        /// <summary>
        /// Reads SetCurrentVersion as key:value fields: br brand, cc customer code, pc product, sn
        /// serial, v version, rd release date. A field must split into exactly two parts on ':', so
        /// a value containing ':' is logged and skipped; unknown keys are ignored silently. Unlike
        /// V1, the brand stays unset unless a br field is present, and an empty br falls back to
        /// the default literal.
        /// </summary>
        private void GetMessageCurrentVersionV2(string[] requestUpdates1, ref string paramProductCode, ref string paramSerialNumber, ref string paramVersion, ref DateTime paramReleaseDate, DUS.Core.ProxyWS.Models.CustomerCredentials ccSetCurrentVersion, ref string paramBrand)
        {
            foreach (string s1 in requestUpdates1)
            {
                string[] keyValue = s1.Split(new Char[] { ':' });
                if (keyValue.Length == 2)
                {
                    string key = keyValue[0];
                    string value = keyValue[1];
                    switch (key)
                    {
                        case "br": //brand
                            paramBrand = value;
                            utils.DebugWrite("Richiesta Brand: " + paramBrand);
                            if (string.IsNullOrEmpty(paramBrand))
                            {
                                paramBrand = "Melreno";
                                utils.DebugWrite("Richiesta Brand: " + paramBrand);
                            }
                            break;
                        case "cc": //customer code
                            ccSetCurrentVersion.Code = value;
                            ccSetCurrentVersion.Password = new Serialization().CalculatePassword(ccSetCurrentVersion.Code);
                            utils.DebugWrite("Richiesta Code: " + ccSetCurrentVersion.Code);
                            break;
                        case "pc": //product code
                            paramProductCode = value;
                            utils.DebugWrite("Richiesta paramProductCode: " + paramProductCode);
                            break;
                        case "sn": //serial number
                            paramSerialNumber = value;
                            utils.DebugWrite("Richiesta paramSerialNumber: " + paramSerialNumber);
                            break;
                        case "v": //versione
                            paramVersion = value;
                            utils.DebugWrite("Richiesta paramVersion: " + paramVersion);
                            break;
                        case "rd": //data di rilascio
                            try
                            {
                                int year = Convert.ToInt32(value.Substring(0, 4));
                                int month = Convert.ToInt32(value.Substring(4, 2));
                                int day = Convert.ToInt32(value.Substring(6, 2));
                                paramReleaseDate = new DateTime(year, month, day);
                                utils.DebugWrite("Richiesta paramReleaseDate: " + paramReleaseDate.ToString());
                            }
                            catch (Exception ex)
                            {
                                utils.DebugWrite("Errore di conversione del parametro ReleaseDate: " + ex.Message);
                                paramReleaseDate = DateTime.MinValue;
                            }
                            break;
                    }
                }
                else
                {
                    utils.DebugWrite("*** ERROR *** KeyValue.Length != 2: " + keyValue.Length.ToString());
                }
            }
        }

        #region News & PillDaShare
        /// <summary>
        /// Builds the back-office query for one pill record and returns the raw response, or null
        /// when the NEWS transmission block is active. With isTest the type is existpills, whose
        /// response DownloadPills(list) reads as a boolean. When a socket is given, PASS is sent
        /// before the query.
        /// </summary>
        internal string DownloadPills(SocketPacketUP socketData, DUSNewsProduct dusNews, byte[] responseDecrypted, StringBuilder message, DateTime dtLastWriteTime, bool isTest)
        {
            string feedsData = null;
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            // The begin date uses the round-trip 'o' format and is URL-encoded because that format
            // contains characters such as ':'; the other values are inserted into the query as
            // they are.
            string beginDate = HttpUtility.UrlEncode(dtLastWriteTime.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
            s.Append(this.constants.rssUrl);
            string type = "pills";
            if (isTest) type = "existpills";
            // Without a product code the product is identified by line code and extension. Example
            // with product code P:
            // '?Brand=B&CustomerCode=C&ProductCode=P&BeginDate=...&Type=pills' is appended to
            // constants.rssUrl.
            if (string.IsNullOrEmpty(dusNews.ProductCode))
            {
                s.AppendFormat(@"?Brand={0}&CustomerCode={1}&LineCode={2}&Extension={3}&BeginDate={4}&Type=" + type, dusNews.Brand, dusNews.CustomerCode, dusNews.LineCode, dusNews.Extension, beginDate);
            }
            else
            {
                s.AppendFormat(@"?Brand={0}&CustomerCode={1}&ProductCode={2}&BeginDate={3}&Type=" + type, dusNews.Brand, dusNews.CustomerCode, dusNews.ProductCode, beginDate);
            }

            // With a socket the PASS reply goes out before the back-office call, so the client is
            // not held while the download runs; the list loops pass null and get no reply.
            if (socketData != null)
            {
                message.Append("PASS|");
                this.currentSocketSend(socketData, this.ToSend(responseDecrypted, message));
            }
            if (!utils.IsTransmissionBlocked(RENVITIX.Common.Utils.Console.Block.NEWS, constants.TransmissionNewsBlockFromHour, constants.TransmissionNewsBlockToHour))
            {
                this.utils.DebugWrite(string.Format("--------- Richiesta al Backoffice ---------"));
                using (DUService.BackOffice.BODNNManager manager = new DUService.BackOffice.BODNNManager(anonymousProxy: getModelProxy()))
                {
                    manager.Utils = utils;
                    manager.Constants = constants;
                    manager.Initialize();
                    feedsData = manager.GetPills(s.ToString(), this.constants.rssUrl);
                }
                this.utils.DebugWrite(string.Format("--------- Richiesta al Backoffice END ---------"));
            }
            return feedsData;
        }
        /// <summary>
        /// Same query building as the pill variant, with type news or existnews, and GetFeeds on
        /// the back-office manager; null when the NEWS block is active.
        /// </summary>
        internal string DownloadFeeds(SocketPacketUP socketData, DUSNewsProduct _DUSNewsProduct, byte[] responseDecrypted, StringBuilder message, DateTime dtLastWriteTime, bool isTest)
        {
            string feedsData = null;
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            string beginDate = HttpUtility.UrlEncode(dtLastWriteTime.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
            s.Append(this.constants.rssUrl);
            string type = "news";
            if (isTest) type = "existnews";
            if (string.IsNullOrEmpty(_DUSNewsProduct.ProductCode))
            {
                s.AppendFormat(@"?Brand={0}&CustomerCode={1}&LineCode={2}&Extension={3}&BeginDate={4}&Type="+type, _DUSNewsProduct.Brand, _DUSNewsProduct.CustomerCode, _DUSNewsProduct.LineCode, _DUSNewsProduct.Extension, beginDate);
            }
            else
            {
                s.AppendFormat(@"?Brand={0}&CustomerCode={1}&ProductCode={2}&BeginDate={3}&Type="+type, _DUSNewsProduct.Brand, _DUSNewsProduct.CustomerCode, _DUSNewsProduct.ProductCode, beginDate);
            }

            if (socketData != null)
            {
                message.Append("PASS|");
                this.currentSocketSend(socketData, this.ToSend(responseDecrypted, message));
            }
            if (!utils.IsTransmissionBlocked(RENVITIX.Common.Utils.Console.Block.NEWS, constants.TransmissionNewsBlockFromHour, constants.TransmissionNewsBlockToHour))
            {
                this.utils.DebugWrite(string.Format("--------- Richiesta al Backoffice ---------"));
                using (DUService.BackOffice.BODNNManager manager = new DUService.BackOffice.BODNNManager(anonymousProxy: getModelProxy()))
                {
                    manager.Utils = utils;
                    manager.Constants = constants;
                    manager.Initialize();
                    feedsData = manager.GetFeeds(s.ToString(), this.constants.rssUrl);
                }
                this.utils.DebugWrite(string.Format("--------- Richiesta al Backoffice END ---------"));
            }
            return feedsData;
        }
        /// <summary>
        /// Fetches a custom feed straight from its own URL, passed as the request with no base URL.
        /// An empty URL or an active NEWS block returns null; a given socket still receives PASS
        /// first.
        /// </summary>
        internal string DownloadCustomFeeds(SocketPacketUP socketData, DUSNewsCustom _DUSNewsCustom, byte[] responseDecrypted, StringBuilder message)
        {
            string feedsData = null;
            if (socketData != null)
            {
                message.Append("PASS|");
                this.currentSocketSend(socketData, this.ToSend(responseDecrypted, message));
            }
            if (!string.IsNullOrEmpty(_DUSNewsCustom.FeedUrl) && !utils.IsTransmissionBlocked(RENVITIX.Common.Utils.Console.Block.NEWS, constants.TransmissionNewsBlockFromHour, constants.TransmissionNewsBlockToHour))
            {
                this.utils.DebugWrite(string.Format("--------- Richiesta al Backoffice ---------"));
                using (DUService.BackOffice.BODNNManager manager = new DUService.BackOffice.BODNNManager(anonymousProxy: getModelProxy()))
                {
                    manager.Utils = utils;
                    manager.Constants = constants;
                    manager.Initialize();
                    feedsData = manager.GetFeeds(_DUSNewsCustom.FeedUrl, null);
                }
                this.utils.DebugWrite(string.Format("--------- Richiesta al Backoffice END ---------"));
            }
            return feedsData;
        }
        #endregion

        #region ExistUpdates
        /// <summary>
        /// Asks the back office which updates exist for the parsed product and, when there are any,
        /// writes them to a temporary queue file instead of the real queue. Reply: 'file|PASS|'
        /// with the temp file name, 'KO|PASS|' if no name came back, and 'STOP|' when nothing was
        /// found, the block was active, or anything threw.
        /// </summary>
        internal void ExistUpdates(SocketPacketUP socketData, StringBuilder extraData, bool isAll, RequestType _requestType)
        {
            byte[] responseDecrypted = null;
            StringBuilder message = new StringBuilder();
            string downloadPath = null;
            List<DUS.Core.ProxyWS.Models.Module> lsModule = new System.Collections.Generic.List<DUS.Core.ProxyWS.Models.Module>();
            DUS.Core.ProxyWS.Models.ClientStatus cs = new DUS.Core.ProxyWS.Models.ClientStatus();
            DUS.Core.ProxyWS.Models.CustomerCredentials cc = new DUS.Core.ProxyWS.Models.CustomerCredentials();
            DUS.Core.ProxyWS.Models.Module mod = new DUS.Core.ProxyWS.Models.Module();
            string[] requestUpdates = null;
            string p1 = null;
            DUS.Core.ProxyWS.Models.SectionUpdateInfo[] sectionUpdateInfos = null;
            System.Text.StringBuilder requestUpdatesString = new StringBuilder();
            bool addnext = false;
            try
            {
                // RequestParse fills cs, cc, downloadPath and lsModule from the request text; the
                // module list is then attached to the client status sent to the back office.
                RequestParse(extraData, ref downloadPath, lsModule, cs, cc, ref mod, ref requestUpdates, ref p1, requestUpdatesString, ref addnext);
                cs.Modules = lsModule.ToArray();
                DUS.Core.ProxyWS.Models.ClientStatus csWS = cs;
                if (!utils.IsTransmissionBlocked(RENVITIX.Common.Utils.Console.Block.OPERATION, constants.TransmissionBlockFromHour, constants.TransmissionBlockToHour))
                {
                    this.utils.DebugWrite(string.Format("--------- Richiesta al Backoffice ---------"));

                    using (DUService.BackOffice.BOManager manager = new DUService.BackOffice.BOManager(getModelProxy()))
                    {
                        manager.CurrentServiceVersion = CurrentServiceVersion;
                        manager.Constants = constants;
                        manager.Utils = utils;
                        manager.DbManager = dbManager;
                        manager.Initialize();
                        sectionUpdateInfos = manager.GetUpdates(cc, cs, dbManager: dbManager, isAll: isAll, _requestType: _requestType);
                    }
                    this.utils.DebugWrite(string.Format("--------- Richiesta al Backoffice END ---------"));
                }
                // sectionUpdateInfos stays null when the OPERATION block is active, which is
                // answered STOP| like an empty result.
                if ((sectionUpdateInfos != null) && (sectionUpdateInfos.Length > 0))
                {
                    // When the request had no product code, each update's ProductCode is taken
                    // from its trimmed Extension, so queue entries and product folders still get a
                    // product key.
                    if (string.IsNullOrEmpty(csWS.ProductCode))
                    {
                        foreach (DUS.Core.ProxyWS.Models.SectionUpdateInfo u in sectionUpdateInfos)
                        {
                            utils.DebugWrite(string.Format("*** ExistUpdates ProductCode = Extension: {0}", u.Extension));
                            u.ProductCode = u.Extension.Trim();
                        }
                    }

                    utils.DebugWrite(string.Format("Aggiornamenti trovati: {0} ", sectionUpdateInfos.Length));
                    // dbManager supplies the temp file name before the sections are written into
                    // it; an empty name gives KO|PASS|.
                    string fullNameFile = dbManager.GetFullnameQueueTemp();
                    dbManager.AddSectionToQueueTemp(sectionUpdateInfos, cc.Code, cs.NumProduct, downloadPath, fullNameFile);
                    utils.DebugWrite(string.Format("Da scaricare: {0} ", fullNameFile));
                    
                    if (!string.IsNullOrEmpty(fullNameFile))
                    {
                        message.AppendFormat("{0}|", fullNameFile);
                    }
                    else 
                    {
                        message.AppendFormat("{0}|", "KO");
                    }
                    message.Append("PASS|");
                }
                else
                {
                    utils.DebugWrite(string.Format("Nessun aggiornamento trovato."));
                    message.Append("STOP|");
                }
            }
            catch (Exception ex)
            {
                utils.DebugWrite("ExistUpdates: " + ex.Message);
                message.Append("STOP|");
            }
            utils.DebugWrite("ExistUpdates: " + message.ToString());
            if (socketData != null)
            {
                // The reply is sent only at the end, after the back-office call, unlike
                // CheckUpdates which answers first.
                currentSocketSend(socketData, ToSend(responseDecrypted, message));
            }
        }
        #endregion
        #region CheckUpdates
        /// <summary>
        /// Serves check and queue requests in two stages. First it writes the next request taken
        /// from the queue and records PASS or STOP; with isToQueue that is the whole job. Otherwise
        /// it parses the request, replies to a socket caller at once, asks the back office for
        /// updates unless the OPERATION block is active, and queues them unless a dynet.ok marker
        /// file is found. A null socketData means no replies.
        /// </summary>
        internal void CheckUpdates(SocketPacketUP socketData, StringBuilder extraData, byte[] responseDecrypted, StringBuilder message, bool isAll, bool isToQueue, RequestType _requestType)
        {
            // Internal callers may pass null; a fresh builder then collects the markers.
            if (message == null)
            {
                message = new StringBuilder();
            }
            try
            {
                // Runs for every request, so a full check also writes the next request from the
                // queue before asking the back office.
                WriteNextRequestFromQueue(extraData, isAll);
                message.Append("PASS|");
            }
            catch (Exception ex)
            {
                utils.DebugWrite(string.Format("WriteNextRequest Exception: {0} ", ex.Message));
                message.Append("STOP|");
            }
            // Queue-only requests end here with just the queue-step marker.
            if (isToQueue)
            {
                if (socketData != null)
                {
                    currentSocketSend(socketData, ToSend(responseDecrypted, message));
                }
                return;
            }
            string downloadPath = null;
            List<DUS.Core.ProxyWS.Models.Module> lsModule = new System.Collections.Generic.List<DUS.Core.ProxyWS.Models.Module>();
            DUS.Core.ProxyWS.Models.ClientStatus cs = new DUS.Core.ProxyWS.Models.ClientStatus();
            DUS.Core.ProxyWS.Models.CustomerCredentials cc = new DUS.Core.ProxyWS.Models.CustomerCredentials();
            DUS.Core.ProxyWS.Models.Module mod = new DUS.Core.ProxyWS.Models.Module();
            string[] requestUpdates = null;
            string p1 = null;
            DUS.Core.ProxyWS.Models.SectionUpdateInfo[] sectionUpdateInfos = null;
            System.Text.StringBuilder requestUpdatesString = new StringBuilder();
            bool addnext = false;
            try
            {
                RequestParse(extraData, ref downloadPath, lsModule, cs, cc, ref mod, ref requestUpdates, ref p1, requestUpdatesString, ref addnext);
                cs.Modules = lsModule.ToArray();
                if (socketData != null)
                {
                    // The reply is sent before the back-office call, so the client does not wait
                    // for it; later failures reach the socket only through the catch below as
                    // STOP|.
                    message.Append("PASS|");
                    currentSocketSend(socketData, ToSend(responseDecrypted, message));
                }
                DUS.Core.ProxyWS.Models.ClientStatus csWS = cs;
                if (!utils.IsTransmissionBlocked(RENVITIX.Common.Utils.Console.Block.OPERATION, constants.TransmissionBlockFromHour, constants.TransmissionBlockToHour))
                {
                    this.utils.DebugWrite(string.Format("--------- Richiesta al Backoffice ---------"));

                    using (DUService.BackOffice.BOManager manager = new DUService.BackOffice.BOManager(getModelProxy()))
                    {
                        manager.CurrentServiceVersion = CurrentServiceVersion;
                        manager.Constants = constants;
                        manager.Utils = utils;
                        manager.DbManager = dbManager;
                        manager.Initialize();
                        sectionUpdateInfos = manager.GetUpdates(cc, cs, dbManager: dbManager, isAll: isAll, _requestType: _requestType);
                    }
                    this.utils.DebugWrite(string.Format("--------- Richiesta al Backoffice END ---------"));
                }
                // Null when the block was active; then nothing is queued and only a log line is
                // written.
                if ((sectionUpdateInfos != null) && (sectionUpdateInfos.Length > 0))
                {
                    if (string.IsNullOrEmpty(csWS.ProductCode))
                    {
                        foreach (DUS.Core.ProxyWS.Models.SectionUpdateInfo u in sectionUpdateInfos)
                        {
                            utils.DebugWrite(string.Format("*** CheckUpdates ProductCode = Extension: {0}", u.Extension));
                            u.ProductCode = u.Extension.Trim();
                        }
                    }
                    string dynetOkFile = null;
                    // Only the last section decides the marker path: with a download path it is
                    // downloadPath\dynet.ok for every section, otherwise
                    // shareDUS\<ProductCode>\dynet.ok of the last section in the array.
                    foreach (DUS.Core.ProxyWS.Models.SectionUpdateInfo u in sectionUpdateInfos)
                    {
                        if (!string.IsNullOrEmpty(downloadPath))
                        {
                            dynetOkFile = Path.Combine(downloadPath, "dynet.ok");
                        }
                        else
                        {
                            dynetOkFile = Path.Combine(GetMelrenoShareDUS(), u.ProductCode);
                            dynetOkFile = Path.Combine(dynetOkFile, "dynet.ok");
                        }
                    }
                    utils.DebugWrite(string.Format("Verifico se esiste il file: {0} ", dynetOkFile));
                    // An existing dynet.ok means the updates are only logged, not queued; without
                    // it every section found is added to the queue.
                    if (File.Exists(dynetOkFile))
                    {
                        utils.DebugWrite(string.Format("Il file {0} esiste.", dynetOkFile));
                        utils.DebugWrite(string.Format("Aggiornamenti trovati e non accodati: {0} ", sectionUpdateInfos.Length));
                    }
                    else
                    {
                        utils.DebugWrite(string.Format("Il file {0} NON esiste.", dynetOkFile));
                        utils.DebugWrite(string.Format("Aggiornamenti trovati: {0} ", sectionUpdateInfos.Length));
                        AddToQueue(sectionUpdateInfos, GetMelrenoShareDUS(), cc.Code, cs.NumProduct, downloadPath);
                    }
                }
                else
                {
                    utils.DebugWrite(string.Format("Nessun aggiornamento trovato."));
                }
            }
            catch (Exception ex)
            {
                utils.DebugWrite("CheckUpdates: " + ex.Message);
                if (socketData != null)
                {
                    message.Append("STOP|");
                    currentSocketSend(socketData, ToSend(responseDecrypted, message));
                }
            }
        }
        #endregion
        #region SetProductVersion
        /// <summary>
        /// Reports whether a product is enabled for a customer using a cached value, then refreshes
        /// that value from the back office. The cache is IsCustomerEnable.config in the config
        /// folder, one key=value line per product, the key being
        /// code_numProduct_product_line_extension. Cached 0 or 1 replies 'value|PASS|'; -1 or any
        /// other text replies STOP|; a key with no line counts as 0. Returns the back-office
        /// result.
        /// </summary>
        internal int SetProductVersion(SocketPacketUP socketData, StringBuilder extraData, byte[] responseDecrypted, StringBuilder message)
        {
            utils.DebugWrite("SetProductVersion...");
            int resultMethod = 0;
            string downloadPath = null;
            List<DUS.Core.ProxyWS.Models.Module> lsModule = new List<DUS.Core.ProxyWS.Models.Module>();
            DUS.Core.ProxyWS.Models.ClientStatus cs = new DUS.Core.ProxyWS.Models.ClientStatus();
            DUS.Core.ProxyWS.Models.CustomerCredentials cc = new DUS.Core.ProxyWS.Models.CustomerCredentials();
            DUS.Core.ProxyWS.Models.Module mod = new DUS.Core.ProxyWS.Models.Module();
            string[] requestUpdates = null;
            string p1 = null;
            StringBuilder requestUpdatesString = new StringBuilder();
            bool addnext = false;
            try
            {
                RequestParse(extraData, ref downloadPath, lsModule, cs, cc, ref mod, ref requestUpdates, ref p1, requestUpdatesString, ref addnext);
                cs.Modules = lsModule.ToArray();

                bool keyExists = false;
                string[] keyValue = new string[0];

                // Example: code C1, product number 2, product P, line L and extension E give the
                // key C1_2_P_L_E, looked up as a line starting with 'C1_2_P_L_E='.
                string _conc = string.Format("{0}_{1}_{2}_{3}_{4}", cc.Code, cs.NumProduct, cs.ProductCode, cs.LineCode, cs.Extension);
                string _fullNameIsCustomerEnable = Path.Combine(utils.DirConfigFullName.ToString(), "IsCustomerEnable.config");
                utils.DebugWrite(string.Format("SetProductVersion - _fullNameIsCustomerEnable: {0}", _fullNameIsCustomerEnable));
                if (socketData != null)
                {
                    resultMethod = 0;
                    string isEnableValue = "0";
                    if (File.Exists(_fullNameIsCustomerEnable))
                    {
                        utils.DebugWrite(string.Format("SetProductVersion - _fullNameIsCustomerEnable Exists: {0}", _fullNameIsCustomerEnable));
                        keyValue = File.ReadAllLines(_fullNameIsCustomerEnable);
                        foreach (string s in keyValue)
                        {
                            if (s.StartsWith(_conc + "="))
                            {
                                try
                                {
                                    // For a line 'key=' the value is empty, which is not 0, 1 or
                                    // -1 and so becomes -1 and a STOP reply; text after a second
                                    // '=' is dropped.
                                    isEnableValue = s.Split('=')[1].Trim();
                                }
                                catch (Exception)
                                {
                                }
                                keyExists = true;
                                break;
                            }
                        }
                        utils.DebugWrite(string.Format("SetProductVersion - _fullNameIsCustomerEnable value: {0}", isEnableValue));
                    }
                    // The cached text must be exactly 0, 1 or -1; anything else is turned into -1.
                    if (isEnableValue == "0" || isEnableValue == "1" || isEnableValue == "-1")
                    {
                        resultMethod = System.Convert.ToInt32(isEnableValue);
                    }
                    else {
                        resultMethod = -1;
                    }
                    if (resultMethod >= 0)
                    {
                        // Example: a cached 1 replies '1|PASS|'.
                        message.AppendFormat("{0}|", resultMethod);
                        message.Append("PASS|");
                    }
                    else
                    {
                        message.Append("STOP|");
                    }
                    currentSocketSend(socketData, ToSend(responseDecrypted, message));
                }
                // When the OPERATION block is active the cached value stays in resultMethod and is
                // written back unchanged below.
                if (!utils.IsTransmissionBlocked(RENVITIX.Common.Utils.Console.Block.OPERATION, constants.TransmissionBlockFromHour, constants.TransmissionBlockToHour))
                {
                    this.utils.DebugWrite(string.Format("--------- Richiesta al Backoffice ---------"));
                    using (DUService.BackOffice.BOManager manager = new DUService.BackOffice.BOManager(getModelProxy()))
                    {
                        manager.CurrentServiceVersion = CurrentServiceVersion;
                        manager.Constants = constants;
                        manager.Utils = utils;
                        manager.DbManager = dbManager;
                        manager.Initialize();
                        resultMethod = manager.SetProductVersion(cc, cs);
                    }
                    this.utils.DebugWrite(string.Format("--------- Richiesta al Backoffice END ---------"));
                }
                utils.DebugWrite(string.Format("SetProductVersion - _fullNameIsCustomerEnable Update with value: {0}", resultMethod.ToString()));
                // The file is deleted and rewritten from keyValue: the matching line is replaced,
                // or a new line is appended when the key was absent.
                if (File.Exists(_fullNameIsCustomerEnable))
                {
                    File.Delete(_fullNameIsCustomerEnable);
                }
                keyExists = false;
                for (int i = 0; i < keyValue.Length; i++)
                {
                    if (keyValue[i].StartsWith(_conc + "="))
                    {
                        keyValue[i] = _conc + "=" + resultMethod.ToString();
                        keyExists = true;
                    }
                }
                if (keyExists)
                {
                    File.WriteAllLines(_fullNameIsCustomerEnable, keyValue);
                }
                else
                {
                    // Appending means copying into an array one longer: with 3 existing lines,
                    // appo has 4 and the new key=value goes in the last slot.
                    string[] appo = new String[keyValue.Length + 1];
                    keyValue.CopyTo(appo, 0);
                    appo[appo.Length - 1] = _conc + "=" + resultMethod.ToString();
                    File.WriteAllLines(_fullNameIsCustomerEnable, appo);
                }
            }
            catch (Exception ex)
            {
                utils.DebugWrite("SetProductVersion: " + ex.Message);
            }
            utils.DebugWrite("SetProductVersion resultMethod: " + resultMethod.ToString());
            return resultMethod;
        }
        /// <summary>
        /// Checks write access to the service folder in the share by creating a GUID-named .txt
        /// file there and deleting it; returns true and replies PASS| only if both steps succeed.
        /// GetMelrenoShareDUS may first retry creating the folder up to 18 times with 10-second
        /// pauses.
        /// </summary>
        internal bool IsDaShareWritableByService(SocketPacketUP socketData, StringBuilder extraData, byte[] responseDecrypted, StringBuilder message)
        {
            bool resultMethod = false;
            string responseMessage = "PASS";
            try
            {
                string dirName = GetMelrenoShareDUS();
                string dirNameFileName = System.IO.Path.Combine(dirName, System.Guid.NewGuid().ToString() + ".txt");
                utils.DebugWrite("GetSharePathFull - Test di scrittura e cancellazione in " + dirNameFileName);
                try
                {
                    System.IO.File.AppendAllText(dirNameFileName, "IsDaShareWritableByService - Test di scrittura");
                    System.IO.File.Delete(dirNameFileName);
                    resultMethod = true;
                    utils.DebugWrite("GetSharePathFull - Test di scrittura e cancellazione OK.");
                }
                catch (Exception ex)
                {
                    utils.DebugWrite("IsDaShareWritableByService - Errore: " + ex.Message);
                }

                responseMessage = "PASS";
                if (!resultMethod)
                {
                    responseMessage = "STOP";
                }
            }
            catch (Exception ex)
            {
                utils.DebugWrite("IsDaShareWritableByService: " + ex.Message);
                responseMessage = "STOP";
            }
            utils.DebugWrite(string.Format("IsDaShareWritableByService: result -> {0}", resultMethod));
            if (socketData != null)
            {

                try
                {
                    message.AppendFormat("{0}|", responseMessage);
                    currentSocketSend(socketData, ToSend(responseDecrypted, message));
                }
                catch (Exception ex)
                {
                    utils.DebugWrite("Send to client Exception: " + ex.Message);
                }
            }
            return resultMethod;
        }
        /// <summary>
        /// Stores the request data in DaShareTmp and replies PASS|; the text is taken as given.
        /// </summary>
        internal bool SetDaShareTmp(SocketPacketUP socketData, StringBuilder extraData, byte[] responseDecrypted, StringBuilder message)
        {
            bool resultMethod = false;
            string responseMessage = "PASS";
            try
            {
                DaShareTmp = extraData.ToString();
                utils.DebugWrite(string.Format("Set DaShareTmp to {0}.", DaShareTmp));
            }
            catch (Exception ex)
            {
                utils.DebugWrite("SetDaShareTmp: " + ex.Message);
                responseMessage = "STOP";
            }
            if (socketData != null)
            {

                try
                {
                    message.AppendFormat("{0}|", responseMessage);
                    currentSocketSend(socketData, ToSend(responseDecrypted, message));
                }
                catch (Exception ex)
                {
                    utils.DebugWrite("Send to client Exception: " + ex.Message);
                }
            }
            return resultMethod;
        }
        /// <summary>
        /// Replies PASS| only when the back office answers the ping; an active OPERATION block
        /// leaves the result false and gives STOP|.
        /// </summary>
        internal bool PingToWeb(SocketPacketUP socketData, StringBuilder extraData, byte[] responseDecrypted, StringBuilder message)
        {
            bool resultMethod = false;
            string responseMessage = "PASS";
            try
            {
                if (!utils.IsTransmissionBlocked(RENVITIX.Common.Utils.Console.Block.OPERATION, constants.TransmissionBlockFromHour, constants.TransmissionBlockToHour))
                {
                    this.utils.DebugWrite(string.Format("--------- Richiesta al Backoffice ---------"));
                    using (DUService.BackOffice.BOManager manager = new DUService.BackOffice.BOManager(getModelProxy()))
                    {
                        manager.CurrentServiceVersion = CurrentServiceVersion;
                        manager.Constants = constants;
                        manager.Utils = utils;
                        manager.DbManager = dbManager;
                        manager.Initialize();
                        resultMethod = manager.PingToWeb();
                    }
                    this.utils.DebugWrite(string.Format("--------- Richiesta al Backoffice END ---------"));
                }

                responseMessage = "PASS";
                if (!resultMethod)
                {
                    responseMessage = "STOP";
                }
            }
            catch (Exception ex)
            {
                utils.DebugWrite("PingToWeb: " + ex.Message);
                responseMessage = "STOP";
            }
            if (socketData != null)
            {

                try
                {
                    message.AppendFormat("{0}|", responseMessage);
                    currentSocketSend(socketData, ToSend(responseDecrypted, message));
                }
                catch (Exception ex)
                {
                    utils.DebugWrite("Send to client Exception: " + ex.Message);
                }
            }
            return resultMethod;
        }
        /// <summary>
        /// Replies with the back-office version followed by PASS, 'v|PASS|' once the trailing '|'
        /// is added, or STOP| when blocked or on error; returns the version, or null in those
        /// cases.
        /// </summary>
        internal string GetVersionWebService(SocketPacketUP socketData, StringBuilder extraData, byte[] responseDecrypted, StringBuilder message)
        {
            string resultMethod = null;
            string responseMessage = "PASS";
            try
            {
                if (utils.IsTransmissionBlocked(RENVITIX.Common.Utils.Console.Block.OPERATION, constants.TransmissionBlockFromHour, constants.TransmissionBlockToHour))
                {
                    responseMessage = "STOP";
                }
                else
                {
                    this.utils.DebugWrite(string.Format("--------- Richiesta al Backoffice ---------"));
                    using (DUService.BackOffice.BOManager manager = new DUService.BackOffice.BOManager(getModelProxy()))
                    {
                        manager.CurrentServiceVersion = CurrentServiceVersion;
                        manager.Constants = constants;
                        manager.Utils = utils;
                        manager.DbManager = dbManager;
                        manager.Initialize();
                        resultMethod = manager.GetVersionWebService();
                    }
                    this.utils.DebugWrite(string.Format("--------- Richiesta al Backoffice END ---------"));
                    // Version and PASS are joined here and the final '|' is added when the message
                    // is sent.
                    responseMessage = string.Format("{0}|PASS", resultMethod);
                }
            }
            catch (Exception ex)
            {
                utils.DebugWrite("GetVersionWebService: " + ex.Message);
                responseMessage = "STOP";
            }
            if (socketData != null)
            {

                try
                {
                    message.AppendFormat("{0}|", responseMessage);
                    currentSocketSend(socketData, ToSend(responseDecrypted, message));
                }
                catch (Exception ex)
                {
                    utils.DebugWrite("Send to client Exception: " + ex.Message);
                }
            }
            return resultMethod;
        }
        #endregion

        #region Revoche
        /// <summary>
        /// Applies back-office revocations to downloaded packages of one product. After parsing the
        /// request and replying PASS| to a socket caller, it fetches the revocation list; for each
        /// entry naming packages that matches the requested product it takes the product lock, and
        /// if any named package exists in the download folder it deletes every file there and its
        /// Cache copy, updates the database and reports the sections back. The lock is released
        /// after each entry.
        /// </summary>
        internal void CheckRevocationList(SocketPacketUP socketData, StringBuilder extraData, byte[] responseDecrypted, StringBuilder message, string registrySharePathFullResult, DUSDownload productWithDynetOk)
        {
            string downloadPath = null;
            List<DUS.Core.ProxyWS.Models.Module> lsModule = new System.Collections.Generic.List<DUS.Core.ProxyWS.Models.Module>();
            DUS.Core.ProxyWS.Models.ClientRevocationStatus cs = new DUS.Core.ProxyWS.Models.ClientRevocationStatus();
            DUS.Core.ProxyWS.Models.CustomerCredentials cc = new DUS.Core.ProxyWS.Models.CustomerCredentials();
            DUS.Core.ProxyWS.Models.Module mod = new DUS.Core.ProxyWS.Models.Module();
            string[] requestUpdates = null;
            string p1 = null;
            DUS.Core.ProxyWS.Models.GetRevocationList.RevocationInfo[] revocationInfo = null;
            System.Text.StringBuilder requestUpdatesString = new StringBuilder();
            bool addnext = false;
            string fileFullName = "";
            string downloadDir = "";
            string cacheDir = "";
            // Declared outside the revocation loop, so each UpdateByRevocationInfo call also
            // carries the deleted files recorded for earlier entries.
            List<DUSProductExt> DUSProducts = new List<DUSProductExt>();
            try
            {
                // The revocation request uses the same two formats as update requests, chosen by
                // the presence of 'cc:'.
                RequestParseRevocation(extraData, ref downloadPath, lsModule, cs, cc, ref mod, ref requestUpdates, ref p1, requestUpdatesString, ref addnext);
                utils.DebugWrite(string.Format("Revoca Richiesta Brand: {0}", cs.Brand));
                utils.DebugWrite(string.Format("Revoca Richiesta CustomerCode: {0}", cc.Code));
                utils.DebugWrite(string.Format("Revoca Richiesta NumProduct: {0}", cs.NumProduct));
                utils.DebugWrite(string.Format("Revoca Richiesta ProductCode: {0}", cs.ProductCode));
                utils.DebugWrite(string.Format("Revoca Richiesta LineCode : {0}", cs.LineCode));
                utils.DebugWrite(string.Format("Revoca Richiesta Extension: {0}", cs.Extension));
                if (socketData != null)
                {
                    message.Append("PASS|");
                    currentSocketSend(socketData, ToSend(responseDecrypted, message));
                }

                // The back office is asked here even when the OPERATION transmission block is
                // active, unlike the update checks.
                this.utils.DebugWrite(string.Format("--------- Richiesta al Backoffice ---------"));
                using (DUService.BackOffice.BOManager manager = new DUService.BackOffice.BOManager(getModelProxy()))
                {
                    manager.CurrentServiceVersion = CurrentServiceVersion;
                    manager.Constants = constants;
                    manager.Utils = utils;
                    manager.DbManager = dbManager;
                    manager.Initialize();
                    // The manager stays open for the whole loop because SetRevocationStatus is
                    // called on it for each matching entry.
                    revocationInfo = manager.GetRevocationList(cc, cs, dbManager);
                    if ((revocationInfo != null) && (revocationInfo.Length > 0))
                    {
                        utils.DebugWrite(string.Format("Revoche trovate: {0} ", revocationInfo.Length));
                        try
                        {
                            utils.DebugWrite(string.Format("Ricerca revoche nei file scaricati..."));
                            foreach (var itemRevocationInfo in revocationInfo)
                            {
                                try
                                {
                                    utils.DebugWrite(string.Format("Revoca Brand: {0}", itemRevocationInfo.Brand));
                                    utils.DebugWrite(string.Format("Revoca ProductCode: {0}", itemRevocationInfo.ProductCode));
                                    utils.DebugWrite(string.Format("Revoca LineCode: {0}", itemRevocationInfo.LineCode));
                                    utils.DebugWrite(string.Format("Revoca Extension: {0}", itemRevocationInfo.Extension));
                                    utils.DebugWrite(string.Format("Revoca PackageDir: {0}", itemRevocationInfo.PackageDir));
                                    utils.DebugWrite(string.Format("Revoca UpdateType: {0}", itemRevocationInfo.UpdateType));
                                    if (itemRevocationInfo.PackageNames != null)
                                    {
                                        // Customer code and product number are copied from the
                                        // request into the revoked-product record, so only its
                                        // brand and three codes come from the revocation entry.
                                        DUSProduct requestDUSProduct = new DUSProduct();
                                        DUSProduct actionDUSProduct = new DUSProduct();
                                        requestDUSProduct.Brand = cs.Brand;
                                        requestDUSProduct.CustomerCode = cc.Code;
                                        requestDUSProduct.NumProduct = cs.NumProduct;
                                        requestDUSProduct.ProductCode = cs.ProductCode;
                                        requestDUSProduct.LineCode = cs.LineCode;
                                        requestDUSProduct.Extension = cs.Extension;

                                        actionDUSProduct.Brand = itemRevocationInfo.Brand;
                                        actionDUSProduct.CustomerCode = requestDUSProduct.CustomerCode;
                                        actionDUSProduct.NumProduct = requestDUSProduct.NumProduct;
                                        actionDUSProduct.ProductCode = itemRevocationInfo.ProductCode;
                                        actionDUSProduct.LineCode = itemRevocationInfo.LineCode;
                                        actionDUSProduct.Extension = itemRevocationInfo.Extension;

                                        //Controllo se il prodotto è lo stesso delle revoche
                                        if (dbManager.IsSameProduct(requestDUSProduct, actionDUSProduct))
                                        {
                                            DUSLockProduct productForUnlockFile = new DUSLockProduct();
                                            productForUnlockFile.Brand = itemRevocationInfo.Brand;
                                            productForUnlockFile.ProductCode = itemRevocationInfo.ProductCode;
                                            productForUnlockFile.LineCode = itemRevocationInfo.LineCode;
                                            productForUnlockFile.Extension = itemRevocationInfo.Extension;

                                            //LOCK
                                            utils.DebugWrite(string.Format("LOCK REVOCA"));
                                            // Revocation takes the same lock as the client LOCK
                                            // action, on the share path passed by the caller; if
                                            // the product or the share is already locked, the
                                            // entry is skipped.
                                            if (PerformLockUnlock("LOCK", productForUnlockFile, registrySharePathFullResult) == "OK")
                                            {
                                                //Controllo se è stata eseguita almeno una revoca
                                                try
                                                {
                                                    // Packages live in the product's own download path
                                                    // when one is recorded, otherwise in
                                                    // share\<ProductCode>.
                                                    if (string.IsNullOrEmpty(productWithDynetOk.ProductDownloadPath))
                                                    {
                                                        downloadDir = Path.Combine(registrySharePathFullResult, productWithDynetOk.ProductCode);
                                                    }
                                                    else
                                                    {
                                                        downloadDir = productWithDynetOk.ProductDownloadPath;
                                                    }

                                                    List<DUSSection> DUSSections = new List<DUSSection>();

                                                    foreach (string packageName in itemRevocationInfo.PackageNames)
                                                    {
                                                        utils.DebugWrite(string.Format("Revoca packageName: {0}", packageName));
                                                        utils.DebugWrite(string.Format("Revoca Dwn packageName: {0}", productWithDynetOk.ProductDownloadPath));
                                                        if (string.IsNullOrEmpty(productWithDynetOk.ProductDownloadPath))
                                                        {
                                                            // Each package name is looked for directly in the
                                                            // download folder, with no subfolders.
                                                            fileFullName = Path.Combine(Path.Combine(registrySharePathFullResult, productWithDynetOk.ProductCode), packageName);
                                                        }
                                                        else
                                                        {
                                                            fileFullName = Path.Combine(productWithDynetOk.ProductDownloadPath, packageName);
                                                        }
                                                        utils.DebugWrite(string.Format("Check se esiste in dashare il file revocato: {0}", fileFullName));
                                                        // Only packages that still exist count; each one
                                                        // found adds a section record with the revoked codes
                                                        // and package folder for the back-office report.
                                                        if (File.Exists(fileFullName))
                                                        {
                                                            utils.DebugWrite(string.Format("Il file revocato {0} esiste", fileFullName));
                                                            DUSSection DUSSection = new DUSSection();
                                                            DUSSection.CustomerCode = cc.Code;
                                                            DUSSection.NumProduct = cs.NumProduct;

                                                            DUSSection.TimeStart = DateTime.Now;
                                                            DUSSection.TimeEnd = DateTime.Now;
                                                            DUSSection.SectionUpdateInfo = new QueueSectionUpdateInfo();
                                                            DUSSection.SectionUpdateInfo.ProductCode = itemRevocationInfo.ProductCode;
                                                            DUSSection.SectionUpdateInfo.LineCode = itemRevocationInfo.LineCode;
                                                            DUSSection.SectionUpdateInfo.Extension = itemRevocationInfo.Extension;
                                                            DUSSection.SectionUpdateInfo.PackageDir = itemRevocationInfo.PackageDir;
                                                            DUSSection.SectionUpdateInfo.Sites = new QueueSiteUpdateInfo[1];
                                                            DUSSection.SectionUpdateInfo.Sites[0] = new QueueSiteUpdateInfo();
                                                            DUSSection.SectionUpdateInfo.Sites[0].Name = "";

                                                            DUSSection.Brand = itemRevocationInfo.Brand;
                                                            DUSSections.Add(DUSSection);
                                                        }
                                                    }
                                                    if (DUSSections.Count > 0)
                                                    {
                                                        utils.DebugWrite(string.Format("E' stata eseguita almeno una revoca..."));

                                                        utils.DebugWrite(string.Format("Cancello tutti i files presenti in: {0}", downloadDir));
                                                        // Once any revoked package is present, all files in
                                                        // the download folder are deleted, not only the
                                                        // revoked ones, together with matching files under
                                                        // Cache\<ProductCode> in the share. A failing delete
                                                        // jumps to the catch, which unlocks.
                                                        string[] filesToDelete = Directory.GetFiles(downloadDir, "*.*");
                                                        if (filesToDelete.Length > 0)
                                                        {
                                                            foreach (string file in filesToDelete)
                                                            {
                                                                utils.DebugWrite(string.Format("File.Delete: {0}", file));
                                                                File.Delete(file);
                                                                DUSProductExt DUSProduct = new DUSProductExt();
                                                                DUSProduct.Brand = itemRevocationInfo.Brand;
                                                                DUSProduct.CustomerCode = cc.Code;
                                                                DUSProduct.NumProduct = cs.NumProduct;
                                                                DUSProduct.ProductCode = itemRevocationInfo.ProductCode;
                                                                DUSProduct.LineCode = itemRevocationInfo.LineCode;
                                                                DUSProduct.Extension = itemRevocationInfo.Extension;
                                                                DUSProduct.PackageDir = itemRevocationInfo.PackageDir;
                                                                DUSProduct.LocalFileNameJob = Path.GetFileName(file);
                                                                DUSProducts.Add(DUSProduct);
                                                                //DIRECTORY DI DB DI DOWNLOAD PER DELETE
                                                                cacheDir = Path.Combine(registrySharePathFullResult, "Cache");
                                                                // The cache copy has the same file name under
                                                                // Cache\<ProductCode> in the share given by the
                                                                // caller.
                                                                cacheDir = Path.Combine(cacheDir, productWithDynetOk.ProductCode);
                                                                cacheDir = Path.Combine(cacheDir, Path.GetFileName(file));
                                                                utils.DebugWrite(string.Format("File.Exists: {0}", cacheDir));
                                                                if (File.Exists(cacheDir))
                                                                {
                                                                    utils.DebugWrite(string.Format("File.Delete: {0}", cacheDir));
                                                                    File.Delete(cacheDir);
                                                                }
                                                            }
                                                        }
                                                        utils.DebugWrite(string.Format("UpdateByRevocationInfo..."));
                                                        dbManager.UpdateByRevocationInfo(DUSProducts);
                                                        utils.DebugWrite(string.Format("UpdateByRevocationInfo."));
                                                        utils.DebugWrite(string.Format("Scrittura revoche nel backoffice..."));
                                                        // Reports to the back office the sections of the
                                                        // revoked packages that were found.
                                                        manager.SetRevocationStatus(DUSSections);
                                                        utils.DebugWrite(string.Format("Scrittura revoche nel backoffice terminata."));
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    utils.DebugWrite(string.Format("UNLOCK REVOCA"));
                                                    utils.DebugWrite(string.Format("Scrittura revoche Exception2: {0} ", ex.Message));
                                                    // On an exception the lock is released here and
                                                    // again after the catch; a second UNLOCK of a
                                                    // product no longer in the list still answers OK.
                                                    PerformLockUnlock("UNLOCK", productForUnlockFile, registrySharePathFullResult);
                                                }
                                                //UNLOCK
                                                utils.DebugWrite(string.Format("UNLOCK REVOCA"));
                                                PerformLockUnlock("UNLOCK", productForUnlockFile, registrySharePathFullResult);
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    utils.DebugWrite(string.Format("Scrittura revoche Exception3: {0} ", ex.Message));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            utils.DebugWrite(string.Format("Scrittura revoche Exception: {0} ", ex.Message));
                        }
                    }
                    else
                    {
                        utils.DebugWrite(string.Format("Nessun revoca trovata."));
                    }
                }
                this.utils.DebugWrite(string.Format("--------- Richiesta al Backoffice END ---------"));
            }
            catch (Exception ex)
            {
                utils.DebugWrite("CheckRevocationList: " + ex.Message);
                if (socketData != null)
                {
                    message.Append("STOP|");
                    currentSocketSend(socketData, ToSend(responseDecrypted, message));
                }
            }
        }
        #endregion




        /// <summary>
        /// Picks the parser by format: any 'cc:' in the data means key:value fields (V2), otherwise
        /// positional fields (V1). Both fill cs, cc, downloadPath and lsModule and append the
        /// non-module fields to extraDataNext. A non-numeric update type throws FormatException to
        /// the caller, which answers STOP.
        /// </summary>
        internal void RequestParse(StringBuilder extraData, ref string downloadPath, List<DUS.Core.ProxyWS.Models.Module> lsModule, DUS.Core.ProxyWS.Models.ClientStatus cs, DUS.Core.ProxyWS.Models.CustomerCredentials cc, ref DUS.Core.ProxyWS.Models.Module mod, ref string[] requestUpdates, ref string p1, StringBuilder extraDataNext, ref bool addnext)
        {
            if (extraData.ToString().Contains("cc:"))
            {
                RequestParseV2(extraData, ref downloadPath, lsModule, cs, cc, ref mod, ref requestUpdates, ref p1, extraDataNext, ref addnext);                
            }
            else
            {
                RequestParseV1(extraData, ref downloadPath, lsModule, cs, cc, ref mod, ref requestUpdates, ref p1, extraDataNext, ref addnext);
            }
        }
        /// <summary>
        /// Positional layout: 0 customer code, 1 product, 2 line, 3 extension, 4 product number, 5
        /// update type, 6 download path, then module code and version pairs. The brand is always
        /// the default literal. A trailing '|' is removed from the caller's builder first so it
        /// does not add an empty field.
        /// </summary>
        private void RequestParseV1(StringBuilder extraData, ref string downloadPath, List<DUS.Core.ProxyWS.Models.Module> lsModule, DUS.Core.ProxyWS.Models.ClientStatus cs, DUS.Core.ProxyWS.Models.CustomerCredentials cc, ref DUS.Core.ProxyWS.Models.Module mod, ref string[] requestUpdates, ref string p1, StringBuilder extraDataNext, ref bool addnext)
        {
            cs.Brand = "Melreno";
            if (extraData.ToString().EndsWith("|"))
            {
                extraData.Remove(extraData.Length - 1, 1);
            }
            requestUpdates = extraData.ToString().Split(new Char[] { '|' });
            for (int i = 0; i < requestUpdates.Length; i++)
            {
                addnext = true;
                p1 = requestUpdates[i];
                switch (i)
                {
                    case 0: //CustomreCode
                        cc.Code = p1;
                        cc.Password = new Serialization().CalculatePassword(cc.Code);
                        break;
                    case 1: //ProductCode
                        cs.ProductCode = p1;
                        break;
                    case 2: //LineCode
                        cs.LineCode = p1;
                        break;
                    case 3: //Extension
                        cs.Extension = p1;
                        break;
                    case 4: //NumProduct
                        cs.NumProduct = p1;
                        break;
                    case 5: //UpdateType
                        cs.UpdateType = Convert.ToInt32(p1);
                        break;
                    case 6: //Download Path
                        downloadPath = p1;
                        break;
                    // From index 7 fields alternate: odd indexes start a new module with that
                    // code, even ones set its version and add it. Example: ...|M1|1.0|M2|2.0 at
                    // indexes 7-10 gives modules M1 1.0 and M2 2.0; a last code with no version is
                    // never added.
                    default:
                        addnext = false;
                        if (i % 2 != 0)  //Code dispari
                        {
                            mod = new DUS.Core.ProxyWS.Models.Module();
                            mod.Code = p1;
                        }
                        else //altrimenti è la versione e quindi aggiungo il modulo
                        {
                            mod.Version = p1;
                            lsModule.Add(mod);
                        }
                        break;
                }
                // Only the seven header fields are copied to extraDataNext, each followed by '|';
                // module fields are left out.
                if (addnext)
                {
                    extraDataNext.AppendFormat("{0}|", p1);
                }
            }
        }
        /// <summary>
        /// Key:value layout: br, cc, pc, lc, ext, np, ut and dp set the header, mc starts a module
        /// and mv sets its version and adds it. Empty fields are skipped, fields not splitting into
        /// exactly two parts on ':' are logged and skipped, and unknown keys are logged. Header
        /// fields are copied to extraDataNext as 'key:value|'. An mv before any mc sets the version
        /// on the module the caller passed in.
        /// </summary>
        private void RequestParseV2(StringBuilder extraData, ref string downloadPath, List<DUS.Core.ProxyWS.Models.Module> lsModule, DUS.Core.ProxyWS.Models.ClientStatus cs, DUS.Core.ProxyWS.Models.CustomerCredentials cc, ref DUS.Core.ProxyWS.Models.Module mod, ref string[] requestUpdates, ref string p1, StringBuilder extraDataNext, ref bool addnext)
        {
            requestUpdates = extraData.ToString().Split(new Char[] { '|' });

            foreach (string s in requestUpdates)
            {
                if (!string.IsNullOrEmpty(s)) {
                    string[] keyValue = s.Split(new Char[] { ':' });
                    if (keyValue.Length == 2)
                    {
                        addnext = true;
                        string key = keyValue[0];
                        string value = keyValue[1];
                        switch (key)
                        {
                            case "br": //brand
                                cs.Brand = value;
                                if (string.IsNullOrEmpty(cs.Brand))
                                {
                                    cs.Brand = "Melreno";
                                    utils.DebugWrite("Richiesta Brand: " + cs.Brand);
                                }
                                break;
                            case "cc": //customer code
                                cc.Code = value;
                                cc.Password = new Serialization().CalculatePassword(cc.Code);
                                break;
                            case "pc": //product code
                                cs.ProductCode = value;
                                break;
                            case "lc": //line code
                                cs.LineCode = value;
                                break;
                            case "ext": //extension
                                cs.Extension = value;
                                break;
                            case "np": //num product
                                cs.NumProduct = value;
                                break;
                            case "ut": //update type
                                cs.UpdateType = Convert.ToInt32(value);
                                break;
                            case "dp": //download path
                                downloadPath = value;
                                break;
                            case "mc": //module code
                                addnext = false;
                                mod = new DUS.Core.ProxyWS.Models.Module();
                                mod.Code = value;
                                break;
                            case "mv": //module version
                                addnext = false;
                                mod.Version = value;
                                lsModule.Add(mod);
                                break;
                            default:
                                addnext = false;
                                utils.DebugWrite("*** Error *** Key not mapped: " + key);
                                break;
                        }
                        if (addnext)
                        {
                            extraDataNext.AppendFormat("{0}|", s);
                        }
                    }
                    else
                    {
                        utils.DebugWrite("*** Error *** RequestParseV2 KeyValue.Length <> 2: " + s);
                    }
                }
            }
        }
        /// <summary>
        /// Same format choice as RequestParse, for the revocation status; module fields and
        /// extraDataNext are not filled.
        /// </summary>
        private void RequestParseRevocation(StringBuilder extraData, ref string downloadPath, List<DUS.Core.ProxyWS.Models.Module> lsModule, DUS.Core.ProxyWS.Models.ClientRevocationStatus cs, DUS.Core.ProxyWS.Models.CustomerCredentials cc, ref DUS.Core.ProxyWS.Models.Module mod, ref string[] requestUpdates, ref string p1, StringBuilder extraDataNext, ref bool addnext)
        {
            if (extraData.ToString().Contains("cc:"))
            {
                RequestParseRevocationV2(extraData, ref downloadPath, lsModule, cs, cc, ref mod, ref requestUpdates, ref p1, extraDataNext, ref addnext);
            }
            else
            {
                RequestParseRevocationV1(extraData, ref downloadPath, lsModule, cs, cc, ref mod, ref requestUpdates, ref p1, extraDataNext, ref addnext);
            }
        }
        /// <summary>
        /// Positional revocation layout, indexes 0-6 as in RequestParseV1; fields past index 6 are
        /// ignored and the brand is the default literal.
        /// </summary>
        private void RequestParseRevocationV1(StringBuilder extraData, ref string downloadPath, List<DUS.Core.ProxyWS.Models.Module> lsModule, DUS.Core.ProxyWS.Models.ClientRevocationStatus cs, DUS.Core.ProxyWS.Models.CustomerCredentials cc, ref DUS.Core.ProxyWS.Models.Module mod, ref string[] requestUpdates, ref string p1, StringBuilder extraDataNext, ref bool addnext)
        {
            cs.Brand = "Melreno";
            if (extraData.ToString().EndsWith("|"))
            {
                extraData.Remove(extraData.Length - 1, 1);
            }
            requestUpdates = extraData.ToString().Split(new Char[] { '|' });
            for (int i = 0; i < requestUpdates.Length; i++)
            {
                p1 = requestUpdates[i];
                switch (i)
                {
                    case 0: //CustomreCode
                        cc.Code = p1;
                        cc.Password = new Serialization().CalculatePassword(cc.Code);
                        utils.DebugWrite("Richiesta Code: " + cc.Code);
                        break;
                    case 1: //ProductCode
                        cs.ProductCode = p1;
                        utils.DebugWrite("Richiesta ProductCode: " + cs.ProductCode);
                        break;
                    case 2: //LineCode
                        cs.LineCode = p1;
                        utils.DebugWrite("Richiesta LineCode: " + cs.LineCode);
                        break;
                    case 3: //Extension
                        cs.Extension = p1;
                        utils.DebugWrite("Richiesta Extension: " + cs.Extension);
                        break;
                    case 4: //NumProduct
                        cs.NumProduct = p1;
                        utils.DebugWrite("Richiesta NumProduct: " + cs.NumProduct);
                        break;
                    case 5: //UpdateType
                        cs.UpdateType = Convert.ToInt32(p1);
                        utils.DebugWrite("Richiesta UpdateType: " + cs.UpdateType.ToString());
                        break;
                    case 6: //Download Path
                        downloadPath = p1;
                        utils.DebugWrite("Richiesta downloadPath: " + downloadPath.ToString());
                        break;
                }
            }
        }
        /// <summary>
        /// Key:value revocation layout with the same keys as RequestParseV2; mc and mv are accepted
        /// and ignored, any other unknown key is logged.
        /// </summary>
        private void RequestParseRevocationV2(StringBuilder extraData, ref string downloadPath, List<DUS.Core.ProxyWS.Models.Module> lsModule, DUS.Core.ProxyWS.Models.ClientRevocationStatus cs, DUS.Core.ProxyWS.Models.CustomerCredentials cc, ref DUS.Core.ProxyWS.Models.Module mod, ref string[] requestUpdates, ref string p1, StringBuilder extraDataNext, ref bool addnext)
        {
            requestUpdates = extraData.ToString().Split(new Char[] { '|' });

            foreach (string s in requestUpdates)
            {
                if (!string.IsNullOrEmpty(s))
                {
                    string[] keyValue = s.Split(new Char[] { ':' });
                    if (keyValue.Length == 2)
                    {
                        string key = keyValue[0];
                        string value = keyValue[1];
                        switch (key)
                        {
                            case "br": //brand
                                cs.Brand = value;
                                utils.DebugWrite("Richiesta Brand: " + cs.Brand);
                                if (string.IsNullOrEmpty(cs.Brand))
                                {
                                    cs.Brand = "Melreno";
                                    utils.DebugWrite("Richiesta Brand: " + cs.Brand);
                                }
                                break;
                            case "cc": //customer code
                                cc.Code = value;
                                cc.Password = new Serialization().CalculatePassword(cc.Code);
                                utils.DebugWrite("Richiesta Code: " + cc.Code);
                                break;
                            case "pc": //product code
                                cs.ProductCode = value;
                                utils.DebugWrite("Richiesta ProductCode: " + cs.ProductCode);
                                break;
                            case "lc": //line code
                                cs.LineCode = value;
                                utils.DebugWrite("Richiesta LineCode: " + cs.LineCode);
                                break;
                            case "ext": //extension
                                cs.Extension = value;
                                utils.DebugWrite("Richiesta Extension: " + cs.Extension);
                                break;
                            case "np": //num product
                                cs.NumProduct = value;
                                utils.DebugWrite("Richiesta NumProduct: " + cs.NumProduct);
                                break;
                            case "dp": //download path
                                downloadPath = value;
                                utils.DebugWrite("Richiesta downloadPath: " + downloadPath.ToString());
                                break;
                            case "ut": //UpdateType
                                cs.UpdateType = Convert.ToInt32(value);
                                utils.DebugWrite("Richiesta UpdateType: " + cs.UpdateType.ToString());
                                break;
                            default:
                                if ((key=="mc") || (key == "mv") || (key == "ut"))
                                {
                                    
                                }
                                else
                                {
                                    utils.DebugWrite("*** Error *** Key not mapped: " + key);
                                }
                                break;
                        }
                    }
                    else
                    {
                        utils.DebugWrite("*** Error *** RequestParseRevocationV2 KeyValue.Length <> 2: " + s);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the sections to the persistent download queue through dbManager under the given
        /// customer, product number and download path.
        /// </summary>
        public void AddToQueue(DUS.Core.ProxyWS.Models.SectionUpdateInfo[] sectionUpdateInfos, string dirNameDaShareDUS, string customerCode, string numProduct, string downloadPath)
        {
            dbManager.AddSectionToQueue(sectionUpdateInfos, customerCode, numProduct, downloadPath);
        }
        /// <summary>
        /// Sections whose PackageDir equals ---NOTIFICA--- in any case are skipped. For every other
        /// section dbManager.WriteNextRequest is called with the whole array, so two such sections
        /// make two identical calls.
        /// </summary>
        public void WriteNextRequest(DUS.Core.ProxyWS.Models.SectionUpdateInfo[] sectionUpdateInfos, DUS.Core.ProxyWS.Models.ClientStatus cs, DUS.Core.ProxyWS.Models.CustomerCredentials cc, StringBuilder request, bool isAll)
        {
            foreach (DUS.Core.ProxyWS.Models.SectionUpdateInfo u in sectionUpdateInfos)
            {
                if (String.Compare(u.PackageDir, "---NOTIFICA---", true) == 0)
                {
                }
                else
                {
                    dbManager.WriteNextRequest(sectionUpdateInfos, cs, cc, request, isAll);
                }
            }
        }
        /// <summary>
        /// Delegates writing the next request, built from the queue, to dbManager; isAll picks the
        /// full or normal form.
        /// </summary>
        public void WriteNextRequestFromQueue(StringBuilder request, bool isAll)
        {
            dbManager.WriteNextRequestV2FromQueue(request, isAll);
        }
        /// <summary>
        /// Rebuilds three text files per section in share\&lt;ProductCode&gt;, creating the folder
        /// if missing: ELENCO.DAV and LISTA are deleted and refilled with one line per update, and
        /// Riep.log is deleted and given a session header.
        /// </summary>
        private void WriteSpyFiles(DUS.Core.ProxyWS.Models.SectionUpdateInfo[] sectionUpdateInfos)
        {
            foreach (DUS.Core.ProxyWS.Models.SectionUpdateInfo u in sectionUpdateInfos)
            {
                string dirfile = Path.Combine(GetMelrenoShareDUS(), u.ProductCode);
                System.IO.Directory.CreateDirectory(dirfile);
                string dirfileLista = Path.Combine(dirfile, "LISTA");
                string dirfileRiep = Path.Combine(dirfile, "Riep.log");
                dirfile = Path.Combine(dirfile, "ELENCO.DAV");
                if (File.Exists(dirfile))
                {
                    File.Delete(dirfile);
                }
                if (File.Exists(dirfileLista))
                {
                    File.Delete(dirfileLista);
                }                
                if (File.Exists(dirfileRiep))
                {
                    File.Delete(dirfileRiep);
                }

                utils.DebugWrite("SectionName: " + u.SectionName);
                utils.DebugWrite("PackageType: " + u.PackageType.ToString());
                utils.DebugWrite("ProductCode: " + u.ProductCode);
                utils.DebugWrite("LineCode: " + u.LineCode);
                utils.DebugWrite("ReleaseCode: " + u.ReleaseCode);
                utils.DebugWrite("ReleaseDate: " + u.ReleaseDate.ToShortDateString());
                utils.DebugWrite("DocumentUrl: " + u.DocumentUrl);
                utils.DebugWrite("numero moduli: " + u.Updates.Length);

                foreach (DUS.Core.ProxyWS.Models.UpdateInfo s in u.Updates)
                {
                    utils.DebugWrite(" - " + s.Description);
                    utils.DebugWrite("   - PackageUrl: " + s.PackageUrl);
                    utils.DebugWrite("   - ReleaseCode: " + s.ReleaseCode);
                    utils.DebugWrite("   - Size: " + s.Size);
                    utils.DebugWrite("   - Crc: " + s.Crc);

                    Uri myUri = new Uri(s.PackageUrl);
                    // The description is trimmed and padded or cut to exactly 30 characters so the
                    // columns line up: 'Fix' becomes 'Fix' plus 27 spaces. Each ELENCO.DAV line is
                    // the date as dd/MM/yy, the letter P, the release code, the description and
                    // the last segment of the package URL, with no separators.
                    string sDescription = s.Description.Trim().PadRight(30);
                    if (sDescription.Length > 30) sDescription = sDescription.Substring(0, 30);

                    System.IO.File.AppendAllText(dirfile,
                        string.Format("{0}{1}{2}{3}{4}{5}", DateTime.Now.ToString("dd/MM/yy"),
                                            "P",
                                            s.ReleaseCode,
                                            sDescription,
                                            myUri.Segments[myUri.Segments.Length - 1],
                                            Environment.NewLine));
                    System.IO.File.AppendAllText(dirfileLista, string.Format("{0}{1}", myUri.Segments[myUri.Segments.Length - 1], Environment.NewLine));
                }
                System.IO.File.AppendAllText(dirfileRiep, string.Format("Sessione del {0}", DateTime.Now.ToLongDateString()) + Environment.NewLine);
                System.IO.File.AppendAllText(dirfileRiep, string.Format("===============================================") + Environment.NewLine);
                System.IO.File.AppendAllText(dirfileRiep, string.Format(" ") + Environment.NewLine);
            }
        }
        /// <summary>
        /// Encrypts the password inside the passed object, so the caller's instance holds the
        /// encrypted form afterwards, then serializes it to the proxy file. If either step throws,
        /// a default ProxySetup is written instead.
        /// </summary>
        private void setModelProxy(ProxySetup modelServiceProxy)
        {
            try
            {
                modelServiceProxy.ProxyPassword = modelServiceMethods.Encrypt(modelServiceProxy.ProxyPassword, "PROXY-KEY-PLACEHOLDER");

                modelServiceMethods.SerializeProxyXML(modelServiceProxy, utils.ProxyFullName);
            }
            catch (Exception)
            {
                modelServiceMethods.SerializeProxyXML(new ProxySetup(), utils.ProxyFullName);
            }
        }
        /// <summary>
        /// Loads the proxy setup from the proxy file on every call and decrypts its password. A
        /// missing file, a file that deserializes to null, or any read error makes it write a
        /// default setup with the encrypted default password. Unless writing that default throws, a
        /// non-null setup is returned.
        /// </summary>
        public ProxySetup getModelProxy()
        {
            ProxySetup modelServiceProxy = new ProxySetup();
            if (File.Exists(utils.ProxyFullName.ToString()))
            {
                try
                {
                    modelServiceProxy = modelServiceMethods.DeserializeProxyXML(utils.ProxyFullName);
                    if (modelServiceProxy != null)
                    {
                        modelServiceProxy.ProxyPassword = modelServiceMethods.Decrypt(modelServiceProxy.ProxyPassword, "PROXY-KEY-PLACEHOLDER");
                    }
                    else
                    {
                        utils.DebugWrite("DUService.Presenters.Presenter getModelProxy DeserializeProxyXML Error");
                        modelServiceProxy = new ProxySetup();
                        modelServiceProxy.ProxyPassword = modelServiceMethods.Encrypt(modelServiceProxy.ProxyPassword, "PROXY-KEY-PLACEHOLDER");
                        modelServiceMethods.SerializeProxyXML(modelServiceProxy, utils.ProxyFullName);
                    }
                }
                catch (Exception ex)
                {
                    utils.DebugWrite("DUService.Presenters.Presenter getModelProxy DeserializeProxyXML Error: " + ex.Message);
                    modelServiceProxy = new ProxySetup();
                    modelServiceProxy.ProxyPassword = modelServiceMethods.Encrypt(modelServiceProxy.ProxyPassword, "PROXY-KEY-PLACEHOLDER");
                    modelServiceMethods.SerializeProxyXML(modelServiceProxy, utils.ProxyFullName);
                }
            }
            else
            {
                utils.DebugWrite("DUService.Presenters.Presenter getModelProxy: " + utils.ProxyFullName.ToString() + " non esiste. Inizializzato.");
                modelServiceProxy.ProxyPassword = modelServiceMethods.Encrypt(modelServiceProxy.ProxyPassword, "PROXY-KEY-PLACEHOLDER");
                modelServiceMethods.SerializeProxyXML(modelServiceProxy, utils.ProxyFullName);
            }
            return modelServiceProxy;
        }

        #region Action
        /// <summary>
        /// Maps RESUME, SUSPEND, CANCEL and COMPLETE to the downloader's job methods; the match is
        /// case-sensitive and any other text does nothing.
        /// </summary>
        private void PerformActionJob(string action, List<Guid> guids)
        {
            switch (action)
            {
                case "RESUME":
                    downloader.ResumeJobs(guids);
                    break;
                case "SUSPEND":
                    downloader.SuspendJobs(guids);
                    break;
                case "CANCEL":
                    downloader.CancelJobs(guids);
                    break;
                case "COMPLETE":
                    downloader.CompleteJobs(guids);
                    break;
            }
        }
        /// <summary>
        /// Runs a maintenance action on the listed product codes through dbManager and returns text
        /// for the reply only for READCHECK. Unknown actions do nothing and return null.
        /// </summary>
        private string PerformActionProduct(string action, List<string> pcs)
        {
            string ret = null;
            switch (action)
            {
                case "CLEAN":
                    dbManager.CleanDashare(pcs);
                    break;
                case "CLEANCACHEALL":
                    dbManager.CleanCacheAll();
                    break;
                case "CLEANVERSION":
                    dbManager.CleanDashareByVersion(pcs);
                    break;
                case "CLEANVERSIONBRAND":
                    dbManager.CleanDashareByVersionBrand(pcs);
                    break;
                case "AUTOREQUESTTRUE":
                    dbManager.WriteChangeAutoRequestDBDwn(true, pcs);
                    break;
                case "AUTOREQUESTFALSE":
                    dbManager.WriteChangeAutoRequestDBDwn(false, pcs);
                    break;
                case "SAVECHECK":
                    // Only the first code is saved; an empty list saves nothing.
                    if ((pcs != null) && (pcs.Count>0))
                    {
                        modelServiceMethods.SaveAutoCheck(pcs[0]);
                    }
                    break;
                case "READCHECK":
                    ret = modelServiceMethods.ReadAutoCheck().ToString();
                    break;
                case "DOWNLOAD":
                    foreach (DUSDownload dd in dbManager.GetAutoRequests(pcs))
                    {
                        StringBuilder message = new StringBuilder();
                        bool isAll = false;
                        bool isToQueue = false;
                        utils.DebugWrite("Force AutoRequests ProductCode: " + dd.ProductCode);
                        // An auto request whose type is ALL in any case checks all updates; any
                        // other type checks the normal set. A null type throws on ToUpper and
                        // stops the loop.
                        if (dd.ProductRequestType.ToUpper() == "ALL")
                        {
                            isAll = true;
                        }
                        else
                        {
                            isAll = false;
                        }
                        // No socket is passed, so CheckUpdates sends nothing and runs the full
                        // check and queue for this product.
                        CheckUpdates(null, new System.Text.StringBuilder(dd.ProductRequest), null, message, isAll, isToQueue, RequestType.SECTION);
                    }
                    break;
                case "CHECKUPDATESBYSTATUSINF":
                    // pcs[0]: il file di stato (status.inf) del prodotto, pcs[1]: l'estensione del prodotto
                    using (DUService.BackOffice.BOManager manager = new DUService.BackOffice.BOManager(getModelProxy()))
                    {
                        manager.CurrentServiceVersion = CurrentServiceVersion;
                        manager.Constants = constants;
                        manager.Utils = utils;
                        manager.DbManager = dbManager;
                        manager.Initialize();
                        // Throws when pcs has fewer than two codes, and the caller then answers
                        // STOP with the error text. This action does not test the transmission
                        // block.
                        DUS.Core.ProxyWS.Models.SectionUpdateInfo[] sectionUpdateInfos = manager.GetUpdatesByStatusInfo(pcs[0]);
                        if (sectionUpdateInfos != null)
                        {
                            foreach (DUS.Core.ProxyWS.Models.SectionUpdateInfo u in sectionUpdateInfos)
                            {
                                if (string.IsNullOrEmpty(u.ProductCode)) u.ProductCode = pcs[1];
                            }
                            // il cliente e' la riga CustomerCode=<codice> del file di stato
                            string customerCode = "";
                            foreach (string line in File.ReadAllLines(pcs[0]))
                            {
                                // Split with a limit of 2 keeps any '=' inside the value; if
                                // several CustomerCode lines exist the last one wins, and without
                                // one the code stays empty.
                                string[] pair = line.Split(new char[] { '=' }, 2);
                                if (pair.Length == 2 && pair[0].Trim() == "CustomerCode") customerCode = pair[1].Trim();
                            }
                            AddToQueue(sectionUpdateInfos, GetMelrenoShareDUS(), customerCode, "", "");
                        }
                    }
                    break;
            }
            return ret;
        }        

        /// <summary>
        /// Manages one pill record found by the search fields. GET returns the pill file name when
        /// the stored record exists and is a pill, else an empty string. ADD inserts a new enabled
        /// pill or updates the description and flag of the stored one. DELETE clears only the pill
        /// flag when the record is also a feed, otherwise deletes it. DOWNLOAD fetches changed
        /// pills; DOWNLOADALL fetches all.
        /// </summary>
        private string PerformPillAction(string action, DUSNewsProduct _DUSNewsProductSearch)
        {
            string ret = null;
            DUSNewsProduct _DUSNewsProduct = new DUSNewsProduct();
            switch (action)
            {
                case "GET":
                    _DUSNewsProduct = dbManager.GetPill(_DUSNewsProductSearch);
                    if (_DUSNewsProduct != null && _DUSNewsProduct.IsPill)
                    {
                        ret = dbManager.GetPillFullName(_DUSNewsProductSearch);
                    }
                    else
                    {
                        ret = string.Empty;
                    }
                    break;
                case "ADD":
                    _DUSNewsProduct = dbManager.GetPill(_DUSNewsProductSearch);
                    if (_DUSNewsProduct == null)
                    {
                        _DUSNewsProductSearch.IsPill = true;
                        _DUSNewsProductSearch.IsEnabled = true;
                        dbManager.AddPill(_DUSNewsProductSearch);
                    }
                    else
                    {
                        _DUSNewsProduct.ProductDescription = _DUSNewsProductSearch.ProductDescription;
                        _DUSNewsProduct.IsPill = _DUSNewsProductSearch.IsPill;
                        dbManager.AddPill(_DUSNewsProduct);
                    }
                    break;
                case "DELETE":
                    _DUSNewsProduct = dbManager.GetPill(_DUSNewsProductSearch);
                    if (_DUSNewsProduct != null)
                    {
                        if (_DUSNewsProduct.IsFeed)
                        {
                            _DUSNewsProduct.IsPill = false;
                            dbManager.AddPill(_DUSNewsProduct);
                        }
                        else
                        {
                            dbManager.DeletePill(_DUSNewsProductSearch);
                        }
                    }
                    break;
                case "DOWNLOAD":
                    List<DUSNewsProduct> sectionsToRequestPill = dbManager.GetAutoRequestsPills();
                    DownloadPills(sectionsToRequestPill, maxAgeFeeds, false);
                    break;
                case "DOWNLOADALL":
                    List<DUSNewsProduct> sectionsToRequestPillAll = dbManager.GetAutoRequestsPills();
                    DownloadPills(sectionsToRequestPillAll, maxAgeFeeds, true);
                    break;
            }
            return ret;
        }
        /// <summary>
        /// For each pill record decides whether to fetch, then fetches with a fixed early begin
        /// date, replacing the local file only when the response holds a &lt;/category&gt; element.
        /// Without isAll, a missing local file forces a fetch; otherwise an existpills query since
        /// the file's last write time decides: empty or 'true' fetches, 'false' skips, and any
        /// other text makes bool.Parse throw, ending the whole loop.
        /// </summary>
        internal void DownloadPills(List<DUSNewsProduct> sectionsToRequest, int maxAgeFeeds, bool isAll)
        {
            foreach (DUSNewsProduct dusnews in sectionsToRequest)
            {
                string localPath = dbManager.GetPillFullNameInternal(dusnews);

                DateTime dtLastWriteTime = DateTime.MinValue;
                bool testDwn = false;
                if (isAll)
                {
                    testDwn = true;
                }
                else
                {
                    if (File.Exists(localPath))
                    {
                        try
                        {
                            // A failure to read the time leaves MinValue, which is treated like a
                            // missing file and forces a fetch.
                            dtLastWriteTime = File.GetLastWriteTime(localPath);
                        }
                        catch
                        {
                        }
                    }
                    if (dtLastWriteTime > DateTime.MinValue)
                    {
                        utils.DebugWrite(string.Format("Check Download pill Brand, CustomerCode, ProductCode, LineCode e Extension: {0}, {1}, {2}, {3} e {4} ", dusnews.Brand, dusnews.CustomerCode, dusnews.ProductCode, dusnews.LineCode, dusnews.Extension));
                        string isExistUpdatesResponse = DownloadPills(null, dusnews, null, null, dtLastWriteTime, true);
                        if (String.IsNullOrEmpty(isExistUpdatesResponse))
                        {
                            testDwn = true;
                        }
                        else if (bool.Parse(isExistUpdatesResponse))
                        {
                            testDwn = true;
                        }
                    }
                    else
                    {
                        testDwn = true;
                    }
                }
                if (testDwn)
                {
                    utils.DebugWrite(string.Format("Download pill Brand, CustomerCode, ProductCode, LineCode e Extension: {0}, {1}, {2}, {3} e {4} ", dusnews.Brand, dusnews.CustomerCode, dusnews.ProductCode, dusnews.LineCode, dusnews.Extension));
                    // The fetch always starts from the same early date, so the whole pill set is
                    // requested, not only the changes.
                    dtLastWriteTime = new DateTime(2000, 1, 1);
                    string request = DownloadPills(null, dusnews, null, null, dtLastWriteTime, false);
                    // The marker test is case-insensitive through ToLower; a response without it
                    // leaves the old file untouched.
                    if (!string.IsNullOrEmpty(request) && request.ToLower().Contains("</category>"))
                    {
                        if (!string.IsNullOrEmpty(localPath))
                        {
                            if (System.IO.File.Exists(localPath))
                            {
                                System.IO.File.Delete(localPath);
                            }
                            if (!Directory.Exists(Path.GetDirectoryName(localPath)))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                            }
                            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                            // A null XmlResolver stops the document from loading external
                            // resources such as a DTD while parsing. Invalid XML throws here and
                            // ends the loop.
                            doc.XmlResolver = null;
                            doc.LoadXml(request);
                            doc.Save(localPath);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Mirror of PerformPillAction for feed records: GET returns the feed file name, ADD
        /// inserts or updates, DELETE keeps a record that is also a pill and only clears its feed
        /// flag, and the download actions go through DownloadFeeds with maxAgeFeeds.
        /// </summary>
        private string PerformFeedAction(string action, DUSNewsProduct _DUSNewsProductSearch)
        {
            string ret = null;
            DUSNewsProduct _DUSNewsProduct = new DUSNewsProduct();
            switch (action)
            {
                case "GET":
                    _DUSNewsProduct = dbManager.GetNews(_DUSNewsProductSearch);
                    if (_DUSNewsProduct != null && _DUSNewsProduct.IsFeed)
                    {
                        ret = dbManager.GetFeedFullName(_DUSNewsProductSearch);
                    }
                    else
                    {
                        ret = string.Empty;
                    }
                    break;
                case "ADD":
                    _DUSNewsProduct = dbManager.GetNews(_DUSNewsProductSearch);
                    if (_DUSNewsProduct == null)
                    {
                        _DUSNewsProductSearch.IsFeed = true;
                        _DUSNewsProductSearch.IsEnabled = true;
                        dbManager.AddNews(_DUSNewsProductSearch);
                    }
                    else
                    {
                        _DUSNewsProduct.ProductDescription = _DUSNewsProductSearch.ProductDescription;
                        _DUSNewsProduct.IsFeed = _DUSNewsProductSearch.IsFeed;
                        dbManager.AddNews(_DUSNewsProduct);
                    }
                    break;
                case "DELETE":
                    _DUSNewsProduct = dbManager.GetNews(_DUSNewsProductSearch);
                    if (_DUSNewsProduct != null)
                    {
                        if (_DUSNewsProduct.IsPill)
                        {
                            _DUSNewsProduct.IsFeed = false;
                            dbManager.AddNews(_DUSNewsProduct);
                        }
                        else
                        {
                            dbManager.DeleteNews(_DUSNewsProductSearch);
                        }
                    }
                    break;
                case "DOWNLOAD":
                    List<DUSNewsProduct> sectionsToRequestFeed = dbManager.GetAutoRequestsFeeds();
                    DownloadFeeds(sectionsToRequestFeed, maxAgeFeeds, false);
                    break;
                case "DOWNLOADALL":
                    List<DUSNewsProduct> sectionsToRequestFeedAll = dbManager.GetAutoRequestsFeeds();
                    DownloadFeeds(sectionsToRequestFeedAll, maxAgeFeeds, true);
                    break;
            }
            return ret;
        }
        /// <summary>
        /// Custom feeds are keyed by title. GET returns the stored file name for the title or an
        /// empty string, ADD inserts an enabled feed or replaces the URL of an existing one, DELETE
        /// removes it, and both DOWNLOAD and DOWNLOADALL fetch every auto-request custom feed
        /// without a freshness check.
        /// </summary>
        private string PerformCustomFeedAction(string action, DUSNewsCustom _DUSNewsCustomSearch)
        {
            string ret = null;
            DUSNewsCustom _DUSNewsCustom = null;
            switch (action)
            {
                case "GET":
                    _DUSNewsCustom = dbManager.GetCustomNews(_DUSNewsCustomSearch);
                    if (_DUSNewsCustom != null)
                    {
                        ret = dbManager.GetCustomFeedFullName(_DUSNewsCustomSearch.FeedTitle);
                    }
                    else
                    {
                        ret = string.Empty;
                    }
                    break;
                case "ADD":
                    _DUSNewsCustom = dbManager.GetCustomNews(_DUSNewsCustomSearch);
                    if (_DUSNewsCustom == null)
                    {
                        _DUSNewsCustomSearch.IsEnabled = true;
                        dbManager.AddCustomNews(_DUSNewsCustomSearch);
                    }
                    else
                    {
                        _DUSNewsCustom.FeedUrl = _DUSNewsCustomSearch.FeedUrl;
                        dbManager.AddCustomNews(_DUSNewsCustom);
                    }
                    break;
                case "DELETE":
                    dbManager.DeleteCustomNews(_DUSNewsCustomSearch);
                    break;
                case "DOWNLOAD":
                case "DOWNLOADALL":
                    List<DUSNewsCustom> sectionsToRequestFeedCustom = dbManager.GetAutoRequestsCustomFeeds();
                    DownloadCustomFeeds(sectionsToRequestFeedCustom);
                    break;
            }
            return ret;
        }
        /// <summary>
        /// Keeps a per-product lock made of an entry in productsLocked and an open handle on the
        /// share's lock file. LOCK first drops expired entries, then succeeds only if neither the
        /// list nor the file shows a lock; UNLOCK answers OK unless closing the file fails;
        /// KEEPALIVE and SETKEEPALIVE refresh the entry's time. Unknown actions return null. The
        /// list is saved after every call, and a save failure is only logged.
        /// </summary>
        private string PerformLockUnlock(string action, DUSLockProduct _DUSProduct, string registrySharePathFullResult)
        {
            string _productCode = _DUSProduct.ProductCode;
            string _lineCode = _DUSProduct.LineCode;
            string _extension = _DUSProduct.Extension;
            // The codes are normalized by dbManager before any comparison, so entries added and
            // searched later all use the normalized form.
            dbManager.SetCorrectProductCodeLineCodeExtensionCode(ref _productCode, ref _lineCode, ref _extension);
            _DUSProduct.ProductCode = _productCode;
            _DUSProduct.LineCode = _lineCode;
            _DUSProduct.Extension = _extension;
            utils.DebugWrite(string.Format("PerformLockUnlock: {0}|{1}|{2}|{3}|{4}: {5} ", action, _DUSProduct.Brand, _DUSProduct.ProductCode, _DUSProduct.LineCode, _DUSProduct.Extension, registrySharePathFullResult));
            string ret = null;
            if (this.productsLocked == null)
            {
                this.productsLocked = new List<DUSLockProduct>();
            }            
            switch (action)
            {
                case "LOCK":
                    productRemoveKeepAliveExpired();
                    if (!isProductLocked(_DUSProduct, registrySharePathFullResult))
                    {
                        //create file:
                        try
                        {
                            // Only one lock file handle exists: a handle left from an earlier
                            // lock, for example on another share path, is closed before the new
                            // one is opened.
                            if (swLock != null)
                            {
                                utils.DebugWrite(System.String.Format("PerformLockUnlock LOCK: CHIUSURA LOCK FISICO PREC"));
                                swLock.Close();
                                swLock.Dispose();
                                swLock = null;
                            }
                            utils.DebugWrite(System.String.Format("PerformLockUnlock LOCK: LOCK FISICO"));
                            // Opening the writer creates or empties the lock file and holds it
                            // open; while it stays open, the probe in isProductLocked fails to
                            // open it for another product on this share, so a second LOCK there
                            // answers KO until UNLOCK.
                            swLock = new StreamWriter(Path.Combine(registrySharePathFullResult, "lock"));
                            
                            utils.DebugWrite(System.String.Format("PerformLockUnlock LOCK: LOCK LOGICO"));
                            // The keep-alive time restarts at now; with KeepAliveIntervalSeconds
                            // 60 the entry is dropped by the next LOCK that comes more than 60
                            // seconds after the last keep-alive.
                            _DUSProduct.LastKeepAlive = DateTime.Now;
                            productsLocked.Add(_DUSProduct);
                            ret = "OK";
                            utils.DebugWrite(System.String.Format("PerformLockUnlock LOCK: LOCK ESEGUITI"));
                        }
                        catch (Exception ex)
                        {
                            utils.DebugWrite(System.String.Format("PerformLockUnlock LOCK Exception: {0}", ex.Message));
                            ret = "KO";
                        }
                    }
                    else
                    {
                        // Already locked, by list or by file, gives KO without touching the
                        // current handle.
                        ret = "KO";
                    }

                    break;
                case "UNLOCK":
                    // UNLOCK answers OK whether or not the product was in the list, and closes the
                    // file handle even when it was opened for another product.
                    if (isProductLocked(_DUSProduct, registrySharePathFullResult))
                    {
                        productRemove(_DUSProduct);
                        ret = "OK";
                    }
                    else
                    {
                        ret = "OK";
                    }
                    try
                    {
                        if (swLock != null)
                        {
                            utils.DebugWrite(System.String.Format("PerformLockUnlock UNLOCK: CHIUSURA LOCK FISICO PREC"));
                            swLock.Close();
                            swLock.Dispose();
                            swLock = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        utils.DebugWrite(System.String.Format("PerformLockUnlock UNLOCK Exception: {0}", ex.Message));
                        ret = "KO";
                    }
                    break;
                case "KEEPALIVE":
                case "SETKEEPALIVE":
                    // A keep-alive for a product not in the list still answers OK.
                    setKeepAliveProductLocked(_DUSProduct);
                    ret = "OK";
                    break;
            }
            utils.DebugWrite(string.Format("LOCK PRODUCT ACTION: {0}|{1}|{2}|{3}|{4}: {5} ", action, _DUSProduct.Brand, _DUSProduct.ProductCode, _DUSProduct.LineCode, _DUSProduct.Extension, ret));
            utils.DebugWrite(string.Format("productsLocked.Count: {0}", productsLocked.Count));
            foreach (DUSLockProduct p in productsLocked)
            {
                utils.DebugWrite(string.Format("LOCK PRODUCT: {0}|{1}|{2}|{3}|{4}|{5} ", p.Brand, p.ProductCode, p.LineCode, p.Extension, p.LastKeepAlive, p.KeepAliveIntervalSeconds));
            }
            try
            {
                // Saving after every action lets LoadLockedProducts restore the list later.
                SaveLockedProducts();
            }
            catch (Exception ex)
            {
                utils.DebugWrite(string.Format("LOCK: {0} - {1}", utils.LockFullName.ToString(), ex.Message));
            }
            return ret;
        }

        /// <summary>
        /// Overwrites utils.LockFullName with the whole lock list as XML. Failures propagate to the
        /// caller, which in PerformLockUnlock only logs them.
        /// </summary>
        internal void SaveLockedProducts()
        {
            System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(List<DUSLockProduct>));
            StreamWriter sr = new StreamWriter(utils.LockFullName.ToString());
            xmlSerializer.Serialize(sr, productsLocked);
            sr.Close();
            sr.Dispose();
        }
        /// <summary>
        /// Replaces the lock list with the one saved in utils.LockFullName; FileMode.Open makes a
        /// missing file throw to the caller. Every loaded entry gets LastKeepAlive set to now, so
        /// restored locks get a full keep-alive interval before productRemoveKeepAliveExpired can
        /// drop them.
        /// </summary>
        internal void LoadLockedProducts()
        {
            System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(List<DUSLockProduct>));
            using (FileStream sr = new FileStream(utils.LockFullName.ToString(), FileMode.Open))
            {
                productsLocked = (List<DUSLockProduct>)xmlSerializer.Deserialize(sr);
            }
            utils.DebugWrite(string.Format("productsLocked loaded: {0}", productsLocked.Count));
            xmlSerializer = null;
            if (productsLocked.Count > 0)
            {
                foreach (DUSLockProduct product in productsLocked)
                {
                    product.LastKeepAlive = DateTime.Now;
                }
            }
        }
        
        /// <summary>
        /// True when the list holds an entry with the same brand and codes, when any entry has all
        /// four fields empty (which therefore blocks every product), or when the share's lock file
        /// cannot be opened for writing. The file probe creates or empties the lock file and closes
        /// it at once; any open failure, including a missing share path, counts as locked.
        /// </summary>
        private bool isProductLocked(DUSLockProduct _DUSProduct, string registrySharePathFullResult)
        {
            bool ret = false;
            foreach (DUSLockProduct p in productsLocked)
            {
                if ((p.Brand == _DUSProduct.Brand) && (p.ProductCode == _DUSProduct.ProductCode) && (p.LineCode == _DUSProduct.LineCode) && (p.Extension == _DUSProduct.Extension))
                {
                    ret = true;
                    break;
                }
                else if ((string.IsNullOrEmpty(p.Brand)) && (string.IsNullOrEmpty(p.ProductCode)) && (string.IsNullOrEmpty(p.LineCode)) && (string.IsNullOrEmpty(p.Extension)))
                {
                    ret = true;
                    break;
                }
            }
            if (!ret)
            {
                try
                {
                    utils.DebugWrite(string.Format("CHECK LOCK FISICO: {0}", registrySharePathFullResult + "lock"));
                    using (var swLockCheck = new StreamWriter(Path.Combine(registrySharePathFullResult, "lock")))
                    {
                        utils.DebugWrite(string.Format("CHECK LOCK FISICO: NOT LOCKED"));
                    }
                }
                catch
                {
                    utils.DebugWrite(string.Format("CHECK LOCK FISICO: LOCKED"));
                    ret = true;
                }
            }
            return ret;
        }
        /// <summary>
        /// Refreshes LastKeepAlive of the first matching entry; a product not in the list is
        /// ignored.
        /// </summary>
        private bool setKeepAliveProductLocked(DUSLockProduct _DUSProduct)
        {
            bool ret = false;
            foreach (DUSLockProduct p in productsLocked)
            {
                if ((p.Brand == _DUSProduct.Brand) && (p.ProductCode == _DUSProduct.ProductCode) && (p.LineCode == _DUSProduct.LineCode) && (p.Extension == _DUSProduct.Extension))
                {
                    p.LastKeepAlive = DateTime.Now;
                    break;
                }
            }
            return ret;
        }
        /// <summary>
        /// Removes only the first entry matching brand and codes; comparisons are exact and
        /// case-sensitive.
        /// </summary>
        private void productRemove(DUSLockProduct _DUSProduct)
        {
            int index = -1;
            for (int i = 0; i < productsLocked.Count; i++)
            {
                if ((productsLocked[i].Brand == _DUSProduct.Brand) && (productsLocked[i].ProductCode == _DUSProduct.ProductCode) && (productsLocked[i].LineCode == _DUSProduct.LineCode) && (productsLocked[i].Extension == _DUSProduct.Extension))
                {
                    index = i;
                    break;
                }
            }
            if (index >= 0)
            {
                productsLocked.RemoveAt(index);
            }
        }
        /// <summary>
        /// Removes every entry whose LastKeepAlive plus KeepAliveIntervalSeconds lies in the past,
        /// restarting the scan after each removal so indexes stay valid. Example: a last keep-alive
        /// at 10:00:00 with 60 seconds expires after 10:01:00; an interval of 0 or less expires at
        /// the next check.
        /// </summary>
        private void productRemoveKeepAliveExpired()
        {
            int index = -1;
            do
            {
                index = -1;
                for (int i = 0; i < productsLocked.Count; i++)
                {
                    if (productsLocked[i].LastKeepAlive.AddSeconds(productsLocked[i].KeepAliveIntervalSeconds) < DateTime.Now)
                    {
                        index = i;
                        break;
                    }
                }
                if (index >= 0)
                {
                    utils.DebugWrite(string.Format("LOCK PRODUCT SCADUTA: {0}|{1}|{2}|{3}|{4}|{5} ", productsLocked[index].Brand, productsLocked[index].ProductCode, productsLocked[index].LineCode, productsLocked[index].Extension, productsLocked[index].LastKeepAlive, productsLocked[index].KeepAliveIntervalSeconds));
                    productsLocked.RemoveAt(index);
                }
            } while (index >= 0);
        }
        #endregion
        /// <summary>
        /// Fetches every custom feed with a URL and stores it under the file name dbManager gives
        /// for its title. Valid XML is saved through XmlDocument; text that fails to parse is
        /// written as received. An empty response leaves the existing file untouched.
        /// </summary>
        internal void DownloadCustomFeeds(List<DUSNewsCustom> sectionsToRequest)
        {
            foreach (DUSNewsCustom dusnews in sectionsToRequest)
            {
                if (!string.IsNullOrEmpty(dusnews.FeedUrl))
                {
                    utils.DebugWrite(string.Format("Download news Title e Url: {0} e {1} ", dusnews.FeedTitle, dusnews.FeedUrl));
                    string request = DownloadCustomFeeds(null, dusnews, null, null);
                    if (!string.IsNullOrEmpty(request))
                    {
                        string customFileName = dbManager.GetCustomFeedFullNameInternal(dusnews.FeedTitle);
                        if (!string.IsNullOrEmpty(customFileName))
                        {
                            if (System.IO.File.Exists(customFileName))
                            {
                                System.IO.File.Delete(customFileName);
                            }
                            if (!Directory.Exists(Path.GetDirectoryName(customFileName)))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(customFileName));
                            }
                            try
                            {
                                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                                doc.XmlResolver = null;
                                doc.LoadXml(request);
                                doc.Save(customFileName);
                            }
                            catch (Exception ex)
                            {
                                utils.DebugWrite(string.Format("Download news Title e Url *** Exception ***: {0}", ex.Message));
                                System.IO.File.WriteAllText(customFileName, request);
                            }
                        }
                    }
                    else
                    {
                        utils.DebugWrite(string.Format("Download news Title e Url *** IsNullOrEmpty *** : {0} e {1} ", dusnews.FeedTitle, dusnews.FeedUrl));
                    }
                }
            }
        }
        /// <summary>
        /// Same decision steps as DownloadPills(list), with existnews queries, but the fetch begins
        /// maxAgeFeeds days before now and the local file is replaced only when the response
        /// contains an &lt;item&gt; element.
        /// </summary>
        internal void DownloadFeeds(List<DUSNewsProduct> sectionsToRequest, int maxAgeFeeds, bool isAll)
        {
            foreach (DUSNewsProduct dusnews in sectionsToRequest)
            {
                string localPath = dbManager.GetFeedFullNameInternal(dusnews);

                bool testDwn = false;
                DateTime dtLastWriteTime = DateTime.MinValue;
                if (isAll)
                {
                    testDwn = true;
                }
                else
                {
                    if (File.Exists(localPath))
                    {
                        try
                        {
                            dtLastWriteTime = File.GetLastWriteTime(localPath);
                        }
                        catch
                        {
                        }
                    }
                    if (dtLastWriteTime > DateTime.MinValue)
                    {
                        utils.DebugWrite(string.Format("CHECK Download news Brand, CustomerCode, ProductCode, LineCode e Extension: {0}, {1}, {2}, {3} e {4} ", dusnews.Brand, dusnews.CustomerCode, dusnews.ProductCode, dusnews.LineCode, dusnews.Extension));
                        string isExistUpdatesResponse = DownloadFeeds(null, dusnews, null, null, dtLastWriteTime, true);
                        if (String.IsNullOrEmpty(isExistUpdatesResponse))
                        {
                            testDwn = true;
                        }
                        else if (bool.Parse(isExistUpdatesResponse))
                        {
                            testDwn = true;
                        }
                    }
                    else
                    {
                        testDwn = true;
                    }
                }
                if (testDwn)
                {
                    utils.DebugWrite(string.Format("Download news Brand, CustomerCode, ProductCode, LineCode e Extension: {0}, {1}, {2}, {3} e {4} ", dusnews.Brand, dusnews.CustomerCode, dusnews.ProductCode, dusnews.LineCode, dusnews.Extension));
                    // Example: maxAgeFeeds 14 sets the begin date to 14 days before the current
                    // time.
                    dtLastWriteTime = DateTime.Now.AddDays(maxAgeFeeds * (-1));
                    string request = DownloadFeeds(null, dusnews, null, null, dtLastWriteTime, false);
                    if (!string.IsNullOrEmpty(request) && request.ToLower().Contains("<item>"))
                    {
                        if (!string.IsNullOrEmpty(localPath))
                        {
                            if (System.IO.File.Exists(localPath))
                            {
                                System.IO.File.Delete(localPath);
                            }
                            if (!Directory.Exists(Path.GetDirectoryName(localPath)))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                            }
                            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                            doc.XmlResolver = null;
                            doc.LoadXml(request);
                            doc.Save(localPath);
                        }
                    }
                }
            }
        }
    #region other

    /// <summary>
    /// Registers the user and workstation on the slot of socketID. For CONSOLE/CONSOLE it first
    /// looks for any open slot already registered that way and then returns -2, but the slot is
    /// still updated. -1 means no slot with this id and takes precedence over -2; 0 means
    /// registered.
    /// </summary>
    public int UpdateSocket(int socketID, string uid, string wks)
        {
            int ret = 0;
            if (uid == "CONSOLE" && wks == "CONSOLE")
            {
                if (FindSocketByUidWks(uid, wks) != null)
                {
                    ret = -2;
                }
            }
            SocketInfo socket = FindSocketByID(socketID);
            if (socket != null)
            {
                socket.UserID = uid;
                socket.Workstation = wks;
                if (ret != -2) ret = 0;
            }
            else
            {
                ret = -1;
            }
            socket = null;
            return ret;
        }
        /// <summary>
        /// Opens the slot of socketNumber for a new connection: a closed slot is reset (empty user
        /// and workstation, new time, remote host) and marked open, returning 0. An already open
        /// slot returns -2 and is left as is; an unknown id returns -1.
        /// </summary>
        public int UpdateSocket(int socketNumber, string remoteEndPoint)
        {
            int ret = 0;
            SocketInfo socket = FindSocketByID(socketNumber);
            if (socket != null)
            {
                if (socket.Open == false)
                {
                    socket.DataRichiesta = DateTime.Now;
                    socket.UserID = string.Empty;
                    socket.Workstation = string.Empty;
                    socket.Open = true;
                    socket.RemoteHost = remoteEndPoint;
                }
                else
                {
                    ret = -2;
                }
            }
            else
            {
                ret = -1;
            }
            socket = null;
            return ret;
        }

        /// <summary>
        /// List.Find returns null when no slot has this id.
        /// </summary>
        public SocketInfo FindSocketByID(int socketID)
        {
            return modelService.Infos.Find(delegate(SocketInfo sk)
            {
                return sk.SocketID == socketID;
            }
            );
        }

        /// <summary>
        /// Matches only open slots with both the given user and workstation; null when none.
        /// </summary>
        public SocketInfo FindSocketByUidWks(string uid, string wks)
        {
            return modelService.Infos.Find(delegate(SocketInfo sk)
            {
                return (sk.Workstation == wks
                && sk.UserID == uid && sk.Open == true);
            }
            );
        }

        /// <summary>
        /// Sends the whole buffer on the client's socket and returns the byte count from
        /// Socket.Send, or -1 when there is no socket or the send throws; errors are only logged,
        /// so handlers never see a send failure as an exception.
        /// </summary>
        private int currentSocketSend(SocketPacketUP socketData, byte[] message)
        {
            int result = -1;
            try
            {
                if (socketData != null && socketData.CurrentSocket != null)
                {
                    result = socketData.CurrentSocket.Send(message);
                }
                else
                {
                    utils.DebugWrite("currentSocketSend Error : socketData o CurrentSocket non sono istanziati.", true, true);
                }
            }
            catch (Exception ex)
            {
                utils.DebugWrite("currentSocketSend Error : " + ex.Message, true, true);
            }
            return result;
        }

        /// <summary>
        /// Formats bytes as C# array text: bytes 1 and 2 give 'new byte[] { 1, 2, }'.
        /// </summary>
        public string PrintByteArray(byte[] bytes)
        {
            var sb = new StringBuilder("new byte[] { ");
            foreach (var b in bytes)
            {
                sb.Append(b + ", ");
            }
            sb.Append("}");
            return sb.ToString();
        }

        #region Convert String To Send
        public byte[] ToSend(byte[] responseDecrypted)
        {
            byte[] temp = ToSend(responseDecrypted, null);
            return temp;
        }
        public byte[] ToSend(StringBuilder message)
        {
            byte[] temp = ToSend(null, message);
            return temp;
        }
        /// <summary>
        /// Builds the reply as two frames, each wrapped in the bytes 0xFF 0xFE at both ends: first
        /// the payload (no bytes when null), then the ASCII message. Example: a null payload and
        /// message 'PASS|' give 13 bytes: FF FE FF FE, then FF FE, the five characters, FF FE.
        /// </summary>
        public byte[] ToSend(byte[] responseDecrypted, StringBuilder message)
        {
            byte[] temp = null;
            byte[] startByteTotalSend = null;
            if (responseDecrypted == null)
            {
                temp = new byte[0];
                responseDecrypted = new byte[0];
                // An empty payload still yields its 4-byte frame, so the reply always holds two
                // frames.
                startByteTotalSend = new byte[4];
                startByteTotalSend[0] = 0xFF;
                startByteTotalSend[1] = 0xFE;
                startByteTotalSend[startByteTotalSend.Length - 2] = 0xFF;
                startByteTotalSend[startByteTotalSend.Length - 1] = 0xFE;
            }
            else
            {
                startByteTotalSend = new byte[responseDecrypted.Length + 4];
                startByteTotalSend[0] = 0xFF;
                startByteTotalSend[1] = 0xFE;
                startByteTotalSend[startByteTotalSend.Length - 2] = 0xFF;
                startByteTotalSend[startByteTotalSend.Length - 1] = 0xFE;
                Array.Copy(responseDecrypted, 0, startByteTotalSend, 2, responseDecrypted.Length);
            }

            byte[] messageByte = ToSendMessage(message);

            byte[] startByteTotal = new byte[startByteTotalSend.Length + messageByte.Length];
            Array.Copy(startByteTotalSend, 0, startByteTotal, 0, startByteTotalSend.Length);

            Array.Copy(messageByte, 0, startByteTotal, startByteTotalSend.Length, messageByte.Length);

            temp = null;
            startByteTotalSend = null;

            return startByteTotal;
        }
        /// <summary>
        /// Encodes the message with ASCII, where any character outside 0-127 becomes '?', and wraps
        /// it in the same FF FE bytes; a null message gives just the 4 frame bytes.
        /// </summary>
        private byte[] ToSendMessage(StringBuilder message)
        {
            byte[] tempMessage = null;
            byte[] messageTot = null;
            if (message == null)
            {
                tempMessage = new byte[0];
                messageTot = new byte[0];
            }
            else
            {
                tempMessage = new ASCIIEncoding().GetBytes(message.ToString());

                messageTot = new byte[tempMessage.Length];
                Array.Copy(tempMessage, 0, messageTot, 0, tempMessage.Length);
            }

            byte[] startByteTotal = new byte[messageTot.Length + 4];
            startByteTotal[0] = 0xFF;
            startByteTotal[1] = 0xFE;
            startByteTotal[startByteTotal.Length - 2] = 0xFF;
            startByteTotal[startByteTotal.Length - 1] = 0xFE;

            Array.Copy(messageTot, 0, startByteTotal, 2, messageTot.Length);

            tempMessage = null;
            messageTot = null;

            return startByteTotal;
        }
        /// <summary>
        /// Always returns the 4 frame bytes of an empty frame; the argument is replaced by an empty
        /// array before use.
        /// </summary>
        private byte[] ToSendClass(byte[] responseDecrypted)
        {
            byte[] temp = null;
            byte[] startByteTotalSend = null;
            responseDecrypted = new byte[0];
            byte[] startByteTotal = new byte[responseDecrypted.Length + 4];

            startByteTotal[0] = 0xFF;
            startByteTotal[1] = 0xFE;
            startByteTotal[startByteTotal.Length - 2] = 0xFF;
            startByteTotal[startByteTotal.Length - 1] = 0xFE;

            Array.Copy(responseDecrypted, 0, startByteTotal, 2, responseDecrypted.Length);

            responseDecrypted = null;

            return startByteTotal;
        }
        #endregion
        /// <summary>
        /// Reads 'key=value' lines from Version.txt or VersionUpd.txt in the folder of the running
        /// assembly; when both exist, VersionUpd.txt is read. Returns the trimmed text between the
        /// first and any second '=' of the first line starting with key and '=' in any case, or
        /// null when no file or line matches. Example: 'VERSION=2.1' gives '2.1', while 'Version =
        /// 2.1' does not match.
        /// </summary>
        private string getVersion(string key)
        {
            string fileVersion = null;
            System.IO.FileInfo file = new System.IO.FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string filename = System.IO.Path.Combine(file.DirectoryName, "Version.txt");
            string fileUpd = System.IO.Path.Combine(file.DirectoryName, "VersionUpd.txt");
            string appo = null;
            if (System.IO.File.Exists(filename))
            {
                appo = filename;
            }
            if (System.IO.File.Exists(fileUpd))
            {
                appo = fileUpd;
            }
            if (!string.IsNullOrEmpty(appo))
            {
                string[] lines = System.IO.File.ReadAllLines(appo);
                if (lines != null && lines.Length > 0)
                {
                    foreach (string amk in lines)
                    {
                        if (amk.StartsWith(key + "=", StringComparison.InvariantCultureIgnoreCase))
                        {
                            fileVersion = amk.Split('=')[1].Trim();
                            break;
                        }
                    }
                }
            }
            return fileVersion;
        }

        #region Share File System
        /// <summary>
        /// Chooses the path the service itself should use for the share. When the configured full
        /// path equals the UNC path built from this host's name and the share name, compared
        /// without case, a write-and-delete test runs in the local SharePath, and if it passes the
        /// local path is returned. Otherwise the full path is tested and returned whatever the
        /// outcome.
        /// </summary>
        private string GetSharePathFullxService(string registryShareName, string registryWy, string registrySharePath, string registrySharePathFull)
        {
            string result = null;
            string result2 = null;
            string testFileName = null;

            utils.DebugWrite(string.Format("DUService.Presenters.Presenter.GetSharePathFull...", ""));

            result = registrySharePathFull;
            result2 = string.Format("\\\\{0}\\{1}", Dns.GetHostName(), registryShareName);
            utils.DebugWrite(string.Format("result: {0}", result));
            utils.DebugWrite(string.Format("result2: {0}", result2));

            if (string.Compare(result, result2, true) == 0)
            {
                testFileName = System.IO.Path.Combine(registrySharePath, System.Guid.NewGuid().ToString() + ".txt");
                utils.DebugWrite("GetSharePathFull - Test di scrittura e cancellazione in " + testFileName);
                try
                {
                    System.IO.File.AppendAllText(testFileName, "GetSharePathFull - Test di scrittura");
                    System.IO.File.Delete(testFileName);
                    utils.DebugWrite("GetSharePathFull - Test di scrittura e cancellazione OK.");

                    utils.DebugWrite(string.Format("DUService.Presenters.Presenter.GetSharePathFull: result -> {0}", result));
                    return registrySharePath;
                }
                catch (Exception ex)
                {
                    utils.DebugWrite("GetSharePathFull - Errore: " + ex.Message);
                }
            }

            testFileName = System.IO.Path.Combine(result, System.Guid.NewGuid().ToString() + ".txt");
            utils.DebugWrite("GetSharePathFull - Test di scrittura e cancellazione in " + testFileName);
            try
            {
                System.IO.File.AppendAllText(testFileName, "GetSharePathFull - Test di scrittura");
                System.IO.File.Delete(testFileName);
                utils.DebugWrite("GetSharePathFull - Test di scrittura e cancellazione OK.");
            }
            catch (Exception ex)
            {
                utils.DebugWrite("GetSharePathFull - Errore: " + ex.Message);
            }

            utils.DebugWrite(string.Format("DUService.Presenters.Presenter.GetSharePathFull: result -> {0}", result));
            return result;
        }

        /// <summary>
        /// Chooses the full share path clients should use. If the configured full path names this
        /// host's share and a write test in the local path passes, it is returned unchanged.
        /// Otherwise the full path is write-tested; if that fails and it differs from the
        /// host-built UNC path, the host-built path is tested and returned even if its test also
        /// fails. Example: host SRV1, share DATA, unwritable configured path: the result becomes
        /// the SRV1 DATA share path.
        /// </summary>
        private string GetSharePathFull(string registryShareName, string registryWy, string registrySharePath, string registrySharePathFull)
        {
            string result = null;
            string result2 = null;
            string testFileName = null;

            utils.DebugWrite(string.Format("DUService.Presenters.Presenter.GetSharePathFull...", ""));

            result = registrySharePathFull;
            result2 = string.Format("\\\\{0}\\{1}", Dns.GetHostName(), registryShareName);
            utils.DebugWrite(string.Format("result: {0}", result));
            utils.DebugWrite(string.Format("result2: {0}", result2));

            if (string.Compare(result, result2, true) == 0)
            {
                testFileName = System.IO.Path.Combine(registrySharePath, System.Guid.NewGuid().ToString() + ".txt");
                utils.DebugWrite("GetSharePathFull - Test di scrittura e cancellazione in " + testFileName);
                try
                {
                    System.IO.File.AppendAllText(testFileName, "GetSharePathFull - Test di scrittura");
                    System.IO.File.Delete(testFileName);
                    utils.DebugWrite("GetSharePathFull - Test di scrittura e cancellazione OK.");

                    utils.DebugWrite(string.Format("DUService.Presenters.Presenter.GetSharePathFull: result -> {0}", result));
                    return result;
                }
                catch (Exception ex)
                {
                    utils.DebugWrite("GetSharePathFull - Errore: " + ex.Message);
                }
            }

            testFileName = System.IO.Path.Combine(result, System.Guid.NewGuid().ToString() + ".txt");
            utils.DebugWrite("GetSharePathFull - Test di scrittura e cancellazione in " + testFileName);
            try
            {
                System.IO.File.AppendAllText(testFileName, "GetSharePathFull - Test di scrittura");
                System.IO.File.Delete(testFileName);
                utils.DebugWrite("GetSharePathFull - Test di scrittura e cancellazione OK.");
            }
            catch (Exception ex)
            {
                utils.DebugWrite("GetSharePathFull - Errore: " + ex.Message);
                if (string.Compare(result, result2, true) != 0)
                {
                    result = result2;
                    testFileName = System.IO.Path.Combine(result, System.Guid.NewGuid().ToString() + ".txt");
                    utils.DebugWrite("GetSharePathFull - Test di scrittura e cancellazione in " + testFileName);
                    try
                    {
                        System.IO.File.AppendAllText(testFileName, "test di scrittura");
                        System.IO.File.Delete(testFileName);
                        utils.DebugWrite("GetSharePathFull - Test di scrittura e cancellazione OK.");
                    }
                    catch (Exception ex2)
                    {
                        utils.DebugWrite("GetSharePathFull - Test di scrittura in " + testFileName);
                        utils.DebugWrite("GetSharePathFull - Errore: " + ex2.Message);
                    }
                }
            }

            utils.DebugWrite(string.Format("DUService.Presenters.Presenter.GetSharePathFull: result -> {0}", result));
            return result;
        }

        /// <summary>
        /// Builds the Version reply 'version;shareName;sharePath;fullPath|PASS|', with the version
        /// trimmed and empty strings for whatever the registry lookup could not supply.
        /// </summary>
        private StringBuilder GetMelrenoShare(string versionPS)
        {
            utils.DebugWrite(string.Format("DUService.Presenters.Presenter.GetMelrenoShare...", ""));
            StringBuilder result = new StringBuilder();
            string registryShareName = null;
            string registrySharePath = null;
            string registrySharePathFull = null;
            string registrySharePathFullResult = null;


            GetMelrenoShare(out registryShareName, out registrySharePath, out registrySharePathFull, out registrySharePathFullResult);
            utils.DebugWrite(String.Format("registryShareName, registrySharePath, registrySharePathFull, registrySharePathFullResult: {0}, {1}, {2}, {3}", registryShareName, registrySharePath, registrySharePathFull, registrySharePathFullResult), true, true);

            result.AppendFormat("{0};{1};{2};{3}|", versionPS.Trim(), registryShareName, registrySharePath, registrySharePathFullResult);
            result.Append("PASS|");

            registryShareName = null;
            registrySharePath = null;
            registrySharePathFull = null;

            utils.DebugWrite(string.Format("DUService.Presenters.Presenter.GetMelrenoShare: message -> {0}", result.ToString()));
            return result;
        }

        /// <summary>
        /// Vero se la cartella del percorso chiesto da un client e' la share o sta sotto di essa, come la vedono
        /// i client: SharePath sulla macchina del servizio, SharePathFull (il risultato) dalle altre.
        /// </summary>
        private bool IsInsideShare(string path)
        {
            string registryShareName, registrySharePath, registrySharePathFull, registrySharePathFullResult;
            GetMelrenoShare(out registryShareName, out registrySharePath, out registrySharePathFull, out registrySharePathFullResult);
            try
            {
                // GetFullPath resolves '..' and '.' segments, so a path that climbs out of the
                // share is judged by the folder it really names. A separator is appended on both
                // sides so a share ending in Data does not match a sibling such as Data2, while
                // the share folder itself matches.
                string dirName = Path.GetFullPath(Path.GetDirectoryName(path)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (string share in new string[] { registrySharePath, registrySharePathFullResult })
                {
                    // Both the local SharePath and the resolved full path are accepted; empty
                    // entries are skipped and the comparison ignores case. A null or malformed
                    // path throws and gives false.
                    if (!string.IsNullOrEmpty(share) && dirName.StartsWith(Path.GetFullPath(share).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                utils.DebugWrite("IsInsideShare Exception: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Reads ShareName, SharePath and SharePathFull from the LocalMachine registry under
        /// Software and constants.RegistryWy, after pushing IsStandalone and RootDaShareTmp into
        /// MyRegistry. The values are used only when all three come back; SharePathFull is then
        /// replaced by GetSharePathFull's choice, which writes test files. All outputs start empty
        /// and any exception leaves them so. registrySharePathFullResult equals the final full
        /// path.
        /// </summary>
        private void GetMelrenoShare(out string registryShareName, out string registrySharePath, out string registrySharePathFull, out string registrySharePathFullResult)
        {
            registryShareName = string.Empty;
            registrySharePath = string.Empty;
            registrySharePathFull = string.Empty;
            registrySharePathFullResult = string.Empty;

            try
            {
                utils.DebugWrite(string.Format("GetMelrenoShare -> GetRegKeys...", ""), true, true);
                try
                {
                    utils.DebugWrite(String.Format("Registry {0}\\{1}\\{2} {3}: {4}, {5}, {6}", "LocalMachine", "Software", constants.RegistryWy, "ShareName, SharePath, SharePathFull", registryShareName, registrySharePath, registrySharePathFull), true, true);
                }
                catch (Exception ex)
                {
                    utils.DebugWrite("DUService.Presenters.Presenter.GetMelrenoShareDUS - Errore 2: " + ex.Message);
                }

                List<string> regNames = new List<string>();
                regNames.Add("ShareName");
                regNames.Add("SharePath");
                regNames.Add("SharePathFull");

                RENVITIX.Common.Utils.MyRegistry.IsStandalone = IsStandalone;
                RENVITIX.Common.Utils.MyRegistry.RootDaShareTmp = RootDaShareTmp;
                List<String> regValues = RENVITIX.Common.Utils.MyRegistry.GetRegKeys(Registry.LocalMachine, "Software", constants.RegistryWy, regNames);
                if (regValues.Count == regNames.Count)
                {
                    registryShareName = regValues[0];
                    registrySharePath = regValues[1];
                    registrySharePathFull = regValues[2];
                    registrySharePathFull = GetSharePathFull(registryShareName, constants.RegistryWy, registrySharePath, registrySharePathFull);
                }
            }
            catch (Exception ex)
            {
                utils.DebugWrite("DUService.Presenters.GetMelrenoShare - Errore: " + ex.Message, true, true);
            }

            // An empty share name also clears the local and full paths, so no path is returned
            // without a name; the first test only turns null into empty.
            if (string.IsNullOrEmpty(registryShareName))
            {
                registryShareName = string.Empty;
            }
            if (string.IsNullOrEmpty(registryShareName))
            {
                registrySharePath = string.Empty;
            }
            if (string.IsNullOrEmpty(registryShareName))
            {
                registrySharePathFull = string.Empty;
            }
            registrySharePathFullResult = registrySharePathFull;
        }

        /// <summary>
        /// Returns the service folder for use on this machine: when the full path exactly equals
        /// this host's share UNC path, case-sensitive here, the local SharePath replaces it; then
        /// constants.ServiceNameShort is appended and the folder is created if possible. Creation
        /// errors are only logged.
        /// </summary>
        public string GetMelrenoShareDUSInternal()
        {
            StringBuilder result = new StringBuilder();
            utils.DebugWrite(string.Format("DUService.Presenters.Presenter.GetMelrenoShareDUS...", ""));
            string registryShareName = null;
            string registrySharePath = null;
            string registrySharePathFull = null;
            string registrySharePathFullResult = null;

            GetMelrenoShare(out registryShareName, out registrySharePath, out registrySharePathFull, out registrySharePathFullResult);
            if (registrySharePathFull.CompareTo(string.Format("\\\\{0}\\{1}", Dns.GetHostName(), registryShareName)) == 0)
            {
                registrySharePathFullResult = registrySharePath;
            }

            registrySharePathFullResult = Path.Combine(registrySharePathFullResult, constants.ServiceNameShort);
            try
            {
                if (!Directory.Exists(registrySharePathFullResult))
                {
                    Directory.CreateDirectory(registrySharePathFullResult);
                }
            }
            catch (Exception ex)
            {
                utils.DebugWrite("Directory.CreateDirectory Exception: " + registrySharePathFullResult + " (" + ex.Message + ")");
            }

            registryShareName = null;
            registrySharePath = null;
            registrySharePathFull = null;

            utils.DebugWrite(string.Format("DUService.Presenters.Presenter.GetMelrenoShareDUS: registrySharePathFullResult -> {0}", registrySharePathFullResult));
            return registrySharePathFullResult;
        }
        /// <summary>
        /// Returns the service folder under the full share path, creating it if needed. Creation is
        /// tried up to 18 times with a 10-second pause after each failure, so the call can block
        /// for about 3 minutes; the path is returned even if creation never succeeded. With an
        /// empty share, Path.Combine yields only the folder name, relative to the process's current
        /// directory.
        /// </summary>
        public string GetMelrenoShareDUS()
        {
            StringBuilder result = new StringBuilder();
            utils.DebugWrite(string.Format("DUService.Presenters.Presenter.GetMelrenoShareDUS...", ""));
            string registryShareName = null;
            string registrySharePath = null;
            string registrySharePathFull = null;
            string registrySharePathFullResult = null;

            GetMelrenoShare(out registryShareName, out registrySharePath, out registrySharePathFull, out registrySharePathFullResult);

            registrySharePathFullResult = Path.Combine(registrySharePathFullResult, constants.ServiceNameShort);
            for (int retry = 0; retry < 18; retry++)
            {
                try
                {
                    if (!Directory.Exists(registrySharePathFullResult))
                    {
                        Directory.CreateDirectory(registrySharePathFullResult);
                    }
                }
                catch (Exception ex)
                {
                    utils.DebugWrite("Directory.CreateDirectory Exception: " + registrySharePathFullResult + " (" + ex.Message + ")");
                    utils.DebugWrite("Directory.CreateDirectory Exception Delay Start 10.000ms: " + registrySharePathFullResult + " (" + ex.Message + ")");
                    // attende 10 secondi
                    Thread.Sleep(10000);
                    utils.DebugWrite("Directory.CreateDirectory Exception Delay End: " + registrySharePathFullResult + " (" + ex.Message + ")");
                    continue;
                }
                break;
            }

            registryShareName = null;
            registrySharePath = null;
            registrySharePathFull = null;

            utils.DebugWrite(string.Format("DUService.Presenters.Presenter.GetMelrenoShareDUS: registrySharePathFullResult -> {0}", registrySharePathFullResult));
            return registrySharePathFullResult;
        }

        /// <summary>
        /// Like GetMelrenoShareDUS but appends constants.ServiceNameShortDFS and tries to create
        /// the folder only once, logging a failure.
        /// </summary>
        public string GetMelrenoShareDFS()
        {
            StringBuilder result = new StringBuilder();
            utils.DebugWrite(string.Format("DUService.Presenters.Presenter.GetMelrenoShareDFS...", ""));
            string registryShareName = null;
            string registrySharePath = null;
            string registrySharePathFull = null;
            string registrySharePathFullResult = null;

            GetMelrenoShare(out registryShareName, out registrySharePath, out registrySharePathFull, out registrySharePathFullResult);

            registrySharePathFullResult = Path.Combine(registrySharePathFullResult, constants.ServiceNameShortDFS);
            try
            {
                if (!Directory.Exists(registrySharePathFullResult))
                {
                    Directory.CreateDirectory(registrySharePathFullResult);
                }
            }
            catch (Exception ex)
            {
                utils.DebugWrite("Directory.CreateDirectory Exception: " + registrySharePathFullResult + " (" + ex.Message + ")");
            }

            registryShareName = null;
            registrySharePath = null;
            registrySharePathFull = null;

            utils.DebugWrite(string.Format("DUService.Presenters.Presenter.GetMelrenoShareDFS: registrySharePathFullResult -> {0}", registrySharePathFullResult));
            return registrySharePathFullResult;
        }
        /// <summary>
        /// Like GetMelrenoShareDUSInternal, with the same local path substitution, but for
        /// constants.ServiceNameShortDFS.
        /// </summary>
        public string GetMelrenoShareDFSinternal()
        {
            StringBuilder result = new StringBuilder();
            utils.DebugWrite(string.Format("DUService.Presenters.Presenter.GetMelrenoShareDFS...", ""));
            string registryShareName = null;
            string registrySharePath = null;
            string registrySharePathFull = null;
            string registrySharePathFullResult = null;

            GetMelrenoShare(out registryShareName, out registrySharePath, out registrySharePathFull, out registrySharePathFullResult);
            if (registrySharePathFull.CompareTo(string.Format("\\\\{0}\\{1}", Dns.GetHostName(), registryShareName)) == 0)
            {
                registrySharePathFullResult = registrySharePath;
            }

            registrySharePathFullResult = Path.Combine(registrySharePathFullResult, constants.ServiceNameShortDFS);
            try
            {
                if (!Directory.Exists(registrySharePathFullResult))
                {
                    Directory.CreateDirectory(registrySharePathFullResult);
                }
            }
            catch (Exception ex)
            {
                utils.DebugWrite("Directory.CreateDirectory Exception: " + registrySharePathFullResult + " (" + ex.Message + ")");
            }

            registryShareName = null;
            registrySharePath = null;
            registrySharePathFull = null;

            utils.DebugWrite(string.Format("DUService.Presenters.Presenter.GetMelrenoShareDFS: registrySharePathFullResult -> {0}", registrySharePathFullResult));
            return registrySharePathFullResult;
        }
        #endregion

    #endregion
    }
}
