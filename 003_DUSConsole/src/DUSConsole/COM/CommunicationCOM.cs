/*
 * Declares the COM contract of DUSConsole. The dual interfaces let COM clients ask for update
 * checks and queues, news, pills, cache cleaning, service checks and product locks, and the
 * data-carrier interfaces are what gets passed through them. Each interface is ComVisible with a
 * fixed GUID and InterfaceIsDual, so it can be called late-bound through IDispatch as well as
 * early-bound through its vtable. Requests go in as DUSRequests, DUSProduct, DUSFeed and similar
 * objects, and results come back as DUSQueueInfos, DUSChecks or DUSServers. The RequestType enum
 * lists request kinds and is kept out of COM.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Collections;
using System.ServiceProcess;

namespace DUSConsole.COM
{
    /// <summary>
    /// Registered clients bind to this GUID. Because the interface is dual, early-bound clients
    /// also depend on member order, so adding or moving a member anywhere but at the end shifts the
    /// vtable slots those clients were built against.
    /// </summary>
    [Guid("EAA4976A-45C3-4BC5-D201-E474F4C3C831")]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ICommunication
    {        
        string RootDaShareTmp{set; get;}

        bool IsStandalone { get; set; }
        string ServiceAddress { get; set; }
        /// <summary>
        /// Clients can only read this through the interface; setting it is left to the implementing
        /// class.
        /// </summary>
        string LastError { get; }

        bool IsInternalTest { get; set; }

        /// <summary>
        /// DUSRequests carries the product identity (Code, ProductCode, LineCode, Extension,
        /// NumProduct, Brand) and the module list from IDUSRequests. The same type is taken by the
        /// check, queue, new-updates and SetProductVersion members.
        /// </summary>
        void CheckUpdates(DUSRequests dusRequests);
        void CheckAllUpdates(DUSRequests dusRequests);
        int QueueUpdates(DUSRequests dusRequests);
        int QueueAllUpdates(DUSRequests dusRequests);
        /// <summary>
        /// No parameter here has a default value, so callers pass the product, all three source
        /// flags, checkAll and the request on every call.
        /// </summary>
        DUSQueueInfos GetQueueInfo(DUSProduct dusProduct, bool checkFileSystem, bool checkBackoffice, bool checkAll, DUSRequests dusRequests);
        bool IsDownloadInProgress(DUSProduct dusProduct);
        DUSQueueInfos GetNewUpdates(DUSRequests dusRequests);
        DUSQueueInfos GetNewAllUpdates(DUSRequests dusRequests);
        void CheckUpdatesByStatusInf(string fullNameStatusInf, string Extension);
        void SetCurrentVersion(string CustomerCode, string ProductCode, string SerialNumber, string Version, string ReleaseDate);
        void SetCurrentVersionWithBrand(string CustomerCode, string ProductCode, string SerialNumber, string Version, string ReleaseDate, string Brand);
        DUSServers GetServices();
        string GetUIService();
        void SetConfigService(string DUServiceAddress);
        string GetConfigService();
        string GetDaShare();
        string GetDaShareNoCache();
        bool Ping();             
        bool PingToWeb();
        string GetDaShareNews();
        string GetVersionConsole();
        string GetVersionService();
        string GetVersionWebService();
        /// <summary>
        /// Declared as an ordinary member rather than inherited from IDisposable, since inherited
        /// .NET interface members do not appear on the COM interface. COM clients must call it
        /// explicitly.
        /// </summary>
        void Dispose();
        DUSServers GetServicesName();   
        void CleanCache(DUSCleanCache dusCleanCache);
        bool AddNews(DUSFeed dusFeed);
        bool AddCustomNews(DUSCustomFeed dusCustomFeed);
        bool AddPill(DUSPill dusPill);
        bool DeleteNews(DUSFeed dusFeed);
        bool DeleteCustomNews(DUSCustomFeed dusCustomFeed);
        bool DeletePill(DUSPill dusPill);
        bool DownloadNews();
        bool DownloadCustomNews();
        bool DownloadPills();
        string GetPillFullname(DUSPill dusPill);
        string GetNewsFullname(DUSFeed dusFeed);
        string GetCustomNewsFullname(DUSCustomFeed dusCustomFeed);
        
        /// <summary>
        /// Input is a DUSCheckNames list. The DUSChecks returned has Result, ResultNumber, the
        /// description strings and WorkaroundHTML for each check.
        /// </summary>
        DUSChecks ServiceChecks(DUSCheckNames dusCheckNames);
        bool IsDaShareWritableByService();

        bool IsDaShareWritableByConsole();
        
        int SetProductVersion(DUSRequests dusRequests);
      
        string GetProductDir(DUSProduct dusProduct);

        void DeleteFile(string fileName);

        void CleanCacheAll();
    }

    /// <summary>
    /// Filter settings handed to CleanCache; CleanCacheAll takes no such object.
    /// </summary>
    [Guid("EAA4976A-45C3-4BC5-D211-E474F4C3C831")]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDUSCleanCache
    {
        string Extension { get; set; }
        string VersionGreaterThan { get; set; }
        string LineCode {get; set;}
        string ProductCode {get; set;}
        bool DeleteNoZipFiles {get; set;}
        string Brand {get; set;}
        string CustomerCode {get; set;}
        string NumProduct { get; set; }
    }

    /// <summary>
    /// IDUSFeed and IDUSPill have the same six members but distinct GUIDs and classes, so an object
    /// of one cannot be passed where the other is expected.
    /// </summary>
    [Guid("EAA4976A-45C3-4BC5-D213-E474F4C3C831")]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDUSFeed
    {
        string CustomerCode { get; set; }
        string ProductCode { get; set; }
        string LineCode { get; set; }
        string Extension { get; set; }
        string ProductDescription { get; set; }
        string Brand { get; set; }
    }

    [Guid("EAA4976A-45C3-4BC5-D215-E474F4C3C831")]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDUSPill
    {
        string CustomerCode { get; set; }
        string ProductCode { get; set; }
        string LineCode { get; set; }
        string Extension { get; set; }
        string ProductDescription { get; set; }
        string Brand { get; set; }
    }

    [Guid("EAA4976A-45C3-4BC5-D217-E474F4C3C831")]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDUSCustomFeed
    {
        string Title { get; set; }
        string Url { get; set; }
    }

    /// <summary>
    /// List and COM_List hold DUSChecks objects, so a check can carry nested checks.
    /// </summary>
    [Guid("EAA4976A-45C3-4BC5-D219-E474F4C3C831")]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDUSChecks
    {
        string Name { get; set; }        
        string Description { get; set; }
        Boolean Result { get; set; }
        Int32 ResultNumber { get; set; }
        string ResultDescription { get; set; }
        string WorkaroundHTML { get; set; }
        List<DUSChecks> List { get; set; }       
        /// <summary>
        /// Generic List&lt;T&gt; cannot be marshaled to COM clients, so COM_List, an ArrayList
        /// getter, is the member they can read.
        /// </summary>
        ArrayList COM_List { get; }
    }

    [Guid("EAA4976A-45C3-4BC5-D221-E474F4C3C831")]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDUSCheckNames
    {
        /// <summary>
        /// A settable array, AddItem to append one name, and GetName taking an int item index.
        /// </summary>
        DUSCheckName[] List { get; set; }
        string GetName(int item);
        void AddItem(DUSCheckName dusCheckName);
    }

    [Guid("EAA4976A-45C3-4BC5-D223-E474F4C3C831")]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDUSCheckName
    {
        string Name { get; set; }
    }

    [Guid("EAA4976A-45C3-4BC5-D225-E474F4C3C831")]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDUSProduct
    {
        string Brand { get; set; }
        string CustomerCode { get; set; }
        string Extension { get; set; }
        string LineCode { get; set; }
        string ProductCode { get; set; }
        string NumProduct { get; set; }
    }

    /// <summary>
    /// Every member is a string except the Downloaded flag, including ReleaseDate, TimeStart and
    /// TimeEnd.
    /// </summary>
    [Guid("EAA4976A-45C3-4BC5-D227-E474F4C3C831")]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDUSQueueInfo
    {
        string Brand { get; set; }
        string CustomerCode { get; set; }
        string Description { get; set; }
        string DescriptionHTML { get; set; }
        string Extension { get; set; }
        string LineCode { get; set; }
        string LocalFileNameJob { get; set; }
        string NumProduct { get; set; }
        string PackageDir { get; set; }
        string PackageUrlRel { get; set; }
        string ProductCode { get; set; }
        string ProductDescription { get; set; }
        string ReleaseCode { get; set; }
        string ReleaseCodeDotted { get; set; }
        string ReleaseDate { get; set; }
        string SectionName { get; set; }
        string Status { get; set; }
        string TimeEnd { get; set; }
        string TimeStart { get; set; }
        
        string PackageUrl { get; set; }
        bool Downloaded { get; set; }
        string LocalDirJob { get; set; }
        string LocalDirJobCustom { get; set; }
    }

    [Guid("EAA4976A-45C3-4BC5-D229-E474F4C3C831")]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDUSQueueInfos
    {
        List<DUSQueueInfo> List { get; set; }
        /// <summary>
        /// Same split as IDUSChecks: List for .NET callers, COM_List for COM clients.
        /// </summary>
        ArrayList COM_List {get;}
    }

    /// <summary>
    /// Only Int32 and DateTime members. Late-bound clients bind to these names through IDispatch,
    /// so renaming them changes what clients must call.
    /// </summary>
    [Guid("EAA4976A-45C3-4BC5-D231-E474F4C3C831")]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDUSSchedulerInfo
    {
        Int32 TipoInstallazione { get; set; }
        Int32 TipoAggiornamento { get; set; }
        DateTime OrarioFrom { get; set; }
        Int32 DurataHours { get; set; }
        Int32 RipetiOgniMinutes { get; set; }
    }

    [Guid("EAA4976A-45C3-4BC5-D233-E474F4C3C831")]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDUSScheduler
    {
        List<DUSSchedulerInfo> List { get; set; }
        /// <summary>
        /// Same split as IDUSChecks: List for .NET callers, COM_List for COM clients.
        /// </summary>
        ArrayList COM_List {get;}        
    }

    [Guid("EAA4976A-45C3-4BC5-D203-E474F4C3C831")]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDUSServer
    {
         string Name { get; set; }
         string Port { get; set; }
         string Address { get; set; }
         string Products { get; set; }
         string Customers { get; set; }
    }

    [Guid("EAA4976A-45C3-4BC5-D205-E474F4C3C831")]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDUSServers
    {
        /// <summary>
        /// List is get-only here; the Get methods below take an int item and return a single string
        /// field.
        /// </summary>
        DUSServer[] List { get;}
        string GetName(int item);
        string GetPort(int item); 
        string GetAddress(int item);
        string GetProducts(int item);
        string GetCustomers(int item);
    }

    [Guid("EAA4976A-45C3-4BC5-D209-E474F4C3C831")]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDUSRequests
    {
        /// <summary>
        /// Modules is read-only through COM. Clients add entries with AddItem and read them back
        /// one field at a time with GetModuleCode and GetModuleVersion by item index.
        /// </summary>
        DUSRequestModule[] Modules { get; }
        void AddItem(DUSRequestModule dusRequestModule);
        string GetModuleCode(int item);
        string GetModuleVersion(int item);

        string Code { get; set; }
        string ProductCode { get; set; }
        string LineCode { get; set; }
        string Extension { get; set; }
        string NumProduct { get; set; }
        Int32 UpdateType { get; set; }
        string DownloadPath { get; set; }
        string Brand { get; set; }
        bool AddDownload { get; set; }
    }

    [Guid("EAA4976A-45C3-4BC5-D207-E474F4C3C831")]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDUSRequestModule
    {
        string Code { get; set; }
        string Version { get; set; }
    }

    /// <summary>
    /// Locking sits on its own dual interface with its own GUID, apart from ICommunication. Lock
    /// and Unlock return an int, and KeepAliveIntervalSeconds holds the keep-alive period in
    /// seconds.
    /// </summary>
    [Guid("EAA4976A-45C3-4BC5-D235-E474F4C3C831")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ICommunicationLock
    {
        void KeepAlive();
        int Lock();
        int Unlock();
        DUSLockProduct LockProduct { get; set; }
        int KeepAliveIntervalSeconds { get; set; }
    }

    [Guid("EAA4976A-45C3-4BC5-D237-E474F4C3C831")]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDUSLockProduct
    {
        /// <summary>
        /// Identifies the locked product by Brand, Extension, LineCode and ProductCode only, with
        /// no CustomerCode or NumProduct.
        /// </summary>
        string Brand { get; set; }
        string Extension { get; set; }
        string LineCode { get; set; }
        string ProductCode { get; set; }
    }

    /// <summary>
    /// Neither public nor ComVisible, so COM clients never see it. Members take implicit values
    /// from 0 in declaration order (CheckUpdates 0, SetCurrentVersion 1, up to
    /// CheckUpdatesByStatusInf 24), so inserting a member renumbers every member after it.
    /// </summary>
    enum RequestType
    {
        CheckUpdates,
        SetCurrentVersion,
        SaveDAShare,
        CheckAllUpdates,
        CleanCache,
        Feed_Action,
        Pill_Action,
        Feed_CustomAction,
        QueueUpdates,
        QueueAllUpdates,
        GetVersionService,
        PingToWeb,
        GetVersionWebService,
        IsDaShareWritableByService,            
        SetDaShareTmp,
        SetProductVersion,
        ExistUpdates,
        ExistAllUpdates,
        Lock,
        Unlock,
        KeepAlive,
        DeleteFile,
        WriteDBNews,
        CleanCacheAll,
        CheckUpdatesByStatusInf
    }
}
