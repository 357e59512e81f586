using System;

namespace RENVITIX.Common.Model
{
    /// <summary>
    /// Documento che racchiude tutte le informazioni riguardanti l'aggiornamento da installare nel caso di prodotti da re-installare
    /// (chiamata da scaricaAggiornamento.ANS.[codice_versione])
    /// </summary>
    [Serializable]
    public class QueueUpdateInfo{

        /// <summary>
        /// Identifies this job in the queue; the default value is Guid.Empty until a caller assigns
        /// one.
        /// </summary>
        private Guid guidJob;

        private string packageUrlField;

        private string packageUrlRelField;

        private string descriptionField;

        /// <summary>
        /// An int caps the recorded package size at Int32.MaxValue bytes, about 2 GB, so larger
        /// packages cannot be represented here.
        /// </summary>
        private int sizeField;

        private string crcField;

        private string releaseCodeField;

        private string localFileNameJob;

        private string localDirJob;
        /// <summary>
        /// Kept apart from localDirJob so a custom target folder can be stored without overwriting
        /// the default one.
        /// </summary>
        private string localDirJobCustom;
        /// <summary>
        /// numero bytes scaricati
        /// </summary>
        private int bytesScaricati;
        /// <summary>
        /// Status del lavoro nella queue 
        /// </summary>
        private string status;
        /// <summary>
        /// Tempo impiegato per il download del file
        /// </summary>
        private System.TimeSpan duration;
        /// <summary>
        /// lista dei moduli di installazione legati al lavoro di installazione
        /// </summary>
        private QueueModuleOut[] modulesField;

        public Guid GuidJob
        {
            get
            {
                return this.guidJob;
            }
            set
            {
                this.guidJob = value;
            }
        }

        public string LocalDirJobCustom
        {
            get
            {
                return this.localDirJobCustom;
            }
            set
            {
                this.localDirJobCustom = value;
            }
        }

        /// <summary>
        /// URL del package (url scaricamento download.cgi)
        /// </summary>
        public string PackageUrl {
            get {
                return this.packageUrlField;
            }
            set {
                this.packageUrlField = value;
            }
        }

        /// <summary>
        /// Path relativo all'url del package
        /// </summary>
        public string PackageUrlRel {
            get {
                return this.packageUrlRelField;
            }
            set {
                this.packageUrlRelField = value;
            }
        }

        /// <summary>
        /// Descrizione del package
        /// </summary>
        public string Description {
            get {
                return this.descriptionField;
            }
            set {
                this.descriptionField = value;
            }
        }

        /// <summary>
        /// Dimensione in bytes del pacchetto
        /// </summary>
        public int Size {
            get {
                return this.sizeField;
            }
            set {
                this.sizeField = value;
            }
        }

        /// <summary>
        /// CRC per il controllo integrit? del pacchetto
        /// </summary>
        public string Crc {
            get {
                return this.crcField;
            }
            set {
                this.crcField = value;
            }
        }

        /// <summary>
        /// release code
        /// </summary>
        public string ReleaseCode
        {
            get
            {
                return this.releaseCodeField;
            }
            set
            {
                this.releaseCodeField = value;
            }
        }

        public string LocalFileNameJob
        {
            get
            {
                return this.localFileNameJob;
            }
            set
            {
                this.localFileNameJob = value;
            }
        }

        public string LocalDirJob
        {
            get
            {
                return this.localDirJob;
            }
            set
            {
                this.localDirJob = value;
            }
        }

        public int BytesScaricati
        {
            get { return this.bytesScaricati; }
            set { this.bytesScaricati = value; }
        }

        public string Status
        {
            get { return this.status; }
            set { this.status = value; }
        }

        public System.TimeSpan Duration
        {
            get { return this.duration; }
            set { this.duration = value; }
        }

        public QueueModuleOut[] Modules
        {
            get
            {
                return this.modulesField;
            }
            set
            {
                this.modulesField = value;
            }
        }
    }
    /// <summary>
    /// Marked Serializable because QueueUpdateInfo is serializable and holds an array of this type;
    /// removing the attribute would make serializing a job fail.
    /// </summary>
    [Serializable]
    public class QueueModuleOut
    {
        /// <summary>
        /// Versions are kept as strings, so comparing them as text would misorder values such as
        /// "10" and "9".
        /// </summary>
        private string minVersionField;

        private string codeField;

        private string versionField;

        public string Code
        {
            get
            {
                return this.codeField;
            }
            set
            {
                this.codeField = value;
            }
        }

        public string Version
        {
            get
            {
                return this.versionField;
            }
            set
            {
                this.versionField = value;
            }
        }

        /// <summary>
        /// versione minima per poter installare il pacchetto
        /// </summary>
        public string MinVersion
        {
            get
            {
                return this.minVersionField;
            }
            set
            {
                this.minVersionField = value;
            }
        }
    }
}
