/*
 * Drives a command protocol with a remote service over the ModelTCP connection and keeps the
 * console's local copies of its data. Most public methods build a text command, call SendPlus then
 * ReceivePlus, and return either call's result at once when its Status is negative. Otherwise they
 * turn the pipe-separated reply into a fresh ResponseMessage, using GetFName and the PCName.config
 * list to decide whether STOP, PASS or LOCK segments change Status. GetModelConsole replaces the
 * shared model field with the deserialized reply, GetModelProxy overwrites the shared
 * modelConsoleProxy instance in place, and all binary deserialization goes through ModelBinder.
 * Proxy settings are also kept in an XML file whose password is stored as Base64 Rijndael
 * ciphertext. ModelTCP, Model and Utils must be assigned before the methods that dereference them,
 * since the constructor creates only the proxy object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using RENVITIX.Common.Model;

namespace RENVITIX.Common.Model
{
    /// <summary>
    ///     Summary description for Methods.
    /// </summary>
    public class Methods
    {
        /// <summary>
        /// Proxy settings held for the console; created in the constructor and updated property by
        /// property by GetModelProxy, so references handed out through ModelConsoleProxy keep
        /// seeing the values it receives.
        /// </summary>
        private ProxySetup modelConsoleProxy;
        /// <summary>
        /// Connection used by every network method for one SendPlus followed by one ReceivePlus; it
        /// is never created here, so it must be assigned through ModelTCP before any of those
        /// calls.
        /// </summary>
        private RENVITIX.Common.TCP.ModelTCP modelTCP;
        /// <summary>
        /// Shared data model: Initialize fills its lists, SerializeModelService sends it, and
        /// GetModelConsole swaps in a new instance built from the service's reply.
        /// </summary>
        private Main model;
        /// <summary>
        /// Console helper supplying the file paths (PCName list, proxy XML, DA share, config
        /// directory) and DebugWrite; it can only be set from outside, and GetFName, the file
        /// methods and the logging calls all dereference it.
        /// </summary>
        private RENVITIX.Common.Utils.Console utils;

        /// <summary>
        /// Returns the same instance the class updates, so callers see GetModelProxy's changes
        /// without reading the property again.
        /// </summary>
        public ProxySetup ModelConsoleProxy
        {
            get { return modelConsoleProxy; }
            set { modelConsoleProxy = value; }
        }

        /// <summary>
        /// Assigning this is a precondition for every request method; with a null connection the
        /// first SendPlus call throws NullReferenceException.
        /// </summary>
        public RENVITIX.Common.TCP.ModelTCP ModelTCP
        {
            get { return modelTCP; }
            set { modelTCP = value; }
        }

        /// <summary>
        /// The getter returns whatever instance GetModelConsole last stored, so a reference taken
        /// before that call still points to the old model.
        /// </summary>
        public Main Model
        {
            get { return model; }
            set { model = value; }
        }

        /// <summary>
        /// Write-only: the helper is set here and read only inside this class, for its paths and
        /// its debug log.
        /// </summary>
        public RENVITIX.Common.Utils.Console Utils
        {
            set { utils = value; }
        }

        #region Costruttori
        public Methods()
        {
            // Only the proxy object is created up front; the connection, model and helper come
            // from the caller, and GetModelProxy relies on this instance being non-null because it
            // copies values onto it.
            modelConsoleProxy = new ProxySetup();
        }
        #endregion

        #region Metodi

        /// <summary>
        ///     Metodo Initialize. Caricamento oggetti iniziali
        /// </summary>
        /// <param name="maxSockets" type="int">
        ///     <para>
        ///         Il numero massimo di socket disponibili per il servizio.
        ///     </para>
        /// </param>
        /// <returns>
        ///     Nessuno.
        /// </returns>
        public void Initialize(int maxSockets)
        {
            //Requests
            model.Requests = new List<SocketRequest>();
            // Initialize replaces every list on the model with a new empty one, discarding any
            // earlier requests, queued requests, socket infos and downloads; Model must already be
            // set or the first assignment throws.
            model.RequestsQueueConn = new List<SocketRequest>();
            model.RequestsQueueModule = new List<SocketRequest>();
            //Infos
            model.Infos = new List<SocketInfo>();
            //Downloads
            model.Downloads = new List<Download>();

            // The socket table is capped at 510 entries: a request for 600 is reduced to 510,
            // giving IDs 0 to 509, while zero or a negative count leaves Infos empty because the
            // loop below never runs.
            if (maxSockets > 510)
            {
                maxSockets = 510;
            }

            //Infos
            for (int i = 0; i < maxSockets; i++)
            {
                // One closed, blank entry per socket slot; SocketID equals the list index, so
                // Infos[i] describes socket i, and DataRichiesta starts at the time of
                // initialization.
                SocketInfo socketInfo = new SocketInfo();
                socketInfo.SocketID = i;
                socketInfo.DataRichiesta = DateTime.Now;
                socketInfo.UserID = string.Empty;
                socketInfo.Workstation = string.Empty;
                socketInfo.Open = false;
                socketInfo.RemoteHost = string.Empty;
                model.Infos.Add(socketInfo);
            }
        }

        /// <summary>
        ///     Metodo UpdateSocketConsole. Richiede l'aggiornamento della console al servizio
        /// </summary>
        /// <returns>
        ///     Rispose di tipo ResponseMessage.
        /// </returns>
        public ResponseMessage UpdateSocketConsole()
        {
            // Filled by ReceivePlus through the ref argument; this method reads only the text
            // messages of the reply and never the bytes, then drops the reference before
            // returning.
            byte[] response = null;
            ResponseMessage responseMessage = new ResponseMessage();

            // The command carries no arguments and SendPlus gets an empty byte payload, so the
            // whole request is this fixed word.
            StringBuilder msgRequest = new StringBuilder("SOLROTIA_UPDCONSOLE");

            //Invio delle richieste
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            // A failed send is returned as is, so the caller gets the transport's own Status and
            // messages rather than the empty responseMessage built above.
            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 15));

            // ReceivePlus is given two limits, 30 seconds and 15 seconds, whose exact roles belong
            // to ModelTCP; a negative Status from it is likewise passed straight back before any
            // parsing.
            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }            
            
            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                // The first reply message is trimmed and then split on '|'; trimming happens
                // before splitting, so inner segments keep their own spaces, and empty segments
                // such as the one after a trailing '|' are dropped by the Length checks below. The
                // receive result must carry at least one message for this index to succeed.
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS") || message.Contains("LOCK"))
                    {
                        // A STOP, PASS or LOCK segment changes Status only when GetFName finds
                        // none of the listed PC names in it; when a listed name is present the
                        // segment is kept as an ordinary message instead. Status is overwritten by
                        // each such segment, so the last verdict in the reply decides.
                        if (!GetFName(message))
                        {
                            // STOP is tested before LOCK and LOCK before PASS, so a segment
                            // holding several keywords takes the first match: 'LOCK PASS' gives 2,
                            // 'STOP LOCK' gives -1. Segments that set Status are not added to the
                            // message list.
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else if (message.Contains("LOCK"))
                            {
                                responseMessage.Status = 2;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            // A filtered keyword segment is passed to the caller like any other
                            // text, so the notice stays visible while Status is left untouched by
                            // it.
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Pulizia del buffer
            response = null;

            // When no verdict set it, Status is whatever a new ResponseMessage starts with. Worked
            // trace: reply 'READY|PASS host7|' with no listed name matching gives Status 1 and
            // messages ['READY'].
            return responseMessage;
        }

        /// <summary>
        ///     Metodo PerformActionJob. Esegue delle azioni sulla console
        /// </summary>
        /// <param name="action" type="string">
        ///     <para>
        ///         Il tipo di azione da eseguire: 
        ///         - remove_job per rimuovere un job dalla console e conseguentemente da DMF/SOLROTIA
        ///     </para>
        /// </param>
        /// <param name="guids" type="List<Guid>">
        ///     <para>
        ///         Il guid del job che si vuole eseguire l'azione.
        ///     </para>
        /// </param>
        /// <returns>
        ///     Rispose di tipo ResponseMessage.
        /// </returns>
        public ResponseMessage PerformActionJob(string action, List<Guid> guids)
        {
            Main modelConsoleTmp = new Main();
            ResponseMessage responseMessage = new ResponseMessage();

            StringBuilder msgRequest = new StringBuilder();
            // The request is 'DUS_ACTION;' plus the action, then one '|'-prefixed GUID per entry:
            // remove_job with two GUIDs gives 'DUS_ACTION;remove_job|<guid1>|<guid2>'. An empty
            // list sends only the prefix, and a null list throws at the loop.
            msgRequest.AppendFormat("{0};{1}", "DUS_ACTION", action);

            foreach (Guid guidId in guids)
            {
                // Guid.ToString() yields the default 36-character hyphenated form, which is what
                // the service receives for each job.
                msgRequest.AppendFormat("|{0}", guidId.ToString());
            }

            //Invio delle richieste
            byte[] response = null;
            // Same send, receive and parse sequence as UpdateSocketConsole, except that LOCK is
            // not recognized here, so a LOCK segment is kept as plain text.
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 15));

            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }            

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        // Only STOP (-1) and PASS (1) are mapped here; a segment holding both
                        // becomes -1 because STOP is checked first.
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Pulizia del buffer
            response = null;

            // Nothing from the reply's byte buffer is used; the result depends only on the
            // pipe-separated text.
            return responseMessage;
        }

        /// <summary>
        ///     Metodo PerformActionTabProduct. Esegue delle azioni sulla console
        /// </summary>
        /// <param name="action" type="string">
        ///     <para>
        ///         Il tipo di azione da eseguire: 
        ///         - remove_job per rimuovere un job dalla console e conseguentemente da DMF/SOLROTIA
        ///     </para>
        /// </param>
        /// <param name="pcs" type="List<string>">
        ///     <para>
        ///         Il pcsname dei dispositivi che si vuole eseguire l'azione.
        ///     </para>
        /// </param>
        /// <returns>
        ///     Rispose di tipo ResponseMessage.
        /// </returns>
        public ResponseMessage PerformActionTabProduct(string action, List<string> pcs)
        {
            Main modelConsoleTmp = new Main();
            ResponseMessage responseMessage = new ResponseMessage();

            StringBuilder msgRequest = new StringBuilder();
            // Same layout as PerformActionJob with the word 'DUS_ACTIONPRODUCT' and device names
            // instead of GUIDs: action X with pcs ['PC1','PC2'] gives
            // 'DUS_ACTIONPRODUCT;X|PC1|PC2'. CleanCache sends the same word with a caller-built
            // tail.
            msgRequest.AppendFormat("{0};{1}", "DUS_ACTIONPRODUCT", action);

            foreach (String guidId in pcs)
            {
                // Names are appended unchanged, so callers must pass names without '|' or ';',
                // which would otherwise split into extra fields of the request.
                msgRequest.AppendFormat("|{0}", guidId.ToString());
            }

            //Invio delle richieste
            byte[] response = null;
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 15));

            // A receive failure is returned before parsing, so the caller gets the transport's own
            // result object rather than a service verdict.
            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }            

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Pulizia del buffer
            response = null;

            return responseMessage;
        }

        /// <summary>
        ///     Metodo PerformActionTabFeed. Esegue delle azioni sulla console
        /// </summary>
        /// <param name="action" type="string">
        ///     <para>
        ///         Il tipo di azione da eseguire: 
        ///         - remove_job per rimuovere un job dalla console e conseguentemente da DMF/SOLROTIA
        ///     </para>
        /// </param>
        /// <param name="pcs" type="List<string>">
        ///     <para>
        ///         Il pcsname dei dispositivi che si vuole eseguire l'azione.
        ///     </para>
        /// </param>
        /// <returns>
        ///     Rispose di tipo ResponseMessage.
        /// </returns>
        public ResponseMessage PerformActionTabFeed(string macroaction, string action, List<string> pcs)
        {
            Main modelConsoleTmp = new Main();
            ResponseMessage responseMessage = new ResponseMessage();

            StringBuilder msgRequest = new StringBuilder();
            // Unlike the two methods above, the command word is the caller's macroaction, so this
            // one method can send any '<macroaction>;<action>|item|item' request; a null
            // macroaction is formatted as an empty string, leaving the request starting with ';'.
            msgRequest.AppendFormat("{0};{1}", macroaction, action);

            foreach (String guidId in pcs)
            {
                msgRequest.AppendFormat("|{0}", guidId.ToString());
            }

            //Invio delle richieste
            byte[] response = null;
            // Uses the 30 and 15 second limits of the short requests; the 120-second first limit
            // belongs to the feed, file, lock and cache commands further down.
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 15));

            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }            

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Pulizia del buffer
            response = null;

            return responseMessage;
        }

        /// <summary>
        ///     Metodo SetProxy. Imposta il proxy sul dispositivo
        /// </summary>
        /// <returns>
        ///     Restituisce una classe di tipo ResponseMessage.
        /// </returns>
        public ResponseMessage SetProxy()
        {
            Main modelConsoleTmp = new Main();
            ResponseMessage responseMessage = new ResponseMessage();

            StringBuilder msgRequest = new StringBuilder();
            // Bare command with no arguments; the proxy values themselves are sent by SendProxy,
            // not here.
            msgRequest.AppendFormat("{0}", "DUS_PROXY");

            //Invio delle richieste
            byte[] response = null;
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 15));

            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }            

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Pulizia del buffer
            response = null;

            return responseMessage;
        }

        /// <summary>
        ///     Metodo GetModelConsole. Restituisce il modello del service di protezione
        /// </summary>
        /// <returns>
        ///     Restituisce una classe di tipo ResponseMessage.
        /// </returns>
        public ResponseMessage GetModelConsole(bool isForClean)
        {
            //Variabili
            Main modelConsoleTmp = new Main();
            // Holds the same array as response with no transformation in between, so the
            // deserializer below receives the raw reply bytes.
            byte[] decryptedData = null;
            ResponseMessage responseMessage = new ResponseMessage();
                        
            //Preparo la richiesta
            StringBuilder msgRequest = new StringBuilder("DPSC_GETDATA");

            //Dichiarazioni delle variabili
            byte[] response = null;
            
            //Invio delle richieste
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 15));

            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }            

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                // Text messages are parsed first and can set Status to -1 or 1 before the payload
                // is decoded below.
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //DEserializzazione dei dati
            try
            {
                // Deserialization runs even when the text parse set Status to -1; the model field
                // is replaced only if DeserializeModelConsole returns, because an exception skips
                // the assignment and leaves the previous model in place.
                decryptedData = response;
                model = DeserializeModelConsole(decryptedData);
                
                // Non-negative outcomes are collapsed to 0, so a PASS verdict (1) is reported as
                // success while a STOP (-1) survives; an empty string is then appended as the last
                // message.
                if (responseMessage.Status >= 0)
                    responseMessage.Status = 0;
                responseMessage.message.Add("");
            }
            catch (Exception e)
            {
                // Any failure, including a null buffer, a type refused by ModelBinder or a root
                // that is not Main, turns the result into -1 with the exception text, which is
                // also written to the debug log.
                responseMessage.Status = -1;
                responseMessage.message.Add("Errore nella ricezione dei dati. " + e.Message);
                utils.DebugWrite("Response Comando message Decrypt Errore: " + e.Message);
            }

            //Pulizia del buffer
            response = null;
            decryptedData = null;

            return responseMessage;
        }

        /// <summary>
        ///     Metodo CheckOrQueueRequest. Verifica o accoda una richiesta di aggiornamento
        /// </summary>
        /// <returns>
        ///     Restituisce una classe di tipo ResponseMessage.
        /// </returns>
        public ResponseMessage CheckOrQueueRequest(StringBuilder sbMessageRequest, RequestType _requestType,
                bool _isAll, bool _forceQueueRequest, bool _isExist)
        {
            //Variabili
            Main modelConsoleTmp = new Main();
            ResponseMessage responseMessage = new ResponseMessage();
                        
            //Preparo la richiesta
            StringBuilder msgRequest = new StringBuilder();
            // The command word depends on the three flags and the request type, and every branch
            // appends '<word>;<sbMessageRequest>'. With _isExist set only RequestType.Update
            // yields a word (DUS_EXISTALLUPD or DUS_EXISTUPD), so any other type leaves msgRequest
            // empty and an empty string is sent.
            if (_isExist)
            {
                if (_isAll)
                {
                    switch (_requestType)
                    {
                        case RequestType.Update:
                            msgRequest.AppendFormat("{0};{1}", "DUS_EXISTALLUPD", sbMessageRequest);
                            break;
                    }
                }
                else 
                {
                    switch (_requestType)
                    {
                        case RequestType.Update:
                            msgRequest.AppendFormat("{0};{1}", "DUS_EXISTUPD", sbMessageRequest);
                            break;
                    }
                }
            }
            else
            {
                // Without _isExist, Update gives DUS_CHECKALLUPD and ServiceRefresh gives
                // DUS_QUEUEALLUPD, or DUS_QUEUEALLUPDFORCE when _forceQueueRequest is true; the
                // two ServiceRefresh tests are exclusive, so exactly one word is appended for
                // these two types.
                if (_isAll)
                {
                    switch (_requestType)
                    {
                        case RequestType.Update:
                            msgRequest.AppendFormat("{0};{1}", "DUS_CHECKALLUPD", sbMessageRequest);
                            break;
                    }
                    if (_requestType == RequestType.ServiceRefresh && !_forceQueueRequest)
                    {
                        msgRequest.AppendFormat("{0};{1}", "DUS_QUEUEALLUPD", sbMessageRequest);
                    }
                    if (_requestType == RequestType.ServiceRefresh && _forceQueueRequest)
                    {
                        msgRequest.AppendFormat("{0};{1}", "DUS_QUEUEALLUPDFORCE", sbMessageRequest);
                    }
                }
                else
                {
                    // Same mapping for a single target: Update gives DUS_CHECKUPD, ServiceRefresh
                    // gives DUS_QUEUEUPD or DUS_QUEUEUPDFORCE. Worked case: ServiceRefresh, _isAll
                    // false, _forceQueueRequest true, body 'X' gives 'DUS_QUEUEUPDFORCE;X'.
                    // _forceQueueRequest has no effect on Update.
                    switch (_requestType)
                    {
                        case RequestType.Update:
                            msgRequest.AppendFormat("{0};{1}", "DUS_CHECKUPD", sbMessageRequest);
                            break;
                    }
                    if (_requestType == RequestType.ServiceRefresh && !_forceQueueRequest)
                    {
                        msgRequest.AppendFormat("{0};{1}", "DUS_QUEUEUPD", sbMessageRequest);
                    }
                    if (_requestType == RequestType.ServiceRefresh && _forceQueueRequest)
                    {
                        msgRequest.AppendFormat("{0};{1}", "DUS_QUEUEUPDFORCE", sbMessageRequest);
                    }
                }
            }

            //Dichiarazioni delle variabili
            byte[] response = null;

            //Invio delle richieste
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            // The request goes out even when msgRequest is empty; no flag combination is rejected
            // before sending.
            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 15));

            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Pulizia del buffer
            response = null;

            return responseMessage;
        }

        public ResponseMessage SetProductVersion(StringBuilder sbMessageRequest)
        {
            //Variabili
            Main modelConsoleTmp = new Main();
            ResponseMessage responseMessage = new ResponseMessage();

            //Preparo la richiesta
            StringBuilder msgRequest = new StringBuilder();
            // Prefixes the caller's text with 'DUS_SETPRODUCTVERSION;'; the builder is formatted
            // through its ToString, so its content at call time is sent and the caller's builder
            // is not modified.
            msgRequest.AppendFormat("{0};{1}", "DUS_SETPRODUCTVERSION", sbMessageRequest);

            //Dichiarazioni delle variabili
            byte[] response = null;

            //Invio delle richieste
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 15));

            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Pulizia del buffer
            response = null;

            return responseMessage;
        }

        /// <summary>
        /// Internal, so only code in the same assembly can send this command; its word
        /// 'SetDaShareTmp' has no DUS_ prefix and is sent with exactly this casing.
        /// </summary>
        internal ResponseMessage SetDaShareTmp(StringBuilder sbMessageRequest)
        {
            //Variabili
            Main modelConsoleTmp = new Main();
            ResponseMessage responseMessage = new ResponseMessage();

            //Preparo la richiesta
            StringBuilder msgRequest = new StringBuilder();
            msgRequest.AppendFormat("{0};{1}", "SetDaShareTmp", sbMessageRequest);

            //Dichiarazioni delle variabili
            byte[] response = null;

            //Invio delle richieste
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 15));

            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Pulizia del buffer
            response = null;

            return responseMessage;
        }

        public ResponseMessage SetCurrentVersion(StringBuilder sbMessageRequest)
        {
            //Variabili
            Main modelConsoleTmp = new Main();
            ResponseMessage responseMessage = new ResponseMessage();

            //Preparo la richiesta
            StringBuilder msgRequest = new StringBuilder();
            // 'DUS_SetCurrentVersion;' plus the caller's text, sent with this exact mixed casing
            // and the 30/15-second limits.
            msgRequest.AppendFormat("{0};{1}", "DUS_SetCurrentVersion", sbMessageRequest);

            //Dichiarazioni delle variabili
            byte[] response = null;

            //Invio delle richieste
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 15));

            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Pulizia del buffer
            response = null;

            return responseMessage;
        }

        public ResponseMessage PingToWeb(StringBuilder sbMessageRequest)
        {
            //Variabili
            Main modelConsoleTmp = new Main();
            ResponseMessage responseMessage = new ResponseMessage();

            //Preparo la richiesta
            StringBuilder msgRequest = new StringBuilder();
            // 'DUS_PingToWeb;' plus the caller's text; whatever the service reports comes back
            // only as text segments, so the caller reads responseMessage.message to learn the ping
            // result.
            msgRequest.AppendFormat("{0};{1}", "DUS_PingToWeb", sbMessageRequest);

            //Dichiarazioni delle variabili
            byte[] response = null;

            //Invio delle richieste
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 15));

            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Pulizia del buffer
            response = null;

            return responseMessage;
        }

        public ResponseMessage GetVersionWebService(StringBuilder sbMessageRequest)
        {
            //Variabili
            Main modelConsoleTmp = new Main();
            ResponseMessage responseMessage = new ResponseMessage();

            //Preparo la richiesta
            StringBuilder msgRequest = new StringBuilder();
            // 'DUS_GetVersionWebService;' plus the caller's text; any version returned arrives as
            // a plain message segment, since the reply bytes are not read here.
            msgRequest.AppendFormat("{0};{1}", "DUS_GetVersionWebService", sbMessageRequest);

            //Dichiarazioni delle variabili
            byte[] response = null;

            //Invio delle richieste
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 15));

            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Pulizia del buffer
            response = null;

            return responseMessage;
        }

        public ResponseMessage Feed_Action(StringBuilder sbMessageRequest)
        {
            //Variabili
            Main modelConsoleTmp = new Main();
            ResponseMessage responseMessage = new ResponseMessage();

            //Preparo la richiesta
            StringBuilder msgRequest = new StringBuilder();
            // 'FEED_ACTION;' plus the caller's text, with no further formatting of the body.
            msgRequest.AppendFormat("{0};{1}", "FEED_ACTION", sbMessageRequest);

            //Dichiarazioni delle variabili
            byte[] response = null;

            //Invio delle richieste
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 120), new TimeSpan(0, 0, 15));

            // This request and the following lock, news, file, pill, share and cache requests
            // allow 120 seconds for the first receive limit instead of 30, keeping 15 for the
            // second.
            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Pulizia del buffer
            response = null;

            // Feed_Action returns Status as the parse left it, so a PASS verdict comes back as 1,
            // unlike LockUnlock.
            return responseMessage;
        }

        public ResponseMessage LockUnlock(StringBuilder sbMessageRequest)
        {
            //Variabili
            Main modelConsoleTmp = new Main();
            ResponseMessage responseMessage = new ResponseMessage();

            //Preparo la richiesta
            StringBuilder msgRequest = new StringBuilder();
            // 'LOCKUNLOCKPRODUCT;' plus the caller's text, with the 120-second limit.
            msgRequest.AppendFormat("{0};{1}", "LOCKUNLOCKPRODUCT", sbMessageRequest);

            //Dichiarazioni delle variabili
            byte[] response = null;

            //Invio delle richieste
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 120), new TimeSpan(0, 0, 15));

            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            // Unlike its neighbours, LockUnlock forces every non-negative Status to 0: a PASS
            // verdict (1) reads as success, STOP stays -1, and a reply without verdict segments
            // also ends at 0 whatever the constructor set.
            if (responseMessage.Status >= 0)
                responseMessage.Status = 0;

            //Pulizia del buffer
            response = null;

            return responseMessage;
        }

        public ResponseMessage Feed_CustomAction(StringBuilder sbMessageRequest)
        {
            //Variabili
            Main modelConsoleTmp = new Main();
            ResponseMessage responseMessage = new ResponseMessage();

            //Preparo la richiesta
            StringBuilder msgRequest = new StringBuilder();
            // 'FEED_CUSTOMACTION;' plus the caller's text; it differs from Feed_Action only in the
            // command word, and neither normalizes Status as LockUnlock does.
            msgRequest.AppendFormat("{0};{1}", "FEED_CUSTOMACTION", sbMessageRequest);

            //Dichiarazioni delle variabili
            byte[] response = null;

            //Invio delle richieste
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 120), new TimeSpan(0, 0, 15));

            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Pulizia del buffer
            response = null;

            return responseMessage;
        }

        public ResponseMessage News_Action(String newsFullname, string tempNewsFullname)
        {
            //Variabili
            Main modelConsoleTmp = new Main();
            ResponseMessage responseMessage = new ResponseMessage();

            //Preparo la richiesta
            StringBuilder msgRequest = new StringBuilder();
            // The text part is 'NEWS_ACTION;' plus the news path and a trailing '|', while the
            // news content travels separately as the byte payload.
            msgRequest.AppendFormat("{0};{1}", "NEWS_ACTION", newsFullname + "|");

            //Dichiarazioni delle variabili
            byte[] response = null;

            //Invio delle richieste
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), File.ReadAllBytes(tempNewsFullname));

            // The payload above comes from File.ReadAllBytes, evaluated before SendPlus and not
            // caught, so a missing or locked temporary file throws to the caller and nothing is
            // sent; the whole file is held in memory for the send.
            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 120), new TimeSpan(0, 0, 15));

            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Pulizia del buffer
            response = null;

            return responseMessage;
        }

        public ResponseMessage File_Action(StringBuilder sbMessageRequest)
        {
            //Variabili
            Main modelConsoleTmp = new Main();
            ResponseMessage responseMessage = new ResponseMessage();

            //Preparo la richiesta
            StringBuilder msgRequest = new StringBuilder();
            // 'FILE_ACTION;' plus the caller's text with the 120-second limit; no file is read or
            // sent here, only the text command.
            msgRequest.AppendFormat("{0};{1}", "FILE_ACTION", sbMessageRequest);

            //Dichiarazioni delle variabili
            byte[] response = null;

            //Invio delle richieste
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 120), new TimeSpan(0, 0, 15));

            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Pulizia del buffer
            response = null;

            return responseMessage;
        }

        public ResponseMessage Pill_Action(StringBuilder sbMessageRequest)
        {
            //Variabili
            Main modelConsoleTmp = new Main();
            ResponseMessage responseMessage = new ResponseMessage();

            //Preparo la richiesta
            StringBuilder msgRequest = new StringBuilder();
            // 'PILL_ACTION;' plus the caller's text; the reply is parsed exactly as in
            // Feed_Action.
            msgRequest.AppendFormat("{0};{1}", "PILL_ACTION", sbMessageRequest);

            //Dichiarazioni delle variabili
            byte[] response = null;

            //Invio delle richieste
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 120), new TimeSpan(0, 0, 15));

            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Pulizia del buffer
            response = null;

            return responseMessage;
        }

        public ResponseMessage IsDaShareWritableByService(StringBuilder sbMessageRequest)
        {
            //Variabili
            Main modelConsoleTmp = new Main();
            ResponseMessage responseMessage = new ResponseMessage();

            //Preparo la richiesta
            StringBuilder msgRequest = new StringBuilder();
            // 'DUS_IsDaShareWritableByService;' plus the caller's text. The method returns no
            // boolean; the service's answer is in the message segments and Status.
            msgRequest.AppendFormat("{0};{1}", "DUS_IsDaShareWritableByService", sbMessageRequest);

            //Dichiarazioni delle variabili
            byte[] response = null;

            //Invio delle richieste
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 120), new TimeSpan(0, 0, 15));

            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Pulizia del buffer
            response = null;

            return responseMessage;
        }

        public ResponseMessage CleanCache(StringBuilder sbMessageRequest)
        {
            //Variabili
            Main modelConsoleTmp = new Main();
            ResponseMessage responseMessage = new ResponseMessage();

            //Preparo la richiesta
            StringBuilder msgRequest = new StringBuilder();
            // Sends the same 'DUS_ACTIONPRODUCT' word as PerformActionTabProduct, but the caller
            // supplies everything after the ';', so the action and device list must already be
            // formatted as '<action>|<pc>|<pc>' in sbMessageRequest; this method also waits up to
            // 120 seconds instead of 30.
            msgRequest.AppendFormat("{0};{1}", "DUS_ACTIONPRODUCT", sbMessageRequest);

            //Dichiarazioni delle variabili
            byte[] response = null;

            //Invio delle richieste
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 120), new TimeSpan(0, 0, 15));

            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Pulizia del buffer
            response = null;

            return responseMessage;
        }

        public void SaveAutoCheck(string value)
        {
            StringBuilder fileFullName = new StringBuilder();
            // AutoCheck.config in the helper's config directory, the same path ReadAutoCheck uses.
            fileFullName.AppendFormat("{0}", Path.Combine(utils.DirConfigFullName.ToString(), "AutoCheck.config"));

            try
            {
                // Deleting first and then appending amounts to an overwrite: afterwards the file
                // holds exactly value, with no trailing newline. Any I/O error is swallowed, so
                // the caller cannot tell whether the value was stored.
                if (File.Exists(fileFullName.ToString()))
                {
                    File.Delete(fileFullName.ToString());
                }

                File.AppendAllText(fileFullName.ToString(), value);
            }
            catch (Exception)
            {
            }
        }

        public int ReadAutoCheck()
        {
            // 180 is the fallback for every failure path below; stored values are accepted only
            // within 30 to 180 inclusive.
            int ret = 180;

            StringBuilder fileFullName = new StringBuilder();
            fileFullName.AppendFormat("{0}", Path.Combine(utils.DirConfigFullName.ToString(), "AutoCheck.config"));

            try
            {
                if (File.Exists(fileFullName.ToString()))
                {
                    // The whole file is trimmed and parsed as one integer: '45' gives 45, ' 60'
                    // with a line break gives 60, '20' or '500' give 180, and 'abc' gives 180.
                    if (int.TryParse(File.ReadAllText(fileFullName.ToString()).Trim(), out ret))
                    {
                        if (ret < 30 || ret > 180)
                        {
                            ret = 180;
                        }
                    }
                    else
                    {
                        ret = 180;
                    }
                }
                else
                {
                    // With no file yet, a value from 30 to 89 is chosen (Next excludes 90) and
                    // saved, so later calls read the same number back; the seed is the current
                    // millisecond, 0 to 999.
                    ret = new Random(DateTime.Now.Millisecond).Next(30, 90);
                    File.AppendAllText(fileFullName.ToString(), ret.ToString());
                }
            }
            catch (Exception)
            {
                // Any exception, such as an unreadable file or a failed write, gives 180 even if a
                // random value had already been picked.
                ret = 180;
            }

            return ret;
        }

        public ProxySetup getModelProxy()
        {
            // Reads the proxy XML at utils.ProxyFullName and returns it with the password
            // decrypted; when the file is missing, unreadable or fails to decrypt, a default
            // ProxySetup is written back to that path instead.
            utils.DebugWrite("DUS.Common.Model.Methods.getModelProxy...");
            ProxySetup ret = new ProxySetup();

            if (File.Exists(utils.ProxyFullName.ToString()))
            {
                try
                {
                    utils.DebugWrite("DUS.Common.Model.Methods.getModelProxy DeserializeProxyXML...");
                    // DeserializeProxyXML returns null rather than throwing for missing or
                    // malformed XML, so the null branch below handles bad files; the catch
                    // receives errors raised after parsing, such as a password that is not valid
                    // Base64 or fails decryption.
                    ret = DeserializeProxyXML(utils.ProxyFullName);
                    utils.DebugWrite("DUS.Common.Model.Methods.getModelProxy DeserializeProxyXML.");

                    if (ret != null)
                    {
                        utils.DebugWrite("DUS.Common.Model.Methods.getModelProxy ProxyPassword...");
                        // The stored password is Base64 ciphertext; it is turned back into text
                        // with the same key string that every write path uses, so changing that
                        // string makes existing files undecryptable and sends them through the
                        // catch.
                        ret.ProxyPassword = Decrypt(ret.ProxyPassword, "PROXY-KEY-PLACEHOLDER");
                        utils.DebugWrite("DUS.Common.Model.Methods.getModelProxy ProxyPassword.");
                    }
                    else
                    {
                        utils.DebugWrite("DUS.Common.Model.Methods.getModelProxy DeserializeProxyXML Error");
                        // Recreates the file with default settings; the password is encrypted
                        // before writing so the next read can decrypt it.
                        ret = new ProxySetup();
                        ret.ProxyPassword = Encrypt(ret.ProxyPassword, "PROXY-KEY-PLACEHOLDER");
                        SerializeProxyXML(ret, utils.ProxyFullName);
                    }
                }
                catch (Exception e)
                {
                    utils.DebugWrite("DUS.Common.Model.Methods.getModelProxy DeserializeProxyXML Error: " + e.Message);

                    // After a decryption error the old file is replaced by defaults, so the
                    // previous proxy settings are lost rather than retried.
                    ret = new ProxySetup();
                    ret.ProxyPassword = Encrypt(ret.ProxyPassword, "PROXY-KEY-PLACEHOLDER");
                    SerializeProxyXML(ret, utils.ProxyFullName);
                }
            }
            else
            {
                // A missing file is created with defaults on first use, so later calls take the
                // read path.
                utils.DebugWrite("DUS.Common.Model.Methods.getModelProxy: " + utils.ProxyFullName.ToString() + " non esiste. Inizializzato.");
                ret.ProxyPassword = Encrypt(ret.ProxyPassword, "PROXY-KEY-PLACEHOLDER");
                SerializeProxyXML(ret, utils.ProxyFullName);
            }

            utils.DebugWrite("DUS.Common.Model.Methods.getModelProxy.");
            return ret;
        }

        /// <summary>
        /// Writes the object as given; unlike the private one-argument overload it does not encrypt
        /// the password, so callers encrypt first, as getModelProxy does.
        /// </summary>
        public void SerializeProxyXML(ProxySetup modelProxyParam, StringBuilder fullName)
        {
            SerializeObject(modelProxyParam, fullName);
        }

        public void SerializeObject(object pObject, StringBuilder fullName)
        {
            try
            {
                // The serializer is built for the runtime type of pObject, so a subclass is
                // written with its own members; a null pObject throws at GetType and lands in the
                // catch.
                XmlSerializer m = new XmlSerializer(pObject.GetType());
                // XmlTextWriter creates or truncates the target file as UTF-8, and the indented
                // output keeps it readable as text.
                XmlTextWriter xmlTW = new XmlTextWriter(fullName.ToString(), Encoding.UTF8);
                xmlTW.Formatting = Formatting.Indented;
                m.Serialize(xmlTW, pObject);
                xmlTW.Close();
                xmlTW = null;
            }
            catch (Exception e)
            {
                // Failures are not rethrown: a timestamped line is appended to a sibling
                // '<path>.error' file instead, and the caller continues as if the write succeeded.
                File.AppendAllText(fullName.ToString() + ".error", DateTime.Now.ToString() + " - SOLROTIA-Model.Methods.SerializeObject: " + e.Message + Environment.NewLine);
            }
        }

        public ProxySetup DeserializeProxyXML(StringBuilder fullName)
        {
            ProxySetup ret;

            // DeserializeObject swallows every error and returns null, so this method returns null
            // for a missing file or XML that does not match ProxySetup; the password comes back
            // still encrypted.
            object obj = DeserializeObject(fullName, typeof(ProxySetup));

            if (obj != null)
            {
                ret = (ProxySetup)obj;
                obj = null;

                return ret;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// BinaryFormatter output of the whole ProxySetup graph; the matching reader is
        /// DeserializeProxy, which accepts only the types listed in ModelBinder.
        /// </summary>
        public byte[] SerializeProxy(ProxySetup proxy)
        {
            MemoryStream ms = new MemoryStream();
            IFormatter br = new BinaryFormatter();
            br.Serialize(ms, proxy);

            return ms.ToArray();
        }

        public ProxySetup DeserializeProxy(byte[] data)
        {
            MemoryStream ms = new MemoryStream(data);
            BinaryFormatter br = new BinaryFormatter();
            // With this binder any type outside ModelBinder's list raises SerializationException,
            // which GetModelProxy turns into Status -1.
            br.Binder = new ModelBinder();

            // The cast throws InvalidCastException if the stream's root is an allowed type other
            // than ProxySetup, such as Main.
            return (ProxySetup)br.Deserialize(ms);
        }

        public ResponseMessage CheckProtectionServiceVersion()
        {
            //Variabili
            ResponseMessage responseMessage = new ResponseMessage();

            byte[] response = null;

            //Preparo la richiesta
            StringBuilder msgRequest = new StringBuilder("SOLROTIA_VERSION");

            //Invio delle richieste
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            // Failures are logged with the command, the Status and the first message, guarded
            // because a failed result may carry no messages; the failed object itself is returned.
            if (outSendMsg.Status < 0)
            {
                utils.DebugWrite(string.Format("modelTCP SendPlus: {0} - {1} - {2}",
                    msgRequest.ToString(),
                    outSendMsg.Status,
                    (outSendMsg.message != null && outSendMsg.message.Count > 0 ? outSendMsg.message[0] : "")
                    ));

                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 45), new TimeSpan(0, 0, 45));

            // Both receive limits are 45 seconds here, longer than the 30/15 used by most
            // commands.
            if (outRecMsg.Status < 0)
            {
                utils.DebugWrite(string.Format("modelTCP ReceivePlus: {0} - {1} - {2}",
                    msgRequest.ToString(),
                    outRecMsg.Status.ToString(),
                    (outRecMsg.message != null && outRecMsg.message.Count > 0 ? outRecMsg.message[0] : "")
                    ));

                return outRecMsg;
            }

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Pulizia del buffer
            response = null;

            // The final outcome is logged with its first kept message, or an empty string when
            // none was kept.
            utils.DebugWrite(string.Format("CheckProtectionServiceVersion: {0} - {1} - {2}",
                msgRequest.ToString(),
                responseMessage.Status,
                (responseMessage.message != null && responseMessage.message.Count > 0 ? responseMessage.message[0] : "")
                ));

            return responseMessage;
        }

        public void SaveDAShare(string versionPSConsoleShareName, string versionPSConsoleSharePath, string versionPSConsoleSharePathFull)
        {
            // Writes the name, path and full path as three lines in that order, replacing any
            // existing file; LoadDAShare reads them back by position, and an unwritable path
            // throws to the caller.
            string[] ss = new string[] { versionPSConsoleShareName, versionPSConsoleSharePath, versionPSConsoleSharePathFull };

            File.WriteAllLines(utils.DAShareFullName.ToString(), ss);

            ss = null;
        }

        public string[] LoadDAShare()
        {
            // A missing file yields an array of three nulls; an existing file returns however many
            // lines it has, so callers indexing 0 to 2 must allow for fewer.
            string[] ss = new string[3];

            if (File.Exists(utils.DAShareFullName.ToString()))
            {
                ss = File.ReadAllLines(utils.DAShareFullName.ToString());
            }

            return ss;
        }

        public byte[] SerializeModelService()
        {
            // Only logs the download queue; the entries themselves are serialized unchanged with
            // the model below.
            if (model.Downloads != null)
            {
                foreach (Download d in model.Downloads)
                {
                    utils.DebugWrite(string.Format(@"Send Queue: {0} | {1}, {2}, {3} | {4} | {5} | {6} | {7} | {8} | {9}",
                        d.GuidJob.ToString(),
                        d.State, d.StatusMessage, d.LastError,
                        d.Progress, d.TransferedBytes, d.CompletedBytes,
                        d.FileLocalPath, d.FileRemotePath, d.IsWorking
                        ));
                }
            }            

            // Replaces model.DPServiceIP with a new IPDPS that is given only the host and port, so
            // those are the only address values this code sets on the serialized instance, and the
            // live model keeps the new instance afterwards; a null DPServiceIP throws here.
            IPDPS currIPsvc = new IPDPS();

            currIPsvc.HostNameOrAddress = model.DPServiceIP.HostNameOrAddress;
            currIPsvc.HostPort = model.DPServiceIP.HostPort;
            model.DPServiceIP = currIPsvc;
            model.IsServiceLocal = model.IsServiceLocal;

            // Serializes the shared model field itself, not a copy, so the changes above remain on
            // Model after the call.
            return SerializeModelShared(model);        
        }

        public Main DeserializeModelConsole(byte[] modelSharedParam)
        {
            // Applies the same address rebuild as SerializeModelService to the received model
            // before returning it; ModelBinder governs which types can appear in the bytes.
            Main modelSharedTmp = DeserializeModelShared(modelSharedParam);
            IPDPS currIPsvc;

            currIPsvc = new IPDPS();
            currIPsvc.HostNameOrAddress = modelSharedTmp.DPServiceIP.HostNameOrAddress;
            currIPsvc.HostPort = modelSharedTmp.DPServiceIP.HostPort;
            modelSharedTmp.DPServiceIP = currIPsvc;
            modelSharedTmp.IsServiceLocal = modelSharedTmp.IsServiceLocal;

            return modelSharedTmp;
        }

        public byte[] SerializeModelShared(Main modelShared)
        {            
            // Serializes the entire Main graph, lists included, into one byte array;
            // DeserializeModelShared is its counterpart.
            MemoryStream ms = new MemoryStream();
            IFormatter br = new BinaryFormatter();
            br.Serialize(ms, modelShared);

            return ms.ToArray();
        }

        public Main DeserializeModelShared(byte[] data)
        {
            MemoryStream ms = new MemoryStream(data);
            BinaryFormatter br = new BinaryFormatter();
            // Every type in the stream must be one of ModelBinder's; anything else stops
            // deserialization with SerializationException, so a new field type in Main needs a
            // matching entry there.
            br.Binder = new ModelBinder();

            return (Main)br.Deserialize(ms);
        }

        public ResponseMessage GetModelProxy()
        {
            //Variabili
            ProxySetup modelProxyTmp = new ProxySetup();
            // Receives the raw reply bytes unchanged.
            byte[] decryptedData = null;
            ResponseMessage responseMessage = new ResponseMessage();

            //Preparo la richiesta
            StringBuilder msgRequest = new StringBuilder("DPSC_GETMODELPROXY");

            //Dichiarazioni delle variabili
            byte[] response = null;

            //Invio delle richieste
            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 50), new TimeSpan(0, 0, 50));

            // Both receive limits are 50 seconds for this request.
            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }            

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //DEserializzazione dei dati
            try
            {
                decryptedData = response;
                // ModelBinder applies here too; an unexpected type, a null buffer or a root that
                // is not ProxySetup ends in the catch.
                modelProxyTmp = DeserializeProxy(decryptedData);

                // As in GetModelConsole, non-negative outcomes become 0 and an empty message is
                // appended on success.
                if (responseMessage.Status >= 0)
                    responseMessage.Status = 0;
                responseMessage.message.Add("");
            }
            catch (Exception e)
            {
                // On failure the temporary points at modelConsoleProxy itself, so the six copies
                // below assign each property to itself and the current settings stay.
                responseMessage.Status = -1;
                responseMessage.message.Add("Errore nella ricezione dei dati. " + e.Message);
                //Restano le impostazioni correnti del proxy
                modelProxyTmp = modelConsoleProxy;
            }

            // Values are copied into the existing instance instead of replacing it, so anything
            // holding ModelConsoleProxy sees them; the password is copied as the service sent it,
            // with no decryption here.
            modelConsoleProxy.ProxySet = modelProxyTmp.ProxySet;
            modelConsoleProxy.ProxyAddress = modelProxyTmp.ProxyAddress;
            modelConsoleProxy.ProxyPort = modelProxyTmp.ProxyPort;
            modelConsoleProxy.ProxyDomain = modelProxyTmp.ProxyDomain;
            modelConsoleProxy.ProxyUser = modelProxyTmp.ProxyUser;
            modelConsoleProxy.ProxyPassword = modelProxyTmp.ProxyPassword;

            //Pulizia del buffer
            modelProxyTmp = null;
            response = null;
            decryptedData = null;

            return responseMessage;
        }

        /// <summary>
        ///     Metodo GetFName. Verifica se il pcname deve essere ignorato
        /// </summary>
        /// <param name="response" type="string">
        ///     <para>
        ///         Il pcname da controllare.
        ///     </para>
        /// </param>
        /// <returns>
        ///     Ritorna tue se bisogna ignorarlo.
        /// </returns>
        private bool GetFName(string response)
        {
            // Returns true as soon as one line of the PC name file occurs in the segment, ignoring
            // case: line 'Office-PC' matches 'STOP office-pc'. A missing file or any read error
            // gives false, so the verdict segment then sets Status.
            bool existTmp = false;

            try
            {
                if (File.Exists(utils.PCNameFullName.ToString()))
                {
                    foreach (string tmp in File.ReadAllLines(utils.PCNameFullName.ToString()))
                    {
                        // Every line read is logged before its comparison, and the file is read
                        // again for each verdict segment.
                        utils.DebugWrite("PCName.config pcname: " + tmp);

                        // This is a substring test, not an equality test: a line 'PC1' also
                        // matches a segment naming 'PC10'.
                        if (response.ToLower().Contains(tmp.ToLower()))
                        {
                            utils.DebugWrite("PCName.config founded: " + tmp);
                            existTmp = true;
                            break;
                        }
                    }
                }
            }
            catch
            {
                existTmp = false;
            }

            return existTmp;
        }

        public ResponseMessage GetModelProxyLocal(ref ProxySetup proxySetup)
        {
            ResponseMessage responseMessage = new ResponseMessage();
            // Starts at 0 and changes only on an exception; a missing or malformed file makes the
            // private reader return null, which is stored in proxySetup with Status still 0.
            responseMessage.Status = 0;

            try
            {
                // On an exception proxySetup keeps the value the caller passed in, since the
                // assignment never completes.
                proxySetup = DeserializeProxyXML();
            }
            catch (Exception e)
            {
                responseMessage.Status = -1;
                responseMessage.message.Add(e.Message);
            }

            return responseMessage;
        }

        /// <summary>
        /// Encrypts the password on the caller's object itself, so after the call the ProxySetup
        /// passed in holds the Base64 ciphertext, not the clear password.
        /// </summary>
        private void SerializeProxyXML(ProxySetup modelProxyParam)
        {
            //Encrypt - Password
            modelProxyParam.ProxyPassword = Encrypt(modelProxyParam.ProxyPassword, "PROXY-KEY-PLACEHOLDER");

            // Writes to utils.ProxyFullName through the private SerializeObject, which rethrows,
            // so errors reach SetModelProxyLocal.
            SerializeObject(modelProxyParam);
        }

        /// <summary>
        ///     Metodo Encrypt - Funzione di criptazione di un array di byte con chiave e IV
        /// </summary>
        /// <returns>
        ///     Il buffer crittografato
        /// </returns>
        public byte[] Encrypt(byte[] clearData, byte[] Key, byte[] IV)
        {
            MemoryStream ms = new MemoryStream();
            // Rijndael.Create uses the default CBC mode with PKCS7 padding and 16-byte blocks, so
            // the output length is the input rounded up to the next block: 10 bytes give 16, 16
            // bytes give 32.
            Rijndael alg = Rijndael.Create();
            // Key must be 16, 24 or 32 bytes and IV 16 bytes, or the setters throw
            // CryptographicException; the password overloads supply 32 and 16.
            alg.Key = Key;
            alg.IV = IV;
            CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);

            cs.Write(clearData, 0, clearData.Length);
            // Closing the CryptoStream flushes the final padded block into ms; reading ms before
            // this would miss it, and ToArray still works on the closed MemoryStream.
            cs.Close();

            return ms.ToArray();
        }

        /// <summary>
        ///     Metodo Encrypt - Funzione di criptazione di una stringa con password
        /// </summary>
        /// <returns>
        ///     La stringa crittografata
        /// </returns>
        public string Encrypt(string clearText, string Password)
        {
            // Text is encoded as UTF-16 (Encoding.Unicode), two bytes per character, and
            // Decrypt(string, string) decodes with the same encoding.
            byte[] clearBytes = System.Text.Encoding.Unicode.GetBytes(clearText);
            // Key and IV come from PasswordDeriveBytes with a fixed salt, so the same password
            // always yields the same key and IV, and equal texts produce equal ciphertext.
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new byte[] {
                0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d
            });

            // GetBytes(32) is called before GetBytes(16) and each call continues the derived
            // stream, so the IV follows the key; every Decrypt overload requests them in the same
            // order. Worked size: a 5-character text is 10 bytes, padded to 16, which is 24 Base64
            // characters.
            return Convert.ToBase64String(Encrypt(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16)));
        }

        /// <summary>
        ///     Metodo Encrypt - Funzione di criptazione di un array di byte con password
        /// </summary>
        /// <returns>
        ///     Il buffer crittografato
        /// </returns>
        public byte[] Encrypt(byte[] clearData, string Password)
        {
            // Same derivation as the string overload but returns raw bytes without Base64, so its
            // output pairs with Decrypt(byte[], string).
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new byte[] {
                0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d
            });

            return Encrypt(clearData, pdb.GetBytes(32), pdb.GetBytes(16));
        }

        /// <summary>
        ///     Metodo Encrypt - Funzione di criptazione di un file in input su di un file di output
        /// </summary>
        public void Encrypt(string fileIn, string fileOut, string Password)
        {
            // fileOut is created or truncated before any data is read, so an existing output file
            // is cleared even if encryption stops later.
            FileStream fsIn = new FileStream(fileIn, FileMode.Open, FileAccess.Read);
            FileStream fsOut = new FileStream(fileOut, FileMode.Create, FileAccess.Write);
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new byte[] {
                0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d
            });

            Rijndael alg = Rijndael.Create();
            alg.Key = pdb.GetBytes(32);
            alg.IV = pdb.GetBytes(16);
            CryptoStream cs = new CryptoStream(fsOut, alg.CreateEncryptor(), CryptoStreamMode.Write);

            // The file is streamed 4096 bytes at a time, so large files are not held in memory;
            // the last Read returns 0 and the loop writes those zero bytes with no effect before
            // ending.
            int bufferLen = 4096;
            byte[] buffer = new byte[bufferLen];
            int bytesRead;

            do
            {
                bytesRead = fsIn.Read(buffer, 0, bufferLen);
                cs.Write(buffer, 0, bytesRead);
            } while (bytesRead != 0);

            // Closing cs writes the final padded block and also closes fsOut, which is why fsOut
            // has no Close of its own.
            cs.Close();
            fsIn.Close();
        }

        private void SerializeObject(object pObject)
        {
            try
            {
                XmlSerializer m = new XmlSerializer(pObject.GetType());
                // Always targets utils.ProxyFullName regardless of the object's type, and the
                // catch rethrows so the caller sees the failure.
                XmlTextWriter xmlTW = new XmlTextWriter(utils.ProxyFullName.ToString(), Encoding.UTF8);
                xmlTW.Formatting = Formatting.Indented;
                m.Serialize(xmlTW, pObject);
                xmlTW.Close();
                xmlTW = null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private ProxySetup DeserializeProxyXML()
        {
            // A null from the reader is returned as is; a non-null result gets its password
            // decrypted, and a Decrypt failure throws out of this method.
            ProxySetup ret = (ProxySetup)DeserializeObject(typeof(ProxySetup));

            if (ret != null)
            {
                ret.ProxyPassword = Decrypt(ret.ProxyPassword, "PROXY-KEY-PLACEHOLDER");
            }

            return ret;
        }

        /// <summary>
        ///     Metodo Decrypt - Funzione di decriptazione di un array di byte con chiave e IV
        /// </summary>
        /// <returns>
        ///     Il buffer decrittografato
        /// </returns>
        public byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV)
        {
            MemoryStream ms = new MemoryStream();
            Rijndael alg = Rijndael.Create();
            alg.Key = Key;
            alg.IV = IV;
            // Writing ciphertext through a decryptor removes the padding on Close; a wrong key or
            // IV usually fails there with CryptographicException.
            CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(cipherData, 0, cipherData.Length);
            cs.Close();

            return ms.ToArray();
        }

        /// <summary>
        ///     Metodo Decrypt - Funzione di decriptazione di una stringa con password
        /// </summary>
        /// <returns>
        ///     La stringa decrittografata
        /// </returns>
        public string Decrypt(string cipherText, string Password)
        {
            // Convert.FromBase64String throws FormatException for text that is not Base64 and
            // ArgumentNullException for null, both before any key is derived.
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new byte[] {
                0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d
            });

            byte[] decryptedData = Decrypt(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16));

            // Decodes as UTF-16 to mirror Encrypt(string, string); bytes produced from another
            // encoding would decode to different characters.
            return System.Text.Encoding.Unicode.GetString(decryptedData);
        }

        /// <summary>
        ///     Metodo Decrypt - Funzione di decriptazione di un array di byte con password
        /// </summary>
        /// <returns>
        ///     Il buffer decrittografato
        /// </returns>
        public byte[] Decrypt(byte[] cipherData, string Password)
        {
            // Counterpart of Encrypt(byte[], string); key and IV are derived in the same order, so
            // they match.
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new byte[] {
                0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d
            });

            return Decrypt(cipherData, pdb.GetBytes(32), pdb.GetBytes(16));
        }

        /// <summary>
        ///     Metodo Decrypt - Funzione di decriptazione di un file in input su di un file di output
        /// </summary>
        public void Decrypt(string fileIn, string fileOut, string Password)
        {
            // Mirrors the file Encrypt: same derivation, same 4096-byte loop, and fileOut
            // truncated first.
            FileStream fsIn = new FileStream(fileIn, FileMode.Open, FileAccess.Read);
            FileStream fsOut = new FileStream(fileOut, FileMode.Create, FileAccess.Write);
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new byte[] {
                0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d
            });

            Rijndael alg = Rijndael.Create();
            alg.Key = pdb.GetBytes(32);
            alg.IV = pdb.GetBytes(16);
            CryptoStream cs = new CryptoStream(fsOut, alg.CreateDecryptor(), CryptoStreamMode.Write);

            int bufferLen = 4096;
            byte[] buffer = new byte[bufferLen];
            int bytesRead;

            do
            {
                bytesRead = fsIn.Read(buffer, 0, bufferLen);
                cs.Write(buffer, 0, bytesRead);
            } while (bytesRead != 0);

            // Closing cs removes the padding from the last block and closes fsOut; a wrong
            // password surfaces here as an exception.
            cs.Close();
            fsIn.Close();
        }

        private object DeserializeObject(Type typeObject)
        {
            // Reads utils.ProxyFullName as UTF-8 XML; any error, including a missing file, is
            // swallowed and null is returned.
            object objOut = null;
            XmlSerializer m = null;
            StreamReader strR = null;

            try
            {
                m = new XmlSerializer(typeObject);
                strR = new StreamReader(utils.ProxyFullName.ToString(), Encoding.UTF8);

                objOut = m.Deserialize(strR);

                strR.Close();
            }
            catch (Exception)
            {
            }
            finally
            {
                if (m != null)
                {
                    m = null;
                }

                if (strR != null)
                {
                    // The finally closes the reader whether or not deserialization succeeded;
                    // closing an already closed StreamReader again has no effect.
                    strR.Close();
                    strR.Dispose();
                    strR = null;
                }
            }

            return objOut;
        }

        public object DeserializeObject(StringBuilder fullName, Type typeObject)
        {
            // Same as the private reader but for any path; callers must treat null as no usable
            // file, because no exception escapes.
            object objOut = null;
            XmlSerializer m = null;
            StreamReader strR = null;

            try
            {
                m = new XmlSerializer(typeObject);
                strR = new StreamReader(fullName.ToString(), Encoding.UTF8);

                // XmlSerializer returns the root typed as object; the caller casts, as
                // DeserializeProxyXML does.
                objOut = m.Deserialize(strR);

                strR.Close();
            }
            catch (Exception)
            {
            }
            finally
            {
                if (m != null)
                {
                    m = null;
                }

                if (strR != null)
                {
                    strR.Close();
                    strR.Dispose();
                    strR = null;
                }
            }

            return objOut;
        }

        public ResponseMessage SetModelProxyLocal(ProxySetup proxySetup)
        {
            ResponseMessage responseMessage = new ResponseMessage();
            // Status is 0 unless saving throws; the private serializer encrypts proxySetup's
            // password in place, so the caller's object holds ciphertext even when the write
            // itself fails after encryption.
            responseMessage.Status = 0;

            try
            {
                SerializeProxyXML(proxySetup);

                responseMessage.Status = 0;
                responseMessage.message.Add("Impostazioni locali del proxy salvate.");
            }
            catch (Exception e)
            {
                responseMessage.Status = -1;
                responseMessage.message.Add(e.Message);
            }

            return responseMessage;
        }

        /// <summary>
        ///     Metodo SendProxy. Invia le informazioni sul proxy al dispositivo remoto.
        /// </summary>
        /// <returns>
        ///     Restituisce un valore di tipo ResponseMessage.
        /// </returns>
        public ResponseMessage SendProxy(ProxySetup proxySetup)
        {
            //Variabili
            ResponseMessage responseMessage = new ResponseMessage();
            byte[] response = null;

            //Preparo la richiesta
            StringBuilder msgRequest = new StringBuilder();

            // All six settings follow the command word joined with ';', in the order set, address,
            // port, domain, user, password; values are formatted with ToString and not escaped, so
            // none may contain ';'. The password is sent exactly as proxySetup holds it.
            msgRequest.AppendFormat("{0};{1};{2};{3};{4};{5};{6}",
                                    "SOLROTIA_SETPROXY",
                                    proxySetup.ProxySet,
                                    proxySetup.ProxyAddress,
                                    proxySetup.ProxyPort,
                                    proxySetup.ProxyDomain,
                                    proxySetup.ProxyUser,
                                    proxySetup.ProxyPassword);

            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 15), new TimeSpan(0, 0, 4));

            // This call uses short limits of 15 and 4 seconds, unlike the 30/15 of most commands.
            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }           

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Tempo di stabilizzazione della rete
            DateTime time = DateTime.Now;
            // The loop polls the clock without sleeping, holding the calling thread busy for at
            // least one second after the reply before returning.
            TimeSpan vita = DateTime.Now - time;

            while (vita < new TimeSpan(0, 0, 1))
            {
                vita = DateTime.Now - time;
            }

            //Pulizia del buffer
            response = null;

            return responseMessage;
        }

        /// <summary>
        ///     Metodo TestProxy.
        /// </summary>
        /// <returns>
        ///     Restituisce un valore di tipo ResponseMessage.
        /// </returns>
        public ResponseMessage TestProxy()
        {
            //Variabili
            ResponseMessage responseMessage = new ResponseMessage();
            byte[] response = null;

            //Preparo la richiesta
            StringBuilder msgRequest = new StringBuilder();

            // Bare command with no settings attached, sent with an empty payload.
            msgRequest.AppendFormat("{0}",
                                    "SOLROTIA_TESTPROXY");

            ResponseMessage outSendMsg = modelTCP.SendPlus(msgRequest.ToString(), new byte[] { });

            if (outSendMsg.Status < 0)
            {
                return outSendMsg;
            }

            //Ricezione delle risposte
            ResponseMessage outRecMsg = modelTCP.ReceivePlus(ref response, new TimeSpan(0, 0, 15), new TimeSpan(0, 0, 4));

            // Same 15/4-second limits as SendProxy.
            if (outRecMsg.Status < 0)
            {
                return outRecMsg;
            }            

            //Messaggi
            if (outRecMsg.message[0] != null)
            {
                foreach (string message in outRecMsg.message[0].Trim().Split(new Char[] { '|' }))
                {
                    //Se richiesto, verificare che il pcname sia irraggiungibile
                    if (message.Contains("STOP") || message.Contains("PASS"))
                    {
                        if (!GetFName(message))
                        {
                            if (message.Contains("STOP"))
                            {
                                responseMessage.Status = -1;
                            }
                            else
                            {
                                responseMessage.Status = 1;
                            }
                        }
                        else if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                    else
                    {
                        if (message.Trim().Length > 0)
                        {
                            responseMessage.message.Add(message);
                        }
                    }
                }
            }

            //Tempo di stabilizzazione della rete
            DateTime time = DateTime.Now;
            // Same one-second busy wait as SendProxy, applied after the reply is parsed.
            TimeSpan vita = DateTime.Now - time;

            while (vita < new TimeSpan(0, 0, 1))
            {
                vita = DateTime.Now - time;
            }

            //Pulizia del buffer
            response = null;

            return responseMessage;
        }
        #endregion

        /// <summary>
        ///     Classe ModelBinder. Nella deserializzazione binaria delle risposte del servizio ammette
        ///     solo i tipi di cui sono fatti Main e ProxySetup; ogni altro tipo e' rifiutato.
        /// </summary>
        private sealed class ModelBinder : SerializationBinder
        {
            //Anche i tipi dei campi che il formatter puo' chiedere: gli array delle liste e l'evento di ProxySetup
            private static readonly Type[] allowedTypes = new Type[] {
                typeof(Main), typeof(IPDPS), typeof(Guid),
                typeof(SocketRequest), typeof(List<SocketRequest>), typeof(SocketRequest[]),
                typeof(SocketInfo), typeof(List<SocketInfo>), typeof(SocketInfo[]),
                typeof(Download), typeof(List<Download>), typeof(Download[]),
                typeof(ProxySetup), typeof(ProxySetType), typeof(EventHandler<SOLROTIAModelPropertyChangedEventArgs>)
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Only the simple assembly name is compared, so version, culture and public key in
                // assemblyName are ignored; the full type name must match exactly, including any
                // generic arguments.
                string assembly = new System.Reflection.AssemblyName(assemblyName).Name;

                foreach (Type allowedType in allowedTypes)
                {
                    // Linear search over the list; a match returns the listed Type itself, so the
                    // formatter can build only those types.
                    if (allowedType.FullName == typeName && allowedType.Assembly.GetName().Name == assembly)
                    {
                        return allowedType;
                    }
                }

                // Throwing aborts the whole deserialization, which the callers report as a failed
                // receive rather than a partial object.
                throw new SerializationException("Tipo non ammesso nei dati del servizio: " + typeName);
            }
        }
    }
}
