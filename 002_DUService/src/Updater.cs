/*
 * Runs an offline self-update of the service through an external updater executable, using a
 * package folder whose base path is read from the registry. The constructor builds the package and
 * log paths. Start then drives each cycle: it first reads the log left by an earlier update run,
 * and only when there is none does it look for a newer version package and have the updater check
 * it. When the check reports an update, the console process is killed and the updater is launched
 * without waiting, so its outcome is learned from its log on a later Start. Proxy settings are
 * appended to every updater command line, and the password is masked before the line is logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RENVITIX.Common.Model;
using RENVITIX.Common.Utils;
using Microsoft.Win32;

namespace DUService
{
    public class Updater : IDisposable
    {
        //********************************************
        private RENVITIX.Common.Utils.Console utils;
        /// <summary>
        /// May be null; then no proxy arguments are added and hideProxyPassword returns its input
        /// unchanged.
        /// </summary>
        private ProxySetup proxy;
        /// <summary>
        /// Path of the output file the updater writes during a check; Start replaces the
        /// constructor value with the Offline-named file, and every later method uses that.
        /// </summary>
        private string LogCheckUpdate;
        /// <summary>
        /// Path of the log the update run writes; like LogCheckUpdate, Start switches it to the
        /// Offline-named file before anything reads it.
        /// </summary>
        private string LogUpdate;
        /// <summary>
        /// Set by Start and passed unchanged to the updater as -cdata in both command lines.
        /// </summary>
        private string WYC;
        /// <summary>
        /// The package folder: the registry share path, then the short service name, then
        /// ServiceUpd.
        /// </summary>
        private string server;
        /// <summary>
        /// Built from the same base and the same two parts as server, so both name the same folder;
        /// the update run gets this folder, while the check gets the zip inside it.
        /// </summary>
        private string updatePath;
        private string serverFullName;
        private string updatePathFullName;
        /// <summary>
        /// Compared against the version parsed from each package file name, so it should be set
        /// through VersionInstalled before Start is called.
        /// </summary>
        private Version versionInstalled;
        private string ZipName = "wyserverDUService.zip";
        /// <summary>
        /// Prefix of the version package names; whatever follows it, before .zip, must parse as a
        /// Version.
        /// </summary>
        private string ZipVersionName = @"updateserviceoffline.all.to.";

        //********************************************
        public Version VersionInstalled { get { return this.versionInstalled; } set { this.versionInstalled = value; } }

        //********************************************
        public Updater(RENVITIX.Common.Utils.Console utilityParam, ProxySetup proxyParam)
        {
            this.utils = utilityParam;
            this.proxy = proxyParam;
            LogCheckUpdate = Path.Combine(this.utils.DirWorkFullName.ToString(), string.Format("{0}.CheckUpdateService.log", new DUS.Plugin.Constants().ServiceNameShort));
            LogUpdate = Path.Combine(this.utils.DirWorkFullName.ToString(), string.Format("{0}.UpdateService.log", new DUS.Plugin.Constants().ServiceNameShort));

            // GetMelrenoShare returns an empty string when the registry read fails, and
            // Path.Combine then yields a path relative to the current directory.
            server = this.GetMelrenoShare();
            utils.DebugWriteAutoUpdate("Autoupdate Offline -> GetMelrenoShare(): " + this.server);

            //Cartella DAShareDev$, C:\DATA\DAShareDev
            this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Destinazione degli aggiornamenti (DAShare$): " + this.server);

            //Cartella DAShareDev$, C:\DATA\DAShareDev
            updatePath = server;

            // Example: with base B and short name N, server becomes B\N\ServiceUpd and
            // serverFullName becomes B\N\ServiceUpd followed by the zip name.
            server = Path.Combine(server, new DUS.Plugin.Constants().ServiceNameShort);
            server = Path.Combine(server, @"ServiceUpd");

            //Cartella C:\DATA\DAShareDev\WindowsServices
            updatePath = Path.Combine(updatePath, new DUS.Plugin.Constants().ServiceNameShort);
            //Cartella C:\DATA\DAShareDev\WindowsServices\ServiceUpd
            updatePath = Path.Combine(updatePath, "ServiceUpd");

            serverFullName = Path.Combine(server, ZipName);
            //Cartella C:\DATA\DAShareDev\WindowsServices\ServiceUpd\wyserverDUService.zip
            updatePathFullName = Path.Combine(updatePath, ZipName);

            this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> serverFullName: " + this.serverFullName);
            this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> updatePathFullName: " + this.updatePathFullName);
        }

        //********************************************
        public int Start(string wyc)
        {
            // Result codes: 0 when a previous update succeeded or the check returned an unmatched
            // exit code, 1 when there is no update or an error was found, and 2 when an update was
            // found.
            int completeCode = 0;
            // Both log paths switch to the Offline-named files before CheckUpdateResult reads
            // LogUpdate, so these lines must stay ahead of that call.
            LogCheckUpdate = Path.Combine(this.utils.DirWorkFullName.ToString(), string.Format("{0}.CheckUpdateServiceOffline.log", new DUS.Plugin.Constants().ServiceNameShort));
            LogUpdate = Path.Combine(this.utils.DirWorkFullName.ToString(), string.Format("{0}.UpdateServiceOffline.log", new DUS.Plugin.Constants().ServiceNameShort));

            WYC = wyc;

            //primo controllo: verifica se è in corso un aggiornamento
            this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Verifica se e' presente il risultato di un precedente update.");
            //0 - Nessun update precedente da controllare.
            //1 - Update errato.
            //2 - Riavvio del servizio.
            int checkUpdateResult = this.CheckUpdateResult();

            switch (checkUpdateResult)
            {
                case 0:
                    this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Nessun risultato di un precedente update.");

                    //secondo controllo: verifica se ci sono aggiornamenti
                    this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Verifica se e' disponibile un aggiornamento.");

                    // Reuses checkUpdateResult for the updater's check code; the outer branch is
                    // already chosen, so this does not change it.
                    checkUpdateResult = this.CheckUpdateAvailableOffline();

                    // Codes here are the updater's exit code from the check (1 also when it is
                    // still running after ten minutes), or 0 when no newer package was found. Any
                    // other exit code matches no case and leaves completeCode at 0.
                    switch (checkUpdateResult)
                    {
                        case 0:
                            completeCode = 1; //nessun update.
                            this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Nessun aggiornamento disponibile.");
                            this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Nessun risultato di un precedente update.");
                            break;

                        case 1:
                            completeCode = 1; //nessun update.
                            this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Verifica terminata con errori.");
                            this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> --- Start log Check Update ---");
                            // The updater may exit with 1 (or still be running) without writing its
                            // output file; its content is logged only when it is there.
                            if (File.Exists(LogCheckUpdate))
                                this.utils.DebugWriteAutoUpdate(File.ReadAllText(LogCheckUpdate));
                            this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> --- End log Check Update---");
                            this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Verifica terminata con errori.");
                            if (File.Exists(LogCheckUpdate))
                                this.utils.DebugWriteAutoUpdate(File.ReadAllText(LogCheckUpdate));

                            // The same messages and check output are written through both
                            // DebugWriteAutoUpdate and DebugWrite.
                            this.utils.DebugWrite("Autoupdate Offline -> Verifica terminata con errori.");
                            this.utils.DebugWrite("Autoupdate Offline -> --- Start log Check Update ---");
                            if (File.Exists(LogCheckUpdate))
                                this.utils.DebugWrite(File.ReadAllText(LogCheckUpdate));
                            this.utils.DebugWrite("Autoupdate Offline -> --- End log Check Update---");
                            this.utils.DebugWrite("Autoupdate Offline -> Verifica terminata con errori.");
                            if (File.Exists(LogCheckUpdate))
                                this.utils.DebugWrite(File.ReadAllText(LogCheckUpdate));
                            break;

                        case 2:
                            // Set before the console is closed, so Start returns 2 even when
                            // FindAndKillProcess reports failure and no update is launched.
                            completeCode = 2; //Update OK!
                            this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Aggiornamenti disponibili.");
                            this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Stop del servizio e inizio dell'aggiornamento.");

                            this.utils.DebugWrite("Autoupdate Offline -> Aggiornamenti disponibili.");
                            this.utils.DebugWrite("Autoupdate Offline -> Stop del servizio e inizio dell'aggiornamento.");
                            // The console process, named after the short service name plus
                            // Console, is closed before the updater starts.
                            if (this.FindAndKillProcess(new DUS.Plugin.Constants().ServiceNameShort + "Console"))
                            {
                                this.StartUpdateOffline();
                            }
                            else
                            {
                                this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Il processo di chiusura della console non e' riuscito.");
                                this.utils.DebugWrite("Autoupdate Offline -> Il processo di chiusura della console non e' riuscito.");
                            }

                            break;
                    }
                    break;

                // Reached only when CheckUpdateResult found LogUpdate, so the reads below rely on
                // the file it already checked.
                case 1:
                    completeCode = 1; //Update ERR!
                    this.utils.DebugWrite("Autoupdate Offline -> Aggiornamento terminato con ERRORI.");
                    this.utils.DebugWrite("Autoupdate Offline -> --- Start log update ---");
                    this.utils.DebugWrite(File.ReadAllText(LogUpdate));
                    this.utils.DebugWrite("Autoupdate Offline -> --- End log update---");
                    this.utils.DebugWrite("Autoupdate Offline -> Aggiornamento terminato con ERRORI.");
                    this.utils.DebugWrite(File.ReadAllText(LogUpdate));

                    this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Aggiornamento terminato con ERRORI.");
                    this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> --- Start log update ---");
                    this.utils.DebugWriteAutoUpdate(File.ReadAllText(LogUpdate));
                    this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> --- End log update---");
                    this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Aggiornamento terminato con ERRORI.");
                    this.utils.DebugWriteAutoUpdate(File.ReadAllText(LogUpdate));
                    break;

                // A previous update succeeded; completeCode stays 0 and no new check is made in
                // this call.
                case 2:
                    this.utils.DebugWrite("Autoupdate Offline -> Aggiornamento terminato.");
                    this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Aggiornamento terminato.");
                    break;
            }

            // Deleting the update log here means the result of an update is reported only once.
            // When an update was just launched (completeCode 2), the log is left to the updater
            // and read on a later Start.
            if (completeCode != 2)
                File.Delete(LogUpdate);

            return completeCode;
        }

        //********************************************
        public bool FindAndKillProcess(string name)
        {
            // Returns true when no process had the name too; false when an exception stops the
            // loop early.
            bool result = true;

            try
            {
                // GetProcessesByName takes the name without extension. Each match is killed with a
                // 500 ms pause after it, then a 2 s wait passes before the list is taken again,
                // and any process still listed makes the result false.
                foreach (System.Diagnostics.Process clsProcess in System.Diagnostics.Process.GetProcessesByName(name))
                {
                    this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Chiusura di:" + clsProcess.ProcessName + "  id: " + clsProcess.Id);
                    clsProcess.Kill();
                    System.Threading.Thread.Sleep(500);
                }

                System.Threading.Thread.Sleep(2000);

                foreach (System.Diagnostics.Process clsProcess in System.Diagnostics.Process.GetProcessesByName(name))
                {
                    this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Chiusura non riuscita di:" + clsProcess.ProcessName + "  id: " + clsProcess.Id);
                    result = false;
                }
            }
            catch
            {
                result = false;
            }

            return result;
        }

        //********************************************
        private int CheckUpdateResult()
        {
            int check = 0; //Nessun update precedente da controllare.

            //Verifica l'eventuale presenza di un file di log di un update precedente. Dopo avviso del risultato Elimino il file.

            this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Verifica se esiste " + this.LogUpdate);
            if (File.Exists(this.LogUpdate))
            {
                this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Esiste.");
                // Only the text Updated successfully anywhere in the log counts as success; any
                // other content, including an empty log, gives 1.
                if (File.ReadAllText(this.LogUpdate).Contains("Updated successfully"))
                {
                    this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Aggiornamento terminato con successo.");
                    check = 2; //Update ripristinato.
                }
                else
                {
                    this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> Aggiornamento terminato con ERRORI.");
                    this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> --- Start log update ---");
                    this.utils.DebugWriteAutoUpdate(File.ReadAllText(this.LogUpdate));
                    this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> --- End log update---");
                    check = 1; //Update errato.
                }
            }
            return check;
        }

        //********************************************
        private int CheckUpdateAvailableOffline()
        {
            // The package zip and the update-path zip must both exist; otherwise no check is made
            // and 0 means no update.
            if (!File.Exists(serverFullName))
                return 0;

            if (!File.Exists(updatePathFullName))
                return 0;

            bool checkUpdate = false;
            
            try
            {
                // Only files in the package folder whose names start with the prefix and end in
                // .zip are scanned.
                foreach (string ZipVersionFullName in Directory.GetFiles(server, ZipVersionName + "*.zip"))
                {
                    this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> ZipVersionFullName: " + ZipVersionFullName);
                    // Example: updateserviceoffline.all.to.2.1.0.zip loses its extension and then
                    // the prefix, leaving 2.1.0; with 2.0.5 installed, that package is newer.
                    Version VersionUpdate = new Version(Path.GetFileNameWithoutExtension(ZipVersionFullName).Substring(ZipVersionName.Length));
                    this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> VersionUpdate: " + VersionUpdate);
                    this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> VersionInstalled: " + this.versionInstalled);

                    if (VersionUpdate > this.versionInstalled)
                    {
                        this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> checkUpdate true ");
                        checkUpdate = true;
                        // One newer package is enough, so the rest are not examined.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                this.utils.DebugWriteAutoUpdate("Autoupdate Offline -> checkUpdate Exception: " + ex.Message);
                // Any failure in the scan, such as a name that does not parse as a Version or a
                // missing folder, still lets the updater run its own check.
                checkUpdate = true;
            }

            if (checkUpdate)
            {
                //Elimino un eventuale file di log precedente di un'altro update.
                File.Delete(this.LogCheckUpdate);

                System.Diagnostics.ProcessStartInfo pInfo = this.GetUpdater();
                // The output file is LogCheckUpdate, which Start logs when the code is 1; the zip
                // path is given both as -server and as -updatepath.
                pInfo.Arguments = this.addProxyArguments(string.Format("/quickcheck /justcheck /noerr /outputinfo=\"{0}\" -cdata=\"{1}\" -server=\"{2}\" -updatepath=\"{3}\"", this.LogCheckUpdate, WYC, serverFullName, updatePathFullName));
                utils.DebugWriteAutoUpdate(pInfo.WorkingDirectory);
                utils.DebugWriteAutoUpdate(pInfo.FileName);
                utils.DebugWriteAutoUpdate(this.hideProxyPassword(pInfo.Arguments));
                // The call waits for the updater, because its exit code is the result of the
                // check.
                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(pInfo))
                {
                    // Waits at most 600000 ms, 10 minutes. An updater still running then has no
                    // ExitCode yet, so the check counts as ended with errors (1).
                    if (!p.WaitForExit(600000)) //aspetto al massimo 10 minuti
                        return 1;
                    utils.DebugWriteAutoUpdate("ExitCode: " + p.ExitCode);

                    // The exit code is passed through as is: Start treats 0 as no update, 1 as
                    // errors and 2 as an update to install.
                    return p.ExitCode;
                }
            }
            else
            {
                return 0;
            }
        }

        //********************************************
        private void StartUpdateOffline()
        {
            //Elimino un eventuale file di log precedente di un'altro update.
            File.Delete(this.LogUpdate);

            // The update run gets the folder updatePath rather than the zip, and its log goes to
            // LogUpdate, which CheckUpdateResult reads on a later Start.
            System.Diagnostics.ProcessStartInfo pInfo = this.GetUpdater();
            pInfo.Arguments = this.addProxyArguments(string.Format("/fromservice -logfile=\"{0}\" -cdata=\"{1}\" -server=\"{2}\" -updatepath=\"{3}\"", this.LogUpdate, WYC, serverFullName, updatePath));
            utils.DebugWriteAutoUpdate(pInfo.WorkingDirectory);
            utils.DebugWriteAutoUpdate(pInfo.FileName);
            utils.DebugWriteAutoUpdate(this.hideProxyPassword(pInfo.Arguments));
            // The updater is not waited for; disposing the Process object releases only the handle
            // and does not end the updater.
            using (System.Diagnostics.Process.Start(pInfo))
            {
            }
        }

        //********************************************
        private System.Diagnostics.ProcessStartInfo GetUpdater()
        {
            // The updater executable is looked up in the folder of the executing assembly, taken
            // from its code base URI converted to a local path.
            return new System.Diagnostics.ProcessStartInfo() { WorkingDirectory = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath), FileName = "wyUpdate.exe" };
        }

        //********************************************
        private string addProxyArguments(string arguments)
        {
            //parametri per il proxy: -proxy:"ip:porta" -proxyu:"username" -proxyp:"password"
            //-proxy:"192.168.0.2:8080" -proxyu:"username" -proxyp:"password"
            if (this.proxy != null)
            {
                // Example: address host and port 8080 give -proxy:"host:8080"; port 0 gives
                // -proxy:"host"; an empty address with port 8080 gives -proxy:":8080".
                string proxy = string.Empty;
                if (string.IsNullOrEmpty(this.proxy.ProxyAddress) == false)
                    proxy = proxy + this.proxy.ProxyAddress;
                if (this.proxy.ProxyPort > 0)
                    proxy = proxy + ":" + this.proxy.ProxyPort.ToString();

                arguments = arguments + (string.IsNullOrEmpty(proxy) ? string.Empty : string.Format(" -proxy:\"{0}\"", proxy));
                // User, password and domain are each added only when not empty; the password
                // fragment must keep the exact format that hideProxyPassword replaces.
                arguments = arguments + (string.IsNullOrEmpty(this.proxy.ProxyUser) ? string.Empty : string.Format(" -proxyu:\"{0}\"", this.proxy.ProxyUser));
                arguments = arguments + (string.IsNullOrEmpty(this.proxy.ProxyPassword) ? string.Empty : string.Format(" -proxyp:\"{0}\"", this.proxy.ProxyPassword));
                arguments = arguments + (string.IsNullOrEmpty(this.proxy.ProxyDomain) ? string.Empty : string.Format(" -proxyd:\"{0}\"", this.proxy.ProxyDomain));
            }
            return arguments;
        }

        //********************************************
        private string hideProxyPassword(string arguments)
        {
            if (this.proxy == null || string.IsNullOrEmpty(this.proxy.ProxyPassword) || arguments == null)
                return arguments;
            // Masks the password by replacing the exact fragment addProxyArguments built, so a
            // change to that format must be made in both places; the result is used only for
            // logging.
            return arguments.Replace(string.Format(" -proxyp:\"{0}\"", this.proxy.ProxyPassword), " -proxyp:\"***\"");
        }

        //********************************************
        private string GetMelrenoShare()
        {

            string registryShareName = string.Empty;
            string registrySharePath = string.Empty;
            string registrySharePathFull = string.Empty;
            string registrySharePathFullResult = string.Empty;

            try
            {
                this.utils.DebugWriteAutoUpdate(string.Format("GetMelrenoShare -> GetRegKeys..."));
                string registryMainKey = new DUS.Plugin.Constants().RegistryWy;
                System.Collections.Generic.List<string> keys = new System.Collections.Generic.List<string>();
                keys.Add("ShareName");
                keys.Add("SharePath");
                keys.Add("SharePathFull");
                // Reads the three values under Software and the RegistryWy key in the local
                // machine hive; they are used only when one value came back per key, in key order.
                System.Collections.Generic.List<string> keysValues = RENVITIX.Common.Utils.MyRegistry.GetRegKeys(Registry.LocalMachine, @"Software", registryMainKey, keys);

                if (keysValues.Count == keys.Count)
                {
                    registryShareName = keysValues[0];
                    registrySharePath = keysValues[1];
                    registrySharePathFull = keysValues[2];
                }
            }
            catch (Exception ex)
            {
                this.utils.DebugWriteAutoUpdate("Errore SharePathFull: " + ex.Message);
            }

            // The result is the SharePath value; it stays empty when the read failed or returned a
            // different count.
            registrySharePathFullResult = registrySharePath;

            this.utils.DebugWriteAutoUpdate(string.Format("Autoupdate Offline -> registryShareName: {0} - registrySharePath: {1} - registrySharePathFull: {2} - registrySharePathFullResult: {3}", registryShareName, registrySharePath, registrySharePathFull, registrySharePathFullResult));
            return registrySharePathFullResult;
        }

        string getRegistry(RegistryKey regBranch, string filter, string property)
        {
            string hkClass = string.Empty;

            try
            {
                // OpenSubKey returns null for a missing key, and the exception that follows is
                // swallowed, so a missing key or value, or any other failure, gives an empty
                // string.
                object obGetValue = regBranch.OpenSubKey(filter).GetValue(property, "");
                string GetValue = Convert.ToString(obGetValue);
                hkClass = GetValue;
            }
            catch
            { }

            return hkClass;
        }

        //********************************************
        #region IDisposable
        public void Dispose()
        {
            if (this.utils != null)
            {
                // The console utility passed to the constructor is disposed here too, so the
                // caller must not use it after this Updater is disposed.
                this.utils.Dispose();
                this.utils = null;
            }
            if (this.proxy != null)
            {
                this.proxy = null;
            }
            this.LogCheckUpdate = null;
            this.LogUpdate = null;
        }
        #endregion
    }
}
