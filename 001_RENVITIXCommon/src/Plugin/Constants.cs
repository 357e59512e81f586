/*
 * Supplies the names and settings shared by the service and the console. Fixed names are returned
 * as coded. Every other value comes from the program's appSettings and falls back to the coded
 * default when the key is missing or empty, or, for numbers, is not a valid integer. The two ports
 * are read once in the constructor and can be overwritten afterwards. Every other setting is
 * looked up again in AppSettings on each property access.
 */
namespace DUS.Plugin
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;

    /// <summary>
    /// Motore di download scelto dal servizio. BITS esiste solo su Windows.
    /// </summary>
    public enum DownloaderProvider
    {
        BITS,

        HTTP
    }

    /// <summary>
    /// Costanti del servizio e della console. Indirizzi, URL, porte e orari sono impostazioni lette
    /// dagli appSettings del .config del programma, con il valore del codice come predefinito.
    /// </summary>
    public class Constants : IDisposable
    {
        public Constants()
        {
            // The ports are read only here, so callers may replace them through the setters
            // without the configuration overriding them later.
            ServicePortTCPDefault = Setting("ServicePortTCPDefault", 9500);
            ServicePortUDPDefault = Setting("ServicePortUDPDefault", 9501);
        }

        public string BrandName { get { return "Melreno"; } }

        public string SuiteName { get { return "CommunicationServices"; } }

        public string ServiceNameShort { get { return "DUS"; } }

        public string ServiceNameShortSOLROTIA { get { return "SOLROTIA"; } }

        public string ServiceNameShortSPS { get { return "SPS"; } }

        public string ServiceNameShortDFS { get { return "DFS"; } }

        public string ServiceName { get { return "DUService"; } }

        public string RegistryWy { get { return Setting("RegistryWy", "Melreno\\DUS"); } }

        public int ServicePortTCPDefault { get; set; }

        public int ServicePortUDPDefault { get; set; }

        /// <summary>
        /// These are hour windows for Utils.Console.IsTransmissionBlocked. With both defaults at 0
        /// the bounds are equal, so nothing is blocked.
        /// </summary>
        public int TransmissionBlockFromHour { get { return Setting("TransmissionBlockFromHour", 0); } }

        public int TransmissionBlockToHour { get { return Setting("TransmissionBlockToHour", 0); } }

        public int TransmissionNewsBlockFromHour { get { return Setting("TransmissionNewsBlockFromHour", 0); } }

        public int TransmissionNewsBlockToHour { get { return Setting("TransmissionNewsBlockToHour", 0); } }

        public int TransmissionRevocationBlockFromHour { get { return Setting("TransmissionRevocationBlockFromHour", 0); } }

        public int TransmissionRevocationBlockToHour { get { return Setting("TransmissionRevocationBlockToHour", 0); } }

        /// <summary>
        /// The setting is given in seconds and turned into a TimeSpan, so the default of 300 means
        /// a five-minute interval.
        /// </summary>
        public TimeSpan TsCheckDownloads { get { return TimeSpan.FromSeconds(Setting("TsCheckDownloadsSeconds", 300)); } }

        public TimeSpan TsCheckDownloadsShort { get { return TimeSpan.FromSeconds(Setting("TsCheckDownloadsShortSeconds", 30)); } }

        /// <summary>
        /// Only the exact lower-case string "true" enables it; "True" or "1" give false.
        /// </summary>
        public bool IsAutoUpdateEnabled { get { return Setting("IsAutoUpdateEnabled", "false") == "true"; } }

        /// <summary>
        /// Parse ignores case, so "http" or "bits" are accepted. A value matching no member makes
        /// this getter throw ArgumentException.
        /// </summary>
        public DownloaderProvider DownloaderProvider { get { return (DownloaderProvider)Enum.Parse(typeof(DownloaderProvider), Setting("DownloaderProvider", "HTTP"), true); } }

        /// <summary>
        /// URL del web service del backoffice.
        /// </summary>
        public string UpdateServer { get { return Setting("UpdateServer", "http://updates.example/DusService.asmx"); } }

        /// <summary>
        /// URL del backoffice provati in ordine, separati da ';'.
        /// </summary>
        public IEnumerable<string> UpdateServers { get { return Setting("UpdateServers", UpdateServer).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToArray(); } }

        public string rssUrl { get { return Setting("rssUrl", "http://news.example/News.aspx"); } }

        public string rssUrl2 { get { return Setting("rssUrl2", "http://news2.example/News.aspx"); } }

        /// <summary>
        /// URL base dell'auto aggiornamento (SelfDownloader).
        /// </summary>
        public string AutoUpdateUrl { get { return Setting("AutoUpdateUrl", "http://updates.example/AutoUpdate/"); } }

        /// <summary>
        /// Gruppo multicast della ricerca dei servizi (UDP).
        /// </summary>
        public string DiscoveryAddress { get { return Setting("DiscoveryAddress", "224.168.100.2"); } }

        /// <summary>
        /// A key that is missing or present but empty yields the default, so an empty entry in the
        /// .config cannot blank out a value.
        /// </summary>
        private static string Setting(string key, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        /// <summary>
        /// A missing key gives null, which TryParse rejects, so the default is used. The same
        /// happens for text such as "95a" or a number beyond the int range.
        /// </summary>
        private static int Setting(string key, int defaultValue)
        {
            int value;
            return int.TryParse(ConfigurationManager.AppSettings[key], out value) ? value : defaultValue;
        }

        /// <summary>
        /// No resource is held, so disposing does nothing and the object stays usable.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
