namespace RENVITIX.Common.Presenter
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    using RENVITIX.Common.Model;
    using RENVITIX.Common.TCP;
    using RENVITIX.Common.Utils;

    /// <summary>
    /// Presenter that forwards console requests to the service through Methods and TCP.Console and
    /// reports failures through the SOLROTIA message events. Its fields start null, so
    /// ModelConsoleMethods, ConsoleTCP and ModelConsole must be set before any method runs; nearly
    /// every member dereferences one of them.
    /// </summary>
    public class Console
    {
        /// <summary>
        /// The console model proxy.
        /// </summary>
        private ProxySetup modelProxy;

        /// <summary>
        /// The console methods.
        /// </summary>
        private Methods modelConsoleMethods;

        /// <summary>
        /// The modelTCP.
        /// </summary>
        private ModelTCP modelTCP;

        /// <summary>
        /// The console TCP.
        /// </summary>
        private TCP.Console consoleTCP;

        /// <summary>
        /// The console.
        /// </summary>
        private Utils.Console utils;

        /// <summary>
        /// Gets or sets console methods.
        /// </summary>
        public Methods ModelConsoleMethods
        {
            get
            {
                return this.modelConsoleMethods;
            }

            set
            {
                this.modelConsoleMethods = value;
            }
        }

        /// <summary>
        /// Gets or sets the modelTCP.
        /// </summary>
        public ModelTCP ModelTCP
        {
            get
            {
                return this.modelTCP;
            }

            set
            {
                this.modelTCP = value;
            }
        }

        /// <summary>
        /// Gets or sets consoleTCP.
        /// </summary>
        public TCP.Console ConsoleTCP
        {
            get
            {
                return this.consoleTCP;
            }

            set
            {
                this.consoleTCP = value;
            }
        }

        /// <summary>
        /// Sets the Utils.
        /// </summary>
        public Utils.Console Utils
        {
            set
            {
                this.utils = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether service is connected.
        /// </summary>
        public bool IsServiceConnected
        {
            get
            {
                return this.consoleTCP.IsTCPConnected;
            }
        }

        /// <summary>
        /// Gets a value indicating whether service is local.
        /// </summary>
        public bool IsServiceLocal
        {
            get
            {
                return this.modelConsole.IsServiceLocal;
            }
        }

        /// <summary>
        /// Gets a value indicating whether connection is trusted.
        /// </summary>
        public bool IsConnectionTrusted
        {
            get
            {
                return this.modelConsole.IsConnectionTrusted;
            }
        }

        /// <summary>
        /// Gets a value indicating whether service is locked.
        /// </summary>
        public bool IsServiceLocked
        {
            get
            {
                return this.isServiceLocked;
            }
        }

        /// <summary>
        /// Gets or sets the console model.
        /// </summary>
        public Main ModelConsole
        {
            get
            {
                return this.modelConsole;
            }

            set
            {
                this.modelConsole = value;
            }
        }

        /// <summary>
        /// The SOLROTIA message changed handler.
        /// </summary>
        public event SOLROTIAMessageChangedHandler SOLROTIAMessageChanged;

        /// <summary>
        /// The on SOLROTIA message changed.
        /// this function invokes the respectfull handler and 
        /// raises the event.
        /// </summary>
        /// <param name="e">The message changed.</param>
        protected virtual void OnSOLROTIAMessageChanged(SOLROTIAMessageChangedEventArgs e)
        {
            // No subscriber check is made here, so raising this event with no handler attached
            // throws NullReferenceException. At least one handler must be attached before any path
            // that reports a message can run.
            this.SOLROTIAMessageChanged(this, e);
        }

        /// <summary>
        /// The SOLROTIA message FWP changed handler.
        /// </summary>
        public event SOLROTIAMessageChangedHandler SOLROTIAMessageChangedFP;

        /// <summary>
        /// The on SOLROTIA message FWP changed.
        /// this function invokes the respectfull handler and 
        /// raises the event.
        /// </summary>
        /// <param name="e">The message changed FWP.</param>
        protected virtual void OnSOLROTIAMessageChangedFP(SOLROTIAMessageChangedEventArgs e)
        {
            // As with SOLROTIAMessageChanged, this throws when no handler is attached. All the proxy
            // methods below raise it on failure.
            this.SOLROTIAMessageChangedFP(this, e);
        }

        /// <summary>
        /// The console model.
        /// </summary>
        private Model.Main modelConsole;
        /// <summary>
        /// Initializes a new instance of the Console class.
        /// </summary>
        public Console()
        { 
        }

        /// <summary>
        /// Initialization function for the console object.
        /// </summary>
        public void Initialize()
        {
        }

        /// <summary>
        /// Executes a function to check the Protection Service version.
        /// </summary>
        /// <returns>String array containing information about the protection service version.</returns>
        public string[] CheckProtectionServiceVersion()
        {
            string[] msgVersionPS = new[] { "0.0.0.0", string.Empty, string.Empty, string.Empty };

            var responseMessage = this.modelConsoleMethods.CheckProtectionServiceVersion();

            // A non-negative Status is taken as success. The first message line is then expected
            // to hold the version fields separated by semicolons.
            if (responseMessage != null && responseMessage.Status >= 0)
            {
                try
                {
                    // A semicolon-separated line such as "a;b;c;d" becomes four entries. The
                    // length follows the line, so callers must not assume exactly four entries.
                    msgVersionPS = responseMessage.message[0].Split(";".ToCharArray());
                }
                catch (Exception ex)
                {
                    // An empty message list makes the index throw. The result is then a single
                    // entry carrying the exception text instead of the version.
                    msgVersionPS = new[] { ex.Message };
                }
            }
            else
            {
                // On failure, or on a null response, the result is a single entry. It is empty
                // unless the response carries messages.
                msgVersionPS = new[] { string.Empty };
                if (responseMessage != null && responseMessage.message != null && responseMessage.message.Count > 0)
                {
                    msgVersionPS[0] = string.Empty;
                    foreach (string rMessage in responseMessage.message)
                    {
                        // Every message line is joined into the one entry, each followed by a
                        // newline. For example, "x" and "y" give "x\r\ny\r\n".
                        msgVersionPS[0] += rMessage + Environment.NewLine; 
                    }
                }
            }

            return msgVersionPS;
        }
        public void SaveDAShare(string versionPSConsoleShareName, string versionPSConsoleSharePath, string versionPSConsoleSharePathFull)
        {
            this.modelConsoleMethods.SaveDAShare(versionPSConsoleShareName, versionPSConsoleSharePath, versionPSConsoleSharePathFull);
        }

        public string[] LoadDAShare()
        {
            return this.modelConsoleMethods.LoadDAShare();
        }

        /// <summary>
        /// Executes a function to Load the service IP property.
        /// </summary>
        /// <returns>A string containing the service IP.</returns>
        public string LoadPropertyServiceIP()
        {
            return this.consoleTCP.LoadServiceIP();
        }

        /// <summary>
        /// Executes a function to Load the service IPD% property.
        /// </summary>
        /// <returns>A string containing the service IPDPS.</returns>
        public string LoadPropertyServiceIPDPS()
        {
            return this.consoleTCP.LoadServiceIPDPS();
        }

        /// <summary>
        /// Value indicating whether the service is local.
        /// </summary>
        private bool isServiceLocal;

        /// <summary>
        /// Value indicating whether the service is locked.
        /// </summary>
        private bool isServiceLocked;
        /// <summary>
        /// Connects the console to the service.
        /// </summary>
        /// <param name="msgErr">The error message.</param>
        /// <param name="servicePortTCPDefault">The default TCPPort.</param>
        /// <param name="getDataFromService">A bool value to check if getdatafromservice is true.</param>
        public void ConnectToService(
            ref string msgErr,
            int servicePortTCPDefault,
            bool getDataFromService)
        {
            // TCPStart reports errors only through msgErr. Success is read back from
            // IsServiceConnected, not from a return value.
            this.consoleTCP.TCPStart(ref msgErr, servicePortTCPDefault);
            
            if (this.IsServiceConnected)
            {
                // Waits a short fixed time after connecting before the first requests are sent to
                // the service.
                Thread.Sleep(250);

                if (getDataFromService)
                {
                    this.GetDataFromService();
                }
            }
        }

        /// <summary>
        /// Disconnects the service.
        /// </summary>
        public void DisconnectFromService()
        {
            this.consoleTCP.TCPStop();
            // The result is not used; TCPStop alone does the disconnect.
            bool isConnected = this.IsServiceConnected;
        }

        /// <summary>
        /// Connects the console to the service save.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="port">The port.</param>
        public void ConnectToServiceSave(string address, int port)
        {
            this.consoleTCP.SaveServiceIP(string.Format("{0}:{1}", address, port));
        }

        /// <summary>
        /// Retrieves the socket state and the console model from the service.
        /// </summary>
        private void GetDataFromService()
        {
            // The lock flag is cleared first, so it is true only when this call sees a locked
            // socket.
            this.isServiceLocked = false;

            if (this.IsServiceConnected)
            {
                var responseSocket = this.UpdateSocketConsole();

                // A negative socket status stops the refresh. The model is not fetched, and the
                // lock flag stays false.
                if (responseSocket.Status < 0)
                {
                    string messageSocket = "UpdateSocketConsole : ";
                    foreach (string rMessage in responseSocket.message)
                    {
                        messageSocket += rMessage;
                    }

                    this.OnSOLROTIAMessageChanged(new SOLROTIAMessageChangedEventArgs(messageSocket));
                }
                else
                {
                    // DPServiceIP and IsServiceLocal are kept from the current model before
                    // GetModelConsole replaces Methods.Model, and are copied onto the new model
                    // afterwards.
                    Main previousModel = this.modelConsole;
                    var responseModel = this.GetModelConsole();

                    // Failures during the copy are swallowed, for example when there is no
                    // previous model yet or no new one.
                    try
                    {
                        this.modelConsoleMethods.Model.DPServiceIP = previousModel.DPServiceIP;
                        this.modelConsoleMethods.Model.IsServiceLocal = previousModel.IsServiceLocal;
                    }
                    catch (Exception)
                    {
                    }

                    previousModel = null;

                    if (responseModel.Status < 0)
                    {
                        string messageModel = "ConnectToService : ";
                        foreach (string rMessage in responseModel.message)
                        {
                            messageModel += rMessage;
                        }

                        this.OnSOLROTIAMessageChanged(new SOLROTIAMessageChangedEventArgs(messageModel));
                    }
                    else
                    {
                        this.RefreshCustomerPrimary();
                    }

                    // A socket status greater than 1 means the service is locked. Its messages are
                    // still reported even though the refresh went ahead.
                    if (responseSocket.Status > 1)
                    {
                        this.isServiceLocked = true;
                        string messageLocked = string.Empty;
                        foreach (string rMessage in responseSocket.message)
                        {
                            messageLocked += rMessage;
                        }

                        this.OnSOLROTIAMessageChanged(new SOLROTIAMessageChangedEventArgs(messageLocked));
                    }
                }
            }
            else
            {
                this.OnSOLROTIAMessageChanged(new SOLROTIAMessageChangedEventArgs("Occorre prima effettuare il collegamento al servizio"));
            }

            // Runs on every path, so ModelConsole always ends up pointing at Methods.Model, even
            // after a failure or when there is no connection.
            this.modelConsole = this.modelConsoleMethods.Model;
        }

        /// <summary>
        /// Updates the socket of the console.
        /// </summary>
        /// <returns>The response message.</returns>
        public ResponseMessage UpdateSocketConsole()
        {
            // Passthrough: the response is returned as is, and a failure is left for the caller to
            // inspect. The same pattern is followed by the request methods below.
            var responseTCP = this.modelConsoleMethods.UpdateSocketConsole();

            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null)
            {
                int i = responseTCP.message.Count;
            }

            return responseTCP;
        }

        /// <summary>
        /// Gets the model of the console.
        /// </summary>
        /// <returns>The response message.</returns>
        public ResponseMessage GetModelConsole()
        {
            // False is passed as the only argument to Methods.GetModelConsole.
            var response = this.modelConsoleMethods.GetModelConsole(false);

            if (response != null && response.Status < 0 && response.message != null)
            {
                int i = response.message.Count;
            }

            return response;
        }

        /// <summary>
        /// A function to send which Batch should be locked or not.
        /// </summary>
        /// <param name="msgRequest">The message request</param>
        /// <returns>The response message.</returns>
        public ResponseMessage LockUnlock(StringBuilder msgRequest)
        {
            var responseTCP = this.modelConsoleMethods.LockUnlock(msgRequest);

            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null)
            {
                int i = responseTCP.message.Count;
            }

            return responseTCP;
        }

        /// <summary>
        /// A function to check or unqueue the request.
        /// </summary>
        /// <param name="sbMessageRequest">String builder for the message request.</param>
        /// <param name="_requestType">Value for the request type.</param>
        /// <param name="_isAll">The bool value to check if it is selected all.</param>
        /// <param name="_forceQueueRequest">A bool value to force a queue request.</param>
        /// <param name="_isExist">A bool value to check if the value exist.</param>
        /// <returns>The response message.</returns>
        public ResponseMessage CheckOrQueueRequest(StringBuilder sbMessageRequest, RequestType _requestType, bool _isAll, bool _forceQueueRequest, bool _isExist)
        {
            var responseTCP = this.modelConsoleMethods.CheckOrQueueRequest(sbMessageRequest, _requestType, _isAll, _forceQueueRequest, _isExist);
            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null)
            {
                int i = responseTCP.message.Count;
            }

            return responseTCP;
        }

        /// <summary>
        /// A function to set the product version.
        /// </summary>
        /// <param name="sbMessageRequest">String builder for the message request.</param>
        /// <returns>The response message.</returns>
        public ResponseMessage SetProductVersion(StringBuilder sbMessageRequest)
        {
            var responseTCP = this.modelConsoleMethods.SetProductVersion(sbMessageRequest);
            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null)
            {
                int i = responseTCP.message.Count;
            }

            return responseTCP;
        }

        /// <summary>
        /// A function to clean the cache.
        /// </summary>
        /// <param name="sbMessageRequest">String builder for the message request.</param>
        /// <returns>The response message.</returns>
        public ResponseMessage CleanCache(StringBuilder sbMessageRequest)
        {
            var responseTCP = this.modelConsoleMethods.CleanCache(sbMessageRequest);
            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null)
            {
                int i = responseTCP.message.Count;
            }

            return responseTCP;
        }
        /// <summary>
        /// Function to check if the dashare is writable by the service or not.
        /// </summary>
        /// <param name="sbMessageRequest">The message request.</param> 
        /// <returns>The response message.</returns>
        public ResponseMessage IsDaShareWritableByService (StringBuilder sbMessageRequest)
        {
            var responseTCP = this.modelConsoleMethods.IsDaShareWritableByService(sbMessageRequest);
            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null)
            {
                int i = responseTCP.message.Count;
            }

            return responseTCP;
        }

        /// <summary>
        /// A function to pull the feed file from the service.
        /// </summary>
        /// <param name="msgRequest">The message request.</param>
        /// <returns>The response message.</returns>
        public ResponseMessage Feed_Action(StringBuilder msgRequest)
        {
            var responseTCP = this.modelConsoleMethods.Feed_Action(msgRequest);
            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null)
            {
                int i = responseTCP.message.Count;
            }

            return responseTCP;
        }

        /// <summary>
        /// A function to pull the custom feed file from the service.
        /// </summary>
        /// <param name="msgRequest">The message request.</param>
        /// <returns>The response message.</returns>
        public ResponseMessage Feed_CustomAction(StringBuilder msgRequest)
        {
            var responseTCP = this.modelConsoleMethods.Feed_CustomAction(msgRequest);
            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null)
            {
                int i = responseTCP.message.Count;
            }

            return responseTCP;
        }
        
        /// <summary>
        /// A function to pull the file from the service.
        /// </summary>
        /// <param name="msgRequest">The message request.</param>
        /// <returns>The response message.</returns>
        public ResponseMessage File_Action(StringBuilder msgRequest)
        {
            var responseTCP = this.modelConsoleMethods.File_Action(msgRequest);
            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null)
            {
                int i = responseTCP.message.Count;
            }

            return responseTCP;
        }

        /// <summary>
        /// Pulls the news from the upstream and save them into a temp file.
        /// </summary>
        /// <param name="newsFullname">
        /// The news file full name.
        /// </param>
        /// <param name="tempNewsFullname">
        /// The temp news file full name.
        /// </param>
        /// <returns>
        /// The <see cref="ResponseMessage"/>.
        /// </returns>
        public ResponseMessage News_Action(string newsFullname, string tempNewsFullname)
        {
            var responseTCP = this.modelConsoleMethods.News_Action(newsFullname, tempNewsFullname);
            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null)
            {
                int i = responseTCP.message.Count;
            }

            return responseTCP;
        }

        /// <summary>
        /// A function to pull the PillFile from the service.
        /// </summary>
        /// <param name="msgRequest">The message request.</param>
        /// <returns>The response message.</returns>
        public ResponseMessage Pill_Action(StringBuilder msgRequest)
        {
            var responseTCP = this.modelConsoleMethods.Pill_Action(msgRequest);
            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null)
            {
                int i = responseTCP.message.Count;
            }

            return responseTCP;
        }

        /// <summary>
        /// A function to set the current version.
        /// </summary>
        /// <param name="sbMessageRequest">String builder for the message request.</param>
        /// <returns>The response message.</returns>
        public ResponseMessage SetCurrentVersion(StringBuilder sbMessageRequest)
        {
            var responseTCP = this.modelConsoleMethods.SetCurrentVersion(sbMessageRequest);
            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null)
            {
                int i = responseTCP.message.Count;
            }

            return responseTCP;
        }


        /// <summary>
        /// A function to check the ability to ping to web site.
        /// </summary>
        /// <param name="sbMessageRequest">String builder for the message request.</param>
        /// <returns>The response message.</returns>
        public ResponseMessage PingToWeb(StringBuilder sbMessageRequest)
        {
            var responseTCP = this.modelConsoleMethods.PingToWeb(sbMessageRequest);
            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null)
            {
                int i = responseTCP.message.Count;
            }

            return responseTCP;
        }


        /// <summary>
        /// A function to get the dashare directory.
        /// </summary>
        /// <param name="sbMessageRequest">String builder for the message request.</param>
        /// <returns>The response message.</returns>
        public ResponseMessage SetDaShareTmp(StringBuilder sbMessageRequest)
        {
            var responseTCP = this.modelConsoleMethods.SetDaShareTmp(sbMessageRequest);
            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null)
            {
                int i = responseTCP.message.Count;
            }

            return responseTCP;
        }

        /// <summary>
        /// A function to get the web service version.
        /// </summary>
        /// <param name="sbMessageRequest">String builder for the message request.</param>
        /// <returns>The response message.</returns>
        public ResponseMessage GetVersionWebService(StringBuilder sbMessageRequest)
        {
            var responseTCP = this.modelConsoleMethods.GetVersionWebService(sbMessageRequest);
            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null)
            {
                int i = responseTCP.message.Count;
            }

            return responseTCP;
        }

        /// <summary>
        /// A function send a pull-push request to the service. 
        /// </summary>
        /// <param name="action">The action string.</param>
        /// <param name="guids">A list containing guids.</param>
        /// <returns>The response message.</returns>
        public ResponseMessage PerformActionJob(string action, List<Guid> guids)
        {
            var responseTCP = this.modelConsoleMethods.PerformActionJob(action, guids);
            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null)
            {
                int i = responseTCP.message.Count;
            }

            return responseTCP;
        }

        /// <summary>
        /// Calling the method for pull and push action.
        /// </summary>
        /// <param name="action">
        /// The action to be performed.
        /// </param>
        /// <param name="pcs">
        /// The list of product codes
        /// </param>
        /// <returns>
        /// The <see cref="ResponseMessage"/>.
        /// </returns>
        public ResponseMessage PerformActionTabProduct(string action, List<string> pcs)
        {
            var responseTCP = this.modelConsoleMethods.PerformActionTabProduct(action, pcs);
            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null)
            {
                int i = responseTCP.message.Count;
            }

            return responseTCP;
        }

        /// <summary>
        /// DUS feed tab calls this method once queue request is done.
        /// </summary>
        /// <param name="macroaction">
        /// The macroaction.
        /// </param>
        /// <param name="action">
        /// The action.
        /// </param>
        /// <param name="pcs">
        /// The pcs.
        /// </param>
        /// <returns>
        /// The <see cref="ResponseMessage"/>.
        /// </returns>
        public ResponseMessage PerformActionTabFeed(string macroaction, string action, List<string> pcs)
        {
            var responseTCP = this.modelConsoleMethods.PerformActionTabFeed(macroaction, action, pcs);
            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null)
            {
                int i = responseTCP.message.Count;
            }

            return responseTCP;
        }

        /// <summary>
        /// The set proxy.
        /// </summary>
        /// <returns>
        /// The <see cref="ResponseMessage"/>.
        /// </returns>
        public ResponseMessage SetProxy()
        {
            var responseTCP = this.modelConsoleMethods.SetProxy();
            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null)
            {
                int i = responseTCP.message.Count;
            }

            return responseTCP;
        }

        #region Private Functions

        /// <summary>
        /// A function to refresh the customer primary name.
        /// </summary>
        private void RefreshCustomerPrimary()
        {
        }

        /// <summary>
        /// getProxies function.
        /// It returns the proxy based on service and local configuration.
        /// </summary>
        public ProxySetup[] getProxies()
        {
            // GetModelService must run first because it refreshes modelProxy. If it fails,
            // modelProxy keeps its previous value, and if it was never set, the copy below throws.
            GetModelService();

            ProxySetup proxySetupService = new ProxySetup();
            ProxySetup proxySetupLocal = new ProxySetup();

            // Each field is copied into a new object, so later edits to the returned service setup
            // do not touch modelProxy.
            proxySetupService.ProxySet = modelProxy.ProxySet;
            proxySetupService.ProxyAddress = modelProxy.ProxyAddress;
            proxySetupService.ProxyPort = modelProxy.ProxyPort;
            proxySetupService.ProxyDomain = modelProxy.ProxyDomain;
            proxySetupService.ProxyUser = modelProxy.ProxyUser;
            proxySetupService.ProxyPassword = modelProxy.ProxyPassword;

            GetModelServiceLocal(ref proxySetupLocal);

            // The order is fixed: index 0 holds the local settings and index 1 holds the service
            // settings.
            ProxySetup[] arrayProxySetup = new ProxySetup[] { proxySetupLocal, proxySetupService };

            proxySetupLocal = null;
            proxySetupService = null;
            return arrayProxySetup;
        }

        /// <summary>
        /// Retrieves the model service details.
        /// </summary>
        /// <returns>
        /// The <see cref="ResponseMessage"/>.
        /// </returns>
        public ResponseMessage GetModelService()
        {
            var responseTCP = modelConsoleMethods.GetModelProxy();

            // Only the first message is reported. An error with an empty message list is neither
            // reported nor applied.
            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null &&  responseTCP.message.Count > 0)
            {
                this.OnSOLROTIAMessageChangedFP(new SOLROTIAMessageChangedEventArgs(responseTCP.message[0]));
            }
            else if (responseTCP == null || responseTCP.Status >= 0)
            {
                // The cached proxy is replaced on every non-failing result, including a null
                // response.
                this.modelProxy = this.modelConsoleMethods.ModelConsoleProxy;
            }

            return responseTCP;
        }

        /// <summary>
        /// Retrieves the model service local.
        /// </summary>
        /// <param name="proxySetup">proxySetup instance.</param>
        /// <returns>
        /// The <see cref="ResponseMessage"/>.
        /// </returns>
        public ResponseMessage GetModelServiceLocal(ref ProxySetup proxySetup)
        {
            var responseTCP = this.modelConsoleMethods.GetModelProxyLocal(ref proxySetup);

            // Only negative statuses that carry at least one message are reported, and only the
            // first message is used. This applies to all the proxy calls below.
            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null && responseTCP.message.Count > 0)
            {
                this.OnSOLROTIAMessageChangedFP(new SOLROTIAMessageChangedEventArgs(responseTCP.message[0]));
            }

            return responseTCP;
        }

        /// <summary>
        /// Sets the model service locally.
        /// </summary>
        /// <param name="proxySetup">
        /// The proxy setup.
        /// </param>
        /// <returns>
        /// The <see cref="ResponseMessage"/>.
        /// </returns>
        public ResponseMessage SetModelServiceLocal(ProxySetup proxySetup)
        {
            var responseTCP = this.modelConsoleMethods.SetModelProxyLocal(proxySetup);

            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null && responseTCP.message.Count > 0)
            {
                this.OnSOLROTIAMessageChangedFP(new SOLROTIAMessageChangedEventArgs(responseTCP.message[0]));
            }

            return responseTCP;
        }

        /// <summary>
        /// The set proxy.
        /// </summary>
        /// <param name="proxySetup">
        /// The proxy setup.
        /// </param>
        /// <returns>
        /// The <see cref="ResponseMessage"/>.
        /// </returns>
        public ResponseMessage SetProxy(ProxySetup proxySetup)
        {
            var responseTCP = this.modelConsoleMethods.SendProxy(proxySetup);

            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null && responseTCP.message.Count > 0)
            {
                this.OnSOLROTIAMessageChangedFP(new SOLROTIAMessageChangedEventArgs(responseTCP.message[0]));
            }

            return responseTCP;
        }


        /// <summary>
        /// The test proxy.
        /// </summary>
        /// <returns>
        /// The <see cref="ResponseMessage"/>.
        /// </returns>
        public ResponseMessage TestProxy()
        {
            var responseTCP = this.modelConsoleMethods.TestProxy();

            if (responseTCP != null && responseTCP.Status < 0 && responseTCP.message != null && responseTCP.message.Count > 0)
            {
                this.OnSOLROTIAMessageChangedFP(new SOLROTIAMessageChangedEventArgs(responseTCP.message[0]));
            }

            return responseTCP;
        }

        #endregion

        /// <summary>
        /// Adds the service program to the allowed programs of the firewall.
        /// </summary>
        /// <param name="messageFirewall">
        /// The message firewall.
        /// </param>
        /// <param name="serviceNameShort">
        /// The service name short.
        /// </param>
        /// <returns>
        /// True if the firewall command was executed.
        /// </returns>
        public bool OpenFirewall(ref string messageFirewall, string serviceNameShort)
        {
            bool result = false;
           StringBuilder sbArguments = null;

            // A double quote in the name would end the quoted path in the netsh arguments early.
            // Such names are rejected before anything is run.
            if (serviceNameShort != null && serviceNameShort.IndexOf('"') >= 0)
            {
                messageFirewall = "Invalid service name.";
                return false;
            }

            try
            {
                sbArguments = new StringBuilder();

                // The suffix "ervice" is appended to the name. For example, "DUSS" gives the
                // program "DUSService.exe" and the rule name "DUSService", both in the application
                // folder.
                sbArguments.AppendFormat(
                    "firewall add allowedprogram \"{0}\\{1}\" {2} ENABLE", 
                    Application.StartupPath, 
                    serviceNameShort + "ervice.exe", 
                    serviceNameShort + "ervice");

                Process p = new Process()
                                {
                                    StartInfo =
                                        new ProcessStartInfo()
                                            {
                                                FileName = "netsh",
                                                Arguments = sbArguments.ToString(),
                                                WindowStyle = ProcessWindowStyle.Hidden
                                            }
                                };

                // Blocks until netsh exits. True means only that the process ran; its exit code is
                // never checked.
                p.Start();
                p.WaitForExit();
                p.Dispose();

                messageFirewall = null;
                result = true;
            }
            catch (Exception ex)
            {
                // An exception from Process.Start, for example when netsh cannot be found, is
                // returned as the message with a false result.
                messageFirewall = ex.Message;
                result = false;
            }

            return result;
        }
    }
}
