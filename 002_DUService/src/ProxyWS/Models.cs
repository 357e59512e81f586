using System;
using System.Web.Services.Protocols;

namespace DUS.Core.ProxyWS.Models
{
    /// <summary>
    /// SOAP header of the customer calls: Code and the daily token (Serialization.CalculatePassword).
    /// </summary>
    public class CustomerCredentials : SoapHeader
    {
        public string Code { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Installed module of a product, as sent by the request.
    /// </summary>
    public class Module
    {
        public string Code { get; set; }
        public string Version { get; set; }
    }

    /// <summary>
    /// Product of the request for GetUpdates, GetAllUpdates and SetProductVersion.
    /// </summary>
    public class ClientStatus
    {
        public string Brand { get; set; }
        public string ProductCode { get; set; }
        public string LineCode { get; set; }
        public string Extension { get; set; }
        public string NumProduct { get; set; }
        public string RelProduct { get; set; }
        public int RequestType { get; set; }
        public int UpdateType { get; set; }
        public Module[] Modules { get; set; }
    }

    /// <summary>
    /// Product of the request for GetRevocationList.
    /// </summary>
    public class ClientRevocationStatus
    {
        public string Brand { get; set; }
        public string ProductCode { get; set; }
        public string LineCode { get; set; }
        public string Extension { get; set; }
        public string NumProduct { get; set; }
        public string RelProduct { get; set; }
        public int UpdateType { get; set; }
    }

    public enum PackageTypes
    {
        Dynet
    }

    /// <summary>
    /// A section to download; PackageDir "---NOTIFICA---" is a notice, not a package.
    /// </summary>
    public class SectionUpdateInfo
    {
        public string PackageDir { get; set; }
        public string SectionName { get; set; }
        public string ProductCode { get; set; }
        public string ProductDescription { get; set; }
        public string LineCode { get; set; }
        public string Extension { get; set; }
        public string DescriptionHTML { get; set; }
        public string DocumentUrl { get; set; }
        public DateTime ReleaseDate { get; set; }
        public string ReleaseCode { get; set; }
        public PackageTypes PackageType { get; set; }
        public SiteUpdateInfo[] Sites { get; set; }
        public UpdateInfo[] Updates { get; set; }
    }

    /// <summary>
    /// A mirror; URL is the base that the PackageUrl of each update is relative to.
    /// </summary>
    public class SiteUpdateInfo
    {
        public string Name { get; set; }
        public string URL { get; set; }
    }

    /// <summary>
    /// A file of a section.
    /// </summary>
    public class UpdateInfo
    {
        public string PackageUrl { get; set; }
        public string Description { get; set; }
        public int Size { get; set; }
        public string Crc { get; set; }
        public string ReleaseCode { get; set; }
        public ModuleOut[] Modules { get; set; }
    }

    public class ModuleOut
    {
        public string Code { get; set; }
        public string Version { get; set; }
        public string MinVersion { get; set; }
    }

    public enum DownloadStatusType
    {
        DusDownloadOk,
        DusDownloadError,
        STATUS_REVOKED
    }

    /// <summary>
    /// Outcome of a downloaded (or revoked) section, sent by SetSectionStatus.
    /// </summary>
    public class SectionStatus
    {
        public string Customer { get; set; }
        public DateTime DateStart { get; set; }
        public DateTime DateEnd { get; set; }
        public string ProductCode { get; set; }
        public string LineCode { get; set; }
        public string Extension { get; set; }
        public string NumProd { get; set; }
        public string PackageDir { get; set; }
        public string SiteName { get; set; }
        public string RelProduct { get; set; }
        public string Brand { get; set; }
        public string ReleaseCode { get; set; }
        public int UpdateType { get; set; }
        public DownloadStatusType Result { get; set; }
    }
}

namespace DUS.Core.ProxyWS.Models.GetRevocationList
{
    /// <summary>
    /// A revoked package: the files of PackageNames are deleted from the product's download folder.
    /// </summary>
    public class RevocationInfo
    {
        public string Brand { get; set; }
        public string ProductCode { get; set; }
        public string LineCode { get; set; }
        public string Extension { get; set; }
        public string PackageDir { get; set; }
        public string[] PackageNames { get; set; }
        public int UpdateType { get; set; }
    }
}
