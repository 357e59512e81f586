/*
 * Defines COM-visible classes that hold server, request, cache-cleaning, feed, check, product,
 * queue and scheduler values for COM clients, plus CommunicationLock, which asks a service to lock
 * and unlock a product. The data classes are plain property holders. The collection classes either
 * expose arrays through zero-based index getters or copy generic lists into an ArrayList for COM.
 * CommunicationLock builds and connects its service client objects in the constructor. Lock then
 * sends LOCK and starts a timer that sends KEEPALIVE, while Unlock or Dispose stops the timer and
 * sends UNLOCK, each command being one pipe-separated string built from LockProduct and the
 * keep-alive interval.
 */
using RENVITIX.Common.Utils;
using DUS.Plugin;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace DUSConsole.COM
{
    #region DUSServer

    /// <summary>
    /// COM clients create this by its ProgId, and with ClassInterfaceType.None they reach it only
    /// through IDUSServer. It holds one server's name, port, address, products and customers as
    /// strings, with no parsing or checks, so Port stays text and a null stays null.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("EAA4976A-45C3-4BC5-D204-E474F4C3C831")]
    [ProgId("DUSConsole.DUSServer")]
    public class DUSServer : IDUSServer
    {
        #region Property
        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        private string port;
        public string Port
        {
            get { return port; }
            set { port = value; }
        }
        private string address;
        public string Address
        {
            get { return address; }
            set { address = value; }
        }
        private string products;
        public string Products
        {
            get { return products; }
            set { products = value; }
        }
        private string customers;
        public string Customers
        {
            get { return customers; }
            set { customers = value; }
        }

        #endregion
    }
    #endregion

    #region DUSServers

    /// <summary>
    /// Wraps an array of DUSServer so COM callers can read each field by index instead of walking a
    /// .NET array. List must be set before any getter is called.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("EAA4976A-45C3-4BC5-D206-E474F4C3C831")]
    [ComDefaultInterface(typeof(IDUSServers))]
    [ProgId("DUSConsole.DUSServers")]
    public class DUSServers : IDUSServers
    {
        /// <summary>
        /// Replaced as a whole through the List setter; nothing here adds to it or checks its
        /// items.
        /// </summary>
        private DUSServer[] list;
        public DUSServer[] List
        {
            get { return this.list; }
            set { this.list = value; }
        }

        /// <summary>
        /// item is a zero-based index into List. An index outside 0..Length-1 throws
        /// IndexOutOfRangeException, and an unset List or a null slot throws
        /// NullReferenceException; the four getters below index the same way.
        /// </summary>
        public string GetName(int item)
        {
            return list[item].Name;
        }
        public string GetPort(int item)
        {
            return list[item].Port;
        }
        public string GetAddress(int item)
        {
            return list[item].Address;
        }
        public string GetProducts(int item)
        {
            return list[item].Products;
        }
        public string GetCustomers(int item)
        {
            return list[item].Customers;
        }
    }

    #endregion

    #region DUSRequestModule

    /// <summary>
    /// One module entry of a request: a code and a version string, both null until set. DUSRequests
    /// keeps these in its Modules array and reads them back by index.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("EAA4976A-45C3-4BC5-D208-E474F4C3C831")]
    [ProgId("DUSConsole.DUSRequestModule")]
    public class DUSRequestModule : IDUSRequestModule
    {
        #region Property
        private string code;
        public string Code
        {
            get { return code; }
            set { code = value; }
        }
        private string version;
        public string Version
        {
            get { return version; }
            set { version = value; }
        }
        #endregion
    }
    #endregion

    #region DUSRequests

    /// <summary>
    /// Request parameters from a COM client, with a module list that grows through AddItem. Product
    /// fields sit beside the download options; nothing in this class checks or combines them.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("EAA4976A-45C3-4BC5-D210-E474F4C3C831")]
    [ComDefaultInterface(typeof(IDUSRequests))]
    [ProgId("DUSConsole.DUSRequests")]
    public class DUSRequests : IDUSRequests
    {
        /// <summary>
        /// Only downloadPath gets a starting value, so DownloadPath reads "" on a new object, while
        /// the other strings read null and UpdateType reads 0 until set.
        /// </summary>
        public DUSRequests()
        {
            downloadPath = "";
        }
        #region Property
        private string code;
        private string productCode;
        private string lineCode;
        private string extension;
        private string numProduct;
        private int updateType;
        private string downloadPath;
        private bool addDownload;
        private string brand;
        public bool AddDownload
        {
            get { return addDownload; }
            set { addDownload = value; }
        }
        public string DownloadPath
        {
            get { return downloadPath; }
            set { downloadPath = value; }
        }
        public int UpdateType
        {
            get { return updateType; }
            set { updateType = value; }
        }
        /// <summary>
        /// Stays null until AddItem or the setter fills it; GetModuleCode and GetModuleVersion
        /// index into it directly.
        /// </summary>
        private DUSRequestModule[] modules;
        public DUSRequestModule[] Modules
        {
            get { return this.modules; }
            set { this.modules = value; }
        }
        #endregion
        
        #region Methods
        /// <summary>
        /// Zero-based; throws IndexOutOfRangeException past the end and NullReferenceException
        /// while Modules is still null or the slot holds null.
        /// </summary>
        public string GetModuleCode(int item)
        {
            return modules[item].Code;
        }
        public string GetModuleVersion(int item)
        {
            return modules[item].Version;
        }
        #endregion

        #region DUSProduct
        public string Code
        {
            get { return code; }
            set { code = value; }
        }
        public string LineCode
        {
            get { return lineCode; }
            set { lineCode = value; }
        }
        public string ProductCode
        {
            get { return productCode; }
            set { productCode = value; }
        }
        public string Extension
        {
            get { return extension; }
            set { extension = value; }
        }
        public string NumProduct
        {
            get { return numProduct; }
            set { numProduct = value; }
        }
        #endregion
        public string Brand
        {
            get { return brand; }
            set { brand = value; }
        }
        /// <summary>
        /// Grows the array by exactly one slot per call and puts the new module last. Array.Resize
        /// allocates a new array and copies the old items, so adding n modules copies about n*n/2
        /// elements, and an array taken earlier from Modules does not show the new item. Example:
        /// null becomes length 1 with the module at index 0; length 2 becomes length 3 with the
        /// module at index 2. A null argument is stored as is.
        /// </summary>
        public void AddItem(DUSRequestModule dusRequestModule)
        {
            if (this.modules != null)
            {
                Array.Resize(ref this.modules, this.modules.Length + 1);
            }
            else
            {
                this.modules = new DUSRequestModule[1];
            }
            this.modules[this.modules.Length - 1] = dusRequestModule;
        }
    }
    #endregion

    #region DUSCleanCache

    /// <summary>
    /// Filter values for a cache-cleaning request: brand, customer, product, line, extension, a
    /// version bound and the DeleteNoZipFiles flag. The class only stores them; no value is
    /// compared or checked here.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("EAA4976A-45C3-4BC5-D212-E474F4C3C831")]
    [ComDefaultInterface(typeof(IDUSCleanCache))]
    [ProgId("DUSConsole.DUSCleanCache")]
    public class DUSCleanCache : IDUSCleanCache
    {
        #region Property
        private string brand;
        private string customerCode;
        private string numProduct;
        private string productCode;
        private string lineCode;
        private string extension;
        /// <summary>
        /// Held as a string, so any ordering against other versions is done by whoever reads it,
        /// not here.
        /// </summary>
        private string versionGreaterThan;
        public string VersionGreaterThan
        {
            get { return versionGreaterThan; }
            set { versionGreaterThan = value; }
        }
        public string LineCode
        {
            get { return lineCode; }
            set { lineCode = value; }
        }
        public string ProductCode
        {
            get { return productCode; }
            set { productCode = value; }
        }
        public string Extension
        {
            get { return extension; }
            set { extension = value; }
        }
        private bool deleteNoZipFiles;
        public bool DeleteNoZipFiles
        {
            get { return deleteNoZipFiles; }
            set { deleteNoZipFiles = value; }
        }
        public string Brand
        {
            get { return brand; }
            set { brand = value; }
        }
        public string CustomerCode
        {
            get { return customerCode; }
            set { customerCode = value; }
        }
        public string NumProduct
        {
            get { return numProduct; }
            set { numProduct = value; }
        }
        #endregion
    }
    #endregion

    #region DUSFeed

    /// <summary>
    /// Feed entry for one customer's product: codes, extension, description and brand, all plain
    /// strings with no checks. DUSPill below has the same six properties but is a separate COM
    /// class with its own Guid and interface.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("EAA4976A-45C3-4BC5-D214-E474F4C3C831")]
    [ComDefaultInterface(typeof(IDUSFeed))]
    [ProgId("DUSConsole.DUSFeed")]
    public class DUSFeed : IDUSFeed
    {
        #region Property
        private string customerCode;
        private string productCode;
        private string lineCode;
        private string extension;
        private string productDescription;
        private string brand;
        public string CustomerCode
        {
            get { return customerCode; }
            set { customerCode = value; }
        }
        public string ProductCode
        {
            get { return productCode; }
            set { productCode = value; }
        }
        public string LineCode
        {
            get { return lineCode; }
            set { lineCode = value; }
        }
        public string Extension
        {
            get { return extension; }
            set { extension = value; }
        }
        public string ProductDescription
        {
            get { return productDescription; }
            set { productDescription = value; }
        }
        public string Brand
        {
            get { return brand; }
            set { brand = value; }
        }
        #endregion
    }
    #endregion

    #region DUSPill

    /// <summary>
    /// The same six string properties as DUSFeed, exposed through IDUSPill; values pass through
    /// unchanged.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("EAA4976A-45C3-4BC5-D216-E474F4C3C831")]
    [ComDefaultInterface(typeof(IDUSPill))]
    [ProgId("DUSConsole.DUSPill")]
    public class DUSPill : IDUSPill
    {
        #region Property
        private string customerCode;
        private string productCode;
        private string lineCode;
        private string extension;
        private string productDescription;
        private string brand;
        public string CustomerCode
        {
            get { return customerCode; }
            set { customerCode = value; }
        }
        public string ProductCode
        {
            get { return productCode; }
            set { productCode = value; }
        }
        public string LineCode
        {
            get { return lineCode; }
            set { lineCode = value; }
        }
        public string Extension
        {
            get { return extension; }
            set { extension = value; }
        }
        public string ProductDescription
        {
            get { return productDescription; }
            set { productDescription = value; }
        }

        public string Brand
        {
            get
            {
                return brand;
            }
            set
            {
                brand = value;
            }
        }
        #endregion
    }
    #endregion

    #region DUSCustomFeed

    /// <summary>
    /// Title and URL of a custom feed, stored as given; the URL is not parsed or checked.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("EAA4976A-45C3-4BC5-D218-E474F4C3C831")]
    [ComDefaultInterface(typeof(IDUSCustomFeed))]
    [ProgId("DUSConsole.DUSCustomFeed")]
    public class DUSCustomFeed : IDUSCustomFeed
    {
        #region Property
        private string title;
        public string Title
        {
            get { return title; }
            set { title = value; }
        }
        private string url;
        public string Url
        {
            get { return url; }
            set { url = value; }
        }
        #endregion
    }
    #endregion

    #region DUSCheck

    /// <summary>
    /// Each DUSChecks is one check result and can also hold child DUSChecks in List, so one
    /// instance can act as the container while its items act as the entries.
    /// </summary>
    [ComVisible(true)]
    [Guid("EAA4976A-45C3-4BC5-D220-E474F4C3C831")]
    [ComDefaultInterface(typeof(IDUSChecks))]
    [ProgId("DUSConsole.DUSCheck")]
    public class DUSChecks : IDUSChecks
    {
        /// <summary>
        /// Null until set; COM_List reads it, so it must be assigned before COM callers ask for the
        /// list.
        /// </summary>
        private List<DUSChecks> list;
        public List<DUSChecks> List
        {
            get { return this.list; }
            set { this.list = value; }
        }

        public string Name
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }

        /// <summary>
        /// Result, ResultNumber and ResultDescription are set independently; nothing here keeps
        /// them consistent with each other.
        /// </summary>
        public bool Result
        {
            get;
            set;
        }

        public int ResultNumber
        {
            get;
            set;
        }

        public string ResultDescription
        {
            get;
            set;
        }

        public string WorkaroundHTML
        {
            get;
            set;
        }
        /// <summary>
        /// Generic List&lt;T&gt; cannot be passed to COM, so this builds a new ArrayList from list
        /// on every read. Edits to the returned copy do not reach list, two reads give two separate
        /// objects, and a null list makes the ArrayList constructor throw ArgumentNullException.
        /// </summary>
        public ArrayList COM_List
        {
            get { return new ArrayList(list); }
        }

    }
    #endregion

    #region DUSCheckNames

    /// <summary>
    /// Array-backed list of DUSCheckName, built one item at a time through AddItem and read by
    /// index through GetName.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("EAA4976A-45C3-4BC5-D222-E474F4C3C831")]
    [ComDefaultInterface(typeof(IDUSCheckNames))]
    [ProgId("DUSConsole.DUSCheckNames")]
    public class DUSCheckNames : IDUSCheckNames
    {
        private DUSCheckName[] list;
        public DUSCheckName[] List
        {
            get { return this.list; }
            set { this.list = value; }
        }

        /// <summary>
        /// Zero-based; an index past the end throws IndexOutOfRangeException, and a list that is
        /// still null throws NullReferenceException.
        /// </summary>
        public string GetName(int item)
        {
            return list[item].Name;
        }

        /// <summary>
        /// Uses the same growth scheme as DUSRequests.AddItem: one new slot per call via
        /// Array.Resize. Each add therefore copies all earlier names, and an array taken earlier
        /// from List misses the new entry.
        /// </summary>
        public void AddItem(DUSCheckName dusCheckName)
        {
            if (this.list != null)
            {
                Array.Resize(ref this.list, this.list.Length + 1);
            }
            else
            {
                this.list = new DUSCheckName[1];
            }
            this.list[this.list.Length - 1] = dusCheckName;
        }
    }

    /// <summary>
    /// A single check name as stored by DUSCheckNames; the value is kept as given.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("EAA4976A-45C3-4BC5-D224-E474F4C3C831")]
    [ComDefaultInterface(typeof(IDUSCheckName))]
    [ProgId("DUSConsole.DUSCheckName")]
    public class DUSCheckName : IDUSCheckName
    {
        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
    }
    #endregion

    #region DUSProduct

    /// <summary>
    /// Product identity as COM clients pass it: brand, customer, product code, line code, extension
    /// and NumProduct, all held as strings with no checks.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("EAA4976A-45C3-4BC5-D226-E474F4C3C831")]
    [ComDefaultInterface(typeof(IDUSProduct))]
    [ProgId("DUSConsole.DUSProduct")]
    public class DUSProduct : IDUSProduct
    {
        #region Property
        private string brand;
        private string customerCode;
        private string productCode;
        private string lineCode;
        private string extension;
        private string numProduct;
        public string Brand
        {
            get
            {
                return brand;
            }
            set
            {
                brand = value;
            }
        }
        public string CustomerCode
        {
            get { return customerCode; }
            set { customerCode = value; }
        }
        public string ProductCode
        {
            get { return productCode; }
            set { productCode = value; }
        }
        public string LineCode
        {
            get { return lineCode; }
            set { lineCode = value; }
        }
        public string Extension
        {
            get { return extension; }
            set { extension = value; }
        }
        public string NumProduct
        {
            get { return numProduct; }
            set { numProduct = value; }
        }
        #endregion
    }

    #endregion

    #region DUSQueueInfo

    /// <summary>
    /// One queue entry exposed to COM: timing and status text, product identity, package paths and
    /// URLs, release data and a Downloaded flag. Every member is an auto-property with no logic, so
    /// times and dates stay strings and are never parsed here.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("EAA4976A-45C3-4BC5-D228-E474F4C3C831")]
    [ComDefaultInterface(typeof(IDUSQueueInfo))]
    [ProgId("DUSConsole.DUSQueueInfo")]
    public class DUSQueueInfo : IDUSQueueInfo
    {
        public string TimeStart
        {
            get;
            set;
        }

        public string TimeEnd
        {
            get;
            set;
        }

        public string Status
        {
            get;
            set;
        }

        public string Brand
        {
            get;
            set;
        }

        public string CustomerCode
        {
            get;
            set;
        }

        public string NumProduct
        {
            get;
            set;
        }

        public string ProductCode
        {
            get;
            set;
        }

        public string LineCode
        {
            get;
            set;
        }

        public string Extension
        {
            get;
            set;
        }

        public string PackageDir
        {
            get;
            set;
        }

        public string ProductDescription
        {
            get;
            set;
        }

        public string DescriptionHTML
        {
            get;
            set;
        }

        public string ReleaseDate
        {
            get;
            set;
        }

        public string SectionName
        {
            get;
            set;
        }

        public string ReleaseCodeDotted
        {
            get;
            set;
        }

        public string PackageUrlRel
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }

        public string ReleaseCode
        {
            get;
            set;
        }

        public string LocalFileNameJob
        {
            get;
            set;
        }

        public string PackageUrl
        {
            get;
            set;
        }

        public string LocalDirJob
        {
            get;
            set;
        }

        public string LocalDirJobCustom
        {
            get;
            set;
        }

        public bool Downloaded
        {
            get;
            set;
        }

        public string ReleaseCode335
        {
            get;
            set;
        }
    }
    #endregion

    #region DUSQueueInfos

    /// <summary>
    /// Wraps a List&lt;DUSQueueInfo&gt;; COM callers read COM_List, and .NET callers use List
    /// directly.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("EAA4976A-45C3-4BC5-D230-E474F4C3C831")]
    [ComDefaultInterface(typeof(IDUSQueueInfos))]
    [ProgId("DUSConsole.DUSQueueInfos")]
    public class DUSQueueInfos : IDUSQueueInfos
    {
        private List<DUSQueueInfo> list;
        public List<DUSQueueInfo> List
        {
            get { return this.list; }
            set { this.list = value; }
        }
        /// <summary>
        /// Returns a new ArrayList copy on each read, so changes to it do not reach List. A null
        /// List makes the ArrayList constructor throw ArgumentNullException.
        /// </summary>
        public ArrayList COM_List
        {
            get { return new ArrayList(list); }
        }
    }
    #endregion

    #region DUSScheduler

    /// <summary>
    /// One schedule entry holding three integers, a DateTime start and an interval value, all
    /// stored as given. Nothing here checks ranges or relations between them.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("EAA4976A-45C3-4BC5-D232-E474F4C3C831")]
    [ComDefaultInterface(typeof(IDUSSchedulerInfo))]
    [ProgId("DUSConsole.DUSSchedulerInfo")]
    public class DUSSchedulerInfo : IDUSSchedulerInfo
    {
        public int TipoInstallazione
        {
            get;
            set;
        }

        public int TipoAggiornamento
        {
            get;
            set;
        }

        public DateTime OrarioFrom
        {
            get;
            set;
        }

        public int DurataHours
        {
            get;
            set;
        }

        public int RipetiOgniMinutes
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Holds the schedule entries; COM callers read COM_List, which is a fresh ArrayList copy of
    /// List on each read.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("EAA4976A-45C3-4BC5-D234-E474F4C3C831")]
    [ComDefaultInterface(typeof(IDUSScheduler))]
    [ProgId("DUSConsole.DUSScheduler")]
    public class DUSScheduler : IDUSScheduler
    {
        private List<DUSSchedulerInfo> list;
        public List<DUSSchedulerInfo> List
        {
            get { return this.list; }
            set { this.list = value; }
        }
        public ArrayList COM_List
        {
            get { return new ArrayList(list); }
        }
    }
    #endregion

    #region CommunicationLock

    /// <summary>
    /// The constructor connects or throws. Lock sends LOCK and starts the keep-alive ticks, Unlock
    /// stops the ticks and sends UNLOCK, and Dispose stops the ticks, sends UNLOCK and releases
    /// every service object. Failures come back as status numbers, while lastError collects the
    /// service's message lines.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("EAA4976A-45C3-4BC5-D236-E474F4C3C831")]
    [ProgId("DUSConsole.CommunicationLock")]
    public class CommunicationLock : ICommunicationLock, IDisposable
    {
        #region Extends

        /// <summary>
        /// Default keep-alive interval in seconds. Lock replaces it with KeepAliveIntervalSeconds
        /// when that is above zero, and commandFormat sends it as the last field of every command.
        /// </summary>
        private int keepAliveIntervalSeconds = 10;
        private RENVITIX.Common.Presenter.Console presenterConsole;
        private DUS.Plugin.Constants constants;
        private RENVITIX.Common.Utils.Console utils;
        private RENVITIX.Common.Model.Methods modelConsoleMethods;
        private RENVITIX.Common.TCP.ModelTCP modelTCP;
        private RENVITIX.Common.TCP.Console consoleTCP;
        private RENVITIX.Common.Model.Main modelConsole;
        /// <summary>
        /// The product named in commands. Lock points it at LockProduct itself, so commandFormat
        /// rewrites null fields of the caller's object as "".
        /// </summary>
        private DUSLockProduct _dusProduct;
        /// <summary>
        /// Cleared at the start of each KeepAlive and lockUnlockProduct call, then filled by send
        /// from the service's messages when the status is negative.
        /// </summary>
        private string lastError;
        private object resultSend;
        /// <summary>
        /// Created by the first successful Lock and disposed and set to null by Unlock, Dispose and
        /// disposeInternal. While it is non-null, further Lock calls reuse it.
        /// </summary>
        private System.Threading.Timer aTimer;
        /// <summary>
        /// Read by OnTimedEvent under aTimerLock; false stops keep-alives even for a tick already
        /// queued.
        /// </summary>
        private bool aTimerEnable;
        /// <summary>
        /// Serialises timer callbacks with each other and with the flag changes in Unlock and
        /// Dispose, so only one keep-alive runs at a time.
        /// </summary>
        private readonly object aTimerLock = new object();
        #endregion

        #region Property

        public DUSLockProduct LockProduct
        {
            get;
            set;
        }

        /// <summary>
        /// Requested interval in seconds; 0 or a negative value leaves the current one in place,
        /// which is 10 seconds by default.
        /// </summary>
        public int KeepAliveIntervalSeconds
        {
            get;
            set;
        }

        /// <summary>
        /// Service address read in the constructor. An empty value makes the constructor throw;
        /// otherwise it is only logged before connecting.
        /// </summary>
        private string addressDUS;
        #endregion

        #region Constructor
        /// <summary>
        /// Builds the client objects in dependency order. utils is initialised first because every
        /// later object and log line uses it. modelTCP exists before consoleTCP takes it, and
        /// consoleTCP is initialised before presenterConsole receives it and is initialised last.
        /// All of them share the same modelConsole and utils.
        /// </summary>
        public CommunicationLock()
        {
            modelConsole = new RENVITIX.Common.Model.Main();

            constants = new DUS.Plugin.Constants();

            // utils takes its names from Constants and is marked as a Console install before
            // Initialize, which must run before the first DebugWrite.
            utils = new RENVITIX.Common.Utils.Console(constants.BrandName, constants.SuiteName, constants.ServiceNameShort, constants.ServiceNameShortSOLROTIA);
            utils.InstallType = "Console";
            utils.Initialize();

            utils.DebugWrite("------------------------------------------------------------------------------");
            utils.DebugWrite("Entry in DUSConsole.CommunicationLock");

            // Gives commandFormat an object to read before Lock assigns one.
            _dusProduct = new DUSLockProduct();

            modelTCP = new RENVITIX.Common.TCP.ModelTCP(utils);
            modelTCP.ModelConsole = modelConsole;

            consoleTCP = new RENVITIX.Common.TCP.Console();
            consoleTCP.ModelConsole = modelConsole;
            consoleTCP.Utils = utils;
            consoleTCP.ModelTCP = modelTCP;
            consoleTCP.Initialize();

            modelConsoleMethods = new RENVITIX.Common.Model.Methods();
            modelConsoleMethods.ModelTCP = modelTCP;
            modelConsoleMethods.Utils = utils;

            presenterConsole = new RENVITIX.Common.Presenter.Console();
            presenterConsole.ModelConsole = modelConsole;
            presenterConsole.Utils = utils;
            presenterConsole.ConsoleTCP = consoleTCP;
            presenterConsole.ModelConsoleMethods = modelConsoleMethods;
            presenterConsole.ModelTCP = modelTCP;
            presenterConsole.Initialize();

            // Recupera l'indirizzo del servizio
            utils.DebugWrite("LoadServiceIP...");
            // A null or empty address ends construction with an IOException. disposeInternal runs
            // first so the objects created so far are released, and because it sets utils to null,
            // the finalizer of the half-built object does nothing.
            addressDUS = consoleTCP.LoadServiceIP();
            if (!string.IsNullOrEmpty(addressDUS))
            {

                // Attesa prelievo configurazione servizio e comando IPREQUEST
                utils.DebugWrite("ConnectToService: " + addressDUS);
                // Starts empty so the check below can tell whether ConnectToService reported a
                // failure.
                string errorMessage = string.Empty;

                // ConnectToService signals failure by filling errorMessage rather than throwing;
                // any non-empty text counts as failure.
                presenterConsole.ConnectToService(ref errorMessage, constants.ServicePortTCPDefault, false);
                if (errorMessage != string.Empty)
                {
                    // Indirizzo del servizio non disponibile                
                    lastError = "Il sistema di aggiornamento non è raggiungibile oppure non è configurato correttamente.";
                    utils.DebugWrite(string.Format("{0}: {1}", lastError, errorMessage));
                    // Releases before throwing, since the caller gets no object it could Dispose.
                    disposeInternal();
                    throw new System.IO.IOException("Il sistema di aggiornamento non è raggiungibile oppure non è configurato correttamente.");
                }

            }
            else
            {
                disposeInternal();
                throw new System.IO.IOException("L'indirizzo del DUS non e' valido.");
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Sends one KEEPALIVE with the current product fields and interval. The status from send
        /// is dropped, so a negative status only fills lastError. An exception is logged and
        /// swallowed, so a timer tick never throws.
        /// </summary>
        public void KeepAlive()
        {
            lastError = string.Empty;
            try
            {
                String commandType = "KEEPALIVE";
                var msgRequest = commandFormat(commandType);
                send(msgRequest, RequestType.KeepAlive);
            }
            catch (Exception ex)
            {
                utils.DebugWrite(" *** KeepAlive Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Lock
        /// </summary>
        /// <returns>0 when success, -1 otherwise</returns>
        public int Lock()
        {
            int result = 0;

            // LockProduct is read on every call, so product fields changed between calls apply to
            // the next LOCK. A null LockProduct sends empty fields.
            _dusProduct = this.LockProduct;
            if (_dusProduct == null)
            {
                _dusProduct = new DUSLockProduct();
            }

            if (KeepAliveIntervalSeconds > 0)
            {
                keepAliveIntervalSeconds = KeepAliveIntervalSeconds;
            }

            // A negative status, including the -99 that lockUnlockProduct returns for an
            // exception, gives -1 and starts no timer. 0 or a positive status counts as success.
            if (lockProduct() < 0)
            {
                result = -1;
            }
            else
            {
                // A repeated successful Lock keeps the running timer and its original period. A
                // changed interval then shows up only in the command text.
                if (aTimer == null)
                {
                    aTimerEnable = true;
                    var autoEvent = new System.Threading.AutoResetEvent(false);

                    // The first tick comes after a quarter of the interval and later ticks every
                    // half interval, so the service sees about two keep-alives per interval. With
                    // the default of 10 seconds, the first tick is at 2500 ms and the next every
                    // 5000 ms. The multiplication by 1000 is done in int and wraps for intervals
                    // above 2147483 seconds.
                    aTimer = new System.Threading.Timer(OnTimedEvent, autoEvent, keepAliveIntervalSeconds * 1000 / 4, keepAliveIntervalSeconds * 1000 / 2);
                }
            }

            return result;
        }

        /// <summary>
        /// Unlock
        /// </summary>
        /// <returns>Status</returns>
        public int Unlock()
        {
            // The flag is cleared under aTimerLock before the timer is disposed, so a callback that
            // is already running finishes its KeepAlive first and one still queued skips it; neither
            // races the UNLOCK message.
            lock (aTimerLock)
            {
                aTimerEnable = false;
            }
            if (aTimer != null)
            {
                aTimer.Dispose();
                aTimer = null;
            }
            // Sent only after the timer is gone. Returns the service status, or -99 if the request
            // threw. A later Lock finds aTimer null and starts a new timer.
            return unlockProduct();
        }

        /// <summary>
        /// Stops the timer before sending UNLOCK, waiting for a keep-alive already running, so no
        /// keep-alive can follow the unlock. After disposeInternal, utils is null, so a second
        /// Dispose call returns at once.
        /// </summary>
        public void Dispose()
        {
            if (utils == null)
            {
                return;
            }
            lock (aTimerLock)
            {
                aTimerEnable = false;
            }
            if (aTimer != null)
            {
                aTimer.Dispose();
                aTimer = null;
            }
            utils.DebugWrite("Dispose DUSConsole.CommunicationLock");
            utils.DebugWrite("^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^");
            // UNLOCK is sent even when no Lock succeeded, and its status is ignored.
            // disposeInternal runs whatever the service answered, since lockUnlockProduct already
            // turns exceptions into -99.
            unlockProduct();
            disposeInternal();
        }
        #endregion

        /// <summary>
        /// This runs on a thread-pool thread. The flag is checked under aTimerLock, which Unlock and
        /// Dispose take to clear it, so a tick already queued then does not send a keep-alive after
        /// the lock is released, and one already running ends before they go on.
        /// </summary>
        private void OnTimedEvent(object stateInfo)
        {
            lock (aTimerLock)
            {
                if (aTimerEnable)
                {
                    KeepAlive();
                }
            }
        }

        /// <summary>
        /// Lock
        /// </summary>
        /// <returns>Status</returns>
        private int lockProduct()
        {
            return lockUnlockProduct(true);
        }

        /// <summary>
        /// Unlock
        /// </summary>
        /// <returns>Status</returns>
        private int unlockProduct()
        {
            return lockUnlockProduct(false);
        }

        /// <summary>
        /// Builds the LOCK or UNLOCK command and returns send's status. Errors thrown while
        /// building or sending, including from the presenter call, are logged and turned into -99,
        /// so callers always get a number rather than an exception.
        /// </summary>
        private int lockUnlockProduct(bool isLock)
        {
            if (isLock)
            {
                utils.DebugWrite(string.Format("Lock Product..."));
            }
            else
            {
                utils.DebugWrite(string.Format("Unlock Product..."));
            }

            lastError = string.Empty;
            int result = 0;
            try
            {
                // messaggio di richiesta                
                StringBuilder msgRequest = new StringBuilder();
                if (isLock)
                {
                    msgRequest = commandFormat("LOCK");
                    result = send(msgRequest, RequestType.Lock);
                }
                else
                {
                    msgRequest = commandFormat("UNLOCK");
                    result = send(msgRequest, RequestType.Unlock);
                }
            }
            catch (Exception ex)
            {
                utils.DebugWrite(" *** lockUnlockProduct Exception: " + ex.Message);
                result = -99;
            }

            return result;
        }

        /// <summary>
        /// Invia un comando al servizio
        /// </summary>
        /// <returns>Status</returns>
        private Int32 send(StringBuilder msgRequest, RequestType requestType)
        {
            // Starts as an empty response. For any RequestType other than the three handled below
            // it is never filled, and send returns 0.
            RENVITIX.Common.ResponseMessage msgResult = new RENVITIX.Common.ResponseMessage();
            resultSend = null;

            Int32 result = 0;

            utils.DebugWrite("Send...");

            // invia la richiesta al servizio        
            if ((requestType == RequestType.Lock)
                || (requestType == RequestType.Unlock)
                || (requestType == RequestType.KeepAlive))
            {
                // Exceptions from the service call are not caught in send; they reach the catch in
                // lockUnlockProduct or KeepAlive.
                msgResult = presenterConsole.LockUnlock(msgRequest);
            }

            // elabora la risposta ottenuta
            if ((requestType == RequestType.Lock)
                || (requestType == RequestType.Unlock)
                || (requestType == RequestType.KeepAlive))
            {
                resultSend = "";
                try
                {
                    // The service status is returned as is. A negative value also gathers every
                    // message line into lastError, each followed by Environment.NewLine; for
                    // example, messages "a" and "b" give "a", newline, "b", newline.
                    result = msgResult.Status;
                    if (result < 0)
                    {
                        lastError = string.Empty;
                        if (msgResult.message != null)
                        {
                            if (msgResult.message.Count > 0)
                            {
                                foreach (string msg in msgResult.message)
                                {
                                    lastError += msg + Environment.NewLine;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reading the response failed. -99 matches the value lockUnlockProduct returns
                    // for exceptions, and the exception text replaces lastError.
                    result = -99;
                    lastError = ex.Message;
                }
            }

            return result;
        }

        /// <summary>
        /// Does work only while utils is non-null, that is, when neither Dispose nor a failed
        /// constructor has released the objects. It then sends UNLOCK through Dispose on the
        /// finalizer thread.
        /// </summary>
        ~CommunicationLock()
        {
            if (utils != null)
            {
                utils.DebugWrite("Dispose DUSConsole.~CommunicationLock");
                Dispose();
            }
        }

        /// <summary>
        /// Rewrites null product fields as "" on _dusProduct itself. It then joins the command,
        /// Brand, ProductCode, LineCode, Extension and the interval, each followed by '|'. Example:
        /// LOCK with Brand "B", ProductCode "P", LineCode null, Extension "E" and an interval of 10
        /// gives "LOCK|B|P||E|10|".
        /// </summary>
        private StringBuilder commandFormat(String commandType)
        {
            _dusProduct.Brand = string.IsNullOrEmpty(_dusProduct.Brand) ? "" : _dusProduct.Brand;
            _dusProduct.ProductCode = string.IsNullOrEmpty(_dusProduct.ProductCode) ? "" : _dusProduct.ProductCode;
            _dusProduct.LineCode = string.IsNullOrEmpty(_dusProduct.LineCode) ? "" : _dusProduct.LineCode;
            _dusProduct.Extension = string.IsNullOrEmpty(_dusProduct.Extension) ? "" : _dusProduct.Extension;

            utils.DebugWrite(string.Format("Brand: {0}", _dusProduct.Brand));
            utils.DebugWrite(string.Format("ProductCode: {0}", _dusProduct.ProductCode));
            utils.DebugWrite(string.Format("LineCode: {0}", _dusProduct.LineCode));
            utils.DebugWrite(string.Format("Extension: {0}", _dusProduct.Extension));

            // messaggio di richiesta                
            StringBuilder msgRequest = new StringBuilder();
            msgRequest.AppendFormat("{0}|", commandType);
            msgRequest.AppendFormat("{0}|", _dusProduct.Brand);
            msgRequest.AppendFormat("{0}|", _dusProduct.ProductCode);
            msgRequest.AppendFormat("{0}|", _dusProduct.LineCode);
            msgRequest.AppendFormat("{0}|", _dusProduct.Extension);
            msgRequest.AppendFormat("{0}|", keepAliveIntervalSeconds);

            utils.DebugWrite("Send: " + msgRequest.ToString());
            return msgRequest;
        }

        /// <summary>
        /// Shared by the constructor's failure paths and Dispose. The presenter disconnects before
        /// consoleTCP and modelTCP are disposed, and utils is disposed after them because the
        /// disconnect step logs through it. Each field ends null, so a later Dispose or the
        /// finalizer finds utils null and skips.
        /// </summary>
        private void disposeInternal()
        {
            aTimerEnable = false;
            if (aTimer != null)
            {
                aTimer.Dispose();
                aTimer = null;
            }

            if (presenterConsole != null)
            {
                utils.DebugWrite("DisconnectFromService...");
                presenterConsole.DisconnectFromService();
                presenterConsole = null;
            }

            if (modelConsoleMethods != null)
            {
                modelConsoleMethods = null;
            }

            if (consoleTCP != null)
            {
                consoleTCP.Dispose();
                consoleTCP = null;
            }

            if (modelTCP != null)
            {
                modelTCP.Dispose();
                modelTCP = null;
            }

            if (utils != null)
            {
                utils.Dispose();
                utils = null;
            }

            if (constants != null)
            {
                constants.Dispose();
                constants = null;
            }

            if (modelConsole != null)
            {
                modelConsole = null;
            }
        }

    }
    #endregion

    #region DUSLockProduct

    /// <summary>
    /// Product identity for the lock commands. The four strings are the fields commandFormat places
    /// after the command name, and null or empty values go out as empty fields.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("EAA4976A-45C3-4BC5-D238-E474F4C3C831")]
    [ComDefaultInterface(typeof(IDUSLockProduct))]
    [ProgId("DUSConsole.DUSLockProduct")]
    public class DUSLockProduct : IDUSLockProduct
    {
        #region Property
        private string brand;
        private string productCode;
        private string lineCode;
        private string extension;
        public DateTime lastKeepAlive;

        public string Brand
        {
            get
            {
                return brand;
            }
            set
            {
                brand = value;
            }
        }
        public string ProductCode
        {
            get { return productCode; }
            set { productCode = value; }
        }
        public string LineCode
        {
            get { return lineCode; }
            set { lineCode = value; }
        }
        public string Extension
        {
            get { return extension; }
            set { extension = value; }
        }
        #endregion
    }

    #endregion
}
