/*
 * Runs wyUpdate.exe as a child process to check for and apply updates taken from a folder share.
 * The constructor resolves the share path from the configured values, then derives the update
 * folder, the zip path and two log paths under the work directory. Start drives the flow: it first
 * reads the log left by a previous update run, and only when there is none does it launch a check.
 * If the check finds an update, it launches the update and ends the current process. Proxy
 * settings, when given, are added to every command line, and the password is masked before the
 * line is logged.
 */
using System;
using RENVITIX.Common.Utils;
using RENVITIX.Common;
using System.Diagnostics;
using System.IO;
using RENVITIX.Common.Model;
using System.Net;

namespace DUSConsole
{
    /// <summary>
    /// classe che gestisce l'aggiornamento con wyUpdate
    /// </summary>
    public class Updater : IDisposable
    {
        /// <summary>
        /// Used for debug output and for the work directory. Dispose disposes it, so after
        /// construction the Updater owns the instance it was given.
        /// </summary>
        private RENVITIX.Common.Utils.Console utils = null;
        private ProxySetup proxy = null;
        /// <summary>
        /// Appended both to the server folder and to the update folder to form serverFullName and
        /// updatePathFullName.
        /// </summary>
        private string ZipName = "wyserverDUSConsole.zip";
        /// <summary>
        /// Path where wyUpdate writes its check output through /outputinfo. It is deleted before
        /// each check, so whatever Start reads from it comes from the current run.
        /// </summary>
        private string LogCheckUpdate = null;
        /// <summary>
        /// Path where the update process writes its log through -logfile. If this file still exists
        /// at the next Start, CheckUpdateResult reads it to learn how the previous update ended.
        /// </summary>
        private string LogUpdate = null;
        private EventLog eventLog1 = null;
        /// <summary>
        /// Set only by Start and passed as -cdata on every launch, so the check and update methods
        /// must run after Start has stored it.
        /// </summary>
        private string WYC = null;

        // per server offline
        private string server = null;
        /// <summary>
        /// This field and the two FullName fields stay null when GetMelrenoShare resolves no share.
        /// </summary>
        private string updatePath = null;
        private string serverFullName = null;
        private string updatePathFullName = null;

        /// <summary>
        /// Costruttore della classe Update
        /// </summary>
        /// <param name="utilityParam"></param>
        /// <param name="proxyParam"></param>
        /// <param name="eventLogParam"></param>
        /// <param name="versionPSConsoleSharePathFull"></param>
        /// <param name="versionPSConsoleShare"></param>
        public Updater(RENVITIX.Common.Utils.Console utilityParam, ProxySetup proxyParam, EventLog eventLogParam, string versionPSConsoleSharePathFull, string[] versionPSConsoleShare)
        {
            if (eventLogParam != null)
            {
                this.eventLog1 = eventLogParam;
            }
            this.utils = utilityParam;
            if (proxyParam != null)
            {
                this.proxy = proxyParam;
            }

            DUS.Plugin.Constants constants = new DUS.Plugin.Constants();

            // Both log names are built from the work directory and ServiceNameShort. For example,
            // a short name of X gives X.CheckUpdateConsoleOffline.log and
            // X.UpdateConsoleOffline.log.
            LogCheckUpdate = Path.Combine(utils.DirWorkFullName.ToString(), string.Format("{0}.CheckUpdateConsoleOffline.log", constants.ServiceNameShort));
            LogUpdate = Path.Combine(utils.DirWorkFullName.ToString(), string.Format("{0}.UpdateConsoleOffline.log", constants.ServiceNameShort));

            // Can return null. In that case the path fields below stay unset, and the offline
            // check then reports that no update is available.
            server = GetMelrenoShare(versionPSConsoleSharePathFull, versionPSConsoleShare);

            if (server != null)
            {
                utils.DebugWrite("Destinazione degli aggiornamenti (DAShare$): " + server);

                updatePath = server;
                // server and updatePath receive the same two subfolders, so both end as
                // share\ServiceNameShort\ConsoleUpd. Only the form passed on the command line
                // differs: the folder or the zip path.
                server = Path.Combine(server, constants.ServiceNameShort);
                server = Path.Combine(server, "ConsoleUpd");
                updatePath = Path.Combine(updatePath, constants.ServiceNameShort);
                updatePath = Path.Combine(updatePath, "ConsoleUpd");
                serverFullName = Path.Combine(server, ZipName);
                updatePathFullName = Path.Combine(updatePath, ZipName);
            }
        }

        /// <summary>
        /// Verifica il path dei sorgenti in cui cercare l'aggiornamento
        /// </summary>
        /// <param name="versionPSConsoleSharePathFull"></param>
        /// <param name="versionPSConsoleShare"></param>
        /// <returns></returns>
        private string GetMelrenoShare(string versionPSConsoleSharePathFull, string[] versionPSConsoleShare)
        {
            // Returns null when the full path is empty and the array has fewer than three
            // elements.
            string ret = null;
            // A non-empty full path takes precedence. Otherwise element 2 of the array is used as
            // the share path.
            if (string.IsNullOrEmpty(versionPSConsoleSharePathFull))
            {
                if (versionPSConsoleShare != null && versionPSConsoleShare.Length >= 3)
                {
                    ret = versionPSConsoleShare[2];
                }
            }
            else
            {
                ret = versionPSConsoleSharePathFull;
            }

            // If the chosen path equals \\<this host>\<element 0>, it is replaced by element 1.
            // For example, on host H with {"S", "D:\S", "\\H\S"}, "\\H\S" matches and the result
            // becomes "D:\S". Any other path is returned unchanged.
            if (ret != null && versionPSConsoleShare != null && versionPSConsoleShare.Length >= 2 && ret.CompareTo(string.Format(@"\\{0}\{1}", Dns.GetHostName(), versionPSConsoleShare[0])) == 0)
            {
                ret = versionPSConsoleShare[1];
            }

            return ret;
        }

        /// <summary>
        /// Avvia il processo di aggiornamento
        /// </summary>
        /// <param name="wyc"></param>
        /// <returns></returns>
        public ResponseMessage Start(string wyc)
        {
            // Status 0 is used for both success and no-op outcomes, and -1 for failures. The
            // message list carries the text shown to the caller, including log contents.
            ResponseMessage rm = new ResponseMessage();
            this.WYC = wyc;

            utils.DebugWrite("Verifica se e' presente il risultato di un precedente update.");
            // The outcome of an earlier update is checked first. A new check runs only when no
            // update log is present.
            int chk = CheckUpdateResult();
            switch (chk)
            {
                case 0:     // non ci sono risultati di precedenti update
                    utils.DebugWrite("Nessun risultato di un precedente update.");
                    utils.DebugWrite("Verifica se e' disponibile un aggiornamento.");
                    // A second check is made only when the first one returns 1. Its result
                    // replaces the first result in chk.
                    chk = CheckUpdateAvailableOffline(false);
                    if (chk == 1)
                    {
                        chk = CheckUpdateAvailableOffline(true);
                    }

                    // -1 comes from an exception or from the ten-minute wait expiring in
                    // CheckUpdateAvailableOffline. The other codes are the exit codes of the check
                    // process.
                    switch (chk)
                    {
                        case -1:    // errore verifica esistenza update
                            {
                                rm.Status = 0;
                                rm.message.Add("Errore di esecuzione del processo di update.");
                                utils.DebugWrite("Errore di esecuzione del processo di update.");
                                break;
                            }
                        case 0:     // non ci sono aggiornamenti
                            {
                                rm.Status = 0;
                                rm.message.Add("Nessun aggiornamento disponibile.");
                                utils.DebugWrite("Nessun aggiornamento disponibile.");
                                break;
                            }
                        case 1:     // Verifica terminata con errori
                            {
                                rm.Status = -1;
                                rm.message.Add("Nessun aggiornamento disponibile.");
                                // The whole check log is placed in the response so the caller can
                                // see why the check failed.
                                rm.message.Add(File.ReadAllText(LogCheckUpdate));

                                utils.DebugWrite("Verifica terminata con errori.");
                                utils.DebugWrite("--- Start log Check Update ---");
                                utils.DebugWrite(File.ReadAllText(LogCheckUpdate));
                                utils.DebugWrite("--- End log Check Update---");

                                break;
                            }
                        case 2:     // aggiornamenti disponibili, va avviato l'update in questo caso è l'updater stesso che arresta il servizio con /skipinfo
                            {
                                rm.Status = 0;
                                rm.message.Add("Aggiornamenti disponibili.");
                                rm.message.Add(File.ReadAllText(LogCheckUpdate));

                                utils.DebugWrite("Aggiornamenti disponibili.");
                                utils.DebugWrite("Stop del servizio e inizio dell'aggiornamento.");
                                StartUpdateOffline();
                                // Ends the current process. rm is never returned, and the
                                // File.Delete at the end of Start does not run. The log that the
                                // started update writes therefore survives, and the next Start
                                // reports its outcome.
                                Environment.Exit(0);

                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }

                    break;
                // A previous update failed. No new check is made on this run, and the failure log
                // is returned once.
                case 1:     // Aggiornamento terminato con ERRORI
                    rm.Status = -1;
                    rm.message.Add("Aggiornamento terminato con ERRORI.");
                    rm.message.Add(File.ReadAllText(LogUpdate));

                    utils.DebugWrite("Aggiornamento terminato con ERRORI.");
                    utils.DebugWrite("--- Start log update ---");
                    utils.DebugWrite(File.ReadAllText(LogUpdate));
                    utils.DebugWrite("--- End log update---");

                    break;
                // A previous update succeeded. This run reports only that the update is finished
                // and does not check again.
                case 2:     // Aggiornamento terminato con successo
                    rm.Status = 0;
                    rm.message.Add("Aggiornamento terminato");
                    utils.DebugWrite("Aggiornamento terminato.");
                    break;
                default:
                    {
                        break;
                    }
            }

            // Deleting the update log after it has been read means each previous outcome is
            // reported once. The next Start then finds no log and goes on to a check.
            File.Delete(LogUpdate);
            return rm;
        }

        /// <summary>
        /// 0 nessun tentativo di update precedente, 
        /// 1 tentativo update precedente terminato con errori,
        /// 2 tentativo update precedente terminato con successo
        /// </summary>
        /// <returns></returns>
        private int CheckUpdateResult()
        {
            int isUpdate = 0;
            utils.DebugWrite("Verifica se esiste " + LogUpdate);
            if (File.Exists(LogUpdate))
            {
                utils.DebugWrite("Esiste.");
                // Success is decided by a substring match on the log text. Any other content,
                // including an empty file, counts as a failed update.
                if (File.ReadAllText(LogUpdate).Contains("Updated successfully"))
                {
                    utils.DebugWrite("Aggiornamento terminato con successo.");
                    isUpdate = 2;
                }
                else
                {
                    utils.DebugWrite("Aggiornamento terminato con ERRORI.");
                    utils.DebugWrite("--- Start log update ---");
                    utils.DebugWrite(File.ReadAllText(LogUpdate));
                    utils.DebugWrite("--- End log update---");
                    isUpdate = 1;
                }
            }
            return isUpdate;
        }

        /// <summary>
        /// restituisce -1 se errore, altrimenti il codice di uscita di wyupdate.exe /justcheck
        /// </summary>
        /// <returns></returns>
        private int CheckUpdateAvailable()
        {
            try
            {
                // File.Delete does not throw when the file is missing, so this also covers a first
                // run.
                File.Delete(LogCheckUpdate);
                ProcessStartInfo startInfo = this.GetUpdater();
                startInfo.Arguments = this.addProxyArguments(string.Format("/quickcheck /justcheck /noerr /outputinfo=\"{0}\" -cdata=\"{1}\"", LogCheckUpdate, WYC));

                utils.DebugWrite(startInfo.WorkingDirectory, true, true);
                utils.DebugWrite(startInfo.FileName, true, true);
                utils.DebugWrite(this.hideProxyPassword(startInfo.Arguments), true, true);

                using (Process p = Process.Start(startInfo))
                {
                    // The wait is 600000 ms, which is ten minutes. If the process is still running
                    // after that, reading ExitCode throws, and the catch below returns -1.
                    p.WaitForExit(600000);
                    return p.ExitCode;
                }
            }
            catch (Exception e)
            {
                utils.DebugWrite(string.Format("Errore CheckUpdateAvailable : {0}", e.Message));
                return -1;
            }
        }

        /// <summary>
        /// Start update
        /// </summary>
        private void StartUpdate()
        {
            try
            {
                // Removing the old log first means a log found at the next Start was written by
                // this launch.
                File.Delete(LogUpdate);
                ProcessStartInfo startInfo = this.GetUpdater();
                startInfo.Arguments = this.addProxyArguments(string.Format("/fromservice -logfile=\"{0}\" -cdata=\"{1}\"", LogUpdate, WYC));
                // The process is started and not awaited, and its handle is released at once. Its
                // result appears only in LogUpdate, which CheckUpdateResult reads on a later run.
                using (Process.Start(startInfo))
                {
                }

                utils.DebugWrite(startInfo.WorkingDirectory, true, true);
                utils.DebugWrite(startInfo.FileName, true, true);
                utils.DebugWrite(this.hideProxyPassword(startInfo.Arguments), true, true);
            }
            catch (Exception e)
            {
                utils.DebugWrite(string.Format("Errore StartUpdate : {0}", e.Message));
            }
        }

        #region wyServer Offline

        /// <summary>
        /// restituisce -1 se errore, 0 nessun aggiornamento, altrimenti il codice di uscita di wyupdate.exe /justcheck
        /// </summary>
        /// <returns></returns>
        private int CheckUpdateAvailableOffline(bool isLocal)
        {
            // When no share was resolved, serverFullName is null and File.Exists returns false.
            // The method then returns 0, the same as no update available.
            if (File.Exists(serverFullName))
            {
                try
                {
                    File.Delete(LogCheckUpdate);
                    ProcessStartInfo startInfo = this.GetUpdater();
                    // Both -server and -updatepath receive the zip path here, while
                    // StartUpdateOffline passes the folder as -updatepath.
                    startInfo.Arguments = this.addProxyArguments(string.Format("/quickcheck /justcheck /noerr /outputinfo=\"{0}\" -cdata=\"{1}\" -server=\"{2}\" -updatepath=\"{3}\"", LogCheckUpdate, WYC, serverFullName, updatePathFullName));
                    utils.DebugWrite(startInfo.WorkingDirectory, true, true);
                    utils.DebugWrite(startInfo.FileName, true, true);
                    utils.DebugWrite(this.hideProxyPassword(startInfo.Arguments), true, true);

                    using (Process p = Process.Start(startInfo))
                    {
                        p.WaitForExit(600000);
                        return p.ExitCode;
                    }
                }
                catch (Exception e)
                {
                    utils.DebugWrite(string.Format("Errore CheckUpdateAvailableOffline : {0}", e.Message));
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Start update
        /// </summary>
        private void StartUpdateOffline()
        {
            try
            {
                File.Delete(LogUpdate);
                ProcessStartInfo startInfo = this.GetUpdater();
                // /skipinfo is passed here, and -updatepath receives the update folder rather than
                // the zip path.
                startInfo.Arguments = this.addProxyArguments(string.Format("/skipinfo -logfile=\"{0}\" -cdata=\"{1}\" -server=\"{2}\" -updatepath=\"{3}\"", LogUpdate, WYC, serverFullName, updatePath));
                utils.DebugWrite(startInfo.WorkingDirectory, true, true);
                utils.DebugWrite(startInfo.FileName, true, true);
                utils.DebugWrite(this.hideProxyPassword(startInfo.Arguments), true, true);
                // The update process is not awaited. Start exits the current process right after
                // this call returns.
                using (Process.Start(startInfo))
                {
                }
            }
            catch (Exception e)
            {
                utils.DebugWrite(string.Format("Errore StartUpdateOffline : {0}", e.Message));
            }
        }

        #endregion

        /// <summary>
        /// inizializza ProcessStartInfo
        /// </summary>
        /// <returns>ProcessStartInfo</returns>
        private ProcessStartInfo GetUpdater()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            // CodeBase is a URI. LocalPath turns it into a file path, and the directory of that
            // path is the folder of the running assembly.
            startInfo.WorkingDirectory = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
            // The file name is relative, so wyUpdate.exe is expected in that working directory.
            startInfo.FileName = "wyUpdate.exe";

            return startInfo;
        }

        /// <summary>
        /// Appends only the options whose values are set. For example, address "h", port 8080 and
        /// user "u" add -proxy:"h:8080" -proxyu:"u". With only a port of 8080, the value is
        /// ":8080".
        /// </summary>
        private string addProxyArguments(string arguments)
        {
            if (proxy != null)
            {
                string proxyParam = string.Empty;
                if (!string.IsNullOrEmpty(proxy.ProxyAddress))
                {
                    proxyParam += proxy.ProxyAddress;
                }
                // The port is added only when it is positive, so a port of zero or less leaves the
                // address alone.
                if (proxy.ProxyPort > 0)
                {
                    proxyParam += ":" + proxy.ProxyPort.ToString();
                }
                arguments += string.IsNullOrEmpty(proxyParam) ? string.Empty : string.Format(" -proxy:\"{0}\"", proxyParam);
                arguments += string.IsNullOrEmpty(proxy.ProxyUser) ? string.Empty : string.Format(" -proxyu:\"{0}\"", proxy.ProxyUser);
                arguments += string.IsNullOrEmpty(proxy.ProxyPassword) ? string.Empty : string.Format(" -proxyp:\"{0}\"", proxy.ProxyPassword);
                arguments += string.IsNullOrEmpty(proxy.ProxyDomain) ? string.Empty : string.Format(" -proxyd:\"{0}\"", proxy.ProxyDomain);
            }

            return arguments;
        }

        /// <summary>
        /// Masks the password by matching the exact fragment built in addProxyArguments. If that
        /// format changes here or there, the password is no longer masked. Returns the text
        /// unchanged when there is no password.
        /// </summary>
        private string hideProxyPassword(string arguments)
        {
            if (arguments != null && proxy != null && !string.IsNullOrEmpty(proxy.ProxyPassword))
            {
                return arguments.Replace(string.Format(" -proxyp:\"{0}\"", proxy.ProxyPassword), " -proxyp:\"****\"");
            }

            return arguments;
        }

        /// <summary>
        /// Interface IDisposable
        /// </summary>
        public void Dispose()
        {
            // Disposes the Console instance passed to the constructor, so the caller must not use
            // it after Dispose.
            if (utils != null)
            {
                utils.Dispose();
                utils = null;
            }

            if (proxy != null)
            {
                // The proxy object is only released here, not disposed.
                proxy = null;
            }

            LogCheckUpdate = null;
            LogUpdate = null;
        }
    }
}
