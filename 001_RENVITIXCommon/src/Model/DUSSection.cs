namespace RENVITIX.Common.Model
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// Holds one queued section: its state, its retry and site counters, its timing and its update
    /// info. Nothing here enforces relations between the values, such as Site not exceeding
    /// SiteMax.
    /// </summary>
    [Serializable]
    public class DUSSection
    {
        /// <summary>
        /// The internal Externalpackage Guid.
        /// </summary>
        private Guid sectionGuid;

        /// <summary>
        /// Status of the QueueSection.
        /// </summary>
        private QueueSectionStatus status;

        /// <summary>
        /// The CustomerCode element.
        /// </summary>
        private string customerCode;

        /// <summary>
        /// GSR of the update.
        /// </summary>
        private string numProduct;

        /// <summary>
        /// SectionUpdateInfo containing Name field, URL field and all the list of SiteUpdateInfo.
        /// </summary>
        private QueueSectionUpdateInfo sectionUpdateInfo;

        /// <summary>
        /// Proxy Usage.
        /// </summary>
        private string proxyUsage;

        /// <summary>
        /// The Proxy list.
        /// </summary>
        private string proxyList;

        /// <summary>
        /// The proxy bypass list.
        /// </summary>
        private string proxyBypassList;

        /// <summary>
        /// The value of the retry.
        /// </summary>
        private int retry;

        /// <summary>
        /// The value of the site attribute.
        /// </summary>
        private int site;

        /// <summary>
        /// The value of SiteMax attribute.
        /// </summary>
        private int siteMax;

        /// <summary>
        /// The DateTime of the start attribute.
        /// </summary>
        private DateTime timeStart;

        /// <summary>
        /// The DateTime of the end attribute.
        /// </summary>
        private DateTime timeEnd;

        /// <summary>
        /// Gets or sets the Retry attribute.
        /// </summary>
        public int Retry
        {
            get { return this.retry; }
            set { this.retry = value; }
        }

        /// <summary>
        /// Gets or sets the Site attribute.
        /// </summary>
        public int Site
        {
            get { return this.site; }
            set { this.site = value; }
        }

        /// <summary>
        /// Gets or sets the SiteMax attribute.
        /// </summary>
        public int SiteMax
        {
            get { return this.siteMax; }
            set { this.siteMax = value; }
        }

        /// <summary>
        /// Gets or sets the DateTime of start attribute.
        /// </summary>
        public DateTime TimeStart
        {
            get { return this.timeStart; }
            set { this.timeStart = value; }
        }

        /// <summary>
        /// Gets or sets the DateTime of end attribute.
        /// </summary>
        public DateTime TimeEnd
        {
            get { return this.timeEnd; }
            set { this.timeEnd = value; }
        }

        /// <summary>
        /// Gets or sets the internal Externalpackage Guid.
        /// </summary>
        public Guid SectionGuid
        {
            get { return this.sectionGuid;}
            set { this.sectionGuid = value;}
        }

        /// <summary>
        /// Gets or sets the Status.
        /// </summary>
        public QueueSectionStatus Status
        {
            get { return this.status; }
            set { this.status = value; }
        }

        /// <summary>
        /// Gets or sets the CustomerCode element.
        /// </summary>
        public string CustomerCode
        {
            get { return this.customerCode; }
            set { this.customerCode = value; }
        }

        /// <summary>
        /// Gets or sets the NumProduct.
        /// </summary>
        public string NumProduct
        {
            get { return this.numProduct; }
            set { this.numProduct = value; }
        }

        /// <summary>
        /// Gets or sets the ProxyUsage.
        /// </summary>
        public string ProxyUsage
        {
            get { return this.proxyUsage; }
            set { this.proxyUsage = value; }
        }

        /// <summary>
        /// Gets or sets the ProxyList.
        /// </summary>
        public string ProxyList
        {
            get { return this.proxyList; }
            set { this.proxyList = value; }
        }

        /// <summary>
        /// Gets or sets the ProxyBypassList.
        /// </summary>
        public string ProxyBypassList
        {
            get { return this.proxyBypassList; }
            set { this.proxyBypassList = value; }
        }

        /// <summary>
        /// Gets or sets the SectionUpdateInfo.
        /// </summary>
        public QueueSectionUpdateInfo SectionUpdateInfo
            {
            get
            {
                return this.sectionUpdateInfo;
            }

            set
            {
                this.sectionUpdateInfo = value;
            }
        }

        /// <summary>
        /// Gets or sets the Brand.
        /// </summary>
        public string Brand { get; set; }
        /// <summary>
        /// Gets or sets the UpdateType.
        /// </summary>
        public int UpdateType { get; set; }
    }

    /// <summary>
    /// Download settings for one product. Scheduled download defaults to true, and the request
    /// fields default to empty strings; the code, description and path start null.
    /// </summary>
    [Serializable]
    public class DUSDownload
    {
        private string productCode;
        private string productDescription;
        private string productDownloadPath;
        private bool productScheduledDownload;
        private string productRequest;
        private string productRequestType;

        public DUSDownload()
        {
            productScheduledDownload = true;
            productRequest = string.Empty;
            productRequestType = string.Empty;
        }

        public string ProductCode
        {
            set { productCode = value; }
            get { return productCode;}
        }
        public string ProductDescription
        {
            set { productDescription = value; }
            get { return productDescription; }
        }
        public string ProductDownloadPath
        {
            set { productDownloadPath = value; }
            get { return productDownloadPath; }
        }
        public bool ProductScheduledDownload
        {
            set { productScheduledDownload = value; }
            get { return productScheduledDownload; }
        }
        public string ProductRequest
        {
            set { productRequest = value; }
            get { return productRequest; }
        }
        public string ProductRequestType
        {
            set { productRequestType = value; }
            get { return productRequestType; }
        }
    }
}
