/*
 * Wraps one DusService SOAP client so the rest of the service can talk to the update back office.
 * Initialize points the client at the first server in the configured list that answers a ping. The
 * other methods then stamp the request with CurrentServiceVersion, set the customer credentials
 * and the ProxySetup, and fetch update or revocation lists, register versions or report download
 * results. Callers must set Utils, Constants and CurrentServiceVersion before Initialize, and
 * DbManager before reporting section status, and should call Dispose at the end. Most calls log
 * failures and return null, false or a negative code, but both section-status reports let errors
 * from the final service call reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Web.Services.Protocols;

using RENVITIX.Common.Model;
using RENVITIX.Common.Utils;
using DUS.Core.ProxyWS.Models;
using DUS.Plugin;
using RENVITIX.Common;
using DUS.Core;
using DUS.Core.ProxyWS;
using Console = RENVITIX.Common.Utils.Console;

namespace DUService.BackOffice
{
    /// <summary>
    /// <c>BOManager</c> is a class that works as an interface with the specific webservice dinamically, 
    /// that do that webservice instance transparently.
    /// It depends on <c>DUS.Core.ProxyWS</c> and <c>DUS.DownloaderManager.Core</c> project.
    /// </summary>
    public class BOManager : IDisposable
    {
        /// <summary>
        /// Class that handles the logs and the exceptions.
        /// </summary>
        private Console utils;

        /// <summary>
        /// Sets the utils.
        /// </summary>
        /// <value>The utils.</value>
        public Console Utils 
        {
            // Must be assigned before Initialize, because Initialize hands this logger to the
            // DusService and every method here writes to it without a null check.
            set { utils = value; }
        }

        /// <summary>
        /// A class that contains useful constants.
        /// </summary>
        private Constants constants;

        /// <summary>
        /// Sets the constants.
        /// </summary>
        /// <value>The constants.</value>
        public Constants Constants
        {
            // Must be assigned before Initialize, which reads UpdateServer and UpdateServers from
            // it.
            set { constants = value; }
        }

        /// <summary>
        /// The current version of the service.
        /// </summary>
        private Version currentServiceVersion;

        /// <summary>
        /// Gets or sets the current service version.
        /// </summary>
        /// <value>The current service version.</value>
        public Version CurrentServiceVersion
        {
            // Every request method copies this value into RelProduct through ToString, so it must
            // be set before any of them runs or they throw.
            get { return currentServiceVersion; }
            set { currentServiceVersion = value; }
        }

        /// <summary>
        /// A class that represents the interface to the local database.
        /// </summary>
        private DUService.Database.Manager dbManager;

        /// <summary>
        /// Gets or sets the Database Manager.
        /// </summary>
        /// <value>The Database Manager.</value>
        public DUService.Database.Manager DbManager
        {
            // Only SetRevocationStatus and SetSectionStatus read this field; the dbManager
            // parameter of GetUpdates and GetRevocationList is a separate value and does not
            // replace it.
            get { return dbManager; }
            set { dbManager = value; }
        }

        /// <summary>
        /// Handles the communication with the web service.
        /// </summary>
        private DusService updateService;

        /// <summary>
        /// Indicates the proxy configuration and credential.
        /// </summary>
        private ProxySetup modelServiceProxy;

        /// <summary>
        /// Initializes a new instance of the <see cref="DUService.BackOffice.BOManager"/> class.
        /// </summary>
        /// <param name="modelServiceProxyParam">The proxy configuration and credential.</param>
        public BOManager(ProxySetup modelServiceProxyParam)
        {
            // The proxy setup is stored as given and passed with every web service call in this
            // class.
            modelServiceProxy = modelServiceProxyParam;
        }

        /// <summary>
        /// Initialize this instance of BOManager.
        /// </summary>
        public void Initialize()
        {
            // Creates the single client shared by all later calls; calling any request method
            // before Initialize fails on a null client.
            updateService = new DusService();
            updateService.Utils = utils;
            // Sets a starting address, which stays in place only if UpdateServers has no entries.
            updateService.Url = constants.UpdateServer;
            // The proxy is applied before the probing loop, so the pings below already go through
            // it.
            SetProxy();
            // Tries the servers in list order and keeps the first one whose ping answers ok. If
            // none answers, the client is left pointing at the last address in the list.
            foreach (string url in constants.UpdateServers)
            {
                updateService.Url = url;
                // checkServerDUS pings whatever Url is set at this moment, which is why the Url
                // must be assigned before each check.
                if (checkServerDUS()) break;
            }
            utils.DebugWrite("WS Url: " + updateService.Url);
        }

        /// <summary>
        /// It verify that the webservice it's working.
        /// </summary>
        private bool checkServerDUS()
        {
            // Probes the address currently on updateService and reports only true or false,
            // swallowing any exception.
            utils.DebugWrite("checkServerDUS: " + updateService.Url);
            Boolean ret = false;
            try
            {
                // The reply is lower-cased before comparing, so "OK", "Ok" and "ok" all count as a
                // working server. A null reply throws and falls into the catch.
                if (updateService.Ping(modelServiceProxy).ToLower() == "ok")
                {
                    ret = true;
                }
                else
                {
                    utils.DebugWrite("checkServerDUS: " + updateService.Url + " -> NOT OK");
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether network, SOAP or a null reply, counts as an unreachable
                // server, and the loop in Initialize moves on.
                ret = false;
                utils.DebugWrite("checkServerDUS: " + updateService.Url + " Exception Message -> " + ex.Message);  
                utils.DebugWrite("checkServerDUS: " + updateService.Url + " Exception StackTrace -> " + ex.StackTrace);  
            }

            return ret;
        }

        /// <summary>
        /// Sets the proxy configuration for the web service.
        /// </summary>
        private void SetProxy()
        {
            // Hands the stored proxy setup to the client itself, on top of passing it with each
            // call.
            updateService.SetProxy(this.modelServiceProxy);
        }


        #region Ping

        /// <summary>
        /// Gets the update2s.
        /// </summary>
        /// <returns>The update2s.</returns>
        public UpdateInfo[] GetUpdate2s()
        {
            // Returns an empty array without contacting the service, so callers get zero entries,
            // never null.
            return new UpdateInfo[0];
        }

        /// <summary>
        /// Sets the product version.
        /// </summary>
        /// <returns>The product version.</returns>
        /// <param name="cc">Cc.</param>
        /// <param name="cs">Cs.</param>
        public int SetProductVersion(CustomerCredentials cc, ClientStatus cs)
        {
            // Result is the service's integer reply, or -1 if the call throws in any way.
            int ret = 0;
            utils.DebugWrite("WS SetProductVersion");
            // This runs outside the try, so a null CurrentServiceVersion or cs throws to the
            // caller instead of returning -1.
            cs.RelProduct = this.CurrentServiceVersion.ToString();
            // Whatever request type the caller put in cs is overwritten with the consultation type
            // before sending.
            cs.RequestType = (int)RequestType.BNE_DUS_REQUESTTYPE_CONSULTA;

            // Credentials are stored on the shared client and stay there until the next method
            // replaces them.
            updateService.CustomerCredentialsValue = cc;
            try
            {
                utils.DebugWrite("WS GetUpdates -> RequestType: " + cs.RequestType.ToString());
                // The single status is wrapped in a one-element array because the service takes a
                // batch.
                ret = updateService.SetProductVersion(new ClientStatus[] { cs }, modelServiceProxy);
            }
            catch (SoapException ex)
            {
                utils.DebugWrite("Error: " + ParseSoapException(ex));
                ret = -1;
            }
            catch (Exception ex)
            {
                utils.DebugWrite("Error: " + ex.Message);
                ret = -1;
            }

            return ret;
        }

        /// <summary>
        /// It communicates with the specific webservice for verify if there are any new updates or not.
        /// </summary>
        /// <returns>The updates.</returns>
        /// <param name="cc">Cc.</param>
        /// <param name="cs">Cs.</param>
        /// <param name="dbManager">Db manager.</param>
        /// <param name="isAll">If set to <c>true</c> all the updates are requested.</param>
        /// <param name="_requestType">The request type.</param>
        public SectionUpdateInfo[] GetUpdates(CustomerCredentials cc, ClientStatus cs, DUService.Database.Manager dbManager, 
                                              bool isAll, RequestType _requestType)
        {
            // Logging only: any exception while dumping these fields, such as a null Modules
            // collection, is swallowed so the request still goes out.
            try
            {
                utils.DebugWrite(string.Format("WS GetUpdates -> Code: {0}", cc.Code));
                utils.DebugWrite(string.Format("WS GetUpdates -> Brand: {0}", cs.Brand));
                utils.DebugWrite(string.Format("WS GetUpdates -> ProductCode: {0}", cs.ProductCode));
                utils.DebugWrite(string.Format("WS GetUpdates -> LineCode: {0}", cs.LineCode));
                utils.DebugWrite(string.Format("WS GetUpdates -> Extension: {0}", cs.Extension));
                utils.DebugWrite(string.Format("WS GetUpdates -> NumProduct: {0}", cs.NumProduct));
                utils.DebugWrite(string.Format("WS GetUpdates -> RelProduct: {0}", cs.RelProduct));
                utils.DebugWrite(string.Format("WS GetUpdates -> RequestType: {0}", cs.RequestType));
                utils.DebugWrite(string.Format("WS GetUpdates -> UpdateType: {0}", cs.UpdateType));

                foreach (Module m in cs.Modules)
                {
                    utils.DebugWrite(string.Format("WS GetUpdates -> Module Code: {0}", m.Code));
                    utils.DebugWrite(string.Format("WS GetUpdates -> Module Version: {0}", m.Version));
                }
            }
            catch (Exception) { }

            utils.DebugWrite("WS GetUpdates -> isAll: " + isAll.ToString());
            utils.DebugWrite("WS GetUpdates -> _requestType: " + _requestType.ToString());

            // This is outside any try, so a null CurrentServiceVersion or cs throws to the caller.
            cs.RelProduct = this.CurrentServiceVersion.ToString();

            updateService.CustomerCredentialsValue = cc;

            SectionUpdateInfo[] ret = null;
            // The caller's request type replaces the one in cs, so the argument always wins over
            // the object's own value.
            cs.RequestType = (int)_requestType;

            try
            {
                utils.DebugWrite("Request lenght: ");
            }
            catch (Exception ex)
            {
                utils.DebugWrite("Request lenght: Error: " + ex.Message);
            }

            try
            {
                // isAll chooses between the full list and the incremental one; both get the same
                // one-element status array and proxy.
                if (isAll)
                {
                    ret = updateService.GetAllUpdates(new ClientStatus[] { cs }, modelServiceProxy);
                }
                else
                {
                    ret = updateService.GetUpdates(new ClientStatus[] { cs }, modelServiceProxy);
                }
            }
            catch (SoapException ex)
            {
                // On a SOAP fault or any other exception the error is logged and ret stays null,
                // so callers must handle a null result.
                utils.DebugWrite("Error: " + ParseSoapException(ex));
            }
            catch (Exception ex)
            {
                utils.DebugWrite("Error: " + ex.Message);
            }

            try
            {
                if (ret != null)
                    utils.DebugWrite("Response lenght: " + ret.Length);
                else
                    utils.DebugWrite("Response lenght: 0");
            }
            catch (Exception ex)
            {
                utils.DebugWrite("Response lenght: Error: " + ex.Message);
            }

            // Post-processing runs only on a real reply; a null ret is returned unchanged.
            if (ret != null)
            {
                foreach (SectionUpdateInfo _SectionUpdateInfo in ret)
                {
                    // Null entries in the reply are skipped, not removed, so the returned array
                    // can still contain nulls.
                    if (_SectionUpdateInfo == null) continue;

                    if (_SectionUpdateInfo != null && _SectionUpdateInfo.Extension != null)
                    {
                        // Trims Extension in place, so callers see " X " as "X"; other fields are
                        // only logged.
                        _SectionUpdateInfo.Extension = _SectionUpdateInfo.Extension.Trim();
                    }

                    utils.DebugWrite(string.Format("_SectionUpdateInfo.PackageDir: {0}", _SectionUpdateInfo.PackageDir));
                    utils.DebugWrite(string.Format("_SectionUpdateInfo.SectionName: {0}", _SectionUpdateInfo.SectionName));
                    utils.DebugWrite(string.Format("_SectionUpdateInfo.ProductCode: {0}", _SectionUpdateInfo.ProductCode));
                    utils.DebugWrite(string.Format("_SectionUpdateInfo.LineCode: {0}", _SectionUpdateInfo.LineCode));
                    utils.DebugWrite(string.Format("_SectionUpdateInfo.Extension: {0}", _SectionUpdateInfo.Extension));
                }
            }
            
            return ret;
        }

        /// <summary>
        /// It Pings the web.
        /// It verifies for the connectivity.
        /// </summary>
        /// <returns><c>true</c>, if the web it's working, <c>false</c> if it's not working.</returns>
        public bool PingToWeb()
        {
            // Returns true only when the ping succeeds and returns exactly "OK".
            bool ret=false;

            try
            {
                utils.DebugWrite("WS PingToWeb");
                // Unlike checkServerDUS, this comparison is case-sensitive, so a reply of "ok"
                // yields false here.
                if (updateService.Ping(modelServiceProxy) == "OK")
                {
                    ret=true;
                }
            }
            catch (SoapException ex)
            {
                utils.DebugWrite("Error: " + ParseSoapException(ex));
            }
            catch (Exception ex)
            {
                utils.DebugWrite("Error: " + ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// Gets the version webservice.
        /// </summary>
        /// <returns>The version webservice.</returns>
        public string GetVersionWebService()
        {
            // Stays null when the call fails, so a null result means the version could not be
            // read.
            string ret = null;
       
            try
            {
                utils.DebugWrite("WS GetVersionWebService");
                ret = updateService.GetVersion(modelServiceProxy);
            }
            catch (SoapException ex)
            {
                utils.DebugWrite("Error: " + ParseSoapException(ex));
            }
            catch (Exception ex)
            {
                utils.DebugWrite("Error: " + ex.Message);
            }
            
            return ret;
        }

        /// <summary>
        /// Gets the revocation list.
        /// </summary>
        /// <returns>The revocation list.</returns>
        /// <param name="cc">Cc.</param>
        /// <param name="cs">Cs.</param>
        /// <param name="dbManager">Db manager.</param>
        public DUS.Core.ProxyWS.Models.GetRevocationList.RevocationInfo[] GetRevocationList(CustomerCredentials cc, ClientRevocationStatus cs, 
                                                  DUService.Database.Manager dbManager)
        {
            utils.DebugWrite("WS GetRevocationList");

            // The credentials and RelProduct are set outside the try, so a null cs or
            // CurrentServiceVersion throws to the caller.
            updateService.CustomerCredentialsValue = cc;
            cs.RelProduct=this.CurrentServiceVersion.ToString();
            DUS.Core.ProxyWS.Models.GetRevocationList.RevocationInfo[] ret = null;

            try
            {
                // On any exception ret stays null and is returned as is.
                ret = updateService.GetRevocationList(new ClientRevocationStatus[] { cs }, modelServiceProxy);
            }
            catch (SoapException ex)
            {
                utils.DebugWrite("SoapException: " + ParseSoapException(ex));
            }
            catch (Exception ex)
            {
                utils.DebugWrite("Exception: " + ex.Message);
            }

            // Same trimming as in GetUpdates: each non-null entry with an Extension gets it
            // trimmed in place.
            if (ret != null)
            {
                foreach (DUS.Core.ProxyWS.Models.GetRevocationList.RevocationInfo _RevocationInfo in ret)
                {
                    if (_RevocationInfo != null && _RevocationInfo.Extension != null)
                    {
                        _RevocationInfo.Extension = _RevocationInfo.Extension.Trim();
                    }
                }
            }

            return ret;
        }


        /// <summary>
        /// Sets the current version.
        /// </summary>
        /// <returns><c>true</c>, if current version was set, <c>false</c> otherwise.</returns>
        /// <param name="cc">Cc.</param>
        /// <param name="ProductCode">Product code.</param>
        /// <param name="SerialNumber">Serial number.</param>
        /// <param name="Version">Version.</param>
        /// <param name="ReleaseDate">Release date.</param>
        public bool SetCurrentVersion(CustomerCredentials cc, string ProductCode, string SerialNumber, string Version,
                                      DateTime ReleaseDate)
        {
            // Delegates with an empty brand, so both overloads go through
            // SetCurrentVersionBranded.
            return this.SetCurrentVersion(cc, ProductCode, SerialNumber, Version, ReleaseDate, String.Empty);
        }

        /// <summary>
        /// Sets the current version.
        /// </summary>
        /// <returns><c>true</c>, if current version was set, <c>false</c> otherwise.</returns>
        /// <param name="cc">Cc.</param>
        /// <param name="ProductCode">Product code.</param>
        /// <param name="SerialNumber">Serial number.</param>
        /// <param name="Version">Version.</param>
        /// <param name="ReleaseDate">Release date.</param>
        /// <param name="Brand">Brand.</param>
        public bool SetCurrentVersion(CustomerCredentials cc, string ProductCode, string SerialNumber, string Version,
                                      DateTime ReleaseDate, string Brand)
        {
            // Holds the service's answer from the last attempt; it is false after three thrown
            // calls.
            Boolean ret = false;

            // At most three attempts. Only exceptions cause a retry, so a call that returns false
            // ends the loop at once.
            for (int i = 1; i <= 3; i++) // 3 tentativi di chiamata
            {
                utils.DebugWrite("WS SetCurrentVersion tentativo nr.:" + i.ToString());

                // The credentials are set again on each attempt, so the request is sent with cc
                // even if something else replaced them.
                updateService.CustomerCredentialsValue = cc;
                try
                {
                    ret = updateService.SetCurrentVersionBranded(Brand, ProductCode, SerialNumber, Version, ReleaseDate, 
                                                                 modelServiceProxy);
                    utils.DebugWrite("WS SetCurrentVersionBranded: " + ret.ToString());
                }
                catch (SoapException ex)
                {
                    utils.DebugWrite("WS SetCurrentVersionBranded Error:" + ParseSoapException(ex));
                    ret = false;
                    // Waits one second before the next attempt. The third failure also sleeps
                    // before the loop ends, so three failures take about three seconds.
                    Thread.Sleep(1000);
                    continue;
                }
                catch (Exception ex)
                {
                    utils.DebugWrite("WS SetCurrentVersionBranded Error:" + ex.Message);
                    ret = false;
                    Thread.Sleep(1000);
                    continue;
                }

                // Reached only when the call did not throw. For example, if the first two attempts
                // throw and the third returns true, the method returns true after two one-second
                // pauses.
                break;
            }

            return ret;
        }

        /// <summary>
        /// Tests the proxy.
        /// </summary>
        /// <returns>The proxy.</returns>
        /// <param name="urlTest">URL test.</param>
        public int TestProxy(ref string[] urlTest)
        {
            // Status code: 0 when the probe returns, -1 on a SOAP fault, -2 on any other
            // exception.
            int ret = 0;
            utils.DebugWrite("WS TestProxy");

            try
            {
                // The probe result comes back through the ref parameter. On failure this
                // assignment does not happen, so urlTest keeps the array the caller passed in.
                urlTest = updateService.Probe(modelServiceProxy);
                utils.DebugWrite("WS TestProxy: " + ret.ToString());
            }
            catch (SoapException ex)
            {
                utils.DebugWrite("WS TestProxy Error:" + ParseSoapException(ex));
                ret = -1;
                // Each failure path pauses one second before returning.
                Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                utils.DebugWrite("WS TestProxy Error:" + ex.Message);
                ret = -2;
                Thread.Sleep(1000);
            }

            return ret;
        }

        #endregion Ping

        /// <summary>
        /// Parses the SOAP exception.
        /// </summary>
        /// <returns>The SOAP exception.</returns>
        /// <param name="se">Se.</param>
        private string ParseSoapException(SoapException se)
        {
            // Turns a SOAP fault into one line of text, preferring the code and message attributes
            // on the first detail element over the exception's own message.
            string ret = null;
            // Each step of the chain is checked before it is used, so a fault with no Detail, no
            // child or no px:code attribute skips to the fallback instead of throwing.
            if (se != null && se.Detail != null && se.Detail.FirstChild != null && se.Detail.FirstChild.Attributes != null &&
                se.Detail.FirstChild.Attributes["px:code"] != null)
            {
                // Produces text such as "Errore : text (Codice errore : 12)|" from the px:message
                // and px:code attributes.
                ret = string.Format("Errore : {0} (Codice errore : {1})|", se.Detail.FirstChild.Attributes["px:message"].Value, 
                                    se.Detail.FirstChild.Attributes["px:code"].Value);
            }
            // Falls back to the exception's Message whenever the structured form was not built.
            if (string.IsNullOrEmpty(ret))
            {
                ret = se.Message;
            }
            return ret;
        }

        /// <summary>
        /// Sets the revocation status.
        /// </summary>
        /// <param name="sections">Sections.</param>
        public void SetRevocationStatus(List<DUSSection> sections)
        {
            // Tells the service that each listed section ended as revoked, in a single batch call.
            utils.DebugWrite("WS SetRevocationStatus");

            if (sections != null)
            {
                // One status per section, filled in list order. An empty list sends an empty
                // array, and a null list sends nothing.
                SectionStatus[] _sectionStatus = new SectionStatus[sections.Count];
                Serialization s = new Serialization();
                int pos = 0;
                foreach (DUSSection _DUSSection in sections)
                {
                    CustomerCredentials cc = new CustomerCredentials();
                    cc.Code = _DUSSection.CustomerCode;
                    // The password is derived from the section's customer code by Serialization,
                    // not by the private CalculatePassword below.
                    cc.Password = s.CalculatePassword(cc.Code);

                    // Each iteration replaces the shared credentials, so when the batch is sent
                    // the client holds those of the last section in the list.
                    this.updateService.CustomerCredentialsValue = cc;

                    _sectionStatus[pos] = new SectionStatus();
                    _sectionStatus[pos].Customer = _DUSSection.CustomerCode;
                    _sectionStatus[pos].DateStart = _DUSSection.TimeStart;
                    _sectionStatus[pos].DateEnd = DateTime.Now;
                    _sectionStatus[pos].ProductCode = _DUSSection.SectionUpdateInfo.ProductCode;
                    _sectionStatus[pos].LineCode = _DUSSection.SectionUpdateInfo.LineCode;
                    _sectionStatus[pos].Extension = _DUSSection.SectionUpdateInfo.Extension;
                    _sectionStatus[pos].NumProd = _DUSSection.NumProduct;
                    _sectionStatus[pos].PackageDir = _DUSSection.SectionUpdateInfo.PackageDir;
                    // Site is used as an index into Sites, so it must be a valid position for that
                    // section's site list.
                    _sectionStatus[pos].SiteName = _DUSSection.SectionUpdateInfo.Sites[_DUSSection.Site].Name;
                    _sectionStatus[pos].Result = DownloadStatusType.STATUS_REVOKED;
                    _sectionStatus[pos].RelProduct = this.CurrentServiceVersion.ToString();
                    _sectionStatus[pos].Brand = _DUSSection.Brand;

                    string productCode = _sectionStatus[pos].ProductCode;
                    string lineCode = _sectionStatus[pos].LineCode;
                    string extension = _sectionStatus[pos].Extension;
                    // The three codes are passed by reference to the database manager and copied
                    // back, so the service receives whatever values it leaves. DbManager must be
                    // set before this runs.
                    this.dbManager.SetCorrectProductCodeLineCodeExtensionCode(ref productCode, ref lineCode, ref extension);
                    _sectionStatus[pos].ProductCode = productCode;
                    _sectionStatus[pos].LineCode = lineCode;
                    _sectionStatus[pos].Extension = extension;

                    pos++;
                }

                // This call is not wrapped in a try, so service errors reach the caller.
                this.updateService.SetSectionStatus(_sectionStatus, modelServiceProxy);
            }
        }

        /// <summary>
        /// Sets the section status.
        /// </summary>
        /// <param name="isError">If set to <c>true</c> is error.</param>
        /// <param name="sections">Sections.</param>
        public void SetSectionStatus(bool isError, List<DUSSection> sections)
        {
            // Reports the final download result of each listed section in a single batch call,
            // with the same per-section credential handling as SetRevocationStatus.
            utils.DebugWrite("WS SetSectionStatus");

            if (sections != null)
            {
                // Array length equals the list count, and pos advances once per section, so every
                // slot is filled.
                SectionStatus[] _sectionStatus = new SectionStatus[sections.Count];
                Serialization s = new Serialization();
                int pos = 0;
                foreach (DUSSection _DUSSection in sections)
                {
                    CustomerCredentials cc = new CustomerCredentials();
                    cc.Code = _DUSSection.CustomerCode;
                    cc.Password = s.CalculatePassword(cc.Code);

                    this.updateService.CustomerCredentialsValue = cc;

                    _sectionStatus[pos] = new SectionStatus();
                    _sectionStatus[pos].RelProduct = this.CurrentServiceVersion.ToString();
                    _sectionStatus[pos].Brand = _DUSSection.Brand;
                    _sectionStatus[pos].UpdateType = _DUSSection.UpdateType;
                    _sectionStatus[pos].Customer = _DUSSection.CustomerCode;
                    _sectionStatus[pos].DateStart = _DUSSection.TimeStart;
                    _sectionStatus[pos].DateEnd = DateTime.Now;
                    _sectionStatus[pos].ProductCode = _DUSSection.SectionUpdateInfo.ProductCode;
                    _sectionStatus[pos].LineCode = _DUSSection.SectionUpdateInfo.LineCode;
                    _sectionStatus[pos].Extension = _DUSSection.SectionUpdateInfo.Extension;
                    _sectionStatus[pos].NumProd = _DUSSection.NumProduct;
                    _sectionStatus[pos].PackageDir = _DUSSection.SectionUpdateInfo.PackageDir;
                    _sectionStatus[pos].SiteName = _DUSSection.SectionUpdateInfo.Sites[_DUSSection.Site].Name;

                    // Unlike the revocation report, this status also carries ReleaseCode and
                    // UpdateType.
                    _sectionStatus[pos].ReleaseCode = _DUSSection.SectionUpdateInfo.ReleaseCode;

                    // One flag applies to the whole batch: every section is marked as an error, or
                    // every one as OK.
                    if (isError)
                    {
                        _sectionStatus[pos].Result = DownloadStatusType.DusDownloadError;
                    }
                    else
                    {
                        _sectionStatus[pos].Result = DownloadStatusType.DusDownloadOk;
                    }

                    string productCode = _sectionStatus[pos].ProductCode;
                    string lineCode = _sectionStatus[pos].LineCode;
                    string extension = _sectionStatus[pos].Extension;
                    // Same normalisation of product, line and extension codes through DbManager
                    // before sending.
                    this.dbManager.SetCorrectProductCodeLineCodeExtensionCode(ref productCode, ref lineCode, ref extension);
                    _sectionStatus[pos].ProductCode = productCode;
                    _sectionStatus[pos].LineCode = lineCode;
                    _sectionStatus[pos].Extension = extension;

                    pos++;
                }

                // Service errors are not caught here and reach the caller.
                this.updateService.SetSectionStatus(_sectionStatus, modelServiceProxy);
            }
        }

        /// <summary>
        /// Gets the updates by status info.
        /// </summary>
        /// <returns>The updates by status info.</returns>
        /// <param name="path">Path.</param>
        public SectionUpdateInfo[] GetUpdatesByStatusInfo(string path)
        {
            // Stays null when the file cannot be read or the call fails, since both sit in the
            // same try.
            SectionUpdateInfo[] ret = null;
            try
            {
                // The whole file is read into memory and sent as raw bytes with a fixed "OG"
                // argument.
                Byte[] IDArray = System.IO.File.ReadAllBytes(path);
                ret = updateService.GetUpdatesByStatusINF(IDArray, "OG", modelServiceProxy);
            }
            catch (SoapException ex)
            {
                utils.DebugWrite("GetUpdatesByStatusInfo Error: " + ParseSoapException(ex));
            }
            catch (Exception ex)
            {
                utils.DebugWrite("GetUpdatesByStatusInfo Error: " + ex.Message);
            }

            // Extensions in non-null entries are trimmed in place, as in GetUpdates.
            if (ret != null)
            {
                foreach (SectionUpdateInfo _SectionUpdateInfo in ret)
                {
                    if (_SectionUpdateInfo != null && _SectionUpdateInfo.Extension != null)
                    {
                        _SectionUpdateInfo.Extension = _SectionUpdateInfo.Extension.Trim();
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Calculates the password.
        /// </summary>
        /// <returns>The password.</returns>
        /// <param name="codcli">Codcli.</param>
        /// <param name="date">Date.</param>
        private string CalculatePassword(int codcli, DateTime date)
        {
            // The input to the hash is the number followed by the date as eight digits, year,
            // month and day. For example, code 42 gives "42" followed by those eight digits.
            string tmpStr = String.Format("{0}{1}", codcli, date.ToString("yyyyMMdd"));
            // The password is the MD5 hex string of that concatenation, so it changes every
            // calendar day.
            return (CreateMD5Hash(tmpStr));
        }

        /// <summary>
        /// Calculates the password.
        /// </summary>
        /// <returns>The password.</returns>
        /// <param name="code">Code.</param>
        private string CalculatePassword(string code)
        {
            int ic;
            // Only codes that parse as a 32-bit integer get a password; today's local date is
            // used.
            if (Int32.TryParse(code, out ic))
            {
                return this.CalculatePassword(ic, DateTime.Now.Date);
            }
            else
            {
                // Non-numeric or overflowing codes such as "A12" or "99999999999" yield null, not
                // an exception.
                return null;
            }
        }

        /// <summary>
        /// Creates the M d5 hash.
        /// </summary>
        /// <returns>The M d5 hash.</returns>
        /// <param name="input">Input.</param>
        private string CreateMD5Hash(string input)
        {
            // Use input string to calculate MD5 hash
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            // Encodes the input as ASCII before hashing, so characters outside ASCII turn into '?'
            // first.
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // Convert the byte array to hexadecimal string
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // MD5 gives 16 bytes, and each is written as two uppercase hex digits with "X2",
            // giving 32 characters; for example, byte 10 becomes "0A".
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Releases all resource used by the <see cref="DUService.BackOffice.BOManager"/> object.
        /// </summary>
        /// <remarks>Call <see cref="Dispose"/> when you are finished using the
        /// <see cref="DUService.BackOffice.BOManager"/>. The <see cref="Dispose"/> method leaves the
        /// <see cref="DUService.BackOffice.BOManager"/> in an unusable state. After calling
        /// <see cref="Dispose"/>, you must release all references to the
        /// <see cref="DUService.BackOffice.BOManager"/> so the garbage collector can reclaim the
        /// memory that the <see cref="DUService.BackOffice.BOManager"/> was occupying.</remarks>
        public void Dispose()
        {
            // Disposes the client and clears the field, so a second Dispose does nothing. Any
            // request method called afterwards fails on the null client.
            if (updateService != null)
            {
                updateService.Dispose();
                updateService = null;
            }
        }
    }
}
