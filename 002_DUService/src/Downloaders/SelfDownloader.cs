/*
 * Checks a remote update location for new releases of up to three services and downloads their
 * files into a local share folder. Start calls StartProduct once for the main service and again
 * for each secondary service whose current version is above 0.0. StartProduct fetches three list
 * files into temp files: the latest version, the authorization rules and the file list. It then
 * compares versions, matches the supplied products against the rules and, on a match, downloads
 * each listed file after clearing old ones. Utils, Constants and DaShare must be set before Start,
 * because StartProduct dereferences them directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using RENVITIX.Common.Utils;
using DUS.Plugin;
using RENVITIX.Common.Model;

namespace DUService.Downloaders
{
    public class SelfDownloader : IDisposable
    {
        /// <summary>
        /// Created fresh in each StartProduct call, then disposed and nulled at its end. AddProxy
        /// configures whichever instance is current, so it must run after the client is
        /// constructed.
        /// </summary>
        private WebClient webClient;
        private RENVITIX.Common.Utils.Console utils;
        private Constants constants;

        private ProxySetup modelServiceProxy;


        /// <summary>
        /// Write-only; the logger given here receives every progress and error message of the
        /// update run.
        /// </summary>
        public RENVITIX.Common.Utils.Console Utils { set { utils = value; } }
        public Constants Constants { set { constants = value; } }
        public ProxySetup ModelServiceProxy { get { return modelServiceProxy; } set { modelServiceProxy = value; } }
        /// <summary>
        /// StartProduct treats a version of 0.0 as a fresh install: it installs regardless of the
        /// published version and skips the cleanup done before downloading.
        /// </summary>
        public Version CurrentServiceVersionDUS { get; internal set; }
        public Version CurrentServiceVersionSOLROTIA { get; internal set; }
        public Version CurrentServiceVersionSPS { get; internal set; }
        /// <summary>
        /// Root of the local install: each service's files go under DaShare/ServiceNameShort, and
        /// every downloaded or deleted path must resolve inside that folder.
        /// </summary>
        public string DaShare { get; internal set; }


        public SelfDownloader()
        {
        }

        /// <summary>
        /// The main service is always processed. The secondary services are processed only when
        /// their version is above new Version(), which is 0.0, so neither is installed from scratch
        /// here. Each call builds its own WebClient and temp files.
        /// </summary>
        public void Start(List<DUSProduct> _DUSProductExts)
        {
            StartProduct(_DUSProductExts, constants.ServiceNameShort, CurrentServiceVersionDUS);

            if (CurrentServiceVersionSOLROTIA > new Version())
                StartProduct(_DUSProductExts, constants.ServiceNameShortSOLROTIA, CurrentServiceVersionSOLROTIA);

            if (CurrentServiceVersionSPS > new Version())
                StartProduct(_DUSProductExts,constants.ServiceNameShortSPS, CurrentServiceVersionSPS);
        }

        /// <summary>
        /// Works in phases: it fetches the three list files and stops if any fails, then handles
        /// each supplied product in turn by reading the version, checking authorization and
        /// downloading. The product loop ends at the first product whose downloads all succeed, or
        /// as soon as the installed version is found current.
        /// </summary>
        private void StartProduct(List<DUSProduct> _DUSProductExts, string _ServiceNameShort, Version _CurrentServiceVersion)
        {
            utils.DebugWriteAutoUpdate("Start WebClient...");
            string remoteUri = constants.AutoUpdateUrl + _ServiceNameShort;
            string fileName1 = "Auth.txt";
            string fileName2 = "Last.txt";
            string fileName3 = "Urls.txt";
            // GetTempFileName creates an empty file on each call and returns its path. These three
            // receive Last.txt, Auth.txt and Urls.txt and are deleted at the end of the method.
            string myStringWebResource1 = Path.GetTempFileName();
            string myStringWebResource2 = Path.GetTempFileName();
            string myStringWebResource3 = Path.GetTempFileName();
            // Concatenates the domain with the web resource filenames.
            string myUri1 = Path.Combine(remoteUri, fileName1);
            string myUri2 = Path.Combine(remoteUri, fileName2);
            string myUri3 = Path.Combine(remoteUri, fileName3);
     
            bool downloaded = false;
            webClient = new WebClient();
            AddProxy();


            bool result = true;
            // Last.txt is fetched first, then Auth.txt, then Urls.txt. A thrown exception, such as
            // a server error, stops the remaining downloads and clears result, so nothing is
            // installed unless all three arrive.
            try
            {
                utils.DebugWriteAutoUpdate(string.Format("Downloading file from {0} to {1}", myUri2, myStringWebResource2));
                webClient.DownloadFile(myUri2, myStringWebResource2);
                if (!File.Exists(myStringWebResource2))
                {
                    utils.DebugWriteAutoUpdate(string.Format("File {0} non scaricato", myUri2));
                    result = false;
                }
                
                utils.DebugWriteAutoUpdate(string.Format("Downloading file from {0} to {1}", myUri1, myStringWebResource1));
                webClient.DownloadFile(myUri1, myStringWebResource1);
                if(!File.Exists(myStringWebResource1))
                {
                    utils.DebugWriteAutoUpdate(string.Format("File {0} non scaricato", myUri1));
                    result = false;
                }
                
                utils.DebugWriteAutoUpdate(string.Format("Downloading file from {0} to {1}", myUri3, myStringWebResource3));
                webClient.DownloadFile(myUri3, myStringWebResource3);
                if(!File.Exists(myStringWebResource3))
                {
                    utils.DebugWriteAutoUpdate(string.Format("File {0} non scaricato", myUri3));
                    result = false;
                }
            }
            catch (Exception ex)
            {
                result = false;
                utils.DebugWriteAutoUpdate(string.Format("Downloading File Exception: {0}", ex.Message));
            }

            if (result)
            {
                utils.DebugWriteAutoUpdate(string.Format("SelfDownloader.CurrentVersion: {0}; ", _CurrentServiceVersion) + string.Format("ServiceNameShort: {0}", _ServiceNameShort));
                foreach (DUSProduct _DUSProductExt in _DUSProductExts)
                {
                    utils.DebugWriteAutoUpdate(string.Format("SelfDownloader Brand: {0}; ", _DUSProductExt.Brand) +
                                    string.Format("CustomerCode: {0}; ", _DUSProductExt.CustomerCode) +
                                    string.Format("NumProduct: {0}; ", _DUSProductExt.NumProduct) +
                                    string.Format("ProductCode: {0}; ", _DUSProductExt.ProductCode) +
                                    string.Format("LineCode: {0}; ", _DUSProductExt.LineCode) +
                                    string.Format("Extension: {0}; ", _DUSProductExt.Extension) +
                                    string.Format("DaShare: {0}", DaShare));
                    // pubVersion restarts at 0.0 and exists at false for every product, so an
                    // authorization found for one product never carries over to the next.
                    Version pubVersion = new Version();
                    bool exists = false;
                    try
                    {
                        utils.DebugWriteAutoUpdate("Controllo versione...");

                        // Only the first non-empty line of Last.txt counts; for example "2.5.1"
                        // gives Version(2,5,1). A line like "2.5" has two parts, so the loop stops
                        // and pubVersion stays 0.0. Non-numeric parts make Convert.ToInt32 throw,
                        // and the catch below logs that for this product.
                        string[] lines = File.ReadAllLines(myStringWebResource2);
                        foreach (string line in lines)
                        {
                            if (!string.IsNullOrEmpty(line))
                            {
                                string[] values = line.Trim().Split('.');
                                if (values.Length != 3)
                                    break;
                                pubVersion = new Version(Convert.ToInt32(values[0]), Convert.ToInt32(values[1]), Convert.ToInt32(values[2]));
                                break;
                            }
                        }
                        utils.DebugWriteAutoUpdate(string.Format("Current Version: {0}; ", _CurrentServiceVersion) +
                                        string.Format("Pub Version: {0}", pubVersion.ToString()));
                        // Example: installed 2.4.0 against published 2.5.1 goes on to
                        // authorization, while installed 2.5.1 takes the else branch. Installed
                        // 0.0 always goes on, even when pubVersion stayed 0.0; files are then
                        // fetched from the "0.0" folder under remoteUri.
                        if (_CurrentServiceVersion < pubVersion || _CurrentServiceVersion == new Version())
                        {
                            utils.DebugWriteAutoUpdate("Controllo delle autorizzazioni...");
                            string[] lines1 = File.ReadAllLines(myStringWebResource1);
                            foreach (string line in lines1)
                            {
                                if (line != null)
                                {
                                    // Each Auth.txt line needs at least six ';'-separated fields,
                                    // in this order: brand, customer code, product number, product
                                    // code, line code and extension. Fields are trimmed, anything
                                    // past the sixth is ignored and shorter lines are skipped.
                                    string[] tokens = line.Split(';');
                                    if (tokens.Length >= 6)
                                    {
                                        DUSProduct _DUSProduct = new DUSProduct();
                                        for (int i = 0; i < 6; ++i)
                                        {
                                            string value = tokens[i].Trim();
                                            switch (i)
                                            {
                                                case 0: _DUSProduct.Brand = value; break;
                                                case 1: _DUSProduct.CustomerCode = value; break;
                                                case 2: _DUSProduct.NumProduct = value; break;
                                                case 3: _DUSProduct.ProductCode = value; break;
                                                case 4: _DUSProduct.LineCode = value; break;
                                                case 5: _DUSProduct.Extension = value; break;
                                            }
                                        }
                                        // A rule matches when every field equals the product's
                                        // value case-insensitively or is exactly "*". Example:
                                        // rule "*;C001;*;*;*;*" authorizes any product whose
                                        // CustomerCode is "c001" or "C001". The first matching
                                        // line ends the scan.
                                        if ((string.Compare(_DUSProductExt.Brand, _DUSProduct.Brand, true) == 0 || _DUSProduct.Brand == "*")
                                            && (string.Compare(_DUSProductExt.CustomerCode, _DUSProduct.CustomerCode, true) == 0 || _DUSProduct.CustomerCode == "*")
                                            && (string.Compare(_DUSProductExt.NumProduct, _DUSProduct.NumProduct, true) == 0 || _DUSProduct.NumProduct == "*")
                                            && (string.Compare(_DUSProductExt.ProductCode, _DUSProduct.ProductCode, true) == 0 || _DUSProduct.ProductCode == "*")
                                            && (string.Compare(_DUSProductExt.LineCode, _DUSProduct.LineCode, true) == 0 || _DUSProduct.LineCode == "*")
                                            && (string.Compare(_DUSProductExt.Extension, _DUSProduct.Extension, true) == 0 || _DUSProduct.Extension == "*"))
                                        {
                                            utils.DebugWriteAutoUpdate(string.Format("Autorizzato dalla riga : {0}", line));
                                            exists = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            if (exists)
                            {
                                utils.DebugWriteAutoUpdate("Autorizzato.");
                                string[] lines2 = File.ReadAllLines(myStringWebResource3);
                                // Old files are cleared only for an existing install, since a
                                // fresh install (0.0) has nothing to replace. This must run before
                                // the download loop, because that loop skips any file already
                                // present.
                                if (_CurrentServiceVersion > new Version())
                                    DeleteOldFiles(_DUSProductExt, pubVersion, remoteUri, lines2, _ServiceNameShort);
                                // Each Urls.txt line is a relative path used twice: combined with
                                // remoteUri and pubVersion for the source, and with DaShare and
                                // ServiceNameShort for the target. Example: "bin/App.dll" at
                                // version 2.5.1 comes from remoteUri, 2.5.1, bin/App.dll and goes
                                // to DaShare, ServiceNameShort, bin/App.dll.
                                foreach (string line in lines2)
                                {
                                    if (!string.IsNullOrEmpty(line))
                                    {
                                        string value = line.Trim();
                                        string myUriDirectory = Path.Combine(remoteUri, pubVersion.ToString());
                                        myUriDirectory = Path.Combine(myUriDirectory, value);
                                        string name = Path.Combine(DaShare, _ServiceNameShort);
                                        name = Path.Combine(name, value);
                                        // Entries that resolve outside the service folder, such as
                                        // "..\other\x.dll", are logged and skipped rather than
                                        // written.
                                        if (!IsInsideFolder(Path.Combine(DaShare, _ServiceNameShort), name))
                                        {
                                            utils.DebugWriteAutoUpdate(string.Format("File {0} fuori dalla cartella di destinazione", value));
                                            continue;
                                        }
                                        // Directory.CreateDirectory creates any missing
                                        // intermediate folders and does nothing when the folder
                                        // already exists.
                                        if (!File.Exists(name))
                                        {
                                            Directory.CreateDirectory(Path.GetDirectoryName(name));
                                            utils.DebugWriteAutoUpdate(string.Format("Downloading file from {0} to {1}", myUriDirectory, name));
                                            // A file that fails to download (e.g. a server error) takes the cleanup branch below.
                                            try
                                            {
                                                webClient.DownloadFile(myUriDirectory, name);
                                            }
                                            catch (Exception ex)
                                            {
                                                utils.DebugWriteAutoUpdate(string.Format("Downloading File Exception: {0}", ex.Message));
                                                // After a failed download the partial target is
                                                // removed, so the File.Exists test below sees the
                                                // file as missing.
                                                File.Delete(name);
                                            }
                                            if (File.Exists(name))
                                            {
                                                downloaded = true;
                                            }
                                            else
                                            {
                                                downloaded = false;
                                                utils.DebugWriteAutoUpdate(string.Format("File {0} non scaricato", myUriDirectory));
                                                utils.DebugWriteAutoUpdate(string.Format("Termine della procedura per errori", myUriDirectory));
                                                // One missing file aborts the whole set. The target
                                                // folders are emptied again so no mix of old and new
                                                // files remains, and break leaves downloaded false,
                                                // so the next product is tried.
                                                DeleteOldFiles(_DUSProductExt, pubVersion, remoteUri, lines2, _ServiceNameShort);
                                                break;
                                            }
                                        }
                                        else utils.DebugWrite(string.Format("File {0} gia' scaricato", name));
                                    }
                                }
                            }
                        }
                        else
                        {
                            utils.DebugWriteAutoUpdate(string.Format("Versione aggiornata."));
                            // This break leaves the product loop, because the version comparison
                            // gives the same result for every remaining product.
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        utils.DebugWriteAutoUpdate(string.Format("Parser Downloading File Exception: {0}", ex.Message));
                    }
                    // downloaded reflects only the last file handled; when it is true, the
                    // remaining products are not checked.
                    if (downloaded)
                    {
                        utils.DebugWriteAutoUpdate(string.Format("Download eseguito."));
                        break;
                    }
                }
            }
            // Runs after every outcome of the steps above, including when result was false, so the
            // client is released and the temp files are removed.
            if (webClient != null)
            {
                webClient.Dispose();
                webClient = null;
            }
            if (File.Exists(myStringWebResource2))
                File.Delete(myStringWebResource2);
            if (File.Exists(myStringWebResource1))
                File.Delete(myStringWebResource1);
            if (File.Exists(myStringWebResource3))
                File.Delete(myStringWebResource3);
        }

        /// <summary>
        /// For each Urls.txt entry that resolves inside the service folder, deletes every file in
        /// the folder that would hold it, not only the listed file. Subfolders are left alone, and
        /// entries sharing a folder find it already empty after the first.
        /// </summary>
        private void DeleteOldFiles(DUSProduct _DUSProduct, Version pubVersion, string remoteUri, string[] lines2, string _ServiceNameShort)
        {
            string myUriDirectory;
            utils.DebugWriteAutoUpdate(string.Format("Delete old file..."));
            foreach (string line in lines2)
            {
                if (!string.IsNullOrEmpty(line))
                {
                    string value = line.Trim();
                    myUriDirectory = Path.Combine(remoteUri, pubVersion.ToString());
                    myUriDirectory = Path.Combine(myUriDirectory, value);
                    string filename = Path.GetFileName(myUriDirectory);
                    string name = Path.Combine(DaShare, _ServiceNameShort);
                    name = Path.Combine(name, value);
                    if (!IsInsideFolder(Path.Combine(DaShare, _ServiceNameShort), name))
                    {
                        utils.DebugWriteAutoUpdate(string.Format("File {0} fuori dalla cartella di destinazione", value));
                        continue;
                    }
                    // Creating the folder first keeps Directory.GetFiles from throwing on a folder
                    // that does not exist yet.
                    Directory.CreateDirectory(Path.GetDirectoryName(name));
                    string[] files = Directory.GetFiles(Path.GetDirectoryName(name), "*.*");
                    foreach (string file1 in files)
                    {
                        utils.DebugWriteAutoUpdate(string.Format("Delete old file: {0}", file1));
                        File.Delete(file1);
                    }
                }
            }
        }

        /// <summary>
        /// Example: base "D:\share\DUS" becomes root "D:\share\DUS\". "D:\share\DUS\bin\a.dll"
        /// passes, while "D:\share\DUSX\a.dll" and "D:\share\DUS\..\x" fail. GetFullPath resolves
        /// ".." segments before the case-insensitive prefix test, and the trailing separator stops
        /// a sibling folder with a longer name from matching.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does nothing when ModelServiceProxy is null, leaving the WebClient's own proxy. A
        /// ProxySet value not named in the switch also leaves the proxy unchanged. Errors while
        /// setting the proxy or its credentials are logged and swallowed, so the downloads still
        /// proceed.
        /// </summary>
        private void AddProxy()
        {
            if (modelServiceProxy != null)
            {
                utils.DebugWriteAutoUpdate(string.Format("ProxySet: {0}", modelServiceProxy.ProxySet));
                try
                {
                    switch (modelServiceProxy.ProxySet)
                    {
                        case ProxySetType.Default:
                            utils.DebugWriteAutoUpdate(string.Format("SET Proxy: {0}", "WebRequest.DefaultWebProxy"));
                            webClient.Proxy = WebRequest.DefaultWebProxy;
                            break;
                        case ProxySetType.DefaultSystem:
                            utils.DebugWriteAutoUpdate(string.Format("SET Proxy: {0}", "WebRequest.GetSystemWebProxy"));
                            webClient.Proxy = WebRequest.GetSystemWebProxy();
                            break;
                        case ProxySetType.Manual:
                            utils.DebugWriteAutoUpdate(string.Format("SET Proxy Address/Port : {0}:{1}:, ", modelServiceProxy.ProxyAddress, modelServiceProxy.ProxyPort));
                            webClient.Proxy = new WebProxy(modelServiceProxy.ProxyAddress, modelServiceProxy.ProxyPort);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    utils.DebugWriteAutoUpdate(string.Format("SET Proxy Error: {0}", ex.Message));
                }
                // Credentials are attached only when a user name is given, and the domain is
                // included only when it is non-empty. They go on whatever proxy the switch left in
                // place.
                if (!string.IsNullOrEmpty(modelServiceProxy.ProxyUser))
                {
                    try
                    {
                        if (modelServiceProxy.ProxyDomain != null && modelServiceProxy.ProxyDomain != string.Empty)
                        {
                            webClient.Proxy.Credentials = new NetworkCredential(modelServiceProxy.ProxyUser, modelServiceProxy.ProxyPassword, modelServiceProxy.ProxyDomain);
                            utils.DebugWriteAutoUpdate(string.Format("SET Proxy Domain : {0}, ", modelServiceProxy.ProxyDomain));
                            utils.DebugWriteAutoUpdate(string.Format("SET Proxy User : {0}, ", modelServiceProxy.ProxyUser));
                        }
                        else
                        {
                            webClient.Proxy.Credentials = new NetworkCredential(modelServiceProxy.ProxyUser, modelServiceProxy.ProxyPassword);
                            utils.DebugWriteAutoUpdate(string.Format("SET Proxy User : {0}, ", modelServiceProxy.ProxyUser));
                        }
                        if (!string.IsNullOrEmpty(modelServiceProxy.ProxyPassword))
                        {
                            // The password is logged only as asterisks of the same length; for
                            // example, a 5-character password logs "*****".
                            utils.DebugWriteAutoUpdate(string.Format("Proxy Password : {0}", "*".PadLeft(modelServiceProxy.ProxyPassword.Length, '*')));
                        }
                        else
                        {
                            utils.DebugWriteAutoUpdate(string.Format("Proxy Password : {0}", ""));
                        }
                    }
                    catch (Exception ex)
                    {
                        utils.DebugWriteAutoUpdate(string.Format("SET Proxy Domain/User/Password Error: {0}", ex.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Holds no resources, because the WebClient is disposed at the end of each StartProduct
        /// call.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
