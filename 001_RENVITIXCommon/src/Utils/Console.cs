/*
 * Builds the data paths of the service or the console and writes their daily text logs. Initialize
 * must run first: until then the path properties are null and every log write is dropped silently.
 * InstallType selects both the Service or Console folder and the log prefix, so it has to be set
 * before Initialize. IsTransmissionBlocked compares the current local hour with an hour window and
 * logs when a transmission is held back.
 */
namespace RENVITIX.Common.Utils
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Log e percorsi del servizio e della console: le cartelle sotto
    /// CommonApplicationData\Brand\Suite\ServiceNameShort\(Service|Console).
    /// La scrittura del log non solleva mai eccezioni e Dispose lascia l'oggetto utilizzabile.
    /// </summary>
    public class Console : IDisposable
    {
        /// <summary>
        /// Finestre orarie di blocco delle trasmissioni al backoffice.
        /// </summary>
        public enum Block
        {
            Transmission,

            Revocation,

            News,

            /// <summary>
            /// These are aliases: OPERATION has the same value as Transmission and NEWS the same as
            /// News, so they compare equal.
            /// </summary>
            OPERATION = Transmission,

            NEWS = News
        }

        /// <summary>
        /// Static, so every instance in the process appends to the log files one at a time; other
        /// processes writing the same file are not covered by it.
        /// </summary>
        private static readonly object logLock = new object();

        private string brandName;
        private string suiteName;
        private string serviceNameShort;
        private string serviceNameShortSOLROTIA;

        /// <summary>
        /// Only stores the names; no path exists until Initialize runs.
        /// </summary>
        public Console(string brandName, string suiteName, string serviceNameShort, string serviceNameShortSOLROTIA)
        {
            this.brandName = brandName;
            this.suiteName = suiteName;
            this.serviceNameShort = serviceNameShort;
            this.serviceNameShortSOLROTIA = serviceNameShortSOLROTIA;
        }

        /// <summary>
        /// "SERVICE" per il servizio, "Console" per la console.
        /// </summary>
        public string InstallType { get; set; }

        public StringBuilder DirFullName { get; private set; }

        public StringBuilder DirLogFullName { get; private set; }

        public StringBuilder DirWorkFullName { get; private set; }

        public StringBuilder DirConfigFullName { get; private set; }

        public StringBuilder ConfigFullName { get; private set; }

        public StringBuilder ProxyFullName { get; private set; }

        public StringBuilder LockFullName { get; private set; }

        public StringBuilder TCPPortFullName { get; private set; }

        public StringBuilder UDPPortFullName { get; private set; }

        public StringBuilder DAShareFullName { get; private set; }

        public StringBuilder PCNameFullName { get; private set; }

        /// <summary>
        /// Costruisce i percorsi e crea le cartelle. La radice è CommonApplicationData, o il valore
        /// dell'impostazione DataFolder del .config.
        /// </summary>
        public void Initialize()
        {
            // A relative DataFolder is resolved by GetFullPath against the current directory.
            string root = ConfigurationManager.AppSettings["DataFolder"];
            root = string.IsNullOrEmpty(root) ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) : Path.GetFullPath(root);

            // The comparison ignores case, so "service" also counts. Any other value, including
            // null, selects the Console folder.
            bool isService = string.Equals(InstallType, "SERVICE", StringComparison.OrdinalIgnoreCase);
            string dir = Path.Combine(root, brandName, suiteName, serviceNameShort, isService ? "Service" : "Console");
            DirFullName = new StringBuilder(dir);
            DirLogFullName = new StringBuilder(Path.Combine(dir, "Log"));
            DirWorkFullName = new StringBuilder(Path.Combine(dir, "Work"));
            DirConfigFullName = new StringBuilder(Path.Combine(dir, "Config"));
            // CreateDirectory also builds missing parents, so DirFullName is created with them,
            // and it does nothing for a folder that already exists.
            Directory.CreateDirectory(DirLogFullName.ToString());
            Directory.CreateDirectory(DirWorkFullName.ToString());
            Directory.CreateDirectory(DirConfigFullName.ToString());

            // Only the names of the Config files are built here; none of the files is created.
            string config = DirConfigFullName.ToString();
            ConfigFullName = new StringBuilder(Path.Combine(config, serviceNameShort + ".config"));
            ProxyFullName = new StringBuilder(Path.Combine(config, "Proxy.config"));
            LockFullName = new StringBuilder(Path.Combine(config, "Lock.config"));
            TCPPortFullName = new StringBuilder(Path.Combine(config, "TCPPort.config"));
            UDPPortFullName = new StringBuilder(Path.Combine(config, "UDPPort.config"));
            DAShareFullName = new StringBuilder(Path.Combine(config, "DAShare.config"));
            PCNameFullName = new StringBuilder(Path.Combine(config, "PCName.config"));
        }

        public void DebugWrite(string message)
        {
            // Uses the same test as Initialize: "UService" for the service, "UConsole" for
            // anything else.
            Write(isServiceLog() ? "UService" : "UConsole", message);
        }

        /// <summary>
        /// writeAlways and writeEvent are not used; every message is written the same way.
        /// </summary>
        public void DebugWrite(string message, bool writeAlways, bool writeEvent)
        {
            DebugWrite(message);
        }

        public void DebugWriteAutoUpdate(string message)
        {
            Write("AutoUpdate", message);
        }

        public void DebugWriteException(Exception ex)
        {
            // A null exception is logged as text instead of throwing.
            DebugWrite(ex == null ? "Exception: null" : ex.ToString());
        }

        /// <summary>
        /// Vero quando l'ora locale cade nella finestra [fromHour, toHour), anche oltre la
        /// mezzanotte. Ore uguali o nulle, o forceCheck vero, non bloccano mai.
        /// </summary>
        public bool IsTransmissionBlocked(Block block, int? fromHour, int? toHour, bool? forceCheck = null, bool writeLog = true)
        {
            bool blocked = false;
            // The check is skipped when forceCheck is true, when a bound is missing or when the
            // bounds are equal; the Constants defaults of 0 and 0 fall in the last case.
            if (forceCheck != true && fromHour.HasValue && toHour.HasValue && fromHour.Value != toHour.Value)
            {
                int hour = DateTime.Now.Hour;
                // Same-day window: 8 to 18 blocks hours 8 through 17, so hour 12 is blocked and
                // hour 18 is not. Overnight window: 22 to 6 blocks hours 23 and 3 but not 12.
                blocked = fromHour.Value < toHour.Value
                    ? hour >= fromHour.Value && hour < toHour.Value
                    : hour >= fromHour.Value || hour < toHour.Value;
            }

            if (writeLog && blocked)
            {
                // A message is written only when the transmission is blocked, with the Block name
                // and the two hours.
                DebugWrite(string.Format("Trasmissione {0} bloccata dalle {1} alle {2}", block, fromHour, toHour));
            }

            return blocked;
        }

        private bool isServiceLog()
        {
            return string.Equals(InstallType, "SERVICE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Aggiunge una riga "HH.mm.ss.fff;messaggio" al log giornaliero, come 004 Main.DebugWrite.
        /// </summary>
        private void Write(string prefix, string message)
        {
            try
            {
                // Before Initialize there is no log folder, so the message is dropped.
                if (DirLogFullName == null)
                {
                    return;
                }

                // There is one file per prefix and local day, named prefix, underscore, the
                // yyyy-MM-dd date and ".LOG", so each new day starts a new file.
                string fileLog = Path.Combine(DirLogFullName.ToString(), string.Format("{1}_{0}.LOG", DateTime.Now.ToString("yyyy-MM-dd"), prefix));
                lock (logLock)
                {
                    // Each line is stamped with the local time to the millisecond, and the file is
                    // opened and closed on every call.
                    File.AppendAllText(fileLog, DateTime.Now.ToString("HH.mm.ss.fff") + ";" + message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Nessuna risorsa resta aperta tra una scrittura e l'altra: l'oggetto resta utilizzabile.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
