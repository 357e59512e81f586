using System;
using System.Web;
using System.Xml.Serialization;

using RENVITIX.Common.Model;
using RENVITIX.Common.Utils;
using DUS.Plugin;
using DUS.Core.ProxyWS;
using Console = RENVITIX.Common.Utils.Console;

namespace DUService.BackOffice
{
    /// <summary>
    /// <c>BODNNManager</c> is a class that works as an interface with the <c>DUS.Core.ProxyWS</c> 
    /// dinamically, that do that <c>DUS.Core.ProxyWS</c> instance transparently.
    /// It depends on <c>DUS.Core.ProxyWS</c> and <c>DUS.DownloaderManager.Core</c> project.
    /// </summary>
    public class BODNNManager : IDisposable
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
            set { constants = value; }
        }

        /// <summary>
        /// Handles the communication with the web service.
        /// </summary>
        private DusService webClient;

        /// <summary>
        /// Indicates the proxy configuration and credential.
        /// </summary>
        private ProxySetup modelServiceProxy;

        /// <summary>
        /// Initializes a new instance of the <see cref="DUService.BackOffice.BODNNManager"/> class.
        /// </summary>
        /// <param name="anonymousProxy">The proxy configuration and credential.</param>
        public BODNNManager(ProxySetup anonymousProxy)
        {
            modelServiceProxy = anonymousProxy;
        }

        /// <summary>
        /// Initialize this instance of BODNNManager..
        /// </summary>
        public void Initialize()
        {
            // Utils must be assigned before this call, because the same Console is handed to the
            // service client. GetFeeds and GetPills need this method to have run first.
            webClient = new DusService();
            webClient.Utils = utils;
        }


        /// <summary>
        /// Gets the feeds.
        /// </summary>
        /// <returns>The feeds.</returns>
        public string GetFeeds(string url, string urlHost)
        {
            try
            {
                // Any failure from here on moves to the single fallback below. That includes a
                // null url, which throws on ToString.
                utils.DebugWrite("GetFeeds -> url: " + url.ToString());
                return webClient.GetFeeds(url, urlHost, modelServiceProxy);            
            }
            catch (Exception ex)
            {
                try
                {
                    utils.DebugWrite("GetFeeds Exception -> " + ex.ToString());
                    // Every occurrence of urlHost in url is replaced by rssUrl2, while urlHost
                    // itself is still passed unchanged. An empty urlHost makes Replace throw, and
                    // that lands in the inner catch.
                    url = url.Replace(urlHost, constants.rssUrl2); // alternative url in case of fail
                    utils.DebugWrite("GetFeeds -> url: " + url.ToString());
                    return webClient.GetFeeds(url, urlHost, modelServiceProxy);
                }
                catch (Exception ex2)
                {
                    utils.DebugWrite("GetFeeds -> Exception: " + ex2.ToString());
                }
            }
            // A null result means both the first attempt and the fallback failed.
            return null;
        }

        /// <summary>
        /// Gets the pills.
        /// </summary>
        /// <returns>The pills.</returns>
        public string GetPills(string url, string urlHost)
        {
            try
            {
                utils.DebugWrite("GetPills -> url: " + url.ToString());
                return webClient.GetPills(url, urlHost, modelServiceProxy);
            }
            catch (Exception ex)
            {
                try
                {
                    utils.DebugWrite("GetPills Exception -> " + ex.ToString());
                    // This is the same one-shot fallback as in GetFeeds, with rssUrl2 replacing
                    // urlHost.
                    url = url.Replace(urlHost, constants.rssUrl2); // alternative url in case of fail
                    utils.DebugWrite("GetPills -> url: " + url.ToString());
                    return webClient.GetPills(url, urlHost, modelServiceProxy);
                }
                catch (Exception ex2)
                {
                    utils.DebugWrite("GetPills Exception -> " + ex2.ToString());
                }
            }
            return null;
        }

        /// <summary>
        /// Releases all resource used by the <see cref="DUService.BackOffice.BODNNManager"/> object.
        /// </summary>
        /// <remarks>Call <see cref="Dispose"/> when you are finished using the
        /// <see cref="DUService.BackOffice.BODNNManager"/>. The <see cref="Dispose"/> method leaves the
        /// <see cref="DUService.BackOffice.BODNNManager"/> in an unusable state. After calling
        /// <see cref="Dispose"/>, you must release all references to the
        /// <see cref="DUService.BackOffice.BODNNManager"/> so the garbage collector can reclaim the
        /// memory that the <see cref="DUService.BackOffice.BODNNManager"/> was occupying.</remarks>
        public void Dispose()
        {
        }
    }
}
