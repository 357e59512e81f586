/*
 * Defines the shared enumerations for command codes, request kinds, error codes, queue states,
 * proxy modes and package kinds. Every RequestTypePlus member after ClientListening reuses another
 * member's number. Numeric comparisons and switches therefore cannot tell such a name from the
 * member it shares a value with.
 */
using System;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace RENVITIX.Common
{
    #region [ ENUM ]

    /// <summary>
    /// The base commands have explicit values from 0 to 32. A received integer cast back to this
    /// enum matches every name that shares its value, and ToString may print any of those names.
    /// </summary>
    public enum RequestTypePlus
    {
        None = 0,

        UpdateSocket = 1,

        Suspend = 2,

        GetConsoleData = 3,

        GetBOData = 4,

        GetVersion = 5,

        ActionJob = 6,

        ActionProduct = 7,

        GetModelService = 8,

        SetProxySetup = 9,

        CheckUpdates = 10,

        CheckAllUpdates = 11,

        SetCurrentVersion = 12,

        TestProxySetup = 13,

        FeedAction = 14,

        PillAction = 15,

        FeedCustomAction = 16,

        QueueUpdates = 17,

        QueueAllUpdates = 18,

        PingToWeb = 19,

        GetVersionWebService = 20,

        IsDaShareWritableByService = 21,

        SetDaShareTmp =  22,

        QueueUpdatesForced = 23,

        QueueAllUpdatesForced = 24,

        SetProductVersion = 25,

        ExistAllUpdates = 26,

        ExistUpdates = 27,

        LockUnlock = 28,

        FileAction = 29,

        NewsAction = 30,

        ErrorDecrypt = 31,

        ClientListening = 32,

        // Nomi usati dal servizio per gli stessi comandi
        UPDConsole = UpdateSocket,

        GetData = GetConsoleData,

        GetDownloadStatus = GetConsoleData,

        Version = GetVersion,

        GetModelProxy = GetModelService,

        SetProxy = SetProxySetup,

        CheckUpd = CheckUpdates,

        CheckAllUpd = CheckAllUpdates,

        TestProxy = TestProxySetup,

        SOLROTIACustomerActionFeed = FeedAction,

        SOLROTIACustomerActionPill = PillAction,

        SOLROTIACustomerActionFeedCustom = FeedCustomAction,

        QueueUpd = QueueUpdates,

        QueueAllUpd = QueueAllUpdates,

        /// <summary>
        /// StartDownload and CheckUpd both equal CheckUpdates (10), so a switch cannot list them as
        /// separate cases beside it.
        /// </summary>
        StartDownload = CheckUpdates,

        StartDownloadAll = CheckAllUpdates,

        QueueUpdForce = QueueUpdatesForced,

        QueueAllUpdForce = QueueAllUpdatesForced,

        ResetAutoUpdateNotify = QueueUpdatesForced,

        ResetAutoUpdateNotifyAll = QueueAllUpdatesForced,

        ExistAllUpdRequest = ExistAllUpdates,

        ExistUpdRequest = ExistUpdates,

        DUSCustomerActionProductLock = LockUnlock,

        DUSCustomerActionNews = NewsAction,

        /// <summary>
        /// SetProductAutoCheck and SetServerAutoCheck both equal ActionProduct (7), so anything
        /// that separates them must travel outside this value.
        /// </summary>
        SetProductAutoCheck = ActionProduct,

        SetServerAutoCheck = ActionProduct
    }

    /// <summary>
    /// Update is an alias of ProductRefresh, so both are 0, which is also the value of any
    /// unassigned field of this type.
    /// </summary>
    [Flags]
    public enum RequestType
    {
        ProductRefresh = 0, 

        ServiceRefresh = 1,

        AUTO = 2,

        SECTION = 3,

        AutoRequest = 4,

        BNE_DUS_REQUESTTYPE_CONSULTA = 5,

        Update = ProductRefresh
    }

    /// <summary>
    /// The number is not the job count: Three is stored as 2 and Five as 3. Code needing a count
    /// must map the names rather than use the value.
    /// </summary>
    public enum ActiveJobs
    {
        Manual = 0,
        
        One = 1,
        
        Three = 2,
        
        Five = 3,
        
        All = 4,
    }

    /// <summary>
    /// Values are explicit, so members can be added at the end without shifting codes.
    /// Err_NoValidUser is 0 and therefore also the default.
    /// </summary>
    public enum ErrorType
    {
        Err_NoValidUser = 0, 

        Err_NoFullCredential = 1, 

        Err_NoValidCredential = 2, 

        /// servizio disabilitato dall'amministratore
        Err_ServiceDisabledAmministrative = 3, 
        
        /// utente non registrato
        Err_UserNotRegistered = 4, 

        /// servizio disabilitato
        Err_ServiceDisabled = 5, 

        /// sito web non accessibile
        Err_SiteURL = 6, 
        
        /// eccezione generica
        Err_Generic = 7, 
        
        /// nessun download programmato
        Err_NoDownloadNext = 8, 
        
        Err_NoDownload = 9, 
        
        Err_InsertInfoDownload = 10, 
        
        /// errora inserimento log versione
        Err_ErrLogVer = 11, 

        /// errore prodotto non trovato
        Err_ErrNoProduct = 12
    }

    /// <summary>
    /// Members are numbered implicitly from 0 in declaration order (GeneralException 0 to
    /// ConfigDisabledException 7), so inserting one renumbers those after it.
    /// </summary>
    public enum ErrorTypeSOLROTIA
    {
        GeneralException,

        ConfigErrorException,

        ConfigNotFoundException,

        CustomerInvalidDataException,

        SecretCodeInvalidException,

        ChangeFingerPrintException,

        ConfigDeliveryExeption,

        ConfigDisabledException
    }

    #endregion

    /// <summary>
    /// Error is -1, which has every bit set, so HasFlag(InclusionList) is also true for Error; test
    /// for Error first.
    /// </summary>
    [Flags]
    public enum ProductVersionResponse
    {
        Error = -1,

        None = 0,

        InclusionList = 1
    }
}

namespace RENVITIX.Common.Model
{
    [Serializable()]
    public enum QueueSectionStatus
    {
        None = 0,

        Queued = 1,

        Working = 2,

        Finished = 3,

        Error = 4,

        Info = 5,

        Archived = 6,

        NextToDownload = 7,

        Processing = 8
    }

    [Serializable()]
    public enum ProxySetType
    {
        None,

        Default,

        Manual,

        ForceNone,

        DefaultSystem
    }

    [Serializable()]
    public enum QueuePackageTypes
    {
        Aggiornamento = 0,

        Installazione
    }
}
