// Wire contract of the backoffice (SOAP 1.1, document/literal, wrapped); a backoffice stand-in follows it.
//   Namespace: http://tempuri.org/DUS/ (body elements, header and every type member are in it).
//   SOAPAction: "http://tempuri.org/DUS/<Method>"; request element <Method>, reply <MethodResponse>/<MethodResult>.
//   Header <CustomerCredentials><Code/><Password/></CustomerCredentials> on SetProductVersion, GetUpdates,
//   GetAllUpdates, GetRevocationList, SetCurrentVersionBranded and SetSectionStatus.
//   Parameters: Ping(), GetVersion(), Probe(), SetProductVersion(clientStatus), GetUpdates(clientStatus),
//   GetAllUpdates(clientStatus), GetRevocationList(clientStatus), SetSectionStatus(sectionStatus),
//   SetCurrentVersionBranded(brand, productCode, serialNumber, version, releaseDate), GetUpdatesByStatusINF(statusFile, code).
//   Arrays are wrapped: <clientStatus><ClientStatus>..</ClientStatus></clientStatus>, <GetUpdatesResult><SectionUpdateInfo>..,
//   <ProbeResult><string>..</string></ProbeResult>.
//   Enums travel as names (PackageType "Dynet"; Result "DusDownloadOk", "DusDownloadError", "STATUS_REVOKED").
//   Faults: the callers read <detail><px:err xmlns:px=".." px:code=".." px:message=".."/></detail>: prefix "px",
//   and no whitespace before that element (Mono keeps it as the detail's first child).
// The ProxySetup argument is applied here to the request and never sent. GetFeeds/GetPills are plain HTTP GETs of the url.
using System;
using System.Net;
using System.Text;
using System.Web.Services;
using System.Web.Services.Protocols;

using RENVITIX.Common.Model;
using DUS.Core.ProxyWS.Models;
using Console = RENVITIX.Common.Utils.Console;

namespace DUS.Core.ProxyWS
{
    /// <summary>
    /// <c>DusService</c> is the SOAP client of the backoffice web service.
    /// </summary>
    [WebServiceBinding(Name = "DusServiceSoap", Namespace = DusService.Ns)]
    public class DusService : SoapHttpClientProtocol
    {
        public const string Ns = "http://tempuri.org/DUS/";

        /// <summary>
        /// Gets or sets the utils.
        /// </summary>
        public Console Utils { get; set; }

        /// <summary>
        /// The SOAP header of the customer calls.
        /// </summary>
        public CustomerCredentials CustomerCredentialsValue;

        /// <summary>
        /// Sets the proxy of the next requests.
        /// </summary>
        /// <param name="proxy">The proxy configuration and credential.</param>
        public void SetProxy(ProxySetup proxy)
        {
            switch (proxy.ProxySet)
            {
                case ProxySetType.Default:
                    Proxy = WebRequest.DefaultWebProxy;
                    break;
                case ProxySetType.DefaultSystem:
                    Proxy = WebRequest.GetSystemWebProxy();
                    break;
                case ProxySetType.Manual:
                    Proxy = new WebProxy(proxy.ProxyAddress, proxy.ProxyPort);
                    break;
                case ProxySetType.ForceNone:
                    Proxy = new WebProxy();
                    break;
                default:
                    Proxy = null;
                    break;
            }
            if (Proxy != null && !string.IsNullOrEmpty(proxy.ProxyUser))
            {
                Proxy.Credentials = new NetworkCredential(proxy.ProxyUser, proxy.ProxyPassword, proxy.ProxyDomain);
            }
        }

        #region Web methods

        public string Ping(ProxySetup proxy)
        {
            SetProxy(proxy);
            return Ping();
        }

        [SoapDocumentMethod(Ns + "Ping", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string Ping()
        {
            return (string)Invoke("Ping", new object[0])[0];
        }

        public string GetVersion(ProxySetup proxy)
        {
            SetProxy(proxy);
            return GetVersion();
        }

        [SoapDocumentMethod(Ns + "GetVersion", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string GetVersion()
        {
            return (string)Invoke("GetVersion", new object[0])[0];
        }

        public int SetProductVersion(ClientStatus[] clientStatus, ProxySetup proxy)
        {
            SetProxy(proxy);
            return SetProductVersion(clientStatus);
        }

        [SoapHeader("CustomerCredentialsValue")]
        [SoapDocumentMethod(Ns + "SetProductVersion", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public int SetProductVersion(ClientStatus[] clientStatus)
        {
            return (int)Invoke("SetProductVersion", new object[] { clientStatus })[0];
        }

        public SectionUpdateInfo[] GetUpdates(ClientStatus[] clientStatus, ProxySetup proxy)
        {
            SetProxy(proxy);
            return GetUpdates(clientStatus);
        }

        [SoapHeader("CustomerCredentialsValue")]
        [SoapDocumentMethod(Ns + "GetUpdates", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public SectionUpdateInfo[] GetUpdates(ClientStatus[] clientStatus)
        {
            return (SectionUpdateInfo[])Invoke("GetUpdates", new object[] { clientStatus })[0];
        }

        public SectionUpdateInfo[] GetAllUpdates(ClientStatus[] clientStatus, ProxySetup proxy)
        {
            SetProxy(proxy);
            return GetAllUpdates(clientStatus);
        }

        [SoapHeader("CustomerCredentialsValue")]
        [SoapDocumentMethod(Ns + "GetAllUpdates", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public SectionUpdateInfo[] GetAllUpdates(ClientStatus[] clientStatus)
        {
            return (SectionUpdateInfo[])Invoke("GetAllUpdates", new object[] { clientStatus })[0];
        }

        public Models.GetRevocationList.RevocationInfo[] GetRevocationList(ClientRevocationStatus[] clientStatus, ProxySetup proxy)
        {
            SetProxy(proxy);
            return GetRevocationList(clientStatus);
        }

        [SoapHeader("CustomerCredentialsValue")]
        [SoapDocumentMethod(Ns + "GetRevocationList", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public Models.GetRevocationList.RevocationInfo[] GetRevocationList(ClientRevocationStatus[] clientStatus)
        {
            return (Models.GetRevocationList.RevocationInfo[])Invoke("GetRevocationList", new object[] { clientStatus })[0];
        }

        public bool SetCurrentVersionBranded(string brand, string productCode, string serialNumber, string version,
                                             DateTime releaseDate, ProxySetup proxy)
        {
            SetProxy(proxy);
            return SetCurrentVersionBranded(brand, productCode, serialNumber, version, releaseDate);
        }

        [SoapHeader("CustomerCredentialsValue")]
        [SoapDocumentMethod(Ns + "SetCurrentVersionBranded", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public bool SetCurrentVersionBranded(string brand, string productCode, string serialNumber, string version,
                                             DateTime releaseDate)
        {
            return (bool)Invoke("SetCurrentVersionBranded", new object[] { brand, productCode, serialNumber, version, releaseDate })[0];
        }

        public string[] Probe(ProxySetup proxy)
        {
            SetProxy(proxy);
            return Probe();
        }

        [SoapDocumentMethod(Ns + "Probe", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string[] Probe()
        {
            return (string[])Invoke("Probe", new object[0])[0];
        }

        public void SetSectionStatus(SectionStatus[] sectionStatus, ProxySetup proxy)
        {
            SetProxy(proxy);
            SetSectionStatus(sectionStatus);
        }

        [SoapHeader("CustomerCredentialsValue")]
        [SoapDocumentMethod(Ns + "SetSectionStatus", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public void SetSectionStatus(SectionStatus[] sectionStatus)
        {
            Invoke("SetSectionStatus", new object[] { sectionStatus });
        }

        public SectionUpdateInfo[] GetUpdatesByStatusINF(byte[] statusFile, string code, ProxySetup proxy)
        {
            SetProxy(proxy);
            return GetUpdatesByStatusINF(statusFile, code);
        }

        [SoapDocumentMethod(Ns + "GetUpdatesByStatusINF", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public SectionUpdateInfo[] GetUpdatesByStatusINF(byte[] statusFile, string code)
        {
            return (SectionUpdateInfo[])Invoke("GetUpdatesByStatusINF", new object[] { statusFile, code })[0];
        }

        #endregion

        #region HTTP GET

        public string GetFeeds(string url, string urlHost, ProxySetup proxy)
        {
            return Get(url, proxy);
        }

        public string GetPills(string url, string urlHost, ProxySetup proxy)
        {
            return Get(url, proxy);
        }

        /// <summary>
        /// Downloads the url as text through the proxy of the SOAP calls.
        /// </summary>
        private string Get(string url, ProxySetup proxy)
        {
            SetProxy(proxy);
            using (WebClient webClient = new WebClient())
            {
                if (Proxy != null)
                {
                    webClient.Proxy = Proxy;
                }
                webClient.Encoding = Encoding.UTF8;
                return webClient.DownloadString(url);
            }
        }

        #endregion
    }
}
